namespace Jallavia.Breeze.Api.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// The items that are not null.
    /// </summary>
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> source) where T : class =>
        source.Where(item => item != null)!;
}
