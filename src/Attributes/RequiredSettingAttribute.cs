namespace Resto.Front.Api.SzamlazzInvocePlugin.Attributes
{
    using System;

    /// <summary>
    /// Marks a string setting that must not be empty or whitespace.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class RequiredSettingAttribute : Attribute
    {
    }
}
