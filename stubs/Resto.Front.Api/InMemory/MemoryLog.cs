// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): a log a host reads back.
namespace Resto.Front.Api.InMemory
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Keeps every line as "LEVEL message"; also writes it to <see cref="Output"/> when one is set.
    /// </summary>
    public sealed class MemoryLog : ILog
    {
        private readonly List<string> _lines = new List<string>();

        public TextWriter Output { get; set; }

        /// <summary>
        /// A copy of the lines written so far.
        /// </summary>
        public IReadOnlyList<string> Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            var line = level + " " + message;
            lock (_lines)
            {
                _lines.Add(line);
                Output?.WriteLine(line);
            }
        }
    }
}
