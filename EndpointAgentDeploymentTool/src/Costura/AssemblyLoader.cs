/*
 * Loads referenced assemblies from resources embedded in this assembly when normal probing fails.
 * Attach hooks AppDomain.AssemblyResolve so each failed lookup goes to ResolveAssembly.
 * ResolveAssembly checks a cache of names already known to be missing, then assemblies already
 * loaded, then the embedded resources. Resource names ending in ".zip" hold deflate-compressed
 * bytes that are expanded in memory. A matching symbols resource, if present, is loaded together
 * with the assembly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// Full names that could not be found in the embedded resources; later requests for them
        /// return null straight away.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> nullCache = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Keys are lower-case simple assembly names, with a culture name in front for satellite
        /// assemblies; values are manifest resource names. symbolNames uses the same keys for
        /// symbol files.
        /// </summary>
        private static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            assemblyNames.Add("adscan.common", "costura.adscan.common.dll.zip");
            symbolNames.Add("adscan.common", "costura.adscan.common.pdb.zip");
            assemblyNames.Add("adscan", "costura.adscan.dll.zip");
            assemblyNames.Add("adscan.domain", "costura.adscan.domain.dll.zip");
            symbolNames.Add("adscan.domain", "costura.adscan.domain.pdb.zip");
            symbolNames.Add("adscan", "costura.adscan.pdb.zip");
            assemblyNames.Add("bcrypt.net", "costura.bcrypt.net.dll.zip");
            assemblyNames.Add("beacon", "costura.beacon.dll.zip");
            assemblyNames.Add("common.logging.core", "costura.common.logging.core.dll.zip");
            symbolNames.Add("common.logging.core", "costura.common.logging.core.pdb.zip");
            assemblyNames.Add("common.logging", "costura.common.logging.dll.zip");
            assemblyNames.Add("common.logging.log4net1215", "costura.common.logging.log4net1215.dll.zip");
            symbolNames.Add("common.logging.log4net1215", "costura.common.logging.log4net1215.pdb.zip");
            symbolNames.Add("common.logging", "costura.common.logging.pdb.zip");
            assemblyNames.Add("dapper", "costura.dapper.dll.zip");
            assemblyNames.Add("dramerex.business", "costura.dramerex.business.dll.zip");
            symbolNames.Add("dramerex.business", "costura.dramerex.business.pdb.zip");
            assemblyNames.Add("dramerex.domain", "costura.dramerex.domain.dll.zip");
            symbolNames.Add("dramerex.domain", "costura.dramerex.domain.pdb.zip");
            assemblyNames.Add("dramerex.migration", "costura.dramerex.migration.dll.zip");
            symbolNames.Add("dramerex.migration", "costura.dramerex.migration.pdb.zip");
            assemblyNames.Add("entityframework", "costura.entityframework.dll.zip");
            assemblyNames.Add("entityframework.sqlserver", "costura.entityframework.sqlserver.dll.zip");
            assemblyNames.Add("log4net", "costura.log4net.dll.zip");
            assemblyNames.Add("lukeskywalker.ipnetwork", "costura.lukeskywalker.ipnetwork.dll.zip");
            assemblyNames.Add("bribetro", "costura.bribetro.dll.zip");
            assemblyNames.Add("mbremoteexec", "costura.mbremoteexec.dll.zip");
            symbolNames.Add("mbremoteexec", "costura.mbremoteexec.pdb.zip");
            assemblyNames.Add("microsoft.visualstudio.qualitytools.unittestframework", "costura.microsoft.visualstudio.qualitytools.unittestframework.dll.zip");
            assemblyNames.Add("nebulacommunication", "costura.nebulacommunication.dll.zip");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.zip");
            assemblyNames.Add("secureblackbox", "costura.secureblackbox.dll.zip");
            assemblyNames.Add("secureblackbox.sftp", "costura.secureblackbox.sftp.dll.zip");
            assemblyNames.Add("secureblackbox.sftpcommon", "costura.secureblackbox.sftpcommon.dll.zip");
            assemblyNames.Add("secureblackbox.sshclient", "costura.secureblackbox.sshclient.dll.zip");
            assemblyNames.Add("secureblackbox.sshcommon", "costura.secureblackbox.sshcommon.dll.zip");
            assemblyNames.Add("siriusclient", "costura.siriusclient.dll.zip");
            symbolNames.Add("siriusclient", "costura.siriusclient.pdb.zip");
        }

        /// <summary>
        /// Maps a null culture to "", so a null culture and an empty culture name compare as equal.
        /// </summary>
        static string CultureToString(System.Globalization.CultureInfo culture)
        {
            if (culture == null)
                return "";

            return culture.Name;
        }

        /// <summary>
        /// Returns the first loaded assembly whose name and culture match, ignoring case. Version
        /// and public key are not compared.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var loadedAssembly in loadedAssemblies)
            {
                var loadedAssemblyName = loadedAssembly.GetName();
                if (string.Equals(loadedAssemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(loadedAssemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return loadedAssembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies in 81,920-byte chunks until Read returns 0.
        /// </summary>
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
                destination.Write(buffer, 0, read);
        }

        private static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            // A ".zip" name means deflate-compressed content. It is fully expanded into a
            // MemoryStream and rewound to position 0, because the caller needs the stream's
            // Length.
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
            // Other resources are returned as-is, or null if the resource does not exist.
            return executingAssembly.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// Returns null when the name has no entry in the map.
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            if (resourceNames.TryGetValue(name, out var resourceName))
                return LoadStream(resourceName);

            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            // The buffer is sized from the stream's Length and filled with one Read call.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Builds the lookup key. For example, "Newtonsoft.Json" gives "newtonsoft.json". For
            // culture "fr" the key would be "fr.newtonsoft.json", and no such key is in the map.
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
                assemblyName = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyName);

            byte[] assemblyRawBytes;
            using (var assemblyStream = LoadStream(assemblyNames, assemblyName))
            {
                if (assemblyStream == null)
                    return null;

                assemblyRawBytes = ReadStream(assemblyStream);
            }

            // Symbols are optional. Without them the assembly is loaded from its bytes alone.
            using (var symbolsStream = LoadStream(symbolNames, assemblyName))
            {
                if (symbolsStream != null)
                {
                    var symbolsRawBytes = ReadStream(symbolsStream);

                    return Assembly.Load(assemblyRawBytes, symbolsRawBytes);
                }
            }

            return Assembly.Load(assemblyRawBytes);
        }

        /// <summary>
        /// Lookup order: missing-name cache, already-loaded assemblies, then embedded resources. A
        /// name not found in the resources is cached as missing. Only if its flags equal
        /// Retargetable is a normal Assembly.Load tried.
        /// </summary>
        public static Assembly ResolveAssembly(string assemblyName)
        {
            if (nullCache.ContainsKey(assemblyName))
            {
                return null;
            }

            var name = new AssemblyName(assemblyName);
            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            if (assembly == null)
            {
                // The name is cached as missing before the retargetable fallback, so a later
                // request returns null even if that fallback succeeded.
                nullCache[assemblyName] = true;
                if (name.Flags == AssemblyNameFlags.Retargetable)
                {
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Must run before the first embedded assembly is needed. Each call adds one more handler.
        /// </summary>
        public static void Attach()
        {
            var currentDomain = AppDomain.CurrentDomain;

            currentDomain.AssemblyResolve += (s, e) => ResolveAssembly(e.Name);
        }
    }
}
