/*
 * Runs MgpToLibVConverter end to end on captures built in code and checks the saved files and the
 * AppVPackage it returns. Each test takes a DiffFile from Capture(), may add registry values
 * through Set, and converts it into the "out" subfolder of a temporary folder. The static
 * GeneralConfiguration.AppvPackage is the one piece of shared state: the refresh test sets it so
 * that later conversions update an existing package, and Dispose clears it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppV5Builder;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.TreeProcessing.ImportExport;
using Gridmetric.LibV;
using Gridmetric.LibV.Data;
using Gridmetric.LibV.IntegrationSubsystems;
using Xunit;

namespace AppV5Builder.Tests
{
    public class MgpToLibVConverterTests : IDisposable
    {
        /// <summary>
        /// The Bho key joins Hklm and Clsid, so its last segment is the same CLSID that Capture
        /// registers under Classes\CLSID. The first test relies on that link when it expects the
        /// helper object's ImplementingClass64 to be that COM class.
        /// </summary>
        private const string Hklm = @"HKEY_LOCAL_MACHINE\SOFTWARE\";
        private const string Clsid = "{6B1A5F36-0C39-4D62-9E2B-1F0C5B7D2A11}";
        private const string Bho = Hklm + @"Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\" + Clsid;
        /// <summary>
        /// The initializer runs once for each test instance, so every test gets its own empty
        /// temporary folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Only StaleOutputIsReplaced creates this folder itself. The first test lists its files
        /// without creating it, so the conversion must create it.
        /// </summary>
        private string Out { get { return Path.Combine(folder, "out"); } }

        /// <summary>
        /// The static package is cleared before the folder is deleted. Otherwise a package set by
        /// the refresh test would remain, and later tests would refresh it instead of building a
        /// new one.
        /// </summary>
        public void Dispose()
        {
            GeneralConfiguration.AppvPackage = null;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Builds the smallest x64 capture that exercises the COM, browser helper, file type and
        /// capabilities steps. The executable is written to disk because the FileEntry's SourcePath
        /// must point at a real file. The CLSID's ProgID value is lowercase "app.doc", yet the
        /// first test expects "App.Doc" as the class's ProgId. The RegisteredApplications value is
        /// a path without a hive, and its FileAssociations key is created at that same path under
        /// HKLM.
        /// </summary>
        private DiffFile Capture()
        {
            DiffFile diff = new DiffFile { Architecture = MachineArchitecture.x64 };
            diff.AppVGenerator.Appv5PackageName = "App";
            diff.AppVGenerator.ProgIds.Add("App.Doc");
            File.WriteAllText(Path.Combine(folder, "app.exe"), "exe");
            diff.Files.Add(new FileEntry { Path = @"C:\App\app.exe", SourcePath = Path.Combine(folder, "app.exe") });
            Set(diff, Hklm + @"Classes\.adoc", "@", "App.Doc");
            Set(diff, Hklm + @"Classes\CLSID\" + Clsid + @"\ProgID", "@", "app.doc");
            Set(diff, Bho, "@", "Helper");
            Set(diff, Hklm + "RegisteredApplications", "App", @"SOFTWARE\App\Capabilities");
            Set(diff, Hklm + @"App\Capabilities\FileAssociations", ".adoc", "App.Doc");
            return diff;
        }

        /// <summary>
        /// Adds one string value to the key at path; the tests pass "@" as the name of a key's
        /// default value.
        /// </summary>
        private static void Set(DiffFile diff, string path, string name, string text)
        {
            diff.Registry.CreateKey(path).Values.Add(new TRegValue(name, text));
        }

        /// <summary>
        /// Each call uses a new converter but the same Out folder, so repeated calls show how
        /// existing output is handled. The ConversionResults value is discarded.
        /// </summary>
        private AppVPackage Convert(DiffFile diff)
        {
            AppVPackage package;
            new MgpToLibVConverter(diff, Out).ConvertPackage(out package);
            return package;
        }

        [Fact]
        public void NewPackageIsSavedWithItsConfigurationsAndHoldsTheCapture()
        {
            List<string> steps = new List<string>();
            MgpToLibVConverter converter = new MgpToLibVConverter(Capture(), Out);
            converter.ConversionProgressChanged += (sender, e) => steps.Add(e.ConversionStep);
            AppVPackage package;

            Assert.Equal(ConversionResults.NoErrors, converter.ConvertPackage(out package));

            // Sorting with StringComparer.Ordinal makes the listed order independent of the file
            // system. Besides the .appv there is one deployment XML and one user XML.
            Assert.Equal(new[] { "App.appv", "App_DeploymentConfig.xml", "App_UserConfig.xml" }, Directory.GetFiles(Out).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            // Exactly one "Adding file" step is reported, because Capture holds a single
            // FileEntry.
            Assert.Equal(new[] { "Initializing package", @"Adding file C:\App\app.exe", "Adding registry", "Saving package" }, steps);
            Assert.Equal("Helper", package.Registry[Bho]["@"]);
            PackageIntegrationSubsystems s = package.IntegrationSubsystems;
            ComClass comClass = Assert.Single(s.ComSubsystem.Classes);
            // Win64 follows from the x64 capture; the test for an x86 capture gets the 32-bit
            // configuration instead.
            Assert.Equal(ComPlatform.Win64, comClass.Bitness);
            Assert.Equal("App.Doc", comClass.ProgId.Name);
            BrowserHelperObjectBrowserPluginExtension bho = Assert.Single(s.BrowserPluginSubsystem);
            Assert.Same(comClass, bho.ImplementingClass64);
            Assert.Equal("Helper", bho.Configuration64.Name);
            Assert.Equal(".adoc", Assert.Single(s.FileTypeAssociationsSubsystem.FileExtensions).Name);
            Assert.Equal("App.Doc", Assert.Single(Assert.Single(s.ApplicationCapabilitiesSubsystem).Configuration.FileAssociations).ProgId.Name);
        }

        [Fact]
        public void StaleOutputIsReplaced()
        {
            Directory.CreateDirectory(Out);
            File.WriteAllText(Path.Combine(Out, "App.appv"), "stale");

            Convert(Capture());

            Assert.NotEqual("stale", File.ReadAllText(Path.Combine(Out, "App.appv")));
        }

        [Fact]
        public void RefreshSavesUnderTheNextFreeNameAndDoublesNothing()
        {
            DiffFile diff = Capture();
            AppVPackage package = Convert(diff);
            GeneralConfiguration.AppvPackage = package;

            Convert(diff);
            Convert(diff);

            Assert.True(File.Exists(Path.Combine(Out, "App_1.appv")));
            Assert.True(File.Exists(Path.Combine(Out, "App_2.appv")));
            PackageIntegrationSubsystems s = package.IntegrationSubsystems;
            Assert.Equal(new[] { 2, 1, 1, 1, 1, 1, 1, 1 }, new[] { package.Sources.DynamicConfigurations.Count, package.FileSystem.Count, package.Applications.Count, s.ComSubsystem.Classes.Count,
                s.BrowserPluginSubsystem.Count, s.FileTypeAssociationsSubsystem.FileExtensions.Count, s.FileTypeAssociationsSubsystem.ProgIds.Count, s.ApplicationCapabilitiesSubsystem.Count });
        }

        [Fact]
        public void BuildAndSaveErrorsReachTheCaller()
        {
            DiffFile diff = Capture();
            Set(diff, Hklm + @"Classes\CLSID\NotAGuid", "@", "x");

            Exception error = Assert.Throws<Exception>(() => Convert(diff));

            Assert.Equal("Failed to build the App-V package", error.Message);
            List<string> steps = new List<string>();
            MgpToLibVConverter converter = new MgpToLibVConverter(Capture(), string.Empty);
            converter.ConversionProgressChanged += (sender, e) => steps.Add(e.ConversionStep);
            // An empty output path makes the parameterless ConvertPackage throw ArgumentException.
            // The "Saving package" step is never reported, so the failure comes before that step.
            Assert.Throws<ArgumentException>(() => converter.ConvertPackage());
            Assert.DoesNotContain("Saving package", steps);
        }

        [Fact]
        public void ApplicationCapabilitiesFollowTheRegistrationRules()
        {
            DiffFile diff = Capture();
            Set(diff, @"HKEY_CURRENT_USER\SOFTWARE\RegisteredApplications", "App", @"SOFTWARE\User\Capabilities");
            Set(diff, @"HKEY_CURRENT_USER\SOFTWARE\User\Capabilities", "ApplicationName", "User App");
            Set(diff, @"HKEY_CURRENT_USER\SOFTWARE\User\Capabilities\FileAssociations", ".adoc", "App.Doc");
            Set(diff, Hklm + @"Wow6432Node\RegisteredApplications", "App", @"SOFTWARE\User\Capabilities");
            Set(diff, Hklm + @"Wow6432Node\User\Capabilities\FileAssociations", ".wdoc", "App.Doc");
            Set(diff, Hklm + "RegisteredApplications", "Other", @"SOFTWARE\Other\Capabilities");
            Set(diff, Hklm + @"Other\Capabilities\FileAssociations", ".odoc", "Unknown.Doc");

            List<ApplicationCapabilitiesExtension> extensions = Convert(diff).IntegrationSubsystems.ApplicationCapabilitiesSubsystem;

            Assert.Equal(new[] { @"SOFTWARE\User\Capabilities", @"SOFTWARE\Other\Capabilities" }, extensions.Select(e => e.ApplicationRegistration.RegistryPath));
            Assert.Equal("User App", extensions[0].ApplicationRegistration.ProgId.Name);
            Assert.Equal(".adoc", Assert.Single(extensions[0].Configuration.FileAssociations).Extension);
            Assert.Equal(".wdoc", Assert.Single(extensions[0].ConfigurationWow64.FileAssociations).Extension);
            Assert.Null(extensions[1].Configuration);
            diff.Architecture = MachineArchitecture.x86;
            Assert.Null(Convert(diff).IntegrationSubsystems.ApplicationCapabilitiesSubsystem[0].ConfigurationWow64);
        }

        [Fact]
        public void BrowserHelperObjectOfAWin32ClassGetsOnlyConfiguration32()
        {
            DiffFile diff = Capture();
            diff.Architecture = MachineArchitecture.x86;

            BrowserHelperObjectBrowserPluginExtension bho = Assert.Single(Convert(diff).IntegrationSubsystems.BrowserPluginSubsystem);

            Assert.Equal("Helper", bho.Configuration32.Name);
            Assert.Null(bho.Configuration64);
        }

        [Fact]
        public void RegistryDrivenStepsFillTheirSubsystems()
        {
            DiffFile diff = Capture();
            diff.Files.Add(new FileEntry { Path = @"C:\App\readme.txt", SourcePath = Path.Combine(folder, "app.exe") });
            diff.AppVGenerator.Urls.Add("app");
            diff.AppVGenerator.AllowComInteraction = true;
            diff.AppVGenerator.FullLoad = true;
            Set(diff, @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\AppSvc", "DisplayName", "App Service");
            Set(diff, @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "APP_HOME", @"C:\App");
            Set(diff, @"HKEY_CURRENT_USER\Environment", "APP_USER", "1");
            Set(diff, Hklm + @"Clients\Mail\App Mail", "@", "App Mail");
            Set(diff, Hklm + @"Microsoft\Windows\CurrentVersion\Uninstall\AppCode", "DisplayName", "App");
            Set(diff, Hklm + @"Microsoft\Windows NT\CurrentVersion\Fonts", "App Sans", "appsans.ttf");
            Set(diff, Hklm + @"Microsoft\Windows\CurrentVersion\App Paths\app.exe", "@", @"C:\App\app.exe");
            Set(diff, Hklm + @"Wow6432Node\Classes\CLSID\{0D5B2C4E-8F61-4E7A-9C3B-2A1E6F4D8B70}", "@", "Wow class");

            AppVPackage package = Convert(diff);
            PackageIntegrationSubsystems s = package.IntegrationSubsystems;

            Assert.Equal("App Service", Assert.Single(s.ServicesSubsystem).DisplayName);
            Assert.Equal(new[] { "APP_HOME", "APP_USER" }, s.EnvironmentVariablesSubsystem.Select(v => v.Name));
            Assert.Equal("Mail", Assert.Single(s.SoftwareClientsSubsystem).Type);
            Assert.Equal("App", Assert.Single(package.Products).Name);
            Assert.Equal("appsans.ttf", Assert.Single(s.FontsSubsystem).File);
            Assert.Equal(@"C:\App\app.exe", Assert.Single(s.AppPathsSubsystem).Path);
            Assert.Equal("app", Assert.Single(s.UrlProtocolsSubsystem).Name);
            Assert.Equal(@"C:\App\app.exe", Assert.Single(package.Applications).Path);
            Assert.Equal(new[] { ComPlatform.Win64, ComPlatform.Win32 }, s.ComSubsystem.Classes.Select(c => c.Bitness));
            Assert.Equal(new[] { false, true, true }, new[] { package.Properties.ComIsolation, package.Properties.NamedObjectIsolation, package.Properties.FullLoad });
        }
    }
}
