// Part of the stand-in of the POS front's plugin API (Resto.Front.Api): terminals and their group.
namespace Resto.Front.Api.Data.Organization
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    public interface ITerminal
    {
        Guid Id { get; }

        string Name { get; }
    }

    /// <summary>
    /// The terminals that work together, one of them the main terminal.
    /// </summary>
    public interface ITerminalsGroup
    {
        /// <summary>
        /// Null when the group has no main terminal.
        /// </summary>
        ITerminal MainTerminal { get; }

        IReadOnlyList<ITerminal> Terminals { get; }
    }

    public interface IHostTerminalSettings
    {
        CultureInfo Culture { get; }

        CultureInfo UICulture { get; }
    }
}
