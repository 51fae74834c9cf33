/*
 * Severity levels for Logger; Error is the only one defined.
 */
namespace PACE.Common.Logging
{
    public enum LogLevel
    {
        Error
    }
}
