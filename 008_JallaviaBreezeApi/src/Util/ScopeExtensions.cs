namespace Jallavia.Breeze.Api.Util
{
    public static class ScopeExtensions
    {
        /// <summary>
        /// Runs the action with the object and returns the object, e.g. (x as T)?.Also(t => ...).
        /// </summary>
        public static T Also<T>(this T obj, Action<T> action)
        {
            action(obj);
            return obj;
        }
    }
}
