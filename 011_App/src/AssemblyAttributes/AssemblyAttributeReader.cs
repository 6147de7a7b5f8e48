/*
 * Reads one custom attribute of a requested type, including inherited ones, from either the
 * executing assembly or a given assembly. When none is applied, the default value is returned,
 * which is null for attribute types.
 */
using System;
using System.Linq;
using System.Reflection;

namespace AssemblyAttributes
{
    internal class AssemblyAttributeReader
    {
        internal static TAttribute GetExecutingAssemblyAttribute<TAttribute>() where TAttribute : Attribute
        {
            return GetAssemblyAttribute<TAttribute>(Assembly.GetExecutingAssembly());
        }

        internal static TAttribute GetAssemblyAttribute<TAttribute>(Assembly assembly) where TAttribute : Attribute
        {
            object[] attributes = assembly.GetCustomAttributes(typeof(TAttribute), true);
            if (attributes == null || attributes.Length == 0)
            {
                return default;
            }

            // When several matching attributes are applied, only the first element that
            // GetCustomAttributes returned is used.
            return (TAttribute)attributes.First();
        }
    }
}
