/*
 * Lets a caller follow conversion progress through one event.
 */
using System;

namespace AppV5Builder
{
    public interface IPackageConverterEvents
    {
        event EventHandler<ConversionProgressEventArgs> ConversionProgressChanged;
    }
}
