/*
 * Text parameter named type; Object is true for any value except Pixels, compared ignoring case,
 * including the empty default.
 */
namespace Jallavia.Breeze.Api.RealTime.Descriptor.Parameter
{
    public class TypeParameter : TextParameter
    {
        public TypeParameter() : base("type", "")
        {
        }

        public bool Object => !ValueStr.Equals("Pixels", System.StringComparison.CurrentCultureIgnoreCase);
    }
}
