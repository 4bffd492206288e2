// Stand-in for the Unity engine's services (UnityEngine): application, time, input, preferences,
// logging, screen, camera and the plain values of art and animation. Nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer, LinuxEditor,
        WebGLPlayer, WSAPlayerX86, WSAPlayerX64, WSAPlayerARM, TizenPlayer, tvOS
    }

    public static class Application
    {
        static string dataFolder = Path.GetFullPath("data");

        /// <summary>
        /// Gives a player platform from the host OS, never an editor one. Unity's
        /// Application.platform reports the editor value, such as LinuxEditor, when run in the
        /// editor.
        /// </summary>
        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return RuntimePlatform.WindowsPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static bool isConsolePlatform { get { return false; } }

        /// <summary>The folder the host is given; created when set.</summary>
        public static string persistentDataPath
        {
            get { return dataFolder; }
            // Unity's persistentDataPath is read-only. Here the host sets it, the folder is
            // created, and PlayerPrefs is reloaded from that folder's file.
            set
            {
                dataFolder = Path.GetFullPath(value);
                Directory.CreateDirectory(dataFolder);
                PlayerPrefs.load();
            }
        }

        /// <summary>
        /// The running assembly's folder, rather than the game data folder that Unity returns.
        /// </summary>
        public static string dataPath { get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); } }
        public static string streamingAssetsPath { get { return Path.Combine(dataPath, "StreamingAssets"); } }

        /// <summary>Set by the host: what Quit does.</summary>
        public static Action onQuit;

        public static void Quit()
        {
            Debug.Log("Application.Quit");
            onQuit?.Invoke();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode { None, Escape }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static Vector3 mousePosition;

        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        /// <summary>Stand-in only: the key counts as pressed during the next frame.</summary>
        public static void pressKey(KeyCode key) { down.Add(key); }

        internal static void endFrame() { down.Clear(); }
    }

    /// <summary>Kept as one file of lines key=value in the data folder.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values = new Dictionary<string, string>();

        static string file { get { return Path.Combine(Application.persistentDataPath, "playerprefs.txt"); } }

        internal static void load()
        {
            values = new Dictionary<string, string>();
            if (!File.Exists(file)) return;
            foreach (var line in File.ReadAllLines(file))
            {
                int i = line.IndexOf('=');
                if (i > 0) values[Uri.UnescapeDataString(line.Substring(0, i))] = Uri.UnescapeDataString(line.Substring(i + 1));
            }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            return values.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static void SetString(string key, string value) { values[key] = value; }

        /// <summary>
        /// Values reach disk only through Save, whereas Unity's PlayerPrefs also writes them when
        /// the application quits.
        /// </summary>
        public static void Save()
        {
            var lines = new List<string>();
            foreach (var kv in values) lines.Add(Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value));
            File.WriteAllLines(file, lines);
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogException(Exception e) { Console.WriteLine("EXCEPTION: " + e); }
    }

    public enum ScreenOrientation { Portrait, LandscapeLeft, LandscapeRight, AutoRotation }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int sleepTimeout = SleepTimeout.SystemSetting;
        public static ScreenOrientation orientation;
        public static bool autorotateToLandscapeLeft = true;
        public static bool autorotateToLandscapeRight = true;
    }

    /// <summary>Screen and world space are the same here: nothing is projected.</summary>
    public class Camera : Behaviour
    {
        static readonly Camera mainCamera = new Camera();
        public static Camera main { get { return mainCamera; } }
        public Vector3 WorldToScreenPoint(Vector3 p) { return p; }
        public Vector3 WorldToViewportPoint(Vector3 p) { return p; }
    }

    public class Sprite : Object { }

    public class SpriteRenderer : Behaviour
    {
        public Sprite sprite;
        public Vector2 size;
    }

    public class AnimationClip : Object
    {
        public float length;
    }

    public struct AnimatorStateInfo { }

    /// <summary>Keeps its parameters; nothing is animated.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> parameters = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) { parameters[name] = value; }
        public void SetTrigger(string name) { parameters[name] = true; }
        public void ResetTrigger(string name) { parameters[name] = false; }
    }

    public class ParticleSystem : Behaviour
    {
        public struct Burst
        {
            public float time, count;
            /// <summary>
            /// cycleCount and repeatInterval are dropped, unlike Unity's Burst, which keeps them.
            /// </summary>
            public Burst(float time, float count, int cycleCount, float repeatInterval) { this.time = time; this.count = count; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem system;
            public bool enabled { get { return system.emissionEnabled; } set { system.emissionEnabled = value; } }
            public void SetBursts(Burst[] bursts) { system.bursts = bursts; }
        }

        internal bool emissionEnabled;
        internal Burst[] bursts;
        internal bool playing;
        public EmissionModule emission { get { return new EmissionModule { system = this }; } }
        public void Play() { playing = true; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1;
    }
}

namespace UnityEngine.Analytics
{
    /// <summary>Events are printed to standard output.</summary>
    public static class Analytics
    {
        public static void FlushEvents() { }
    }

    public static class AnalyticsEvent
    {
        public static void Custom(string name, IDictionary<string, object> data) { print(name, data); }
        public static void GameStart(IDictionary<string, object> data) { print("game_start", data); }
        public static void GameOver(string levelId, IDictionary<string, object> data) { print("game_over level " + levelId, data); }

        static void print(string name, IDictionary<string, object> data)
        {
            var parts = new List<string>();
            foreach (var kv in data) parts.Add(kv.Key + "=" + kv.Value);
            Console.WriteLine("[analytics] " + name + " {" + string.Join(", ", parts) + "}");
        }
    }
}
