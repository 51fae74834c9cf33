// Stand-in for LibV, the commercial App-V package library that no package registry serves: only the members that
// AppV5Builder calls. It keeps the package in memory and saves it as a zip with a JSON manifest and the captured
// files, beside one XML file per dynamic configuration. SupplyLicense refuses every key.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Gridmetric.LibV.Data;
using Gridmetric.LibV.IntegrationSubsystems;
using Gridmetric.LibV.PackageFiles;

namespace Gridmetric.LibV
{
    public enum AppVPackageFormat { AppV5_0, AppV5_1 }

    public enum AppVPackageSavePhase { Manifest, Files, DynamicConfigurations }

    public static class LibV
    {
        public static bool SupplyLicense(string key)
        {
            return false;
        }

        public static void Dispose()
        {
        }
    }

    public class PackageProperties
    {
        public Guid PackageId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string RootDirectory { get; set; }
        public bool Is64BitPackage { get; set; }
        public bool ComIsolation { get; set; }
        public bool NamedObjectIsolation { get; set; }
        public bool FullLoad { get; set; }
    }

    public class PackageIntegrationSubsystems
    {
        public ComSubsystem ComSubsystem { get; } = new ComSubsystem();
        public BrowserPluginSubsystem BrowserPluginSubsystem { get; } = new BrowserPluginSubsystem();
        public FileTypeAssociationsSubsystem FileTypeAssociationsSubsystem { get; } = new FileTypeAssociationsSubsystem();
        public ApplicationCapabilitiesSubsystem ApplicationCapabilitiesSubsystem { get; } = new ApplicationCapabilitiesSubsystem();
        public UrlProtocolsSubsystem UrlProtocolsSubsystem { get; } = new UrlProtocolsSubsystem();
        public ShortcutsSubsystem ShortcutsSubsystem { get; } = new ShortcutsSubsystem();
        public AppPathsSubsystem AppPathsSubsystem { get; } = new AppPathsSubsystem();
        public EnvironmentVariablesSubsystem EnvironmentVariablesSubsystem { get; } = new EnvironmentVariablesSubsystem();
        public SoftwareClientsSubsystem SoftwareClientsSubsystem { get; } = new SoftwareClientsSubsystem();
        public FontsSubsystem FontsSubsystem { get; } = new FontsSubsystem();
        public ServicesSubsystem ServicesSubsystem { get; } = new ServicesSubsystem();
    }

    public class AppVPackage
    {
        public AppVPackageFormat FormatVersion { get; private set; }
        public PackageProperties Properties { get; } = new PackageProperties();
        public PackageSources Sources { get; } = new PackageSources();
        public PackageIntegrationSubsystems IntegrationSubsystems { get; } = new PackageIntegrationSubsystems();
        public Dictionary<string, Dictionary<string, string>> Registry { get; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public List<VirtualFile> FileSystem { get; } = new List<VirtualFile>();
        public List<Application> Applications { get; } = new List<Application>();
        public List<ProductInfo> Products { get; } = new List<ProductInfo>();

        public static AppVPackage Create(string name, string rootDirectory, bool is64Bit, AppVPackageFormat formatVersion)
        {
            AppVPackage package = new AppVPackage();
            package.FormatVersion = formatVersion;
            package.Properties.PackageId = Guid.NewGuid();
            package.Properties.Name = name;
            package.Properties.DisplayName = name;
            package.Properties.RootDirectory = rootDirectory;
            package.Properties.Is64BitPackage = is64Bit;
            package.Sources.PackageFile = new PackageFile { Name = name, FileName = name + ".appv" };
            return package;
        }

        public void ChangeFormatVersion(AppVPackageFormat formatVersion)
        {
            FormatVersion = formatVersion;
        }

        public void Close()
        {
        }

        /// <summary>
        /// Files under RootDirectory go to Root/, all others to Root/VFS/ with the drive's ':' dropped.
        /// </summary>
        public void Save(string folder, AppVSaveOptions options, bool overwrite, Action<AppVPackageSavePhase, int> progress)
        {
            string packagePath = Path.Combine(folder, Sources.PackageFile.FileName);
            JsonSerializerOptions jsonOptions = new JsonSerializerOptions { WriteIndented = true };
            jsonOptions.Converters.Add(new JsonStringEnumConverter());
            using (ZipArchive zip = new ZipArchive(Open(packagePath, overwrite), ZipArchiveMode.Create))
            {
                using (Stream manifest = zip.CreateEntry("AppxManifest.json").Open())
                {
                    JsonSerializer.Serialize(manifest, this, jsonOptions);
                }
                progress(AppVPackageSavePhase.Manifest, 100);
                string root = Properties.RootDirectory + "\\";
                foreach (VirtualFile file in FileSystem)
                {
                    string entry = file.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ?
                        "Root\\" + file.Path.Substring(root.Length) : "Root\\VFS\\" + file.Path.Replace(":", "");
                    zip.CreateEntryFromFile(file.SourcePath, entry.Replace('\\', '/'));
                }
                progress(AppVPackageSavePhase.Files, 100);
            }
            foreach (DynamicConfigurationFile configuration in Sources.DynamicConfigurations)
            {
                using (Stream stream = Open(Path.Combine(folder, configuration.FileName), overwrite))
                {
                    new XElement(configuration.Type.ToString(), new XAttribute("PackageId", Properties.PackageId), new XAttribute("DisplayName", Properties.DisplayName)).Save(stream);
                }
            }
            progress(AppVPackageSavePhase.DynamicConfigurations, 100);
            Sources.PackageFile.OriginalPath = packagePath;
        }

        private static Stream Open(string path, bool overwrite)
        {
            return new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew);
        }
    }
}

