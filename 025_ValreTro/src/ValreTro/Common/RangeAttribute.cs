using System;

namespace ValreTro.Common
{
    /// <summary>
    /// The allowed range and default value of a numeric setting.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(double minimum, double maximum, double defaultValue)
        {
            Minimum = minimum;
            Maximum = maximum;
            DefaultValue = defaultValue;
        }

        public double Minimum { get; private set; }

        public double Maximum { get; private set; }

        public double DefaultValue { get; private set; }
    }
}
