namespace Jallavia.Breeze.Api.RealTime.Strategy;

/// <summary>
/// Which pixels of one line belong to a sample; Count is the number of sample pixels.
/// </summary>
public class SampleInLine
{
    private bool[] _values;

    public SampleInLine(int size)
    {
        _values = new bool[size];
    }

    public bool[] Values => _values;

    public int Size => _values.Length;

    public int Count { get; private set; }

    public bool this[int i]
    {
        get => _values[i];
        set
        {
            if (_values[i] != value)
                Count += value ? 1 : -1;
            _values[i] = value;
        }
    }

    /// <summary>
    /// Clears every pixel; the line takes the given width.
    /// </summary>
    public void UpdateSizeAndReset(int size)
    {
        if (_values.Length != size)
            _values = new bool[size];
        else
            Array.Clear(_values);
        Count = 0;
    }

    public void SetAll(bool value)
    {
        Array.Fill(_values, value);
        Count = value ? _values.Length : 0;
    }
}
