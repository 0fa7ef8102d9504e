// Stand-in for BepInEx: log sources writing "[Level:Source] text" to the console, a log file and a list of recent lines.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>
        /// This stub writes straight through Logger.Write, unlike BepInEx, which raises LogEvent
        /// for registered listeners to handle.
        /// </summary>
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    // The shared sink: <BepInEx root>/LogOutput.log (started afresh once per process), the console, and Lines.
    public static class Logger
    {
        private static readonly object Gate = new object();
        private static bool _fileStarted;

        // The most recent lines (at most MaxLines), oldest first.
        public static readonly List<string> Lines = new List<string>();
        public static int MaxLines = 10000;
        // Every Error or Fatal line written since the process started (or since Clear).
        public static int ErrorCount { get; private set; }
        public static LogLevel ConsoleLevels = LogLevel.All & ~LogLevel.Debug;

        public static string LogFilePath => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        /// <summary>
        /// Unlike BepInEx, where CreateLogSource also adds the source to Logger.Sources, this stub
        /// only constructs it.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        public static void Clear()
        {
            lock (Gate)
            {
                Lines.Clear();
                ErrorCount = 0;
            }
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level + ":" + source + "] " + data;
            lock (Gate)
            {
                if ((level & (LogLevel.Error | LogLevel.Fatal)) != 0) ErrorCount++;
                Lines.Add(line);
                if (Lines.Count > MaxLines) Lines.RemoveRange(0, Lines.Count - MaxLines);
                if ((level & ConsoleLevels) != 0) Console.WriteLine(line);
                try
                {
                    string path = LogFilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (_fileStarted) File.AppendAllText(path, line + Environment.NewLine);
                    else File.WriteAllText(path, line + Environment.NewLine);
                    _fileStarted = true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
