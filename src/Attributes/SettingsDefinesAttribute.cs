namespace Resto.Front.Api.SzamlazzInvocePlugin.Attributes
{
    using System;

    /// <summary>
    /// Marks a StringCollection setting made of "name - value" lines, checked by parsing it with
    /// ParseSettingsDefines.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class SettingsDefinesAttribute : Attribute
    {
    }
}
