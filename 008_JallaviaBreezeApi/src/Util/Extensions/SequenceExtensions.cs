/*
 * Returns array[index], or the first element when index is past the end.
 */
namespace Jallavia.Breeze.Api.Util.Extensions;

public static class SequenceExtensions
{
    public static int GetElementOrZero(this int[] array, int index)
    {
        if (index < array.Length) return array[index];

        return array[0];
    }
}
