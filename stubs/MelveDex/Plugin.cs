// Stands in for the host's library MelveDex.Plugin: the logger the plug-in calls.
using System;

namespace MelveDex.Plugin
{
    public enum LoggingLevel
    {
        Error
    }

    public static class PluginLogger
    {
        public static void Log(LoggingLevel level, string message)
        {
            Console.Error.WriteLine($"{level}: {message}");
        }
    }
}
