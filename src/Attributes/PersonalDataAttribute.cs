namespace Resto.Front.Api.SzamlazzInvocePlugin.Attributes
{
    using System;

    /// <summary>
    /// Marks a string property that holds the buyer's personal data. Its value is masked when the
    /// object is serialized for the log (see PersonalDataContractResolver); other serialization is
    /// not affected.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    internal sealed class PersonalDataAttribute : Attribute
    {
    }
}
