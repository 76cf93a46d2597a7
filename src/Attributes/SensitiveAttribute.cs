namespace Resto.Front.Api.SzamlazzInvocePlugin.Attributes
{
    using System;

    /// <summary>
    /// Marks a setting whose value never appears in the log: the log-safe view of the settings
    /// shows "***" in its place.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class SensitiveAttribute : Attribute
    {
    }
}
