/*
 * Lets the runtime find assemblies that ship as manifest resources by hooking the AppDomain
 * AssemblyResolve event. Each request first checks a cache of names that failed before, then the
 * assemblies already loaded in the domain, then this assembly's resources, which are
 * deflate-decompressed when the resource name ends in ".compressed". The name maps are filled in
 * the static constructor and only read afterwards. Attach must run before the first failed load;
 * later calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

// ReSharper disable CheckNamespace
// ReSharper disable InconsistentNaming
namespace Costura
// ReSharper restore InconsistentNaming
// ReSharper restore CheckNamespace
{
    static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache only, because resolve events can arrive on several threads.
        /// </summary>
        private static readonly object nullCacheLock = new object();
        /// <summary>
        /// Keys are the full requested names exactly as given in e.Name, and entries are only ever
        /// added, so a name that failed once returns null for the rest of the domain's life.
        /// </summary>
        private static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps a lowercase simple name, prefixed with "culture." for non-neutral cultures, to a
        /// manifest resource name.
        /// </summary>
        private static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same key form; nothing adds to it here, so lookups find nothing and assemblies
        /// load without symbols.
        /// </summary>
        private static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// An int, not a bool, because Interlocked.Exchange works on int; 0 means not attached and
        /// 1 means attached.
        /// </summary>
        private static int isAttached;

        static AssemblyLoader()
        {
            // The key is the form ReadFromEmbeddedResources builds for a neutral request named
            // Nefarius.ViGEmClient in any casing; the ".compressed" suffix sends it through
            // deflate.
            assemblyNames.Add("nefarius.vigemclient", "costura.nefarius.vigemclient.dll.compressed");
        }


        /// <summary>
        /// Maps null to "" so that a missing culture and the neutral culture (Name "") compare
        /// equal.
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
        /// Matches on name and culture only, ignoring version and key token, so the first loaded
        /// assembly with that name wins; null if none.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var an = a.GetName();
                if (String.Equals(an.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && String.Equals(CultureToString(an.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return a;
                }
            }

            return null;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A compressed resource is fully inflated into a MemoryStream rewound to 0, so the caller
        /// gets a seekable stream with a Length after the resource and deflate streams are
        /// disposed.
        /// </summary>
        private static Stream LoadStream(string fullname)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            
            if (fullname.EndsWith(".compressed"))
            {
                using (var compressedStream = thisAssembly.GetManifestResourceStream(fullname))
#pragma warning disable IDISP013 // Await in using.
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
#pragma warning restore IDISP013 // Await in using.
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;

                    return memStream;
                }
            }

            return thisAssembly.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// Returns null when the name has no entry, so callers treat an unmapped name like a
        /// missing resource.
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
            // Sizes the buffer from Length, so the stream must be seekable, as both LoadStream
            // results are.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // For example, "Nefarius.ViGEmClient, Culture=neutral" gives "nefarius.vigemclient",
            // while culture de-DE would give "de-DE.nefarius.vigemclient" with the culture name
            // left uncased.
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = String.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyName);
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                // A null result here lets ResolveAssembly cache the name as unresolvable.
                if (stream == null)
                {
                    return null;
                }

                // ReSharper disable once PossibleNullReferenceException
                assemblyData = ReadStream(stream);
            }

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
        /// Order matters: the failure cache, then the loaded assemblies, then the resources, then
        /// the retargetable fallback.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            // The lock is held only for the cache check, so lookup and loading run outside it.
            lock(nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);
            // Returning an assembly that is already loaded avoids loading a second copy from
            // bytes.
            var existing = ReadExistingAssembly(requestedAssemblyName);
            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                // The name is cached before the retargetable attempt, so a later request for it
                // returns null even if that attempt succeeds.
                lock(nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                // Needs exact equality, so names that carry other flags besides Retargetable skip
                // this branch.
                if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
                {
                    // This is needed to load retargetable assemblies
                    // See https://blogs.msdn.microsoft.com/junfeng/2006/02/08/assemblyname-proper-way-to-clone-an-assemblyname-or-how-to-make-retargetable-assemblies-work/
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        public static void Attach()
        {
            // Exchange stores 1 and returns the old value, so only the first caller, on any
            // thread, subscribes the handler.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
