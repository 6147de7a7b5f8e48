using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DorlaTor.Core.Misc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.NamedPipesIpc
{
    /// <summary>
    /// JSON of the pipe. Values are written against the type the interface declares, so a type
    /// name ($type) is written only where the value's type differs from it, and every such name
    /// passes IpcSerializationBinder in both directions.
    /// </summary>
    internal static class IpcSerializer
    {
        private static readonly JsonSerializer ValueSerializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new IpcSerializationBinder(),
            DateParseHandling = DateParseHandling.None
        });

        private static readonly JsonSerializerSettings MessageSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            DateParseHandling = DateParseHandling.None
        };

        public static string SerializeMessage(IpcMessage message)
        {
            return JsonConvert.SerializeObject(message, MessageSettings);
        }

        public static IpcMessage DeserializeMessage(string json)
        {
            return JsonConvert.DeserializeObject<IpcMessage>(json, MessageSettings);
        }

        public static string GetSubType(Type interfaceType, string methodName)
        {
            return interfaceType.FullName + "." + methodName;
        }

        public static void SplitSubType(string subType, out string interfaceName, out string methodName)
        {
            int dot = subType?.LastIndexOf('.') ?? -1;
            interfaceName = dot < 0 ? string.Empty : subType.Substring(0, dot);
            methodName = dot < 0 ? subType : subType.Substring(dot + 1);
        }

        /// <summary>
        /// The method of the interface (or of an interface it extends) with this name that takes
        /// this number of arguments, the parameters past them being optional (as a call that
        /// leaves out an optional argument sends it); the one with the fewest parameters first;
        /// null when there is none.
        /// </summary>
        public static MethodInfo FindMethod(Type interfaceType, string methodName, int argumentCount)
        {
            return new[] { interfaceType }.Concat(interfaceType.GetInterfaces())
                .SelectMany(type => type.GetMethods())
                .Where(method => method.Name == methodName && method.GetParameters().Length >= argumentCount
                    && method.GetParameters().Skip(argumentCount).All(parameter => parameter.IsOptional))
                .OrderBy(method => method.GetParameters().Length)
                .FirstOrDefault();
        }

        public static string SerializeArguments(MethodInfo method, object[] arguments)
        {
            var argumentTokens = new JArray();
            var parameters = method?.GetParameters();
            for (int i = 0; i < (arguments?.Length ?? 0); i++)
            {
                argumentTokens.Add(ToToken(arguments[i], parameters?[i].ParameterType ?? typeof(object)));
            }
            return argumentTokens.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static JArray ParseArguments(string content)
        {
            return (JArray)Parse(content) ?? new JArray();
        }

        public static object[] DeserializeArguments(MethodInfo method, JArray array)
        {
            var parameters = method.GetParameters();
            var arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                arguments[i] = i >= array.Count && parameters[i].HasDefaultValue
                    ? parameters[i].DefaultValue
                    : FromToken(i < array.Count ? array[i] : null, parameters[i].ParameterType);
            }
            return arguments;
        }

        public static string SerializeValue(object value, Type declaredType)
        {
            return ToToken(value, declaredType).ToString(Newtonsoft.Json.Formatting.None);
        }

        public static object DeserializeValue(string content, Type type)
        {
            return FromToken(Parse(content), type);
        }

        private static JToken ToToken(object value, Type declaredType)
        {
            if (value == null)
            {
                return JValue.CreateNull();
            }
            using (var writer = new JTokenWriter())
            {
                ValueSerializer.Serialize(writer, value, declaredType);
                return writer.Token;
            }
        }

        private static object FromToken(JToken token, Type type)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            }
            return token.ToObject(type, ValueSerializer);
        }

        private static JToken Parse(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return null;
            }
            using (var reader = new JsonTextReader(new StringReader(content)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }
    }
}
