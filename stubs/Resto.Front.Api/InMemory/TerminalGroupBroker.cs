// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): the terminal group shared by the
// terminals of a host, across AppDomains.
namespace Resto.Front.Api.InMemory
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The terminals of a group and the external operations registered on them. One instance serves
    /// every terminal (each in an AppDomain of its own): only strings, Guids, byte arrays and
    /// <see cref="ExternalOperationTarget"/> proxies cross it.
    /// </summary>
    public sealed class TerminalGroupBroker : MarshalByRefObject
    {
        private readonly object _lock = new object();
        private readonly List<(Guid Id, string Name)> _terminals = new List<(Guid Id, string Name)>();
        private readonly Dictionary<(Guid Terminal, string Plugin, string Operation), ExternalOperationTarget> _operations =
            new Dictionary<(Guid Terminal, string Plugin, string Operation), ExternalOperationTarget>();

        private Guid? _mainTerminalId;

        /// <summary>
        /// Adds a terminal to the group; a main terminal replaces the earlier main one.
        /// </summary>
        public void AddTerminal(Guid id, string name, bool isMain)
        {
            lock (_lock)
            {
                _terminals.Add((id, name));
                if (isMain)
                {
                    _mainTerminalId = id;
                }
            }
        }

        public Guid? MainTerminalId
        {
            get { lock (_lock) return _mainTerminalId; }
        }

        public Guid[] TerminalIds
        {
            get { lock (_lock) return _terminals.Select(t => t.Id).ToArray(); }
        }

        public string GetTerminalName(Guid id)
        {
            lock (_lock) return _terminals.FirstOrDefault(t => t.Id == id).Name;
        }

        /// <summary>
        /// Registers the operation of the plugin on the terminal; a second registration replaces the
        /// first.
        /// </summary>
        public void RegisterOperation(Guid terminalId, string pluginName, string operationName, ExternalOperationTarget target)
        {
            lock (_lock) _operations[(terminalId, pluginName, operationName)] = target;
        }

        /// <summary>
        /// Removes the registration, if it is still the target's.
        /// </summary>
        public void UnregisterOperation(Guid terminalId, string pluginName, string operationName, ExternalOperationTarget target)
        {
            lock (_lock)
            {
                var key = (terminalId, pluginName, operationName);
                if (_operations.TryGetValue(key, out var registered) && ReferenceEquals(registered, target))
                {
                    _operations.Remove(key);
                }
            }
        }

        /// <summary>
        /// Runs the operation registered on the destination terminal and returns its answer. The stand-in
        /// waits for it without a time limit, and tells the callback a timeoutSec of 0.
        /// </summary>
        public byte[] Call(Guid callerTerminalId, Guid destinationTerminalId, string pluginName, string operationName,
            byte[] data)
        {
            ExternalOperationTarget target;
            lock (_lock)
            {
                if (!_operations.TryGetValue((destinationTerminalId, pluginName, operationName), out target))
                {
                    throw new InvalidOperationException(
                        $"No operation {pluginName}.{operationName} is registered on terminal {destinationTerminalId}");
                }
            }

            // Outside the lock: the operation may call other operations.
            return target.Invoke(data, operationName, 0, callerTerminalId);
        }

        /// <summary>
        /// Lives as long as its AppDomain.
        /// </summary>
        public override object InitializeLifetimeService() => null;
    }

    /// <summary>
    /// An external operation's callback, in the AppDomain of the terminal that registered it.
    /// </summary>
    public sealed class ExternalOperationTarget : MarshalByRefObject
    {
        private readonly Func<(byte[] data, string operationName, int timeoutSec, Guid callerTerminalId), byte[]> _callback;

        public ExternalOperationTarget(Func<(byte[] data, string operationName, int timeoutSec, Guid callerTerminalId), byte[]> callback)
        {
            _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        }

        public byte[] Invoke(byte[] data, string operationName, int timeoutSec, Guid callerTerminalId)
        {
            return _callback((data, operationName, timeoutSec, callerTerminalId));
        }

        public override object InitializeLifetimeService() => null;
    }
}
