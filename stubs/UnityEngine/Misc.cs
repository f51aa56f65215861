// Stand-in for Unity's small services (Time, Screen, Application, SystemInfo, QualitySettings, PlayerPrefs,
// Debug, Resources), its assets (Texture2D, Sprite, Material, Shader) and the profiler API, not Unity itself:
// plain values and in-memory stores with the members NorriDor and the other stand-ins use.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Game time, advanced only by the host's frames (Host.Frame), never by the wall clock.</summary>
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // There is no timeScale here, so time always equals unscaledTime, where Unity scales
            // time by Time.timeScale.
            time += dt;
            realtimeSinceStartup += dt;
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value:0}Hz";
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is always a 1920 by 1080 window at 60 Hz, whatever the display, where Unity
        /// reports the real screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static FullScreenMode fullScreenMode => FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Every Debug.Log* message; without a listener the messages go to the console.</summary>
        public static event LogCallback logMessageReceived;

        public static string unityVersion => "2022.3.62f1";
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;

        public static RuntimePlatform platform
            => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>There is no shell to hand the address to; it is logged.</summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        internal static void Log(string text, string stack, LogType type)
        {
            var l = logMessageReceived;
            // With a listener attached, nothing is written to the console, where Unity writes
            // every message to its log file whether or not listeners are attached.
            if (l == null)
            {
                Console.WriteLine(text);
                return;
            }
            // A failing listener does not stop the message's sender, as in Unity.
            try { l(text, stack, type); }
            catch (Exception e) { Console.WriteLine("Log listener failed: " + e.Message); }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
            => Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }

    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string processorType => "Stand-in CPU";
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>In MB.</summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20);
        /// <summary>
        /// These are fixed values for a device that does not exist, where Unity reports the
        /// machine's real graphics device.
        /// </summary>
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    public static class QualitySettings
    {
        /// <summary>
        /// These settings are only stored, and setting them changes nothing here, where Unity
        /// applies them to rendering.
        /// </summary>
        public static int vSyncCount { get; set; } = 1;
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1.5f;
    }

    /// <summary>Kept in memory for the run.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> prefs = new Dictionary<string, object>();

        public static bool HasKey(string key) => prefs.ContainsKey(key);
        public static void SetInt(string key, int value) => prefs[key] = value;
        public static void SetFloat(string key, float value) => prefs[key] = value;
        public static int GetInt(string key, int defaultValue) => prefs.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => prefs.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: components on inactive objects and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Alive().OfType<T>().ToArray();

        /// <summary>There are no Resources folders here, so nothing loads.</summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        public TextureFormat format { get; }

        public void SetPixels32(Color32[] colors)
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void Apply() => Apply(true, false);
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored; only makeNoLongerReadable has an
        /// effect, ending later SetPixels32 calls.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// pivot and pixelsPerUnit are ignored here, and the sprite keeps only its texture and
        /// rect, unlike Unity's Sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect };
    }

    public sealed class Shader : Object
    {
        /// <summary>Shaders here are names only; a found shader is the live one of that name or a new one.</summary>
        public static Shader Find(string name)
            => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
    }

    public class Animator : Behaviour { }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, Vulkan = 21 }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>The managed heap stands for the engine's memory here.</summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}

namespace Unity.Profiling
{
    public enum ProfilerMarkerDataUnit : byte { Undefined = 0, TimeNanoseconds = 1 }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, Default = 24 }

    public readonly struct ProfilerCategory
    {
        public ProfilerCategory(string name) { Name = name; }
        public string Name { get; }

        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Gui => new ProfilerCategory("GUI");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Animation => new ProfilerCategory("Animation");
        public static ProfilerCategory Loading => new ProfilerCategory("Loading");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    /// <summary>There is no engine profiler here: every recorder is not Valid and reads nothing.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder();

        public bool Valid => false;
        public long LastValue => 0;
        public ProfilerMarkerDataUnit UnitType => ProfilerMarkerDataUnit.Undefined;
        public void Dispose() { }
    }
}
