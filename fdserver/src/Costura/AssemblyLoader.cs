/*
 * Resolves assembly requests that the runtime cannot satisfy on its own by serving them from
 * manifest resources embedded in the executing assembly. Attach subscribes ResolveAssembly to the
 * current AppDomain's AssemblyResolve event. Each request is answered first from assemblies
 * already loaded, then from a resource found by lowercase name (prefixed with the culture for
 * satellite assemblies) in the tables the static constructor fills. Resources whose names end in
 * ".compressed" are inflated with Deflate into memory, and a matching symbol resource is loaded
 * with the image when the symbol table lists one. Names that resolve to nothing are remembered, so
 * later requests with the same name return null at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because the resolve handler runs on whichever thread triggers the
        /// load.
        /// </summary>
        private static object nullCacheLock;
        /// <summary>
        /// Keyed by the full display name from ResolveEventArgs.Name. A key is added only after
        /// both the loaded-assembly scan and the resource lookup have failed, and only the key's
        /// presence is ever checked.
        /// </summary>
        private static Dictionary<string, bool> nullCache;
        /// <summary>
        /// Maps a lowercase simple name, prefixed with the culture name and a dot for satellites,
        /// to its resource name, e.g. "log4net" maps to "costura.log4net.dll.compressed".
        /// </summary>
        private static Dictionary<string, string> assemblyNames;
        /// <summary>
        /// Uses the same keys as assemblyNames but points to symbol resources, and only some
        /// assemblies have an entry. A missing entry means the image is loaded without symbols.
        /// </summary>
        private static Dictionary<string, string> symbolNames;
        /// <summary>
        /// Stays 0 until Attach runs, then becomes 1. It is swapped atomically, so the handler is
        /// subscribed at most once.
        /// </summary>
        private static int isAttached;

        /// <summary>
        /// Maps a null culture to an empty string, so a null culture and the neutral culture
        /// compare equal in ReadExistingAssembly.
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
        /// Returns the first loaded assembly whose simple name and culture name both match,
        /// ignoring case. Version and public key token are not compared, so a loaded version 1.0
        /// satisfies a request for version 2.0.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in currentAssemblies)
            {
                var assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0, which marks the end of the source.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        private static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            // Only names ending in ".compressed" are inflated. Both source streams are disposed on
            // return, so the content is copied into memory and rewound to position 0 first. A
            // missing resource (a symbol file the table names but the package lacks) gives null.
            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullName))
                {
                    if (stream == null)
                        return null;
                    using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                    {
                        var ms = new MemoryStream();
                        CopyTo(compressStream, ms);
                        ms.Position =0;
                        return ms;
                    }
                }
            }
            return executingAssembly.GetManifestResourceStream(fullName);
        }
        /// <summary>
        /// Returns null both when the name has no table entry and when the named resource is
        /// absent.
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

        /// <summary>
        /// Sizes the buffer from Length, so the stream must support it; the MemoryStream returned
        /// for compressed resources does.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Builds the table key, e.g. culture "de" with the name "PdfSharp.resources" gives
            // "de.pdfsharp.resources", which matches an entry added in the static constructor.
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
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
            // Looked up only after the image is found. Both streams are disposed before
            // Assembly.Load, which is fine because their bytes are already in arrays.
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
        /// Handler for AppDomain.AssemblyResolve. The lock is held only around the cache check and
        /// the cache write, not during the lookup or the load.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var name = new AssemblyName(e.Name);

            // Checked before the resources, so an assembly already in the domain (e.g. one loaded
            // by an earlier call of this handler) is reused rather than loaded a second time from
            // bytes.
            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            if (assembly == null)
            {
                // The name is cached as unresolvable before the retargetable case is tried, so the
                // cache entry exists whatever that load returns.
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }
                // Retargetable names get one more try through the normal loader by AssemblyName.
                // Any other name returns null, and the runtime then reports the load failure.
                if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // This is needed to load retargetable assemblies
                    // See http://blogs.msdn.com/b/suzcook/archive/2003/05/29/57143.aspx
                    return Assembly.Load(name);
                }
            }
            return assembly;
        }

        /// <summary>
        /// Fills both tables before any member runs. Keys are lowercase and culture-prefixed for
        /// satellites, matching what ReadFromEmbeddedResources builds. Because Add throws on a
        /// duplicate key, a repeated key would make type initialization fail.
        /// </summary>
        static AssemblyLoader()
        {
            nullCacheLock = new object();
            nullCache = new Dictionary<string, bool>();
            assemblyNames = new Dictionary<string, string>();
            symbolNames = new Dictionary<string, string>();
            assemblyNames.Add("de.pdfsharp.charting.resources", "costura.de.pdfsharp.charting.resources.dll.compressed");
            assemblyNames.Add("de.pdfsharp.resources", "costura.de.pdfsharp.resources.dll.compressed");
            assemblyNames.Add("dms.common", "costura.dms.common.dll.compressed");
            assemblyNames.Add("dms.common.office", "costura.dms.common.office.dll.compressed");
            symbolNames.Add("dms.common.office", "costura.dms.common.office.pdb.compressed");
            symbolNames.Add("dms.common", "costura.dms.common.pdb.compressed");
            assemblyNames.Add("dms.fleck", "costura.dms.fleck.dll.compressed");
            symbolNames.Add("dms.fleck", "costura.dms.fleck.pdb.compressed");
            assemblyNames.Add("dms.naps2", "costura.dms.naps2.dll.compressed");
            symbolNames.Add("dms.naps2", "costura.dms.naps2.pdb.compressed");
            assemblyNames.Add("documentformat.openxml", "costura.documentformat.openxml.dll.compressed");
            assemblyNames.Add("interop.wia", "costura.interop.wia.dll.compressed");
            assemblyNames.Add("pridarix", "costura.pridarix.dll.compressed");
            symbolNames.Add("pridarix", "costura.pridarix.pdb.compressed");
            assemblyNames.Add("log4net", "costura.log4net.dll.compressed");
            assemblyNames.Add("microsoft.toolkit.uwp.notifications", "costura.microsoft.toolkit.uwp.notifications.dll.compressed");
            symbolNames.Add("microsoft.toolkit.uwp.notifications", "costura.microsoft.toolkit.uwp.notifications.pdb.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("belmeto.commandline", "costura.belmeto.commandline.dll.compressed");
            symbolNames.Add("belmeto.commandline", "costura.belmeto.commandline.pdb.compressed");
            assemblyNames.Add("belmeto.console", "costura.belmeto.console.dll.compressed");
            symbolNames.Add("belmeto.console", "costura.belmeto.console.pdb.compressed");
            assemblyNames.Add("belmeto", "costura.belmeto.dll.compressed");
            symbolNames.Add("belmeto", "costura.belmeto.pdb.compressed");
            assemblyNames.Add("belmeto.toast", "costura.belmeto.toast.dll.compressed");
            symbolNames.Add("belmeto.toast", "costura.belmeto.toast.pdb.compressed");
            assemblyNames.Add("belmeto.ui", "costura.belmeto.ui.dll.compressed");
            symbolNames.Add("belmeto.ui", "costura.belmeto.ui.pdb.compressed");
            assemblyNames.Add("belmeto.wia", "costura.belmeto.wia.dll.compressed");
            symbolNames.Add("belmeto.wia", "costura.belmeto.wia.pdb.compressed");
            assemblyNames.Add("pdfsharp.charting", "costura.pdfsharp.charting.dll.compressed");
            assemblyNames.Add("pdfsharp", "costura.pdfsharp.dll.compressed");
            assemblyNames.Add("system.io.packaging", "costura.system.io.packaging.dll.compressed");
            assemblyNames.Add("system.valuetuple", "costura.system.valuetuple.dll.compressed");
            assemblyNames.Add("zxing", "costura.zxing.dll.compressed");
            symbolNames.Add("zxing", "costura.zxing.pdb.compressed");
            assemblyNames.Add("zxing.presentation", "costura.zxing.presentation.dll.compressed");
            symbolNames.Add("zxing.presentation", "costura.zxing.presentation.pdb.compressed");
        }

        /// <summary>
        /// Can be called any number of times. Only the call that flips isAttached from 0 to 1
        /// subscribes the handler.
        /// </summary>
        public static void Attach()
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
