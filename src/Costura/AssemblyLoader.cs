/*
 * Resolves assemblies the runtime cannot find. A request is answered first from an assembly
 * already loaded in the current AppDomain with the same simple name and culture. Failing that, it
 * is loaded from manifest resources of the executing assembly, decompressed when the resource name
 * ends in ".zip", together with symbols when a symbol resource is mapped. The static constructor
 * fills the two name maps before any lookup, and Attach wires ResolveAssembly to the
 * AssemblyResolve event. Names that fail the resource lookup are remembered, so later requests for
 * them return null at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// Used as a concurrent set of full requested names that were not found in resources; the
        /// bool value is never read. Keys use the default ordinal comparison, so the exact string
        /// passed in must repeat for a cache hit.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> nullCache = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Maps a lowercase simple name, optionally prefixed by a culture as built in
        /// ReadFromEmbeddedResources, to its embedded resource name.
        /// </summary>
        static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Same keys as assemblyNames, but only for some entries; a name missing here makes its
        /// assembly load without symbols.
        /// </summary>
        static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each name can be registered only once.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("dynamicjson", "costura.dynamicjson.dll.zip");
            assemblyNames.Add("microsoft.practices.servicelocation", "costura.microsoft.practices.servicelocation.dll.zip");
            symbolNames.Add("microsoft.practices.servicelocation", "costura.microsoft.practices.servicelocation.pdb.zip");
            assemblyNames.Add("microsoft.practices.unity.configuration", "costura.microsoft.practices.unity.configuration.dll.zip");
            assemblyNames.Add("microsoft.practices.unity", "costura.microsoft.practices.unity.dll.zip");
            assemblyNames.Add("obsadex.cloudservices.secureapi", "costura.obsadex.cloudservices.secureapi.dll.zip");
            symbolNames.Add("obsadex.cloudservices.secureapi", "costura.obsadex.cloudservices.secureapi.pdb.zip");
            assemblyNames.Add("obsadex.dependencyinjection", "costura.obsadex.dependencyinjection.dll.zip");
            symbolNames.Add("obsadex.dependencyinjection", "costura.obsadex.dependencyinjection.pdb.zip");
        }

        public static Assembly ResolveAssembly(string assemblyName)
        {
            // A previous failure short-circuits the whole lookup, including the retargetable
            // fallback below.
            if (nullCache.ContainsKey(assemblyName))
            {
                return null;
            }

            var requestedAssemblyName = new AssemblyName(assemblyName);

            // Matching ignores version and public key token, so any loaded assembly with the same
            // name and culture is reused.
            var assembly = ReadExistingAssembly(requestedAssemblyName);
            if (assembly != null)
            {
                return assembly;
            }

            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                // The name is cached before the fallback runs, so Assembly.Load for a retargetable
                // name is tried only on the first request.
                nullCache.TryAdd(assemblyName, true);

                // Flags must equal Retargetable exactly; a name that also carries other flags
                // skips this fallback.
                if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }


        /// <summary>
        /// Maps a null culture to an empty string; the invariant culture also has an empty Name, so
        /// null and invariant compare as equal.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Returns the first loaded assembly whose name and culture match without regard to case,
        /// or null if none does.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var assembly in loadedAssemblies)
            {
                var assemblyName = assembly.GetName();

                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase)
                    &&
                    string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies in fixed-size chunks until Read returns 0, which marks the end of the source.
        /// </summary>
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, count);
            }
        }

        /// <summary>
        /// The resource is fully decompressed into memory and rewound to position 0, so the caller
        /// gets a seekable stream that starts at the beginning; the caller owns and must dispose
        /// it.
        /// </summary>
        static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            if (fullname.EndsWith(".zip"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullname))
                using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);

                    memStream.Position = 0;
                    return memStream;
                }
            }

            // Resources without the ".zip" suffix are returned as stored.
            return executingAssembly.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// Returns null when the name has no entry in the map, which callers treat as "not
        /// embedded".
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            if (resourceNames.TryGetValue(name, out var resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// The buffer is sized from Length, so the stream must be seekable, as the memory streams
        /// from LoadStream are.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Example: "Foo.Resources, Culture=de-DE" gives the key "de-DE.foo.resources"; only
            // the simple name is lowercased, not the culture prefix.
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, name);
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, name))
            {
                if (stream == null)
                {
                    // An unmapped assembly returns null here before any symbol lookup is tried.
                    return null;
                }
                assemblyData = ReadStream(stream);
            }
            // Symbols are optional; without a mapped symbol resource the assembly is loaded from
            // its bytes alone.
            using (var stream = LoadStream(symbolNames, name))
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
        /// Attach to the AssemblyResolve event here
        /// </summary>
        public static void Attach()
        {
            // Each call adds another handler, so this should be called once, before any embedded
            // assembly is first needed.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => ResolveAssembly(e.Name);
        }
    }
}
