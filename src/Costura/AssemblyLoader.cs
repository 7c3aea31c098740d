/*
 * Resolves assemblies the runtime fails to find by hooking the app domain's AssemblyResolve event.
 * It answers first from assemblies already loaded, then from manifest resources of the executing
 * assembly. Attach subscribes the handler at most once. ResolveAssembly turns the requested name
 * into a lower-case key, looks it up in the assembly and symbol name tables, and loads the bytes,
 * inflating resources whose name ends in ".compressed". Names that yield nothing are remembered in
 * a lock-guarded cache, so repeated requests for them return null at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    [ExcludeFromCodeCoverage]
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Set to 1 by the first Attach call and touched only through Interlocked, so concurrent
        /// callers agree on which single call proceeds.
        /// </summary>
        static int isAttached;
        static object nullCacheLock = new object();
        /// <summary>
        /// Holds full requested names (e.Name) that resolved to nothing, keyed by the exact string,
        /// so the same assembly requested with another version is a separate entry; read and write
        /// it only under nullCacheLock.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps lower-case keys, as built by GetAssemblyResourceName, to manifest resource names;
        /// symbolNames does the same for debug symbol resources.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        public static void Attach(bool subscribe)
        {
            // Only the first call gets past here, whatever its flag, so Attach(true) after
            // Attach(false) never subscribes.
            if(Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            if (subscribe)
            {
                var current = AppDomain.CurrentDomain;
                current.AssemblyResolve += ResolveAssembly;
            }
        }

        private static string CultureToString(CultureInfo culture)
        {
            // Null becomes empty, so a missing culture compares equal to the invariant culture,
            // whose Name is also empty.
            if (culture == null) return string.Empty;
            return culture.Name;
        }

        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach(var assembly in assemblies) {
                var assemblyName = assembly.GetName();

                // Matches on simple name and culture only, ignoring case; version and public key
                // token are not compared, so any loaded version satisfies the request and the
                // first one in GetAssemblies order wins.
                if (String.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase)) {
                        return assembly;
                }
            }

            return null;
        }

        static string GetAssemblyResourceName(AssemblyName requestedAssemblyName)
        {
            string name = requestedAssemblyName.Name.ToLowerInvariant();

            // A culture-specific request is prefixed with its culture, e.g. "App.resources" with
            // culture "fr" gives "fr.app.resources"; a neutral one gives just "app.resources".
            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name)) {
                name = (CultureToString(requestedAssemblyName.CultureInfo) + "." + name).ToLowerInvariant();
            }

            return name;
        }
        
        static void CopyTo(Stream source, Stream destination)
        {
            byte[] buffer = new byte[81920];
            int read;

            while((read = source.Read(buffer, 0, buffer.Length)) != 0) {
                destination.Write(buffer, 0, read);
            }
        }

        static Stream LoadStream(string fullName)
        {
            var current = Assembly.GetExecutingAssembly();
            // Compressed resources are inflated fully into memory and rewound, so the caller gets
            // a seekable stream that outlives the disposed resource and deflate streams.
            if (fullName.EndsWith(".compressed"))
            {
                using (var gzip = current.GetManifestResourceStream(fullName))
                using (var deflate = new DeflateStream(gzip, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflate, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }

            return current.GetManifestResourceStream(fullName);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            // Returns null for an unknown key, which callers treat as not embedded.
            if (resourceNames.TryGetValue(name, out resourceName))
            {
			    return LoadStream(resourceName);
            }

            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var prefKey = GetAssemblyResourceName(requestedAssemblyName);
            byte[] assemblyData;

            using (var stream = LoadStream(assemblyNames, prefKey))
            {
                // Will return null when not found
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }

            // Symbols are optional: when a symbol entry exists, the assembly is loaded with them;
            // otherwise it is loaded from its bytes alone.
            using (var stream = LoadStream(symbolNames, prefKey))
            {
                if(stream != null)
                {
                    var assemblyRawSymbols = ReadStream(stream);

                    return Assembly.Load(assemblyData, assemblyRawSymbols);
                }
            }

            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var requestedAssemblyName = new AssemblyName(e.Name);
            
            lock(nullCacheLock)
            {
                // Returns at once for names that already failed, skipping the loaded-assembly scan
                // and the resource lookups.
                if(nullCache.ContainsKey(e.Name))
                { 
                    return null; 
                }
            }

            var existing = ReadExistingAssembly(requestedAssemblyName);
            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock(nullCacheLock)
                {
                    // The miss is recorded before the retargetable fallback below, so later
                    // requests for this exact name return null from the cache even when that
                    // fallback succeeds.
                    nullCache[e.Name] = true;
                }

                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // We were asked for a retargetable assembly load.
                    // Assume that we've been asked to retarget to the current runtime.
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }
    }
}
