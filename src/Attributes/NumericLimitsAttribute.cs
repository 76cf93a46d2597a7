namespace Resto.Front.Api.SzamlazzInvocePlugin.Attributes
{
    using System;

    /// <summary>
    /// Limits a numeric setting to [MinValue, MaxValue], both inclusive. The value is converted to
    /// double before the comparison, so the limits are doubles whatever the setting's type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class NumericLimitsAttribute : Attribute
    {
        public NumericLimitsAttribute(double min, double max)
        {
            MinValue = min;
            MaxValue = max;
        }

        public double MinValue { get; }

        public double MaxValue { get; }
    }
}
