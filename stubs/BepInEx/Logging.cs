// Stand-in for BepInEx.Logging (the mod loader can't be had here): log sources that print to the terminal.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public static class Logger
    {
        // Raised for every line any source logs: level, source name, data.
        public static event Action<LogLevel, string, object> LogEvent;

        internal static void Raise(LogLevel level, string source, object data) => LogEvent?.Invoke(level, source, data);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
            Logger.Raise(level, SourceName, data);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
