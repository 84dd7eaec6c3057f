using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Factors;

namespace Jallavia.Breeze.Api.Entry.Samples;

/// <summary>
/// A sample's values per factor (by factor uid): a number for a property factor, the class value
/// index for a category factor.
/// </summary>
public class SampleValues
{
    private readonly Dictionary<string, float> _values = new();

    public float? GetValue(Factor factor) =>
        factor != null && _values.TryGetValue(factor.Uid, out var value) ? value : null;

    public void SetValue(Factor factor, float value) => _values[factor.Uid] = value;

    public void Clear() => _values.Clear();

    public void SetValuesIfMissing(SampleValues other)
    {
        foreach (var (uid, value) in other._values)
        {
            _values.TryAdd(uid, value);
        }
    }
}
