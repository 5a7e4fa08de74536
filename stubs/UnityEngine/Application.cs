// Stand-in for UnityEngine's Time, Screen and Application: the clocks the driver advances, the screen size and
// data folder the host gives, and OpenURL recording the address.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        // Kept in double so that long runs of small frames add up exactly enough for WaitForSeconds.
        internal static double GameTime;
        internal static double UnscaledTime;
        internal static double RealTime;

        public static float time { get { return (float)GameTime; } }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get { return (float)UnscaledTime; } }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get { return (float)RealTime; } }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get { return StandIn.Driver.ScreenWidth; } }
        public static int height { get { return StandIn.Driver.ScreenHeight; } }
    }

    public static class Application
    {
        public static string persistentDataPath
        {
            get
            {
                if (string.IsNullOrEmpty(StandIn.Driver.PersistentDataPath))
                {
                    // Unless the host gives one, a fresh folder under the temp folder for this process.
                    StandIn.Driver.PersistentDataPath = Path.Combine(Path.GetTempPath(),
                        "standin-persistent-" + System.Diagnostics.Process.GetCurrentProcess().Id);
                }
                return StandIn.Driver.PersistentDataPath;
            }
        }

        public static void OpenURL(string url)
        {
            StandIn.Driver.OpenedUrls.Add(url);
            Console.WriteLine("[OpenURL] " + url);
        }
    }
}
