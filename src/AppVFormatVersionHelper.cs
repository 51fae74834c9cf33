/*
 * Maps the capture's format choice to LibV's; anything other than AppV51 becomes AppV5_0.
 */
using BusinessLayer.DiffModel;
using Gridmetric.LibV;

namespace AppV5Builder
{
    public static class AppVFormatVersionHelper
    {
        public static AppVPackageFormat MgpToLibV(AppVFormatVersion formatVersion)
        {
            return formatVersion == AppVFormatVersion.AppV51 ? AppVPackageFormat.AppV5_1 : AppVPackageFormat.AppV5_0;
        }
    }
}
