/*
 * Creates one browser helper object plug-in entry in the package for each subkey of the given
 * registry key, treating each subkey name as a COM class ID.
 */
using BusinessLayer.TreeProcessing.ImportExport;
using Gridmetric.LibV;
using Gridmetric.LibV.Data;
using Gridmetric.LibV.IntegrationSubsystems;
using System.Linq;



namespace AppV5Builder
{
    static class MgpToLibVBrowserHelper
    {         
        /// <summary>
        /// Implementing classes are found by comparing the subkey name case-insensitively with the
        /// string form of each COM class Id in the package's COM subsystem, separately for Win32
        /// and Win64, so that subsystem must already hold the classes. A 32- or 64-bit
        /// configuration, named from the subkey's default value '@', is created only when the
        /// matching class exists; the extension is added even when neither class is found.
        /// </summary>
        public static void InitBHO(TRegKey regKey, AppVPackage package)
        {
            foreach (TRegKey bhoKey in regKey.SubKeys)
            {
                ComSubsystem com = package.IntegrationSubsystems.ComSubsystem.Internal;
                BrowserHelperObjectBrowserPluginExtension bhoObj = new BrowserHelperObjectBrowserPluginExtension(package);
                bhoObj.Id = new ComGuid(bhoKey.Name);
                bhoObj.Tag = bhoKey.Name;
                bhoObj.ImplementingClass32 = com.Classes.FirstOrDefault(t => bhoKey.Name.Equals(t.Id.ToString(), System.StringComparison.OrdinalIgnoreCase)
                    && t.Bitness == ComPlatform.Win32);
                bhoObj.ImplementingClass64 = com.Classes.FirstOrDefault(t => bhoKey.Name.Equals(t.Id.ToString(), System.StringComparison.OrdinalIgnoreCase)
                    && t.Bitness == ComPlatform.Win64);

                if (bhoObj.ImplementingClass32 != null)
                {
                    bhoObj.Configuration32 = new BrowserHelperObjectBrowserPluginConfiguration(package)
                    {
                        Register = true,
                        Name = bhoKey.Value("@")
                    };
                }
                if (bhoObj.ImplementingClass64 != null)
                {
                    bhoObj.Configuration64 = new BrowserHelperObjectBrowserPluginConfiguration(package)
                    {
                        Register = true,
                        Name = bhoKey.Value("@")
                    };
                }
                package.IntegrationSubsystems.BrowserPluginSubsystem.Internal.Add(bhoObj);
            }
        }

    }
}
