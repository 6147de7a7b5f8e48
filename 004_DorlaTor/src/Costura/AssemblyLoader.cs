/*
 * Lets the program run with its dependencies packed inside the executing assembly as manifest
 * resources, most of them deflate-compressed. Attach subscribes ResolveAssembly to the current
 * domain's AssemblyResolve event, so it runs only after the runtime's own probing has failed.
 * ResolveAssembly first returns an already loaded assembly with the same simple name and culture.
 * Otherwise it builds a lowercased, culture-prefixed key, maps it to a resource name through the
 * table filled by the static constructor, inflates that resource and loads it from bytes. Requests
 * that nothing satisfies are remembered in nullCache and answered with null from then on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// Keys are the lowercased simple name, prefixed with the culture name and a dot for
        /// satellite assemblies, and must match the key built in ReadFromEmbeddedResources exactly;
        /// values are manifest resource names.
        /// </summary>
        static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same key form as assemblyNames; when a key is present, its symbol resource is
        /// loaded together with the assembly bytes.
        /// </summary>
        static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the exact string passed to ResolveAssembly, without lowercasing; only the
        /// presence of a key is checked, the bool is never read.
        /// </summary>
        static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// A static constructor runs before the class is first used, so the table is full before
        /// any resolve request. Dictionary.Add throws on a repeated key, so each name can appear
        /// only once; the ".zip" ending of every value makes LoadStream inflate it.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("bouncycastle.crypto", "costura.bouncycastle.crypto.dll.zip");
            assemblyNames.Add("de.microsoft.expression.interactions.resources", "costura.de.microsoft.expression.interactions.resources.dll.zip");
            assemblyNames.Add("en.microsoft.expression.interactions.resources", "costura.en.microsoft.expression.interactions.resources.dll.zip");
            assemblyNames.Add("es.microsoft.expression.interactions.resources", "costura.es.microsoft.expression.interactions.resources.dll.zip");
            assemblyNames.Add("fr.microsoft.expression.interactions.resources", "costura.fr.microsoft.expression.interactions.resources.dll.zip");
            assemblyNames.Add("galasoft.mvvmlight", "costura.galasoft.mvvmlight.dll.zip");
            assemblyNames.Add("galasoft.mvvmlight.extras", "costura.galasoft.mvvmlight.extras.dll.zip");
            assemblyNames.Add("hardcodet.wpf.taskbarnotification", "costura.hardcodet.wpf.taskbarnotification.dll.zip");
            assemblyNames.Add("it.microsoft.expression.interactions.resources", "costura.it.microsoft.expression.interactions.resources.dll.zip");
            assemblyNames.Add("ja.microsoft.expression.interactions.resources", "costura.ja.microsoft.expression.interactions.resources.dll.zip");
            assemblyNames.Add("jose-jwt", "costura.jose-jwt.dll.zip");
            assemblyNames.Add("ko.microsoft.expression.interactions.resources", "costura.ko.microsoft.expression.interactions.resources.dll.zip");
            assemblyNames.Add("loggly.config", "costura.loggly.config.dll.zip");
            assemblyNames.Add("loggly", "costura.loggly.dll.zip");
            assemblyNames.Add("microsoft.expression.effects", "costura.microsoft.expression.effects.dll.zip");
            assemblyNames.Add("microsoft.expression.interactions", "costura.microsoft.expression.interactions.dll.zip");
            assemblyNames.Add("microsoft.practices.servicelocation", "costura.microsoft.practices.servicelocation.dll.zip");
            assemblyNames.Add("microsoft.windowsapicodepack", "costura.microsoft.windowsapicodepack.dll.zip");
            assemblyNames.Add("microsoft.windowsapicodepack.shell", "costura.microsoft.windowsapicodepack.shell.dll.zip");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.zip");
            assemblyNames.Add("nlog", "costura.nlog.dll.zip");
            assemblyNames.Add("dorlator.core", "costura.dorlator.core.dll.zip");
            assemblyNames.Add("simplewifi", "costura.simplewifi.dll.zip");
            assemblyNames.Add("system.io", "costura.system.io.dll.zip");
            assemblyNames.Add("system.net.http", "costura.system.net.http.dll.zip");
            assemblyNames.Add("system.net.http.extensions", "costura.system.net.http.extensions.dll.zip");
            assemblyNames.Add("system.net.http.primitives", "costura.system.net.http.primitives.dll.zip");
            assemblyNames.Add("system.net.http.webrequest", "costura.system.net.http.webrequest.dll.zip");
            assemblyNames.Add("system.runtime", "costura.system.runtime.dll.zip");
            assemblyNames.Add("system.threading.tasks", "costura.system.threading.tasks.dll.zip");
            assemblyNames.Add("system.windows.interactivity", "costura.system.windows.interactivity.dll.zip");
            assemblyNames.Add("wpfanimatedgif", "costura.wpfanimatedgif.dll.zip");
            assemblyNames.Add("zh-Hans.microsoft.expression.interactions.resources", "costura.zh-Hans.microsoft.expression.interactions.resources.dll.zip");
            assemblyNames.Add("zh-Hant.microsoft.expression.interactions.resources", "costura.zh-Hant.microsoft.expression.interactions.resources.dll.zip");
        }

        /// <summary>
        /// Mapping null to an empty name lets the comparison in ReadExistingAssembly treat a
        /// missing culture like a culture whose Name is empty, without a null check there.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
                return "";
            return culture.Name;
        }

        /// <summary>
        /// Only simple name and culture are compared, both case-insensitively, so version and
        /// public key token are ignored: a request for version 2.0 of an assembly is answered by an
        /// already loaded 1.0. This keeps a second copy of the same assembly from being loaded from
        /// bytes. The first match in GetAssemblies order wins; null means none is loaded.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                if (String.Equals(assemblyName.Name, name.Name, StringComparison.OrdinalIgnoreCase)
                    && String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.OrdinalIgnoreCase))
                    return assembly;
            }
            return null;
        }

        /// <summary>
        /// Reads in 81920-byte chunks until Read returns 0, the end-of-stream signal, and leaves
        /// the destination positioned after the last byte written.
        /// </summary>
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int bytesRead;
            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// For a name ending in ".zip" the resource is read as raw deflate data and fully inflated
        /// into a MemoryStream that the caller owns; the resource and deflate streams are disposed
        /// before returning. Any other name returns the resource stream itself, which is null when
        /// no such resource exists.
        /// </summary>
        static Stream LoadStream(string fullname)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();

            if (fullname.EndsWith(".zip"))
            {
                using (var stream = thisAssembly.GetManifestResourceStream(fullname))
                using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    MemoryStream memoryStream = new MemoryStream();
                    CopyTo(deflateStream, memoryStream);

                    // CopyTo left the position at the end; without this rewind ReadStream would
                    // read nothing and return a buffer of zeros.
                    memoryStream.Position = 0;
                    return memoryStream;
                }
            }

            return thisAssembly.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// Returns null when the table has no entry for the key, which the callers take to mean the
        /// assembly or its symbols are not embedded.
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Sizes the buffer from Length, so the stream must support Length, as the MemoryStream
        /// from LoadStream does.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // The culture part is not lowercased: a request for
            // "Microsoft.Expression.Interactions.resources, Culture=zh-Hans" becomes
            // "zh-Hans.microsoft.expression.interactions.resources", which is why those table keys
            // keep their mixed case.
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = String.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyName);
            }

            byte[] assemblyData;
            // A using statement accepts a null stream; null here means the key is not in the
            // table, so the method returns null and lets ResolveAssembly try its fallback.
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                    return null;

                assemblyData = ReadStream(stream);
            }
            
            // Symbols are optional; without them the assembly is loaded from its bytes alone.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// The order is negative cache, loaded assemblies, embedded resources, then the runtime
        /// loader for retargetable names only. A name cached as unresolved costs one dictionary
        /// lookup on each later request; the same assembly asked for with a different full-name
        /// string is searched again.
        /// </summary>
        public static Assembly ResolveAssembly(string assemblyName)
        {
            if (nullCache.ContainsKey(assemblyName))
                return null;

            var name = new AssemblyName(assemblyName);
            var existing = ReadExistingAssembly(name);
            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);

            if (assembly == null)
            {
                // Recorded before the fallback load, so that a later request with the same string
                // returns null without repeating the search, whatever Assembly.Load does next.
                nullCache.Add(assemblyName, true);
                // Flags must equal Retargetable exactly; every other unmatched name gets null,
                // which lets the runtime report the load failure.
                if (name.Flags == AssemblyNameFlags.Retargetable)
                {
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Must be called before code first touches any embedded assembly, since a failed load is
        /// resolved only through this handler. The sender is ignored and the event's full requested
        /// name is passed through.
        /// </summary>
        public static void Attach()
        {
            var currentDomain = AppDomain.CurrentDomain;

            currentDomain.AssemblyResolve += (_, e) => ResolveAssembly(e.Name);
        }
    }
}
