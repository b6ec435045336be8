// Sostituto del motore Unity: shader, materiali, texture, font, luci, telecamere, audio e Resources.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }

    /// <summary>Uno shader per nome: Find dà sempre lo stesso oggetto per lo stesso nome.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        Shader() { }
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!byName.TryGetValue(name, out var s)) byName[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>Valori del materiale per nome di proprietà; color è _BaseColor (o _Color), mainTexture è _MainTex.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
        }

        public Color color
        {
            get => colors.TryGetValue("_BaseColor", out var c) ? c : GetColor("_Color");
            set { colors["_BaseColor"] = value; colors["_Color"] = value; }
        }
        /// <summary>_MainTex; se manca, la mappa di colore di HDRP (_BaseColorMap, poi _UnlitColorMap).</summary>
        public Texture mainTexture
        {
            get => GetTexture("_MainTex") ?? GetTexture("_BaseColorMap") ?? GetTexture("_UnlitColorMap");
            set => textures["_MainTex"] = value;
        }

        /// <summary>Come Unity, una proprietà mai impostata vale nero (0, 0, 0, 0).</summary>
        public Color GetColor(string n) => colors.TryGetValue(n, out var c) ? c : default;
        public void SetColor(string n, Color c) => colors[n] = c;
        public Texture GetTexture(string n) => textures.TryGetValue(n, out var t) ? t : null;
        public void SetTexture(string n, Texture t) => textures[n] = t;
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        static Texture2D white;
        /// <summary>Una sola texture bianca, condivisa.</summary>
        public static Texture2D whiteTexture => white ??= new Texture2D { name = "UnityWhite" };
    }

    /// <summary>
    /// Font dinamico: ricorda i caratteri chiesti (con dimensione e stile); quando ne arrivano di nuovi
    /// rifà l'atlante, una texture nuova, e lo annuncia con textureRebuilt.
    /// </summary>
    public sealed class Font : Object
    {
        public static event Action<Font> textureRebuilt;
        readonly HashSet<(char c, int size, FontStyle style)> glyphs = new HashSet<(char, int, FontStyle)>();
        public Material material { get; }

        public Font(string name)
        {
            this.name = name;
            material = new Material(Shader.Find("GUI/Text Shader")) { mainTexture = new Texture2D() };
        }

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            bool added = false;
            foreach (var ch in characters) added |= glyphs.Add((ch, size, style));
            if (!added) return;
            material.mainTexture = new Texture2D { name = "Font Texture" };
            textureRebuilt?.Invoke(this);
        }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames[0]);

        internal static void ClearHandlers() => textureRebuilt = null;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        /// <summary>La prima telecamera accesa, su un oggetto attivo con il tag MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        /// <summary>Raggio dalla telecamera attraverso il pixel dato (origine in basso a sinistra).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float w = Screen.width, h = Screen.height;
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float nx = w > 0 ? 2f * pos.x / w - 1f : 0f, ny = h > 0 ? 2f * pos.y / h - 1f : 0f;
            var local = new Vector3(nx * t * (h > 0 ? w / h : 1f), ny * t, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    /// <summary>Un suono: nome e campioni per canale.</summary>
    public sealed class AudioClip : Object
    {
        internal AudioClip(string name, int samples) { this.name = name; this.samples = samples; }
        public int samples { get; }
    }

    /// <summary>
    /// Sorgente: isPlaying vale true da Play a Stop, in loop o no (un suono non in loop non si
    /// ferma da solo). PlayOneShot non la tocca.
    /// </summary>
    public class AudioSource : Behaviour
    {
        AudioClip clipValue;
        int position;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, playOnAwake = true;
        public bool isPlaying { get; private set; }

        public AudioClip clip
        {
            get => clipValue;
            set { if (!ReferenceEquals(value, clipValue)) { clipValue = value; position = 0; isPlaying = false; } }
        }
        public int timeSamples
        {
            get => position;
            set => position = clipValue ? Mathf.Clamp(value, 0, Mathf.Max(0, clipValue.samples - 1)) : 0;
        }

        public void Play() { if (!clipValue) return; position = 0; isPlaying = true; }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public class AudioListener : Behaviour { }

    public static class Resources
    {
        /// <summary>Solo AudioClip: Resources/percorso.wav accanto al programma; null se manca o è illeggibile.</summary>
        public static T Load<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(AudioClip) && typeof(T) != typeof(Object)) return null;
            return ReadWav(Path.Combine(AppContext.BaseDirectory, "Resources", path + ".wav")) as T;
        }

        static readonly Dictionary<string, Font> builtinFonts = new Dictionary<string, Font>();
        /// <summary>Solo Font: uno condiviso per percorso, con quel nome.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font) || path == null) return null;
            if (!builtinFonts.TryGetValue(path, out var f)) builtinFonts[path] = f = new Font(path);
            return f as T;
        }

        static string Id(BinaryReader rd) => System.Text.Encoding.ASCII.GetString(rd.ReadBytes(4));

        /// <summary>Legge l'intestazione RIFF/WAVE: canali e bit dal blocco fmt, campioni dal blocco data; null se manca.</summary>
        internal static AudioClip ReadWav(string file)
        {
            if (!File.Exists(file)) return null;
            using var rd = new BinaryReader(File.OpenRead(file));
            var fs = rd.BaseStream;
            if (Id(rd) != "RIFF") return null;
            rd.ReadUInt32();
            if (Id(rd) != "WAVE") return null;
            int channels = 0, bytes = 0;
            while (fs.Length - fs.Position >= 8)
            {
                string id = Id(rd);
                long size = rd.ReadUInt32(), next = fs.Position + size + (size & 1);   // i blocchi sono allineati a 2 byte
                if (id == "fmt ") { rd.ReadUInt16(); channels = rd.ReadUInt16(); rd.ReadBytes(10); bytes = (rd.ReadUInt16() + 7) / 8; }
                else if (id == "data" && channels > 0 && bytes > 0)
                    return new AudioClip(Path.GetFileNameWithoutExtension(file), (int)(size / (channels * bytes)));
                fs.Position = next;
            }
            return null;
        }
    }

    /// <summary>Stato statico di questo file da azzerare a ogni nuova scena.</summary>
    internal static class RenderState
    {
        /// <summary>Via i gestori di Font.textureRebuilt: quelli delle scene vecchie non devono più girare.</summary>
        internal static void Reset() => Font.ClearHandlers();
    }
}
