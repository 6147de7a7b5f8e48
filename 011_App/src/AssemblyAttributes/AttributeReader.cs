/*
 * Reads one assembly-level attribute of a given type, from the executing assembly or a supplied
 * one, and returns null when none is found.
 */
using System;
using System.Linq;

namespace AssemblyAttributes
{
    internal class AttributeReader
    {
        internal static TAttribute GetAssemblyAttribute<TAttribute>() where TAttribute : Attribute
        {
            return FindAssemblyAttribute<TAttribute>(System.Reflection.Assembly.GetExecutingAssembly());
        }

        internal static TAttribute FindAssemblyAttribute<TAttribute>(System.Reflection.Assembly assembly) where TAttribute : Attribute
        {
            object[] customAttributes = assembly.GetCustomAttributes(typeof(TAttribute), true);
            if (customAttributes == null || customAttributes.Length == 0)
                return null;

            // If several match, only the first one that reflection returns is used.
            return (TAttribute)customAttributes.First();
        }
    }
}
