/*
 * Builds an App-V 5 package from a captured diff through LibV and saves it to a destination
 * folder. ConvertPackage calls BuildPackage, which either creates a new package or reuses the one
 * held in GeneralConfiguration after clearing its contents, then fills it through the
 * ILibVPackageBuilder in a fixed order; Convert then adds user and deployment configurations, sets
 * file names and saves. A new package is saved after deleting earlier output files with the same
 * names and is then closed, while a reused package is saved under the next free numbered file name
 * when the plain one exists. LibV is disposed at the end of Convert whether saving succeeds or
 * fails, and also when building fails.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using PACE.Common.Logging;
using BusinessLayer;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using Gridmetric.LibV;
using ZetaLongPaths;

namespace AppV5Builder
{
    /// <summary>
    /// The actual code for converting Diff/VMW to AppV 5.
    /// </summary>
    public class MgpToLibVConverter : BasicPackageConverver
    {
        /// <summary>
        /// Null until BuildPackage runs; Convert, AddConfigs and IncrementPackageVersion all work
        /// on the package it sets.
        /// </summary>
        private AppVPackage package = null;
        /// <summary>
        /// Taken from the diff's generator settings; it names the package, its .appv file and both
        /// configuration files.
        /// </summary>
        private readonly string packageName;
        private readonly DiffFile diff;

        /// <summary>
        /// Receives OnConversionProgressChanged as its progress handler when created in the
        /// constructor.
        /// </summary>
        private ILibVPackageBuilder libVPackageBuilder;

        /// <summary>
        /// Constructor for convert AppV package from Diff/VMW
        /// </summary>
        /// <param name="diffFileModel">Diff file</param>
        /// <param name="destinationPackagePath">Destination folder for  that will be created package</param>
        public MgpToLibVConverter(DiffFile diffFileModel, string destinationPackagePath)
        {
            LibV.SupplyLicense("YOUR-LIBV-LICENSE-KEY");
            diff = diffFileModel;
            DestinationPackagePath = destinationPackagePath;
            packageName = diff.AppVGenerator.Appv5PackageName;
            libVPackageBuilder = new DiffFileLibVPackageBuilder(diff, OnConversionProgressChanged);
        }

        /// <summary>
        /// Convert Diff/VMW to AppV 5 package
        /// </summary>
        /// <param name="resultPackage">AppV package</param>
        public ConversionResults ConvertPackage(out AppVPackage resultPackage)
        {
            // The out value is read after conversion, so it reflects the package as built and
            // saved.
            ConversionResults res = ConvertPackage();
            resultPackage = package;
            return res;
        }

        /// <summary>
        /// Convert Diff/VMW to AppV 5 package
        /// </summary>
        public override ConversionResults ConvertPackage()
        {
            return Convert();
        }

        /// <summary>
        /// Adds '&lt;name&gt;_UserConfig' and '&lt;name&gt;_DeploymentConfig' dynamic
        /// configurations unless ones with those names already exist (compared case-insensitively),
        /// which keeps a reused package from getting duplicates. For packageName 'Foo' it returns
        /// 'Foo_UserConfig' and outputs 'Foo_DeploymentConfig'.
        /// </summary>
        private string AddConfigs(out string deploymentConfigName)
        {
            string userConfigName = string.Format("{0}_UserConfig", packageName);
            if (package.Sources.DynamicConfigurations.FirstOrDefault(dc => userConfigName.Equals(dc.Name, StringComparison.OrdinalIgnoreCase)) == null)
            {
                package.Sources.AddNewConfiguration(userConfigName, Gridmetric.LibV.PackageFiles.DynamicConfigurationFileType.UserConfig);
            }

            string deploymentName = string.Format("{0}_DeploymentConfig", packageName);
            if (package.Sources.DynamicConfigurations.FirstOrDefault(dc => deploymentName.Equals(dc.Name, StringComparison.OrdinalIgnoreCase)) == null)
            {
                package.Sources.AddNewConfiguration(deploymentName, Gridmetric.LibV.PackageFiles.DynamicConfigurationFileType.DeploymentConfig);
            }
            deploymentConfigName = deploymentName;
            return userConfigName;
        }

        /// <summary>
        /// Method to build for AppV package from Diff/VMW
        /// </summary>
        public AppVPackage BuildPackage()
        {
            try
            {
                OnConversionProgressChanged(Messages.GetText("Appv_Build_Progress_Initializing_Package"));
                // Without a primary virtual application directory, a root under c:\ named with a
                // new GUID is used.
                string tempPath = string.IsNullOrEmpty(diff.AppVGenerator.PrimaryVirtualAppDir) ?
                    string.Format("c:\\{0}", Guid.NewGuid()) : diff.AppVGenerator.PrimaryVirtualAppDir;
                // A package already held in GeneralConfiguration is reused; its subsystems are
                // emptied below so the Init calls do not add to the contents of an earlier build.
                if (GeneralConfiguration.AppvPackage == null)
                {
                    package = AppVPackage.Create(packageName, tempPath, diff.Is64Bit, AppVFormatVersionHelper.MgpToLibV(diff.AppVGenerator.AppVFormatVersion));
                }
                else
                {
                    package = (AppVPackage)GeneralConfiguration.AppvPackage;
                    package.ChangeFormatVersion(AppVFormatVersionHelper.MgpToLibV(diff.AppVGenerator.AppVFormatVersion));

                    libVPackageBuilder.ClearRegistrySystem(package);
                    libVPackageBuilder.ClearFileSystem(package);
                    libVPackageBuilder.ClearShortcutsAndApplications(package);
                    libVPackageBuilder.ClearServices(package);
                    libVPackageBuilder.ClearComSubsystem(package);
                    libVPackageBuilder.ClearEnvironmentVariables(package);
                    libVPackageBuilder.ClearSoftwareClients(package);
                    libVPackageBuilder.ClearProductsInfo(package);
                    libVPackageBuilder.ClearFta(package);
                    libVPackageBuilder.CleanFonts(package);
                }
                package.Properties.Description = diff.AppVGenerator.PackageDescription;
                package.Properties.Is64BitPackage = diff.Is64Bit;

                libVPackageBuilder.InitVirtualFilesystem(package);
                libVPackageBuilder.InitApplications(package);
                libVPackageBuilder.InitShortcuts(package, DestinationPackagePath);
                libVPackageBuilder.InitRegistry(package);
                libVPackageBuilder.InitServices(package);
                libVPackageBuilder.InitAdvancedOptions(package);
                libVPackageBuilder.InitStreaming(package);
                // ProgIDs are converted once and the same list is passed to the COM, FTA,
                // application capabilities and ProgID steps, so they all refer to the same
                // objects.
                var progIds = ProgIDMapper.ConnvertToListOfAppVProgID(diff.AppVGenerator.ProgIds, package).ToList();

                libVPackageBuilder.InitCOM(progIds, package);
                libVPackageBuilder.InitBrowserPlugin(package);
                libVPackageBuilder.InitFta(progIds, package);
                libVPackageBuilder.InitAppCapabilities(progIds, package);

                var urlProtocols = UrlProtocolsMapper.ConnvertToListOfAppVUrlProtocols(diff.AppVGenerator.Urls, package).ToList();
                libVPackageBuilder.InitUrlProtocols(urlProtocols, package);
                libVPackageBuilder.InitAppPaths(package);
                libVPackageBuilder.InitEnvironmentVariables(package);
                libVPackageBuilder.InitSoftwareClients(package);
                libVPackageBuilder.InitProductsInfo(package);
                libVPackageBuilder.InitProgIds(package, progIds);
                libVPackageBuilder.InitFonts(package);

                return package;
            }
            catch (Exception ex)
            {
                // The original exception is only logged; callers receive a generic localized
                // message, and LibV is disposed before the throw.
                Logger.Log(LogLevel.Error, ex, ex.Message);
                LibV.Dispose();
                throw new Exception(Messages.GetText("FailedToBuildAppVPackage"));
            }
        }

        private ConversionResults Convert()
        {
            BuildPackage();
            string deploymentConfigName;
            // Configurations are added after BuildPackage because they need the package it sets.
            string userConfigName = AddConfigs(out deploymentConfigName);
            package.Properties.DisplayName = packageName;
            package.Sources.PackageFile.FileName = string.Format("{0}.appv", packageName);
            package.Sources[userConfigName].FileName = string.Format("{0}.xml", package.Sources[userConfigName].Name);
            package.Sources[deploymentConfigName].FileName = string.Format("{0}.xml", package.Sources[deploymentConfigName].Name);

            Console.Write("Enter directory to create package files to: ");

            // When the destination is empty, the package is closed, LibV is disposed and nothing
            // is saved.
            if (string.IsNullOrEmpty(DestinationPackagePath))
            {
                package.Close();
                LibV.Dispose();
                throw new ArgumentException("No destination folder was given", "DestinationPackagePath");
            }
            try
            {
                OnConversionProgressChanged(Messages.GetText("Appv_Build_Progress_Saving_package"));
                ZlpDirectoryInfo destination = new ZlpDirectoryInfo(DestinationPackagePath);

                if (!destination.Exists)
                {
                    destination.Create();
                }

                // For a new package, leftover .appv, .msi and configuration XML files with the
                // same names are deleted before saving so the output folder holds only this build.
                if (GeneralConfiguration.AppvPackage == null)
                {
                    DeleteFileIfExists(Path.Combine(DestinationPackagePath, packageName + ".appv"));
                    DeleteFileIfExists(Path.Combine(DestinationPackagePath, packageName + ".msi"));
                    DeleteFileIfExists(Path.Combine(DestinationPackagePath, packageName + "_DeploymentConfig.xml"));
                    DeleteFileIfExists(Path.Combine(DestinationPackagePath, packageName + "_UserConfig.xml"));
                    package.Save(DestinationPackagePath, Gridmetric.LibV.PackageFiles.AppVSaveOptions.Flat, false, ProgressCallback);
                    package.Close();
                }
                else
                {

                    // A reused package keeps any existing .appv file and is saved beside it under
                    // a numbered name; it is not closed here.
                    IncrementPackageVersion();
                    package.Save(DestinationPackagePath, Gridmetric.LibV.PackageFiles.AppVSaveOptions.Flat, true, ProgressCallback);
                }
                
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex.Message, ex);
                throw;
            }
            finally
            {
                // Runs whether saving succeeds or fails; the catch only logs and rethrows.
                LibV.Dispose();
            }           

            return ConversionResults.NoErrors;
        }

        /// <summary>
        /// Changes only the output file name: if '&lt;name&gt;.appv' already exists in the
        /// destination, the package file becomes the next free '&lt;name&gt;_N.appv'; otherwise the
        /// name set in Convert stays.
        /// </summary>
        void IncrementPackageVersion()
        {
            if (package == null)
                throw new InvalidEnumArgumentException("AppVPackage package is null");

            string packagePath = Path.Combine(DestinationPackagePath, packageName + ".appv");
            if (File.Exists(packagePath))
            {
                package.Sources.PackageFile.FileName = GetIncrementalFileName(packagePath, packageName);
            }
        }

        /// <summary>
        /// Tries '&lt;name&gt;_1.appv' up to '&lt;name&gt;_999.appv' in the folder of originalPath
        /// and returns the first that does not exist; with Foo_1.appv present and Foo_2.appv absent
        /// it returns 'Foo_2.appv'. If all 999 exist, the last name tried, 'Foo_999.appv', is
        /// returned. Only the file name is returned, not a path.
        /// </summary>
        static string GetIncrementalFileName(string originalPath, string packageName)
        {
            if (String.IsNullOrEmpty(originalPath) || String.IsNullOrEmpty(packageName))
                throw new InvalidEnumArgumentException();

            var originalFileInfo = new ZlpFileInfo(originalPath);
            string resultName = "";
            for (int i = 1; i < 1000; ++i)
            {
                resultName = packageName + "_" + i + ".appv";
                var fileInfo = new ZlpFileInfo(originalFileInfo.DirectoryName + "\\" + resultName);
                if (!fileInfo.Exists)
                    break;
            }
            return resultName;
        }

        /// <summary>
        /// Uses ZlpFileInfo so paths longer than the classic Windows path limit can be checked and
        /// deleted.
        /// </summary>
        private void DeleteFileIfExists(string filePath)
        {
            ZlpFileInfo fileInfo = new ZlpFileInfo(filePath);
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }
        }

        /// <summary>
        /// Passed to package.Save; save phases and progress values are ignored.
        /// </summary>
        private void ProgressCallback(Gridmetric.LibV.AppVPackageSavePhase savePhase, int progress)
        {
        }
    }
}
