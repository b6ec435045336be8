/*
 * Loads saved graphics choices in Awake, then in Start pushes them to the screen, the camera's HD
 * render pipeline data, the volume profile, the quality settings and the HDR output. Each public
 * Apply method writes one group of fields to the engine and then calls Save, so a menu can change
 * a field and call the matching method. RequestScreen defers a screen change, which Update turns
 * into ApplyScreen after 0.6 seconds; each applied change also restarts a five-second window in
 * which Update keeps requesting the HDR mode. Update also handles the F3 and F4 keys and counts
 * the frames that OnGUI displays.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Scelte grafiche: risoluzione, schermo intero o finestra, HDR, DLSS, effetti e
/// sincronizzazione verticale, salvati tra una partita e l'altra. F3 cambia il
/// ray tracing, F4 nasconde i contatori.
/// </summary>
public class RenderQuality : MonoBehaviour
{
    public static readonly string[] SCREEN = { "schermo intero (senza bordi)", "finestra" };
    static readonly FullScreenMode[] MODES = { FullScreenMode.FullScreenWindow, FullScreenMode.Windowed };
    public static readonly string[] DLSS = { "spento (risoluzione piena)", "qualità", "bilanciato", "prestazioni", "ultra prestazioni" };
    /// <summary>
    /// Indexed by dlss, so it must stay the same length as DLSS; the value at index 0 is still
    /// written in ApplyDlss, where DLSS is switched off.
    /// </summary>
    static readonly uint[] DLSS_Q = { 0, 2, 1, 0, 3 };
    public static readonly string[] EFFECTS = { "bassa", "media", "alta" };

    public Volume volume;
    public Light sun;
    public int screenMode;                 // 0 = schermo intero, 1 = finestra, come MODES.
    public int resIdx;
    public readonly List<Vector2Int> resolutions = new List<Vector2Int>();
    public int dlss = 2;                   // DLSS_Q
    public int effects = 2;                // EFFECTS
    public bool hdr = true;
    public bool vsync = true;
    public bool showFps = true;
    public float paperWhite = 200f;

    HDAdditionalCameraData hdCam;
    float fps, acc;
    int frames;

    public static bool RayTracing { get; private set; }
    public static bool Supported => SystemInfo.supportsRayTracing;
    public Vector2Int Native { get; private set; }
    /// <summary>
    /// Borderless full screen ignores the chosen resolution: Target then returns the desktop size,
    /// and resIdx only matters in a window.
    /// </summary>
    public bool ResolutionLocked => MODES[screenMode] == FullScreenMode.FullScreenWindow;
    public Vector2Int Target => ResolutionLocked ? Native : resolutions[resIdx];

    void Awake()
    {
        foreach (var r in Screen.resolutions)
        {
            var v = new Vector2Int(r.width, r.height);
            if (!resolutions.Contains(v)) resolutions.Add(v);
        }
        // Sorted by width, then height, e.g. 1280x720 before 1280x1024 before 1920x1080; when the
        // native size is missing it is appended after sorting, so it can end up last and out of
        // order.
        resolutions.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
        Native = new Vector2Int(Display.main.systemWidth, Display.main.systemHeight);
        if (!resolutions.Contains(Native)) resolutions.Add(Native);

        screenMode = PlayerPrefs.GetInt("g_screen", 0);
        // Le versioni precedenti salvavano qui la modalità d'uscita (0-2): il
        // vecchio valore 2 diventa finestra, tutto il resto schermo intero.
        if (PlayerPrefs.GetInt("g_screen_v", 0) < 2)
        {
            // An old value of 2 becomes 1 and any other old value, such as 1, becomes 0; setting
            // the version flag makes this conversion run only once.
            screenMode = screenMode == 2 ? 1 : 0;
            PlayerPrefs.SetInt("g_screen_v", 2);
        }
        screenMode = Mathf.Clamp(screenMode, 0, SCREEN.Length - 1);
        Vector2Int saved = new Vector2Int(PlayerPrefs.GetInt("g_w", Native.x), PlayerPrefs.GetInt("g_h", Native.y));
        // Native is always in the list, so IndexOf finds a match; the Max only guards against -1.
        resIdx = Mathf.Max(0, resolutions.IndexOf(resolutions.Contains(saved) ? saved : Native));
        hdr = PlayerPrefs.GetInt("g_hdr", 1) == 1;
        paperWhite = PlayerPrefs.GetFloat("g_paper", 200f);
        dlss = PlayerPrefs.GetInt("g_dlss", 2);
        effects = PlayerPrefs.GetInt("g_fx", 2);
        vsync = PlayerPrefs.GetInt("g_vsync", 1) == 1;
        showFps = PlayerPrefs.GetInt("g_fps", 1) == 1;

        // Passata globale per l'interfaccia in HDR, dopo il post-processing.
        var pass = gameObject.AddComponent<CustomPassVolume>();
        pass.isGlobal = true;
        pass.injectionPoint = CustomPassInjectionPoint.AfterPostProcess;
        pass.customPasses.Add(new UiCompositeFix { name = "Composizione interfaccia HDR" });
    }

    void Start()
    {
        hdCam = Camera.main ? Camera.main.GetComponent<HDAdditionalCameraData>() : null;
        // Con il test automatico si forza soltanto la risoluzione nativa a
        // schermo intero, senza applicare le scelte salvate.
        if (!AutoTest.Requested) ApplyScreen();
        else if (Screen.fullScreenMode == FullScreenMode.FullScreenWindow &&
                 (Screen.width != Native.x || Screen.height != Native.y))
            Screen.SetResolution(Native.x, Native.y, FullScreenMode.FullScreenWindow);
        // Ray tracing defaults to on, and Apply turns it off when the hardware lacks support.
        // ApplyDlss needs hdCam, so it must run after the line above sets it.
        Apply(PlayerPrefs.GetInt("raytracing", 1) == 1);
        ApplyDlss();
        ApplyEffects();
        ApplyVSync();
        ApplyHdr();
    }

    void Save()
    {
        PlayerPrefs.SetInt("g_screen", screenMode);
        PlayerPrefs.SetInt("g_w", resolutions[resIdx].x);
        PlayerPrefs.SetInt("g_h", resolutions[resIdx].y);
        PlayerPrefs.SetInt("g_hdr", hdr ? 1 : 0);
        PlayerPrefs.SetFloat("g_paper", paperWhite);
        PlayerPrefs.SetInt("g_dlss", dlss);
        PlayerPrefs.SetInt("g_fx", effects);
        PlayerPrefs.SetInt("g_vsync", vsync ? 1 : 0);
        PlayerPrefs.SetInt("g_fps", showFps ? 1 : 0);
        PlayerPrefs.Save();
    }

    // Cambio di schermo richiesto: viene applicato dopo un breve ritardo.
    float screenPending = -1f;

    public void RequestScreen()
    {
        // Each call restarts the 0.6-second countdown, so quick repeated changes are applied once;
        // the choice itself is stored immediately.
        screenPending = 0.6f;
        Save();
    }

    public void ApplyScreen()
    {
        screenPending = -1f;
        var t = Target;
        // Schermo già come richiesto: si salva soltanto.
        if (Screen.width == t.x && Screen.height == t.y && Screen.fullScreenMode == MODES[screenMode])
            { Save(); return; }
        Screen.SetResolution(t.x, t.y, MODES[screenMode]);
        // Restarts the five-second window in which Update re-requests the HDR mode after the
        // switch.
        hdrRetry = 0f;
        Save();
    }

    public void Apply(bool rt)
    {
        // RayTracing is false on hardware without support, whatever was asked. The preference set
        // below is written to disk only by the next PlayerPrefs.Save.
        rt &= Supported;
        RayTracing = rt;
        PlayerPrefs.SetInt("raytracing", rt ? 1 : 0);
        var p = volume.profile;
        var mode = rt ? RayCastingMode.RayTracing : RayCastingMode.RayMarching;
        // Components missing from the profile are skipped, but the sun must carry
        // HDAdditionalLightData, or the last line throws on null.
        if (p.TryGet<GlobalIllumination>(out var gi)) gi.tracing.value = mode;
        if (p.TryGet<ScreenSpaceReflection>(out var ssr)) ssr.tracing.value = mode;
        sun.GetComponent<HDAdditionalLightData>().useRayTracedShadows = rt;
    }

    public void ApplyDlss()
    {
        // Without a main camera that has HD camera data, nothing is changed or saved.
        if (!hdCam) return;
        bool on = dlss > 0;
        hdCam.allowDynamicResolution = on;
        hdCam.allowDeepLearningSuperSampling = on;
        hdCam.deepLearningSuperSamplingUseCustomQualitySettings = true;
        hdCam.deepLearningSuperSamplingUseOptimalSettings = true;
        hdCam.deepLearningSuperSamplingQuality = DLSS_Q[dlss];
        Save();
    }

    /// <summary>
    /// Imposta la qualità di tutti gli effetti del profilo e accende la nebbia
    /// volumetrica sopra la qualità più bassa.
    /// </summary>
    public void ApplyEffects()
    {
        var p = volume.profile;
        foreach (var c in p.components)
            if (c is VolumeComponentWithQuality q) { q.quality.value = effects; q.quality.overrideState = true; }
        if (p.TryGet<Fog>(out var fog)) { fog.enableVolumetricFog.value = effects > 0; fog.enableVolumetricFog.overrideState = true; }
        Save();
    }

    public void ApplyVSync()
    {
        QualitySettings.vSyncCount = vsync ? 1 : 0;
        Save();
    }

    /// <summary>
    /// Chiede l'uscita HDR quando lo schermo la offre e fissa il bianco carta
    /// del tonemapping.
    /// </summary>
    public void ApplyHdr()
    {
        var hd = HDROutputSettings.main;
        // A request is sent only when the display supports HDR, the current state differs from the
        // choice and no earlier request is pending.
        if (hd.available && hd.active != hdr && !hd.HDRModeChangeRequested)
            hd.RequestHDRModeChange(hdr);
        if (volume.profile.TryGet<Tonemapping>(out var tm))
        {
            // Automatic detection is switched off so that the stored paperWhite value is the one
            // used.
            tm.detectPaperWhite.value = false;
            tm.detectPaperWhite.overrideState = true;
            tm.paperWhite.value = paperWhite;
            tm.paperWhite.overrideState = true;
        }
        Save();
    }

    public static string HdrState
    {
        get
        {
            var hd = HDROutputSettings.main;
            // Active is checked before available, so gamut and peak luminance are shown whenever
            // HDR is on.
            if (hd.active) return $"attivo ({hd.displayColorGamut}, max {hd.maxToneMapLuminance} nits)";
            if (!hd.available) return "non disponibile: attiva l'HDR in Windows e usa lo schermo intero";
            return "spento";
        }
    }

    float hdrRetry;      // secondi dall'ultimo cambio di schermo; sotto 5 si ritenta l'HDR

    void Update()
    {
        var k = UnityEngine.InputSystem.Keyboard.current;
        if (k != null && k.f3Key.wasPressedThisFrame) Apply(!RayTracing);
        if (k != null && k.f4Key.wasPressedThisFrame) { showFps = !showFps; Save(); }
        // The countdown uses unscaled time, so pending screen changes still apply when the time
        // scale is zero.
        if (screenPending >= 0f && (screenPending -= Time.unscaledDeltaTime) < 0f) ApplyScreen();
        acc += Time.unscaledDeltaTime; frames++;
        // The frame rate is averaged over windows of at least half a second: 31 frames in 0.52 s
        // give about 60 fps.
        if (acc >= 0.5f) { fps = frames / acc; acc = 0f; frames = 0; }
        // La richiesta HDR si ritenta per qualche secondo dopo ogni cambio di
        // risoluzione o schermo.
        if (hdrRetry < 5f && (hdrRetry += Time.unscaledDeltaTime) >= 0f)
        {
            var hd = HDROutputSettings.main;
            if (hd.available && hd.active != hdr && !hd.HDRModeChangeRequested) hd.RequestHDRModeChange(hdr);
        }
    }

    GUIStyle st;

    void OnGUI()
    {
        if (!showFps) return;
        // The overlay is laid out for a 900-pixel-tall screen and then scaled. At 1800 pixels, ui
        // is 2 and w is half the width, so the 600-wide label stays centred in those units.
        float ui = Screen.height / 900f;
        GUI.matrix = Matrix4x4.Scale(new Vector3(ui, ui, 1));
        float w = Screen.width / ui;
        // The style is built once, on the first OnGUI call, and reused afterwards.
        st ??= new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.UpperCenter };
        st.normal.textColor = new Color(1, 1, 1, 0.75f);
        string rt = !Supported ? "ray tracing non supportato" : RayTracing ? "ray tracing ON" : "ray tracing OFF";
        string hdrTag = HDROutputSettings.main.active ? " · HDR" : "";
        // DLSS[dlss] names the mode, so dlss must stay within the DLSS labels.
        string dlssTag = dlss > 0 ? " · DLSS " + DLSS[dlss] : "";
        GUI.Label(new Rect(w / 2 - 300, 4, 600, 20), $"{fps:0} fps · {Screen.width}x{Screen.height} · {rt}{hdrTag}{dlssTag} · F3 ray tracing", st);
    }

    /// <summary>
    /// Passata personalizzata dell'interfaccia in HDR.
    /// </summary>
    class UiCompositeFix : CustomPass
    {
        protected override void Execute(CustomPassContext ctx) { }    // non si disegna nulla qui
    }
}
