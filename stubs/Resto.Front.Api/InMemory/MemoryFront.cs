// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): one terminal's front, set up in
// memory.
namespace Resto.Front.Api.InMemory
{
    using System;

    /// <summary>
    /// The in-memory parts of one terminal, handed to <see cref="PluginContext"/> of the current
    /// AppDomain. The terminal group comes from the broker shared by all terminals.
    /// </summary>
    public sealed class MemoryFront
    {
        private MemoryFront(TerminalGroupBroker broker, Guid terminalId, string dataStorageDirectory, string configsDirectory)
        {
            Operations = new Operations(broker, terminalId);
            Integration = new Integration(dataStorageDirectory, configsDirectory);
        }

        public MemoryLog Log { get; } = new MemoryLog();

        public Operations Operations { get; }

        public Notifications Notifications { get; } = new Notifications();

        public Integration Integration { get; }

        /// <summary>
        /// A view manager for the host's own presses and notifications.
        /// </summary>
        public MemoryViewManager ViewManager { get; } = new MemoryViewManager();

        /// <summary>
        /// Sets up the front of the terminal (added to the broker beforehand) and makes it the
        /// PluginContext of the current AppDomain.
        /// </summary>
        public static MemoryFront Initialize(TerminalGroupBroker broker, Guid terminalId, string dataStorageDirectory,
            string configsDirectory)
        {
            var front = new MemoryFront(broker, terminalId, dataStorageDirectory, configsDirectory);
            PluginContext.Initialize(front.Log, front.Operations, front.Notifications, front.Integration);
            return front;
        }
    }
}
