// Sostituto del motore Unity: tempo, registro, applicazione, preferenze salvate, JSON, schermo e qualità.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime = 0.02f;
        public static float timeScale = 1f;
        internal const float FRAME = 1f / 60f;

        internal static void Reset() { deltaTime = unscaledDeltaTime = time = unscaledTime = 0; frameCount = 0; fixedDeltaTime = 0.02f; timeScale = 1f; }
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = FRAME; unscaledTime += FRAME;
            deltaTime = FRAME * timeScale; time += deltaTime;
        }
    }

    public static class Debug
    {
        public static void Log(object m) => Player.Print(m?.ToString());
        public static void LogWarning(object m) => Player.Print("Avviso: " + m);
        public static void LogException(Exception e) => Player.Print("Eccezione: " + e);
    }

    public static class Application
    {
        /// <summary>La cartella data da PROGRAM_DATA, altrimenti una nella home dell'utente.</summary>
        public static string persistentDataPath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("PROGRAM_DATA");
                if (string.IsNullOrEmpty(p)) p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".scacchiera-braccio");
                Directory.CreateDirectory(p);
                return p;
            }
        }
        public static void Quit() => Player.quit = true;
    }

    /// <summary>Preferenze in un file di testo nella cartella dei dati: tipo, chiave e valore per riga.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> vals;
        static string from;
        static string File => Path.Combine(Application.persistentDataPath, "prefs.txt");

        static Dictionary<string, string> Vals()
        {
            if (vals != null && from == File) return vals;
            from = File; vals = new Dictionary<string, string>();
            if (System.IO.File.Exists(from))
                foreach (var line in System.IO.File.ReadAllLines(from))
                { var p = line.Split('\t'); if (p.Length == 2) vals[p[0]] = p[1]; }
            return vals;
        }
        static string Get(string k) => Vals().TryGetValue(k, out var v) ? v : null;
        public static int GetInt(string k, int def = 0) => Get(k) is string v ? int.Parse(v, CultureInfo.InvariantCulture) : def;
        public static float GetFloat(string k, float def = 0) => Get(k) is string v ? float.Parse(v, CultureInfo.InvariantCulture) : def;
        public static void SetInt(string k, int v) => Vals()[k] = v.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string k, float v) => Vals()[k] = v.ToString("R", CultureInfo.InvariantCulture);
        public static void Save()
        {
            var lines = new List<string>();
            foreach (var kv in Vals()) lines.Add(kv.Key + "\t" + kv.Value);
            System.IO.File.WriteAllLines(File, lines);
        }
    }

    /// <summary>JSON dei campi pubblici delle classi serializzabili, array e liste compresi.</summary>
    public static class JsonUtility
    {
        static JsonSerializerOptions Opt(bool pretty) => new JsonSerializerOptions
        {
            IncludeFields = true, WriteIndented = pretty,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { ti => {
                if (ti.Kind != JsonTypeInfoKind.Object) return;
                for (int i = ti.Properties.Count - 1; i >= 0; i--)
                    if (!(ti.Properties[i].AttributeProvider is FieldInfo f) || !f.IsPublic) ti.Properties.RemoveAt(i);
            } } },
        };
        public static string ToJson(object o, bool pretty = false) => JsonSerializer.Serialize(o, o.GetType(), Opt(pretty));
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Opt(false));
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public struct Resolution { public int width, height; }

    /// <summary>Schermo 1920x1080 a tutto schermo; SetResolution vale dal frame successivo.</summary>
    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static FullScreenMode fullScreenMode { get; private set; }
        static (int w, int h, FullScreenMode m)? pending;
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 }, new Resolution { width = 1600, height = 900 }, new Resolution { width = 1920, height = 1080 },
        };
        public static void SetResolution(int w, int h, FullScreenMode mode) => pending = (w, h, mode);
        internal static void Reset() { width = 1920; height = 1080; fullScreenMode = FullScreenMode.FullScreenWindow; pending = null; }
        internal static void Frame() { if (pending is var (w, h, m)) { width = w; height = h; fullScreenMode = m; pending = null; } }
    }

    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }

    public static class QualitySettings { public static float shadowDistance = 150; public static int antiAliasing, vSyncCount = 1; }
    public static class SystemInfo { public static bool supportsRayTracing => true; }
}
