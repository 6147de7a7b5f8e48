// Stands in for Ace's Store (not served): one instance kept per type, set by the views before their
// XAML loads so that the markup can look the view model up by its type.
using System;
using System.Collections.Generic;

namespace Ace
{
    public static class Store
    {
        private static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public static void Set<T>(T instance)
        {
            lock (instances)
            {
                instances[typeof(T)] = instance;
            }
        }
    }
}
