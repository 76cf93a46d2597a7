// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the plugin's entry to the front.
namespace Resto.Front.Api
{
    using System;

    /// <summary>
    /// What the front hands to the plugins of its AppDomain. Static, so there is one per AppDomain;
    /// the host sets it up through <see cref="Initialize"/> before it creates the plugin.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; private set; }

        public static IOperationService Operations { get; private set; }

        public static INotificationService Notifications { get; private set; }

        public static IPluginIntegrationService Integration { get; private set; }

        /// <summary>
        /// Sets up the context of this AppDomain; a later call replaces the earlier parts.
        /// </summary>
        public static void Initialize(ILog log, IOperationService operations, INotificationService notifications,
            IPluginIntegrationService integration)
        {
            Log = log ?? throw new ArgumentNullException(nameof(log));
            Operations = operations ?? throw new ArgumentNullException(nameof(operations));
            Notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
            Integration = integration ?? throw new ArgumentNullException(nameof(integration));
        }
    }

    /// <summary>
    /// The contract of a plugin: the front creates it through its public parameterless constructor
    /// (the plugin starts there) and disposes it when it stops.
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// The front's log of the plugin.
    /// </summary>
    public interface ILog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);
    }

    /// <summary>
    /// The folders the front gives the plugin.
    /// </summary>
    public interface IPluginIntegrationService
    {
        /// <summary>
        /// The folder where the plugin keeps its own data.
        /// </summary>
        string GetDataStorageDirectoryPath();

        /// <summary>
        /// The folder of the terminal's configuration files.
        /// </summary>
        string GetConfigsDirectoryPath();
    }
}
