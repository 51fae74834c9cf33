/*
 * Turns a DiffFile capture into the contents of an AppVPackage, one ILibVPackageBuilder step per
 * part. Clear steps empty package collections in the same groups the Init steps fill, so a caller
 * can clear before refilling. Most Init steps read fixed HKEY_LOCAL_MACHINE paths through SubKeys
 * and Values. Steps that link ProgIds resolve names against the list they are given by
 * case-insensitive match. Where no name matches, they leave the link null or skip the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusinessLayer.Common.Messaging;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using Gridmetric.LibV;
using Gridmetric.LibV.Data;
using Gridmetric.LibV.IntegrationSubsystems;

namespace AppV5Builder
{
    /// <summary>
    /// Fills an App-V package from a captured installation. A registry key that the capture lacks adds nothing.
    /// </summary>
    public class DiffFileLibVPackageBuilder : ILibVPackageBuilder
    {
        /// <summary>
        /// Ends in a backslash so a relative path can be appended directly, as in Hklm +
        /// @"SOFTWARE\Clients".
        /// </summary>
        private const string Hklm = @"HKEY_LOCAL_MACHINE\";
        private readonly DiffFile diff;
        /// <summary>
        /// Called once per added file and once when the registry copy starts, with no null check,
        /// so it must be set.
        /// </summary>
        private readonly Action<string> progressChanged;

        public DiffFileLibVPackageBuilder(DiffFile diff, Action<string> progressChanged)
        {
            this.diff = diff;
            this.progressChanged = progressChanged;
        }

        public void ClearRegistrySystem(AppVPackage package)
        {
            package.Registry.Clear();
        }

        public void ClearFileSystem(AppVPackage package)
        {
            package.FileSystem.Clear();
        }

        /// <summary>
        /// Pairs with InitShortcuts, InitApplications and InitAppPaths.
        /// </summary>
        public void ClearShortcutsAndApplications(AppVPackage package)
        {
            package.IntegrationSubsystems.ShortcutsSubsystem.Internal.Clear();
            package.Applications.Clear();
            package.IntegrationSubsystems.AppPathsSubsystem.Internal.Clear();
        }

        public void ClearServices(AppVPackage package)
        {
            package.IntegrationSubsystems.ServicesSubsystem.Internal.Clear();
        }

        /// <summary>
        /// Pairs with InitCOM and InitBrowserPlugin, which fill these two collections.
        /// </summary>
        public void ClearComSubsystem(AppVPackage package)
        {
            package.IntegrationSubsystems.ComSubsystem.Internal.Classes.Clear();
            package.IntegrationSubsystems.BrowserPluginSubsystem.Internal.Clear();
        }

        public void ClearEnvironmentVariables(AppVPackage package)
        {
            package.IntegrationSubsystems.EnvironmentVariablesSubsystem.Internal.Clear();
        }

        public void ClearSoftwareClients(AppVPackage package)
        {
            package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Clear();
        }

        public void ClearProductsInfo(AppVPackage package)
        {
            package.Products.Clear();
        }

        /// <summary>
        /// Pairs with InitFta, InitProgIds, InitUrlProtocols and InitAppCapabilities, so
        /// extensions, ProgIds, URL protocols and capabilities are emptied together.
        /// </summary>
        public void ClearFta(AppVPackage package)
        {
            package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.FileExtensions.Clear();
            package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.ProgIds.Clear();
            package.IntegrationSubsystems.UrlProtocolsSubsystem.Internal.Clear();
            package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal.Clear();
        }

        /// <summary>
        /// Pairs with InitFonts.
        /// </summary>
        public void CleanFonts(AppVPackage package)
        {
            package.IntegrationSubsystems.FontsSubsystem.Internal.Clear();
        }

        public void InitVirtualFilesystem(AppVPackage package)
        {
            foreach (FileEntry file in diff.Files)
            {
                // GetText gives null for a missing resource name, which string.Format rejects with
                // ArgumentNullException; the format's {0} receives the installed path.
                progressChanged(string.Format(Messages.GetText("Appv_Build_Progress_Adding_File"), file.Path));
                package.FileSystem.Add(new VirtualFile(package) { Path = file.Path, SourcePath = file.SourcePath });
            }
        }

        public void InitApplications(AppVPackage package)
        {
            // Only .exe files, matched case-insensitively, become applications; the example's
            // ExampleApp.exe gives one Application with the same path as its virtual file.
            foreach (FileEntry file in diff.Files.Where(f => f.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)))
            {
                package.Applications.Add(new Application(package) { Path = file.Path });
            }
        }

        public void InitShortcuts(AppVPackage package, string destinationPackagePath)
        {
            // Each captured shortcut becomes one Shortcut with its link path and target unchanged.
            foreach (ShortcutEntry shortcut in diff.Shortcuts)
            {
                package.IntegrationSubsystems.ShortcutsSubsystem.Internal.Add(new Shortcut(package) { File = shortcut.Path, Target = shortcut.Target });
            }
        }

        public void InitRegistry(AppVPackage package)
        {
            progressChanged(Messages.GetText("Appv_Build_Progress_Adding_Registry"));
            // Each hive starts a path of its own name, so every key keeps its full registry path
            // in the package.
            foreach (TRegKey hive in diff.Registry.Keys)
            {
                CopyKey(hive, hive.Name, package);
            }
        }

        /// <summary>
        /// Walks the tree depth-first, parent before children, and sets one entry per key under its
        /// full path. A key without values still gets an empty dictionary, so intermediate keys
        /// such as HKEY_LOCAL_MACHINE\SOFTWARE appear too. Value names that differ only in case
        /// make ToDictionary throw ArgumentException, because the dictionary uses
        /// OrdinalIgnoreCase.
        /// </summary>
        private static void CopyKey(TRegKey key, string path, AppVPackage package)
        {
            package.Registry[path] = key.Values.ToDictionary(v => v.Name, v => v.Text, StringComparer.OrdinalIgnoreCase);
            foreach (TRegKey subKey in key.SubKeys)
            {
                // HKEY_LOCAL_MACHINE plus subkey SOFTWARE gives HKEY_LOCAL_MACHINE\SOFTWARE.
                CopyKey(subKey, path + "\\" + subKey.Name, package);
            }
        }

        public void InitServices(AppVPackage package)
        {
            // Each Services subkey is one service named after its key; a missing DisplayName or
            // ImagePath leaves that property null.
            foreach (TRegKey key in SubKeys(Hklm + @"SYSTEM\CurrentControlSet\Services"))
            {
                package.IntegrationSubsystems.ServicesSubsystem.Internal.Add(new Service(package) { Name = key.Name, DisplayName = key.Value("DisplayName"), ImagePath = key.Value("ImagePath") });
            }
        }

        /// <summary>
        /// The Allow switches are inverted: with AllowComInteraction false, the default,
        /// ComIsolation becomes true.
        /// </summary>
        public void InitAdvancedOptions(AppVPackage package)
        {
            package.Properties.ComIsolation = !diff.AppVGenerator.AllowComInteraction;
            package.Properties.NamedObjectIsolation = !diff.AppVGenerator.AllowNamedObjectsInteraction;
        }

        public void InitStreaming(AppVPackage package)
        {
            package.Properties.FullLoad = diff.AppVGenerator.FullLoad;
        }

        /// <summary>
        /// Classes under SOFTWARE\Classes\CLSID take the capture's bitness, those under Wow6432Node are Win32.
        /// </summary>
        public void InitCOM(List<ProgrammaticIdentifier> progIds, AppVPackage package)
        {
            // On an x86 capture both calls produce Win32 classes, so a CLSID present under both
            // paths is added twice.
            AddComClasses(Hklm + @"SOFTWARE\Classes\CLSID", diff.Is64Bit ? ComPlatform.Win64 : ComPlatform.Win32, progIds, package);
            AddComClasses(Hklm + @"SOFTWARE\Wow6432Node\Classes\CLSID", ComPlatform.Win32, progIds, package);
        }

        private void AddComClasses(string path, ComPlatform bitness, List<ProgrammaticIdentifier> progIds, AppVPackage package)
        {
            foreach (TRegKey key in SubKeys(path))
            {
                TRegKey progIdKey;
                // A missing ProgID subkey, or one without a default value, gives null, and
                // FindProgId then leaves the class without a ProgId. In the example the default
                // ExampleApp.Document links to the list entry of that name.
                string progIdName = key.TryGetSubKey("ProgID", out progIdKey) ? progIdKey.Value("@") : null;
                package.IntegrationSubsystems.ComSubsystem.Internal.Classes.Add(new ComClass(package) { Id = new ComGuid(key.Name), Bitness = bitness, ProgId = FindProgId(progIds, progIdName) });
            }
        }

        private static ProgrammaticIdentifier FindProgId(List<ProgrammaticIdentifier> progIds, string name)
        {
            // A null name never matches, since string.Equals with null is false; of several
            // case-insensitive matches the first in the list wins.
            return progIds.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public void InitBrowserPlugin(AppVPackage package)
        {
            TRegKey bhoKey;
            // Without the Browser Helper Objects key nothing is passed on and no plugin is added.
            if (diff.Registry.TryGetKey(Hklm + @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects", out bhoKey))
            {
                MgpToLibVBrowserHelper.InitBHO(bhoKey, package);
            }
        }

        public void InitFta(List<ProgrammaticIdentifier> progIds, AppVPackage package)
        {
            // Only direct subkeys of SOFTWARE\Classes whose names begin with a dot count as
            // extensions, so ProgId keys such as ExampleApp.Document are skipped here.
            foreach (TRegKey key in SubKeys(Hklm + @"SOFTWARE\Classes").Where(k => k.Name.StartsWith(".")))
            {
                // .exd, whose default is ExampleApp.Document, is kept only if progIds holds that
                // name; an extension naming no listed ProgId is dropped.
                ProgrammaticIdentifier progId = FindProgId(progIds, key.Value("@"));
                if (progId != null)
                {
                    package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.FileExtensions.Add(new FileExtension(package) { Name = key.Name, ProgId = progId });
                }
            }
        }

        /// <summary>
        /// MgpToLibVApplicationCapabilitiesHelper builds the extensions from the capture and the
        /// ProgId list, and all of them are appended.
        /// </summary>
        public void InitAppCapabilities(List<ProgrammaticIdentifier> progIds, AppVPackage package)
        {
            package.IntegrationSubsystems.ApplicationCapabilitiesSubsystem.Internal.AddRange(new MgpToLibVApplicationCapabilitiesHelper(diff, progIds, package).GetApplicationCapabilitiesExtension());
        }

        /// <summary>
        /// Appends the given protocols unchanged; no capture data is read.
        /// </summary>
        public void InitUrlProtocols(List<UrlProtocol> urlProtocols, AppVPackage package)
        {
            package.IntegrationSubsystems.UrlProtocolsSubsystem.Internal.AddRange(urlProtocols);
        }

        public void InitAppPaths(AppVPackage package)
        {
            // Each App Paths subkey becomes an AppPath whose Path is the key's default value, or
            // null if it has none.
            foreach (TRegKey key in SubKeys(Hklm + @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths"))
            {
                package.IntegrationSubsystems.AppPathsSubsystem.Internal.Add(new AppPath(package) { Name = key.Name, Path = key.Value("@") });
            }
        }

        public void InitEnvironmentVariables(AppVPackage package)
        {
            // Machine variables come first, then the current user's, and a name set in both is
            // added twice. The HKEY_CURRENT_USER path is spelled out because Hklm does not apply.
            foreach (TRegValue value in Values(Hklm + @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment").Concat(Values(@"HKEY_CURRENT_USER\Environment")))
            {
                package.IntegrationSubsystems.EnvironmentVariablesSubsystem.Internal.Add(new EnvironmentVariable(package) { Name = value.Name, Value = value.Text });
            }
        }

        /// <summary>
        /// Each key SOFTWARE\Clients\&lt;type&gt;\&lt;name&gt; is one client.
        /// </summary>
        public void InitSoftwareClients(AppVPackage package)
        {
            // Only keys two levels down count: SOFTWARE\Clients\Mail\ExampleMail gives Type Mail
            // and Name ExampleMail, and a type key without subkeys adds nothing.
            foreach (TRegKey type in SubKeys(Hklm + @"SOFTWARE\Clients"))
            {
                foreach (TRegKey client in type.SubKeys)
                {
                    package.IntegrationSubsystems.SoftwareClientsSubsystem.Internal.Add(new SoftwareClient(package) { Type = type.Name, Name = client.Name });
                }
            }
        }

        public void InitProductsInfo(AppVPackage package)
        {
            // Each Uninstall subkey is one product with its key name as the code; a missing
            // DisplayName, DisplayVersion or Publisher leaves null.
            foreach (TRegKey key in SubKeys(Hklm + @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                package.Products.Add(new ProductInfo(package) { Code = key.Name, Name = key.Value("DisplayName"), Version = key.Value("DisplayVersion"), Publisher = key.Value("Publisher") });
            }
        }

        public void InitProgIds(AppVPackage package, List<ProgrammaticIdentifier> progIds)
        {
            // Adds every entry in list order; these are the same objects that InitCOM and InitFta
            // link to.
            foreach (ProgrammaticIdentifier progId in progIds)
            {
                package.IntegrationSubsystems.FileTypeAssociationsSubsystem.Internal.Add(progId);
            }
        }

        public void InitFonts(AppVPackage package)
        {
            // Each value under Fonts is one font: the value name as the font name, its text as the
            // file.
            foreach (TRegValue value in Values(Hklm + @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
            {
                package.IntegrationSubsystems.FontsSubsystem.Internal.Add(new Font(package) { Name = value.Name, File = value.Text });
            }
        }

        /// <summary>
        /// Returns the captured key's own list rather than a copy; a missing path gives a fresh
        /// empty list, so loops simply run zero times.
        /// </summary>
        private List<TRegKey> SubKeys(string path)
        {
            TRegKey key;
            return diff.Registry.TryGetKey(path, out key) ? key.SubKeys : new List<TRegKey>();
        }

        /// <summary>
        /// Same as SubKeys, but for the values of the key at the path.
        /// </summary>
        private List<TRegValue> Values(string path)
        {
            TRegKey key;
            return diff.Registry.TryGetKey(path, out key) ? key.Values : new List<TRegValue>();
        }
    }
}
