// Stand-in for BepInEx's AcceptableValueRange: a setting kept between a minimum and a maximum.
using System;
using System.Globalization;

namespace BepInEx.Configuration;

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }

    /// <summary>
    /// Takes any pair, unlike BepInEx, which throws unless the minimum is below the maximum.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override string ToDescriptionString() =>
        string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
}
