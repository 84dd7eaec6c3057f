namespace Jallavia.Breeze.Api.Util;

/**
 * This interface works in concert with the IDisposable interface. It provides a clear distinction
 * between object ownership and lifetime management for a limited resource like a pool.
 *
 * A object adopted (taken ownership) of is automatically managed (freed or returned) as when it is
 * no longer needed <br>
 * IDisposable is used to return the object to its pool
 */
public interface IMovedDisposable<U>
{
    /// <summary>
    /// Takes over ownership, after which disposal returns the object to its pool.
    /// </summary>
    U Adopt();
}
