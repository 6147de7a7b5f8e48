/*
 * Reads one custom attribute of a given type from an assembly, by default the executing one, and
 * returns null when the assembly carries none.
 */
using System;
using System.Reflection;
using DorlaTor.Core.NamedPipesIpc;
using System.Linq;

namespace App.AssemblyAttributes
{
    class AssemblyAttributeReader
    {
        internal static TAttribute GetAttribute<TAttribute>() where TAttribute : Attribute
        {
            return GetAttributeFromAssembly<TAttribute>(Assembly.GetExecutingAssembly());
        }

        internal static TAttribute GetAttributeFromAssembly<TAttribute>(Assembly assembly)
            where TAttribute : Attribute
        {
            var attributes = assembly.GetCustomAttributes(typeof(TAttribute), true);
            if (attributes == null || attributes.Length == 0)
            {
                return default(TAttribute);
            }
            // Inherited attributes are included in the search, and when several match only the
            // first that reflection returns is used.
            return (TAttribute)attributes.First();
        }
    }
}
