// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the plugin's folders.
namespace Resto.Front.Api.InMemory
{
    using System.IO;

    /// <summary>
    /// The folders a host gives the plugin; created when missing.
    /// </summary>
    public sealed class Integration : IPluginIntegrationService
    {
        private readonly string _dataStorageDirectory;
        private readonly string _configsDirectory;

        public Integration(string dataStorageDirectory, string configsDirectory)
        {
            _dataStorageDirectory = Directory.CreateDirectory(dataStorageDirectory).FullName;
            _configsDirectory = Directory.CreateDirectory(configsDirectory).FullName;
        }

        public string GetDataStorageDirectoryPath() => _dataStorageDirectory;

        public string GetConfigsDirectoryPath() => _configsDirectory;
    }
}
