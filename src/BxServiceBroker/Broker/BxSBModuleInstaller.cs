/*
 * Unpacks a module package held in memory into a folder of its own under Modules in the data
 * folder, then adds the module to the saved module list. The folder comes from the name in
 * package.json, and both the folder and each extracted file must lie inside Modules.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;

namespace BxServiceBroker.Broker
{
    /// <summary>
    /// Installs a module package: a zip of package.json (a ModulePackageInfo) and the module's files.
    /// </summary>
    public static class BxSBModuleInstaller
    {
        private const string PACKAGEINFOFILE = "package.json";

        /// <summary>
        /// Extracts the package into Modules/&lt;name up to its first '.'&gt;/ in the data folder,
        /// registers the module and returns its name.
        /// </summary>
        public static string InstallModule2(byte[] package)
        {
            using (ZipArchive zip = new ZipArchive(new MemoryStream(package)))
            {
                ModulePackageInfo info;
                using (StreamReader reader = new StreamReader(zip.GetEntry(PACKAGEINFOFILE).Open()))
                {
                    info = JsonConvert.DeserializeObject<ModulePackageInfo>(reader.ReadToEnd());
                }
                string modulesdir = Path.GetFullPath(Path.Combine(BrokerConfiguration.DATAFOLDER, "Modules"));
                string moduledir = Path.GetFullPath(Path.Combine(modulesdir, info.ModuleName.Split('.')[0]));
                // A rooted name fails here: /tmp/Escaped stays /tmp/Escaped, whose parent is /tmp.
                // A name starting with '.' gives Modules itself, whose parent is the data folder,
                // so it fails too.
                if (Path.GetDirectoryName(moduledir) != modulesdir) throw new InvalidDataException(String.Format("Invalid module name: {0}", info.ModuleName));
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Directory entries have an empty Name, and package.json itself is not copied.
                    if (entry.Name == "" || entry.FullName == PACKAGEINFOFILE) continue;
                    string target = Path.GetFullPath(Path.Combine(moduledir, entry.FullName));
                    // Appending the separator stops a sibling such as Modules/TestPkgX from
                    // passing the prefix test. An entry like ../Escaped.dll resolves to
                    // Modules/Escaped.dll and throws, leaving earlier entries already written and
                    // the module unregistered.
                    if (!target.StartsWith(moduledir + Path.DirectorySeparatorChar)) throw new InvalidDataException(String.Format("Invalid entry path: {0}", entry.FullName));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream source = entry.Open(), file = File.Create(target))
                    {
                        source.CopyTo(file);
                    }
                }
                BrokerConfiguration.Me.RegisterInstalledModule(info.ModuleName);
                return info.ModuleName;
            }
        }
    }
}
