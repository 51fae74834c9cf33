/*
 * Declares the steps that empty and fill each part of an App-V package, so a converter can drive a
 * source through one fixed set of calls. Clear steps take only the package. The steps that deal
 * with ProgIds also take a list of ProgrammaticIdentifier objects for the package, so classes and
 * extensions can refer to the same objects that InitProgIds adds.
 */
using System.Collections.Generic;
using Gridmetric.LibV;
using Gridmetric.LibV.Data;
using Gridmetric.LibV.IntegrationSubsystems;

namespace AppV5Builder
{
    /// <summary>
    /// The steps that fill an App-V package. Each Clear step empties what its Init steps fill, so that a
    /// refreshed package holds nothing twice.
    /// </summary>
    public interface ILibVPackageBuilder
    {
        void ClearRegistrySystem(AppVPackage package);
        void ClearFileSystem(AppVPackage package);
        void ClearShortcutsAndApplications(AppVPackage package);
        void ClearServices(AppVPackage package);
        void ClearComSubsystem(AppVPackage package);
        void ClearEnvironmentVariables(AppVPackage package);
        void ClearSoftwareClients(AppVPackage package);
        void ClearProductsInfo(AppVPackage package);
        void ClearFta(AppVPackage package);
        void CleanFonts(AppVPackage package);

        void InitVirtualFilesystem(AppVPackage package);
        void InitApplications(AppVPackage package);
        void InitShortcuts(AppVPackage package, string destinationPackagePath);
        void InitRegistry(AppVPackage package);
        void InitServices(AppVPackage package);
        void InitAdvancedOptions(AppVPackage package);
        void InitStreaming(AppVPackage package);
        /// <summary>
        /// The same list is passed to InitFta, InitAppCapabilities and InitProgIds.
        /// </summary>
        void InitCOM(List<ProgrammaticIdentifier> progIds, AppVPackage package);
        void InitBrowserPlugin(AppVPackage package);
        void InitFta(List<ProgrammaticIdentifier> progIds, AppVPackage package);
        void InitAppCapabilities(List<ProgrammaticIdentifier> progIds, AppVPackage package);
        /// <summary>
        /// Takes protocols already built for the package, not scheme names.
        /// </summary>
        void InitUrlProtocols(List<UrlProtocol> urlProtocols, AppVPackage package);
        void InitAppPaths(AppVPackage package);
        void InitEnvironmentVariables(AppVPackage package);
        void InitSoftwareClients(AppVPackage package);
        void InitProductsInfo(AppVPackage package);
        /// <summary>
        /// Takes the package first, unlike the other steps that receive the ProgId list.
        /// </summary>
        void InitProgIds(AppVPackage package, List<ProgrammaticIdentifier> progIds);
        void InitFonts(AppVPackage package);
    }
}
