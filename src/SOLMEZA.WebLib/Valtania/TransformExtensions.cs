/*
 * Lets any object call value.To<T>(), which does nothing but forward to Transform.To<T>.
 */
namespace Valtania
{
    /// <summary>
    /// value.To&lt;T&gt;() for Transform.To&lt;T&gt;(value)
    /// </summary>
    public static class TransformExtensions
    {
        public static T To<T>(this object val)
        {
            return Transform.To<T>(val);
        }
    }
}