namespace Gridmetric.LibV.PackageFiles
{
    public enum AppVSaveOptions { Flat }

    public enum DynamicConfigurationFileType { UserConfig, DeploymentConfig }

    public class PackageFile
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public string OriginalPath { get; set; }
    }

    public class DynamicConfigurationFile : PackageFile
    {
        public DynamicConfigurationFileType Type { get; set; }
    }

    public class PackageSources
    {
        public PackageFile PackageFile { get; set; }
        public List<DynamicConfigurationFile> DynamicConfigurations { get; } = new List<DynamicConfigurationFile>();

        public DynamicConfigurationFile this[string name]
        {
            get { return DynamicConfigurations.First(c => name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)); }
        }

        public void AddNewConfiguration(string name, DynamicConfigurationFileType type)
        {
            DynamicConfigurations.Add(new DynamicConfigurationFile { Name = name, Type = type });
        }
    }
}

namespace Gridmetric.LibV.Data
{
    public enum ComPlatform { Win32, Win64 }

    public class ComGuid
    {
        [JsonInclude]
        private Guid Value { get; set; }

        public ComGuid(string id)
        {
            Value = Guid.Parse(id);
        }

        public override string ToString()
        {
            return Value.ToString("B");
        }
    }

    public class ProgrammaticIdentifier
    {
        public ProgrammaticIdentifier(AppVPackage package)
        {
        }

        public string Name { get; set; }
    }

    public class VirtualFile
    {
        public VirtualFile(AppVPackage package)
        {
        }

        public string Path { get; set; }
        public string SourcePath { get; set; }
    }

    public class Application
    {
        public Application(AppVPackage package)
        {
        }

        public string Path { get; set; }
    }

    public class ProductInfo
    {
        public ProductInfo(AppVPackage package)
        {
        }

        public string Code { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Publisher { get; set; }
    }
}

namespace Gridmetric.LibV.IntegrationSubsystems
{
    public class ItemSubsystem<T> : List<T>
    {
        public ItemSubsystem<T> Internal { get { return this; } }
    }

    public class BrowserPluginSubsystem : ItemSubsystem<BrowserHelperObjectBrowserPluginExtension> { }
    public class ApplicationCapabilitiesSubsystem : ItemSubsystem<ApplicationCapabilitiesExtension> { }
    public class UrlProtocolsSubsystem : ItemSubsystem<UrlProtocol> { }
    public class ShortcutsSubsystem : ItemSubsystem<Shortcut> { }
    public class AppPathsSubsystem : ItemSubsystem<AppPath> { }
    public class EnvironmentVariablesSubsystem : ItemSubsystem<EnvironmentVariable> { }
    public class SoftwareClientsSubsystem : ItemSubsystem<SoftwareClient> { }
    public class FontsSubsystem : ItemSubsystem<Font> { }
    public class ServicesSubsystem : ItemSubsystem<Service> { }

    public class ComSubsystem
    {
        [JsonIgnore]
        public ComSubsystem Internal { get { return this; } }
        public List<ComClass> Classes { get; } = new List<ComClass>();
    }

