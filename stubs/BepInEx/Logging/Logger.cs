// Stand-in for BepInEx.Logging.Logger (BepInEx): the log sources and the listeners they write to (the console by default).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    /// <summary>Writes every event to the console as <c>[Level: Source] message</c>.</summary>
    public class ConsoleLogListener : ILogListener
    {
        private static readonly object ConsoleLock = new object();

        /// <summary>
        /// Every event is printed here with no level filter or colour, unlike BepInEx's console
        /// listener, which skips levels its configuration does not display.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            lock (ConsoleLock)
            {
                Console.WriteLine(eventArgs.ToString());
            }
        }

        public void Dispose() { }
    }

    public static class Logger
    {
        private static readonly object ListenerLock = new object();
        private static readonly ManualLogSource InternalLogSource;

        static Logger()
        {
            // This stub adds a console listener when Logger is first used, whereas BepInEx's
            // Logger starts with no listeners and its loader adds them.
            Listeners.Add(new ConsoleLogListener());
            InternalLogSource = new ManualLogSource("BepInEx");
            Sources.Add(InternalLogSource);
        }

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            lock (ListenerLock)
            {
                Sources.Add(source);
            }
            return source;
        }

        public static void Log(LogLevel level, object data) => InternalLogSource.Log(level, data);

        internal static void Dispatch(object sender, LogEventArgs args)
        {
            ILogListener[] listeners;
            lock (ListenerLock)
            {
                listeners = new ILogListener[Listeners.Count];
                Listeners.CopyTo(listeners, 0);
            }
            foreach (ILogListener listener in listeners)
            {
                listener.LogEvent(sender, args);
            }
        }
    }
}
