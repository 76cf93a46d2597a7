namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Time
{
    using System;

    /// <summary>
    /// The current time, behind an interface so that it can be replaced.
    /// </summary>
    internal interface IClock
    {
        /// <summary>
        /// The local time of the terminal.
        /// </summary>
        DateTime Now { get; }

        DateTime UtcNow { get; }
    }
}