    public class FileTypeAssociationsSubsystem
    {
        [JsonIgnore]
        public FileTypeAssociationsSubsystem Internal { get { return this; } }
        public List<FileExtension> FileExtensions { get; } = new List<FileExtension>();
        public List<ProgrammaticIdentifier> ProgIds { get; } = new List<ProgrammaticIdentifier>();

        public void Add(ProgrammaticIdentifier progId)
        {
            if (!ProgIds.Any(p => p.Name.Equals(progId.Name, StringComparison.OrdinalIgnoreCase)))
            {
                ProgIds.Add(progId);
            }
        }
    }

    public class ComClass
    {
        public ComClass(AppVPackage package)
        {
        }

        public ComGuid Id { get; set; }
        public ComPlatform Bitness { get; set; }
        public ProgrammaticIdentifier ProgId { get; set; }
    }

    public class BrowserHelperObjectBrowserPluginExtension
    {
        public BrowserHelperObjectBrowserPluginExtension(AppVPackage package)
        {
        }

        public ComGuid Id { get; set; }
        public string Tag { get; set; }
        public ComClass ImplementingClass32 { get; set; }
        public ComClass ImplementingClass64 { get; set; }
        public BrowserHelperObjectBrowserPluginConfiguration Configuration32 { get; set; }
        public BrowserHelperObjectBrowserPluginConfiguration Configuration64 { get; set; }
    }

    public class BrowserHelperObjectBrowserPluginConfiguration
    {
        public BrowserHelperObjectBrowserPluginConfiguration(AppVPackage package)
        {
        }

        public bool Register { get; set; }
        public string Name { get; set; }
    }

    public class ApplicationCapabilitiesExtension
    {
        public ApplicationCapabilitiesExtension(AppVPackage package)
        {
        }

        public ApplicationRegistration ApplicationRegistration { get; } = new ApplicationRegistration();
        public ApplicationCapabilitiesConfiguration Configuration { get; set; }
        public ApplicationCapabilitiesConfiguration ConfigurationWow64 { get; set; }
    }

    public class ApplicationRegistration
    {
        public string RegistryPath { get; set; }
        public ProgrammaticIdentifier ProgId { get; set; }
    }

    public class ApplicationCapabilitiesConfiguration
    {
        public ApplicationCapabilitiesConfiguration(AppVPackage package)
        {
        }

        public string ApplicationName { get; set; }
        public EncodedString ApplicationDescription { get; } = new EncodedString();
        public List<FileAssociationMapping> FileAssociations { get; } = new List<FileAssociationMapping>();
        public List<MimeAssociationMapping> MimeAssociations { get; } = new List<MimeAssociationMapping>();
        public List<UrlAssociationMapping> UrlAssociations { get; } = new List<UrlAssociationMapping>();
    }

    public class EncodedString
    {
        public string Unencoded { get; set; }
    }

    public class FileAssociationMapping
    {
        public FileAssociationMapping(AppVPackage package)
        {
        }

        public string Extension { get; set; }
        public ProgrammaticIdentifier ProgId { get; set; }
    }

    public class MimeAssociationMapping
    {
        public MimeAssociationMapping(AppVPackage package)
        {
        }

        public string Type { get; set; }
        public ProgrammaticIdentifier ProgId { get; set; }
    }

    public class UrlAssociationMapping
    {
        public UrlAssociationMapping(AppVPackage package)
        {
        }

        public string Scheme { get; set; }
        public ProgrammaticIdentifier ProgId { get; set; }
    }

    public class FileExtension
    {
        public FileExtension(AppVPackage package)
        {
        }

        public string Name { get; set; }
        public ProgrammaticIdentifier ProgId { get; set; }
    }

    public class UrlProtocol
    {
        public UrlProtocol(AppVPackage package)
        {
        }

        public string Name { get; set; }
    }

    public class Shortcut
    {
        public Shortcut(AppVPackage package)
        {
        }

        public string File { get; set; }
        public string Target { get; set; }
    }

    public class AppPath
    {
        public AppPath(AppVPackage package)
        {
        }

        public string Name { get; set; }
        public string Path { get; set; }
    }

    public class EnvironmentVariable
    {
        public EnvironmentVariable(AppVPackage package)
        {
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class SoftwareClient
    {
        public SoftwareClient(AppVPackage package)
        {
        }

        public string Type { get; set; }
        public string Name { get; set; }
    }

    public class Font
    {
        public Font(AppVPackage package)
        {
        }

        public string Name { get; set; }
        public string File { get; set; }
    }

    public class Service
    {
        public Service(AppVPackage package)
        {
        }

        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ImagePath { get; set; }
    }
}
