namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

/// <summary>
/// A list that owns its items: disposing it disposes every item, the last added first.
/// </summary>
public class DisposableList<T> : List<T>, IDisposable where T : IDisposable
{
    public void Dispose()
    {
        for (var i = Count - 1; i >= 0; i--)
            this[i]?.Dispose();
        Clear();
    }
}
