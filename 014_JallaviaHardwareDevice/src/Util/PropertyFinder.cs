/*
 * Returns the first public property that satisfies the predicate. It searches the object's runtime
 * type first, then each implemented interface, which also covers explicitly implemented interface
 * properties. If nothing matches it throws, and the name is used only in that message. A null
 * object fails at GetType.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Jallavia.Hardware.Device.Util
{
    public static class PropertyFinder
    {
        public static PropertyInfo FindProperty(object obj, Predicate<PropertyInfo> match, string name = null)
        {
            var type = obj.GetType();
            foreach (var prop in type.GetProperties())
            {
                if (match(prop))
                { return prop; }
            }
            // Try base interfaces
            foreach (var iface in type.GetInterfaces())
            {
                foreach (var prop in iface.GetProperties())
                {
                    if (match(prop))
                    { return prop; }
                }
            }
            if (name != null)
            {
                throw new Exception("Could not find property from name: " + name);
            }
            throw new Exception("Could not find property matching the given condition.");
        }

    }
}
