// Stand-in for UnityEngine.Debug (Unity engine): log to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("Info", message);
        /// <summary>
        /// Here and in every overload taking a context, the context object is ignored; in Unity it
        /// links the console entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogError(object message, Object context) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception);
        public static void LogException(Exception exception, Object context) => Write("Error", exception);

        private static void Write(string level, object message) =>
            Console.WriteLine("[" + level + ": Unity] " + (message ?? "Null"));
    }
}
