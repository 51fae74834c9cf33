/*
 * Reads application capability registrations from a captured registry diff and turns them into
 * LibV application capabilities extensions for an App-V package.
 * GetApplicationCapabilitiesExtension drives the work: it merges the RegisteredApplications values
 * from the machine and user hives, and for each non-empty entry builds an extension whose name,
 * native configuration and, on x64 captures, Wow64 configuration all come from the Capabilities
 * key the entry points to. Associations under that key are kept only when their target name
 * matches one of the ProgIDs supplied at construction, and each match is also added to the
 * package's file type associations subsystem. The registry, ProgID list, package and architecture
 * are fixed for the life of the instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Gridmetric.LibV.IntegrationSubsystems;
using Gridmetric.LibV.Data;
using BusinessLayer;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;

namespace AppV5Builder
{
    class MgpToLibVApplicationCapabilitiesHelper
    {
        /// <summary>
        /// Captured registry of the diff; every lookup below goes through it with full
        /// hive-prefixed paths.
        /// </summary>
        readonly TRegistry registry;
        /// <summary>
        /// ProgIDs already converted for the package; association targets are resolved against
        /// their names case-insensitively.
        /// </summary>
        readonly List<ProgrammaticIdentifier> progIds;
        readonly Gridmetric.LibV.AppVPackage package;
        /// <summary>
        /// Taken from the diff; only x64 captures get a Wow64 configuration.
        /// </summary>
        readonly MachineArchitecture architecture;

        public MgpToLibVApplicationCapabilitiesHelper(DiffFile diffFile, List<ProgrammaticIdentifier> progIds, Gridmetric.LibV.AppVPackage package)
        {
            registry = diffFile.Registry;
            this.progIds = progIds;
            this.package = package;
            architecture = diffFile.Architecture;
        }

        public Dictionary<string, string> GetRegisteredApplications()
        {
            return GetRegisteredApplications(@"HKEY_LOCAL_MACHINE\SOFTWARE\RegisteredApplications", @"HKEY_CURRENT_USER\SOFTWARE\RegisteredApplications");
        }

        public Dictionary<string, string> GetRegisteredWowApplications()
        {
            return GetRegisteredApplications(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\RegisteredApplications", @"HKEY_CURRENT_USER\SOFTWARE\Wow6432Node\RegisteredApplications");
        }

        /// <summary>
        /// Builds a map from registered application name to the relative path of its Capabilities
        /// key. Machine values are read first, then user values replace any machine value with the
        /// same name, so with 'App' set to A under HKLM and B under HKCU the result holds App → B.
        /// Either root may be missing; if both are, the map is empty.
        /// </summary>
        public Dictionary<string, string> GetRegisteredApplications(string machineRoot, string userRoot)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            TRegKey regApps, regUserApps;
            if (registry.TryGetKey(machineRoot, out regApps))
            {
                if (regApps.Values != null)
                    foreach (TRegValue va in regApps.Values)
                    {
                        result.Add(va.Name, va.Text);
                    }                    
            }

            if (registry.TryGetKey(userRoot, out regUserApps))
            {
                if (regUserApps.Values != null)
                    foreach (TRegValue ua in regUserApps.Values)
                    {
                        if (!result.ContainsKey(ua.Name))
                            result.Add(ua.Name, ua.Text);
                        result[ua.Name] = ua.Text;
                    }
            }
            return result;
        }

        /// <summary>
        /// Only entries with a non-empty path produce an extension, and an extension's
        /// Configuration is null when its Capabilities key yields no resolvable associations. A
        /// Wow64 configuration is added only for x64 captures and only when the same application
        /// name is also registered under the Wow6432Node roots.
        /// </summary>
        public List<ApplicationCapabilitiesExtension> GetApplicationCapabilitiesExtension()
        {
            List<ApplicationCapabilitiesExtension> result = new List<ApplicationCapabilitiesExtension>();
            var regedApps = GetRegisteredApplications();
            var regedWowApps = GetRegisteredWowApplications();

            foreach (var regedApp in regedApps.Where(p => !string.IsNullOrEmpty(p.Value)))
            {
                ApplicationCapabilitiesExtension appCapExt = new ApplicationCapabilitiesExtension(package);
                appCapExt.ApplicationRegistration.RegistryPath = regedApp.Value;
                InitExtensionName(regedApp.Value, appCapExt);
                appCapExt.Configuration = GetApplicationCapabilities(regedApp.Value);
                if (regedWowApps != null && architecture == MachineArchitecture.x64 && regedWowApps.ContainsKey(regedApp.Key))
                {
                    // The Wow entry's path is swapped for its Wow6432Node form only if that form
                    // exists in a hive; otherwise the path is used as registered.
                    string appPath = CheckWowRegisteredApps(regedWowApps[regedApp.Key]);
                    appCapExt.ConfigurationWow64 = GetApplicationCapabilities(appPath);
                }
                result.Add(appCapExt);
            }

            return result;
        }

        /// <summary>
        /// Returns the Wow6432Node variant of a relative path when that key exists under HKLM or
        /// HKCU, else the path unchanged. For 'SOFTWARE\Foo\Capabilities' it checks
        /// 'SOFTWARE\Wow6432Node\Foo\Capabilities' in both hives.
        /// </summary>
        private string CheckWowRegisteredApps(string registeredApp)
        {
            string result = registeredApp;
            string original = GetWow64Path(result);
            TRegKey wowCapabilities;
            if (registry.TryGetKey("HKEY_LOCAL_MACHINE\\" + original, out wowCapabilities))
            {
                result = original;
            }

            if (registry.TryGetKey("HKEY_CURRENT_USER\\" + original, out wowCapabilities))
            {
                result = original;
            }
            return result;
        }

        /// <summary>
        /// Names the extension after the ApplicationName value of the first Capabilities key found,
        /// trying HKCU, HKLM, then their Wow6432Node forms in that order. If that first key lacks
        /// ApplicationName, later candidates are not consulted and no ProgId is set.
        /// </summary>
        private void InitExtensionName(string registeredApp, ApplicationCapabilitiesExtension appCapExt)
        {            
            string hklmPath = "HKEY_LOCAL_MACHINE\\" + registeredApp;
            string hkcuPath = "HKEY_CURRENT_USER\\" + registeredApp;
            string wowHklmPath = GetWow64Path(hklmPath);
            string wowHkcuPath = GetWow64Path(hkcuPath);

            TRegKey capabilities;
            if (registry.TryGetKey(hkcuPath, out capabilities) ||
                registry.TryGetKey(hklmPath, out capabilities) ||
                registry.TryGetKey(wowHkcuPath, out capabilities) ||
                registry.TryGetKey(wowHklmPath, out capabilities)
                )
            {
                TRegValue regVal;
                if (capabilities.TryGetValue("ApplicationName", out regVal))
                {
                    appCapExt.ApplicationRegistration.ProgId = new ProgrammaticIdentifier(package);
                    appCapExt.ApplicationRegistration.ProgId.Name = regVal.Text;
                }
            }
        }

        /// <summary>
        /// Inserts Wow6432Node after every case-insensitive match of SOFTWARE, unless the path
        /// already contains SOFTWARE\Wow6432Node; for example 'HKEY_LOCAL_MACHINE\SOFTWARE\Foo'
        /// becomes 'HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Foo'.
        /// </summary>
        private string GetWow64Path(string originalPath)
        {
            if (originalPath.IndexOf(@"SOFTWARE\Wow6432Node", System.StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                return originalPath;
            }
            else
            {
                return Regex.Replace(originalPath, @"SOFTWARE", @"SOFTWARE\Wow6432Node", RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// Collects associations from both hives into per-kind dictionaries keyed by extension,
        /// MIME type or scheme, then copies them into the configuration. Returns null when no
        /// association resolved to a known ProgID, even if an application name or description was
        /// found.
        /// </summary>
        public ApplicationCapabilitiesConfiguration GetApplicationCapabilities( string registeredApp)
        {
            ApplicationCapabilitiesConfiguration appCap = new ApplicationCapabilitiesConfiguration(package);
            Dictionary<string, ProgrammaticIdentifier> ftas = new Dictionary<string, ProgrammaticIdentifier>();
            Dictionary<string, ProgrammaticIdentifier> mimes = new Dictionary<string, ProgrammaticIdentifier>();
            Dictionary<string, ProgrammaticIdentifier> urls = new Dictionary<string, ProgrammaticIdentifier>();
            string hklmPath = "HKEY_LOCAL_MACHINE\\" + registeredApp;
            string hkcuPath = "HKEY_CURRENT_USER\\" + registeredApp;
            
            // The machine root is processed before HKEY_CURRENT_USER, so user entries overwrite machine
            // entries with the same name. The same order also lets the user ApplicationName and
            // description win.
            ProcessCapabilitiesForTheRoot(hklmPath, appCap, ftas, mimes, urls);
            ProcessCapabilitiesForTheRoot(hkcuPath, appCap, ftas, mimes, urls);
            foreach (var fta in ftas)
            {
                appCap.FileAssociations.Add(new FileAssociationMapping(package){Extension = fta.Key, ProgId = fta.Value});
            }
            foreach (var mime in mimes)
            {
                appCap.MimeAssociations.Add(new MimeAssociationMapping(package) {Type = mime.Key, ProgId = mime.Value });
            }
            foreach (var url in urls)
            {
                appCap.UrlAssociations.Add(new UrlAssociationMapping(package){ Scheme = url.Key, ProgId = url.Value});
            }
            if (ftas.Count == 0 && mimes.Count == 0 && urls.Count == 0)
            {
                return null;
            }
            return appCap;
        }

        /// <summary>
        /// Does nothing when the key is absent from the captured registry, so a missing hive
        /// contributes no name, description or associations.
        /// </summary>
        private void ProcessCapabilitiesForTheRoot(string key,ApplicationCapabilitiesConfiguration appCap,
            Dictionary<string, ProgrammaticIdentifier> ftas, Dictionary<string, ProgrammaticIdentifier> mimes, Dictionary<string, ProgrammaticIdentifier> urls)
        {
            TRegKey capabilities;
            if (registry.TryGetKey(key, out capabilities))
            {
                InitAppCapabilities(appCap, capabilities);
                GetAssociations("FileAssociations", capabilities, ftas);
                GetAssociations("MimeAssociations", capabilities, mimes);
                GetAssociations("URLAssociations", capabilities, urls);
            }
        }

        private void InitAppCapabilities(ApplicationCapabilitiesConfiguration appCap, TRegKey capabilities)
        {
            TRegValue regVal;
            if (capabilities.TryGetValue("ApplicationName", out regVal))
            {
                appCap.ApplicationName = regVal.Text;
            }
            if (capabilities.TryGetValue("ApplicationDescription", out regVal))
            {
                appCap.ApplicationDescription.Unencoded = regVal.Text;
            }           
        }

        /// <summary>
        /// Each value under the named subkey maps an association name to a ProgID name, for example
        /// '.txt' → 'Foo.Document'. Values whose ProgID name matches none of the known ProgIDs are
        /// dropped, and a later value or root with the same association name replaces the earlier
        /// mapping. A missing subkey leaves the dictionary unchanged.
        /// </summary>
        private void GetAssociations(string associationKeyName, TRegKey capabilities, Dictionary<string, ProgrammaticIdentifier>  associations)
        {
            TRegKey associationsKey;
            if (!capabilities.TryGetSubKey(associationKeyName, out associationsKey))
            {
                return;
            }
            foreach (var association in associationsKey.Values)
            {                
                ProgrammaticIdentifier progId = progIds.FirstOrDefault(pid=>pid.Name.Equals(association.Text, System.StringComparison.InvariantCultureIgnoreCase));
                // Each matched ProgID is also added to the package's file type associations
                // subsystem, once per matching value.
                if(progId != null)
                {
                    package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.Add(progId);
                    if (!associations.ContainsKey(association.Name))
                    {
                        associations.Add(association.Name, progId);
                    }
                    else
                    {
                        associations[association.Name] = progId;
                    }
                }
            }            
        }
    }
}
