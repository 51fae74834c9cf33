/*
 * Base for package converters: a subclass implements ConvertPackage using the paths the caller
 * set, and reports steps through the protected helpers, which raise ConversionProgressChanged with
 * the converter as sender.
 */
using System;

namespace AppV5Builder
{
    public abstract class BasicPackageConverver : IPackageConverterEvents
    {
        public event EventHandler<ConversionProgressEventArgs> ConversionProgressChanged;

        public string SourcePackagePath { get; set; }
        public string DestinationPackagePath { get; set; }

        protected void OnConversionProgressChanged(string conversionStep)
        {
            // Wraps bare step text as an Info message; nothing is raised when no handler is
            // attached.
            if (ConversionProgressChanged != null) ConversionProgressChanged(this, new ConversionProgressEventArgs(conversionStep, ProgressMessageType.Info));
        }

        protected void OnConversionProgressChanged(ConversionProgressEventArgs progressEventArgs)
        {
            if (ConversionProgressChanged != null) ConversionProgressChanged(this, progressEventArgs);
        }
        
        public abstract ConversionResults ConvertPackage();
    }
}
