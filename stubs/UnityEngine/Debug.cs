// Stand-in for the Unity engine: Debug logging (printed to Console.Out with its level).
using System;
namespace UnityEngine
{
    public static class Debug
    {
        static void Write(string level, object m) => Console.Out.WriteLine($"[{level}] {m}");
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogException(Exception e) => Write("Exception", e);
    }
}
