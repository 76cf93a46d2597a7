namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Time
{
    using System;

    /// <summary>
    /// The clock of the computer.
    /// </summary>
    internal sealed class SystemClock : IClock
    {
        public DateTime Now => DateTime.Now;

        public DateTime UtcNow => DateTime.UtcNow;
    }
}
