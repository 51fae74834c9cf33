/*
 * Outcome codes of a conversion; NoErrors is the only one.
 */
namespace AppV5Builder
{
    public enum ConversionResults
    {
        NoErrors
    }
}
