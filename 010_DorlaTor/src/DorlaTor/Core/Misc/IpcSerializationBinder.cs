using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Immutable;

namespace DorlaTor.Core.Misc
{
    /// <summary>
    /// Raised when the IPC binder refuses a type, in either direction.
    /// </summary>
    public sealed class IpcTypeNotAllowedException : JsonSerializationException
    {
        public IpcTypeNotAllowedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Guards the IPC pipe's polymorphic JSON deserialization.
    /// Only product types (and their element types and generic arguments) may be bound;
    /// types from any other assembly are rejected before the default binder resolves them.
    /// </summary>
    internal sealed class IpcSerializationBinder : ISerializationBinder
    {
        private static readonly ISerializationBinder _defaultBinder = new DefaultSerializationBinder();

        private static readonly ImmutableArray<string> _allowedAssemblyPrefixes =
            ImmutableArray.Create("Zenrora", "DorlaTor");

        /// <summary>
        /// Turns "Zenrora.Core, Version=..., Culture=neutral" into "Zenrora.Core"; null or blank
        /// gives an empty string, which no prefix accepts.
        /// </summary>
        private static string GetSimpleAssemblyName(string assemblyName)
        {
            if (string.IsNullOrWhiteSpace(assemblyName))
            {
                return string.Empty;
            }

            var commaIndex = assemblyName.IndexOf(',');
            var simpleName = commaIndex < 0 ? assemblyName : assemblyName.Substring(0, commaIndex);
            return simpleName.Trim();
        }

        private static bool IsProductAssembly(string simpleAssemblyName)
        {
            foreach (var prefix in _allowedAssemblyPrefixes)
            {
                // Matches the exact prefix or a dotted child, so "Zenrora.Core" passes while
                // "ZenroraEvil" does not.
                if (simpleAssemblyName.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                    simpleAssemblyName.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Recurses so List&lt;T&gt; or T[] is accepted only when T is also a product type;
        /// typeName is carried along only for the error message.
        /// </summary>
        private static void EnsureTypeIsAllowed(Type type, string typeName)
        {
            // Because this check applies to the outer type too, generic framework containers such
            // as List<T> from system assemblies are rejected here.
            var assemblyName = type.Assembly.GetName().Name ?? string.Empty;
            if (!IsProductAssembly(assemblyName))
            {
                throw new IpcTypeNotAllowedException($"Type '{typeName}' is not allowed on the IPC pipe: " +
                                                     $"'{type.FullName}' is outside the product");
            }

            if (type.HasElementType)
            {
                EnsureTypeIsAllowed(type.GetElementType(), typeName);
            }

            foreach (var genericArgument in type.GenericTypeArguments)
            {
                EnsureTypeIsAllowed(genericArgument, typeName);
            }
        }

        public Type BindToType(string assemblyName, string typeName)
        {
            var simpleAssemblyName = GetSimpleAssemblyName(assemblyName);
            // First check runs on the declared name before any assembly load, so foreign
            // assemblies are never resolved.
            if (!IsProductAssembly(simpleAssemblyName))
            {
                throw new IpcTypeNotAllowedException(
                    $"Type '{typeName}' from assembly '{simpleAssemblyName}' is not allowed on the IPC pipe");
            }

            // Resolved type is checked again because the name string alone does not reveal nested
            // generic arguments.
            var bindingResult = _defaultBinder.BindToType(assemblyName, typeName);

            // Re-validate the actual runtime type, including its element and generic argument types.
            EnsureTypeIsAllowed(bindingResult, typeName);

            return bindingResult;
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            // Outgoing messages obey the same rule, so a type that could not be read back is never
            // written.
            EnsureTypeIsAllowed(serializedType, serializedType.FullName ?? serializedType.Name);

            _defaultBinder.BindToName(serializedType, out assemblyName, out typeName);
        }
    }
}
