namespace BusinessLayer.Configurations
{
    public static class GeneralConfiguration
    {
        /// <summary>
        /// The package loaded for refreshing; null when a new package is to be built.
        /// </summary>
        public static object AppvPackage { get; set; }
    }
}
