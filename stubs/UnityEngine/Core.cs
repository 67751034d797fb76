// Stand-in for Unity's Debug, Application, PlayerPrefs, SystemInfo, QualitySettings and Screen (not the real engine): logging to the console, settings in memory.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static void Write(LogType type, object message)
        {
            string text = message is null ? "Null" : message.ToString();
            Console.Out.WriteLine(text);
            Application.Raise(text, type == LogType.Log ? "" : Environment.StackTrace, type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception)
        {
            string text = exception.GetType().FullName + ": " + exception.Message;
            Console.Out.WriteLine(text + Environment.NewLine + exception.StackTrace);
            Application.Raise(text, exception.StackTrace ?? "", LogType.Exception);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = logMessageReceived;
            if (handler == null) return;
            foreach (LogCallback h in handler.GetInvocationList())
                try { h(condition, stackTrace, type); } catch (Exception e) { Console.Out.WriteLine("logMessageReceived handler failed: " + e.Message); }
        }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory here and go when the process ends; Unity's PlayerPrefs keeps
        /// them on disk between runs.
        /// </summary>
        static readonly Dictionary<string, string> s_values = new Dictionary<string, string>();
        public static string GetString(string key, string defaultValue) => s_values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => s_values[key] = value;
        public static void DeleteAll() => s_values.Clear();
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always Vulkan in this stub; Unity reports the graphics API the player actually runs on.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }

    public enum ColorSpace { Gamma = 0, Linear = 1 }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here; Unity reports the real window or screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine.SceneManagement
{
    // Imported by src/ but nothing from it is used; the namespace exists so the using compiles.
    public static class SceneManager { }
}
