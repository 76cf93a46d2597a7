namespace Resto.Front.Api.SzamlazzInvocePlugin.Attributes
{
    using System;

    /// <summary>
    /// Marks a string setting that must be a non-empty, well-formed path. The file or folder need
    /// not exist.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class PathSettingAttribute : Attribute
    {
    }
}
