// Stand-in for BepInEx.Logging.LogLevel (BepInEx): log severities as flags.
using System;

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
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public static class LogLevelExtensions
    {
        /// <summary>The most severe single level in the flags.</summary>
        public static LogLevel GetHighestLevel(this LogLevel levels)
        {
            foreach (LogLevel level in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
            {
                if ((levels & level) != LogLevel.None)
                {
                    return level;
                }
            }
            return LogLevel.None;
        }
    }
}
