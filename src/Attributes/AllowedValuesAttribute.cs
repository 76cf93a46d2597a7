namespace Resto.Front.Api.SzamlazzInvocePlugin.Attributes
{
    using System;

    /// <summary>
    /// Limits a string setting to the listed values. The comparison is exact (case-sensitive); an
    /// empty value is not checked.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class AllowedValuesAttribute : Attribute
    {
        public AllowedValuesAttribute(params string[] values)
        {
            Values = values;
        }

        public string[] Values { get; }
    }
}
