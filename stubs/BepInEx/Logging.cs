// Stand-in for BepInEx's logging: sources write "[Level:Source] message" to the console and LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// LogLevel in BepInEx is a flags enum (Fatal = 1 up to Debug = 32, with None and All); here
    /// the values run from 0 to 5 and carry no flags.
    /// </summary>
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug
    }

    public static class Logger
    {
        static readonly object gate = new object();

        /// <summary>Stand-in only: every written line also goes here (host/ and tests read it).</summary>
        public static event Action<string> LineWritten;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level + ":" + source + "] " + data;
            lock (gate)
            {
                Console.WriteLine(line);
                try
                {
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            LineWritten?.Invoke(line);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}
