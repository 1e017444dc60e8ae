// Stand-in for the engine's Time, Application, Screen, Cursor and Debug.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }

        public static float unscaledTime { get; private set; }

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// Grows only by the steps passed to Advance, like the other clocks here, while Unity's
        /// follows the wall clock since startup.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }

        public static float timeScale { get; set; } = 1f;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static int frameCount { get; private set; }

        internal static void SetDelta(float dt)
        {
            deltaTime = dt;
        }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Points into the system temp folder, whereas Unity gives a per-application user data
        /// folder.
        /// </summary>
        public static string persistentDataPath { get; internal set; } =
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "standin-persistent");

        public static string version { get; set; } = "1.0";

        public static bool isPlaying
        {
            get { return !Loop.Stopped; }
        }

        public static event Action quitting;

        internal static void RaiseQuitting()
        {
            quitting?.Invoke();
        }

        public static void Quit()
        {
            Loop.Quit();
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;

        public static int height { get; internal set; } = 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        public static bool visible { get; set; } = true;
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        private static void Write(LogType type, object message)
        {
            StandIn.LogHandler?.Invoke(type, message == null ? "Null" : message.ToString());
        }

        public static void Log(object message)
        {
            Write(LogType.Log, message);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message);
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception);
        }
    }
}
