/*
 * Resolves assemblies the runtime cannot find by serving them from deflate-compressed manifest
 * resources inside the executing assembly. Attach hooks ResolveAssembly into the current
 * AppDomain's AssemblyResolve event, and does so only once. Each request is checked first against
 * a cache of earlier failures, then against assemblies already loaded in the domain. Only after
 * that is it looked up by its lower-cased simple name, with a culture prefix for satellite
 * assemblies, in the tables the static constructor fills. A found resource is inflated into memory
 * and loaded from its bytes, together with a symbol resource when one is registered.
 */
namespace Costura
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Threading;
    
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can fire on several threads at once; the other
        /// tables are written only in the static constructor.
        /// </summary>
        private static object nullCacheLock;
        
        /// <summary>
        /// Keys are full requested names, including version and token, that no resource could
        /// satisfy; only the key matters and the value is always true.
        /// </summary>
        private static Dictionary<string, bool> nullCache;
        
        /// <summary>
        /// Maps a lower-cased simple name, or a culture-prefixed one, to the manifest resource that
        /// holds its compressed image.
        /// </summary>
        private static Dictionary<string, string> assemblyNames;
        
        /// <summary>
        /// Uses the same keys as assemblyNames but points at compressed symbol resources; here only
        /// newtonsoft.json has one.
        /// </summary>
        private static Dictionary<string, string> symbolNames;
        
        /// <summary>
        /// 0 until Attach first runs, then 1; it is an int so that Interlocked.Exchange can flip it
        /// atomically.
        /// </summary>
        private static int isAttached;
        
        static AssemblyLoader()
        {
            AssemblyLoader.nullCacheLock = new object();
            AssemblyLoader.nullCache = new Dictionary<string, bool>();
            AssemblyLoader.assemblyNames = new Dictionary<string, string>();
            AssemblyLoader.symbolNames = new Dictionary<string, string>();
            AssemblyLoader.assemblyNames.Add("microsoft.csharp", "costura.microsoft.csharp.dll.compressed");
            AssemblyLoader.assemblyNames.Add("netstandard", "costura.netstandard.dll.compressed");
            AssemblyLoader.assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            AssemblyLoader.symbolNames.Add("newtonsoft.json", "costura.newtonsoft.json.pdb.compressed");
            AssemblyLoader.assemblyNames.Add("system.data.datasetextensions", "costura.system.data.datasetextensions.dll.compressed");
            AssemblyLoader.assemblyNames.Add("system.data", "costura.system.data.dll.compressed");
            AssemblyLoader.assemblyNames.Add("system.deployment", "costura.system.deployment.dll.compressed");
            AssemblyLoader.assemblyNames.Add("system", "costura.system.dll.compressed");
            AssemblyLoader.assemblyNames.Add("system.drawing", "costura.system.drawing.dll.compressed");
            AssemblyLoader.assemblyNames.Add("system.net.http", "costura.system.net.http.dll.compressed");
            AssemblyLoader.assemblyNames.Add("system.reactive", "costura.system.reactive.dll.compressed");
            AssemblyLoader.assemblyNames.Add("system.windows.forms", "costura.system.windows.forms.dll.compressed");
            AssemblyLoader.assemblyNames.Add("system.xml", "costura.system.xml.dll.compressed");
            AssemblyLoader.assemblyNames.Add("system.xml.linq", "costura.system.xml.linq.dll.compressed");
            AssemblyLoader.assemblyNames.Add("zeroconf", "costura.zeroconf.dll.compressed");
        }
        
        /// <summary>
        /// Gives a null culture the same empty name that the invariant culture reports, so a
        /// neutral request matches a neutral loaded assembly.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name and culture match
        /// case-insensitively; version and key token are ignored, so a request for any version gets
        /// whatever version is loaded. Returns null if none matches.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                AssemblyName testName = assembly.GetName();

                bool isSameCultureName = string.Equals(testName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase);
                bool isSameCultureInfo = string.Equals(CultureToString(testName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase);
                if (isSameCultureName && isSameCultureInfo)
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0, which marks the end of the stream.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            byte[] buffer = new byte[81920];
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, count);
            }
        }

        /// <summary>
        /// Names ending in .compressed are inflated completely into a new MemoryStream, so the
        /// caller gets a seekable stream with a valid Length; any other name returns the raw
        /// resource stream.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (Stream stream = thisAssembly.GetManifestResourceStream(fullName))
                using (DeflateStream deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    MemoryStream memoryStream = new MemoryStream();
                    CopyTo(deflateStream, memoryStream);
                    // Rewinds so that ReadStream starts from the first inflated byte.
                    memoryStream.Position = 0;

                    return memoryStream;
                }
            }
            else
            {
                return thisAssembly.GetManifestResourceStream(fullName);
            }
        }

        /// <summary>
        /// Returns null when the name has no entry, which ReadFromEmbeddedResources treats as not
        /// embedded.
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            // Sizes the array from Length, which the MemoryStream built for compressed resources
            // always provides.
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);

            return buffer;
        }
        
        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Keys are lower case, so the lookup ignores case: Newtonsoft.Json with no culture
            // looks up newtonsoft.json, while X requested with culture de looks up de.x.
            string assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyName);
            }

            byte[] assemblyData;
            using (Stream assemblyStream = LoadStream(assemblyNames, assemblyName))
            {
                if (assemblyStream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(assemblyStream);
            }

            // Symbols are optional; without a symbol resource the assembly is loaded from its
            // bytes alone.
            using (Stream symbolsStream = LoadStream(symbolNames, assemblyName))
            {
                if (symbolsStream != null)
                {
                    byte[] symbolData = ReadStream(symbolsStream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Handler for AppDomain.AssemblyResolve; returning null tells the runtime that resolution
        /// failed.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (AssemblyLoader.nullCacheLock)
            {
                // A name that failed before skips both the domain scan and the resource lookup.
                if (AssemblyLoader.nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            AssemblyName name = new AssemblyName(e.Name);
            // Checking loaded assemblies first avoids loading a second copy of an image that is
            // already in the domain.
            Assembly existing = ReadExistingAssembly(name);
            if (existing != null)
            {
                return existing;
            }

            Assembly assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            if (assembly == null)
            {
                lock (AssemblyLoader.nullCacheLock)
                {
                    // The key is the full requested name, so a different version of the same
                    // assembly is still tried.
                    AssemblyLoader.nullCache[e.Name] = true;
                }

                // The name is cached before this Load, so a nested AssemblyResolve for the same
                // name returns null at once instead of recursing.
                if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }

        public static void Attach()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and subscribes;
            // later calls do nothing.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
        }
    }
}
