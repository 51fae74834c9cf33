/*
 * Writes a severity, message and exception to standard error; the overload taking the exception
 * first only reorders its arguments.
 */
using System;

namespace PACE.Common.Logging
{
    public static class Logger
    {
        public static void Log(LogLevel level, Exception exception, string message)
        {
            Log(level, message, exception);
        }

        public static void Log(LogLevel level, string message, Exception exception)
        {
            Console.Error.WriteLine("{0}: {1}{2}{3}", level, message, Environment.NewLine, exception);
        }
    }
}
