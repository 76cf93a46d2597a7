// PluginContext is static: the tests of this process share it and run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.SzamlazzInvocePlugin.Tests
{
    using System;
    using System.IO;

    using Resto.Front.Api.InMemory;

    /// <summary>
    /// The POS API stand-in of the test process: one main terminal whose front is the
    /// PluginContext, with its data and configs folders in a temp folder removed at exit.
    /// </summary>
    internal static class TestFront
    {
        private static readonly Lazy<MemoryFront> Instance = new Lazy<MemoryFront>(Create);

        public static readonly Guid TerminalId = Guid.NewGuid();

        /// <summary>The terminal group; a test may add terminals of its own.</summary>
        public static TerminalGroupBroker Broker { get; } = new TerminalGroupBroker();

        /// <summary>The temp folder holding the data and configs folders.</summary>
        public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "szamlazz-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The front of the main terminal, made the PluginContext again if a test replaced it.
        /// </summary>
        public static MemoryFront Front
        {
            get
            {
                var front = Instance.Value;
                if (!ReferenceEquals(PluginContext.Operations, front.Operations))
                    PluginContext.Initialize(front.Log, front.Operations, front.Notifications, front.Integration);
                return front;
            }
        }

        private static MemoryFront Create()
        {
            Broker.AddTerminal(TerminalId, "Test terminal", isMain: true);
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                try
                {
                    Directory.Delete(Folder, recursive: true);
                }
                catch (Exception)
                {
                    // Left behind in the temp folder.
                }
            };
            return MemoryFront.Initialize(Broker, TerminalId, Path.Combine(Folder, "data"), Path.Combine(Folder, "configs"));
        }
    }
}
