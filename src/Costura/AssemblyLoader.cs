/*
 * Loads dependent assemblies that are embedded as deflate-compressed manifest resources. Attach
 * hooks AppDomain.AssemblyResolve. ResolveAssembly first checks a cache of known misses, then the
 * assemblies already loaded, matched by name and culture. After that it looks up embedded
 * resources through lowercase name maps filled by the static constructor, loading symbols
 * alongside when a map entry exists. Misses are cached; the name maps are only read after the
 * static constructor, while the miss cache is guarded by a lock.
 */
namespace Costura
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;

    static class AssemblyLoader
    {
        /// <summary>
        /// Keyed by the full requested name string, so the same simple name with a different
        /// version string is a separate entry. Accessed only under its own lock.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps a lowercase simple name, prefixed with the culture for satellites, to a resource
        /// name; a ".zip" suffix means the data is deflate-compressed.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Only some assemblies have symbols, so a missing entry just means loading without them.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Keys must be lowercase because ReadFromEmbeddedResources lowercases the requested name
        /// before the lookup.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("awssdk.core", "costura.awssdk.core.dll.zip");
            assemblyNames.Add("awssdk.directoryservice", "costura.awssdk.directoryservice.dll.zip");
            assemblyNames.Add("awssdk.ec2messaging", "costura.awssdk.ec2messaging.dll.zip");
            assemblyNames.Add("awssdk.s3", "costura.awssdk.s3.dll.zip");
            assemblyNames.Add("awssdk.simplesystemsmanagement", "costura.awssdk.simplesystemsmanagement.dll.zip");
            assemblyNames.Add("common.logging", "costura.common.logging.dll.zip");
            assemblyNames.Add("ec2config.common", "costura.ec2config.common.dll.zip");
            symbolNames.Add("ec2config.common", "costura.ec2config.common.pdb.zip");
            assemblyNames.Add("ec2config.ec2consolelogger", "costura.ec2config.ec2consolelogger.dll.zip");
            symbolNames.Add("ec2config.ec2consolelogger", "costura.ec2config.ec2consolelogger.pdb.zip");
            assemblyNames.Add("ec2config.plugin", "costura.ec2config.plugin.dll.zip");
            assemblyNames.Add("ec2config.plugin.internal", "costura.ec2config.plugin.internal.dll.zip");
            symbolNames.Add("ec2config.plugin.internal", "costura.ec2config.plugin.internal.pdb.zip");
            symbolNames.Add("ec2config.plugin", "costura.ec2config.plugin.pdb.zip");
            assemblyNames.Add("ec2config.plugin.tools", "costura.ec2config.plugin.tools.dll.zip");
            symbolNames.Add("ec2config.plugin.tools", "costura.ec2config.plugin.tools.pdb.zip");
            assemblyNames.Add("ec2configlibrary", "costura.ec2configlibrary.dll.zip");
            symbolNames.Add("ec2configlibrary", "costura.ec2configlibrary.pdb.zip");
            assemblyNames.Add("fluentcommandlineparser", "costura.fluentcommandlineparser.dll.zip");
            assemblyNames.Add("heijden.dns", "costura.heijden.dns.dll.zip");
            assemblyNames.Add("icsharpcode.sharpziplib", "costura.icsharpcode.sharpziplib.dll.zip");
            assemblyNames.Add("interop.netfwtypelib", "costura.interop.netfwtypelib.dll.zip");
            assemblyNames.Add("jetbrains.annotations", "costura.jetbrains.annotations.dll.zip");
            assemblyNames.Add("log4net", "costura.log4net.dll.zip");
            assemblyNames.Add("microsoft.practices.enterpriselibrary.common", "costura.microsoft.practices.enterpriselibrary.common.dll.zip");
            assemblyNames.Add("microsoft.practices.enterpriselibrary.validation", "costura.microsoft.practices.enterpriselibrary.validation.dll.zip");
            assemblyNames.Add("microsoft.practices.servicelocation", "costura.microsoft.practices.servicelocation.dll.zip");
            assemblyNames.Add("microsoft.practices.unity.configuration", "costura.microsoft.practices.unity.configuration.dll.zip");
            assemblyNames.Add("microsoft.practices.unity", "costura.microsoft.practices.unity.dll.zip");
            assemblyNames.Add("microsoft.practices.unity.interception", "costura.microsoft.practices.unity.interception.dll.zip");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.zip");
            assemblyNames.Add("quartz", "costura.quartz.dll.zip");
            assemblyNames.Add("smartthreadpool", "costura.smartthreadpool.dll.zip");
            assemblyNames.Add("system.threading", "costura.system.threading.dll.zip");
        }

        static string CultureToString(CultureInfo culture)
        {
            // A null culture maps to "", so a neutral request matches a neutral loaded assembly.
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Matches by name and culture only, ignoring version, so any loaded assembly with the same
        /// name and culture is returned.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            int num;
            // Copies in 81920-byte chunks until Read returns 0.
            byte[] buffer = new byte[81920];
            while ((num = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, num);
            }
        }

        static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            // Compressed data is inflated into a MemoryStream rewound to position 0, so the caller
            // reads from the start and disposes it. Other names return the raw resource stream.
            if (fullname.EndsWith(".zip"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullname))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }
            return executingAssembly.GetManifestResourceStream(fullname);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            // Returns null when the name has no map entry, which the callers treat as "not
            // embedded".
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // The buffer is sized from the stream's Length, which the MemoryStream from LoadStream
            // provides.
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            
            // Satellite requests get a culture prefix: culture "de" with "foo.resources" looks up
            // "de.foo.resources".
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyName);
            }
            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }
            // Symbols are optional; the assembly loads with them only when a symbol resource
            // exists.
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

        public static Assembly ResolveAssembly(string assemblyName)
        {
            // The lock is held only for cache access, not during loading.
            lock (nullCache)
            {
                if (nullCache.ContainsKey(assemblyName))
                {
                    return null;
                }
            }
            var name = new AssemblyName(assemblyName);
            var existing = ReadExistingAssembly(name);
            if (existing != null)
            {
                return existing;
            }
            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            if (assembly == null)
            {
                lock (nullCache)
                {
                    // Caching the miss makes later requests for the same name return null at once.
                    nullCache[assemblyName] = true;
                }
                // Only when the flags equal Retargetable exactly does it fall back to a normal
                // Assembly.Load.
                if (name.Flags == AssemblyNameFlags.Retargetable)
                {
                    assembly = Assembly.Load(name);
                }
            }
            return assembly;
        }

        /// <summary>
        /// Stored so repeated Attach calls add the same delegate instance.
        /// </summary>
        static ResolveEventHandler resolveEventHandler;
        public static void Attach()
        {
            var currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += (resolveEventHandler ?? (resolveEventHandler = delegate (object s, ResolveEventArgs e)
            {
                return ResolveAssembly(e.Name);
            }));
        }
    }
}
