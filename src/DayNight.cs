/*
 * Lights the room from a clock hour. Awake caches the original intensities, emissive colours and
 * positions, and finds flame transforms and candle lights by object name. Refresh runs on Start,
 * on SetMode and every two seconds. It computes the sun's direction from the date and hour, places
 * the sun, the opposite moon and the window beam lights, scales the glass and flame emission,
 * switches the lamps and sets exposure limits. Update animates lamp, candle and flame flicker
 * every frame, using the night factor from the last Refresh. OnDestroy writes the cached emissive
 * colours back to the shared materials.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

public class DayNight : MonoBehaviour
{
    public Light sun;
    public Light moon;
    /// <summary>
    /// Window width in x and height in y. Refresh uses it to shape the beam lights.
    /// </summary>
    public Vector2 windowSize = new Vector2(1.8f, 8f);
    public Light[] beams;
    public Vector3[] beamCenters;
    public Light[] lamps;
    public Material[] glass;
    public Material[] lampFlames;
    public Volume volume;

    /// <summary>
    /// Observer latitude in degrees, used by SunDirection.
    /// </summary>
    public const float LATITUDE = 42f;
    /// <summary>
    /// Highest elevation the moon is drawn at, in degrees.
    /// </summary>
    public const float MOON_MAX = 45f;

    public static readonly string[] MODES = { "ora reale del computer", "giorno", "notte", "mattina", "tramonto" };
    /// <summary>
    /// Sunset mode is marked by -2, which Refresh replaces with a computed hour. Mode 0 reads the
    /// real clock before this table is consulted.
    /// </summary>
    private static readonly float[] MODE_HOURS = { -1f, 13.3f, 23f, 9f, -2f };
    public static int Mode;
    /// <summary>
    /// When set, this hour takes precedence over every mode in Refresh.
    /// </summary>
    private static float? cmdHour;          // opzione di prova: -ora HH:MM
    private float[] beamBase, lampBase;
    private Color[] glassBase, flameBase;
    private Exposure exposure;
    private float update, night;
    private Light[] candles;
    private float[] candleBase;
    private Transform[] flames;
    private Vector3[] flameScale, flamePos, lampPos;
    /// <summary>
    /// The instance set by the latest Awake. Describe reads it.
    /// </summary>
    public static DayNight I { get; private set; }
    public float LightHour { get; private set; }
    public float SunElevation { get; private set; }
    public float Daylight { get; private set; }

    void Awake()
    {
        I = this; Mode = PlayerPrefs.GetInt("g_light_v2", 0);   // default: ora reale del computer
        var a = System.Environment.GetCommandLineArgs();
        // The loop stops one short of the end so that "-ora" always has a value after it. "18:30"
        // becomes 18.5 hours.
        for (int i = 0; i < a.Length - 1; i++)
            if (a[i] == "-ora") { var p = a[i + 1].Split(':'); cmdHour = int.Parse(p[0]) + (p.Length > 1 ? int.Parse(p[1]) / 60f : 0f); }
        // The originals are kept so that every Refresh and Update scales from them, rather than
        // from values already scaled.
        beamBase = System.Array.ConvertAll(beams, b => b.intensity);
        lampBase = System.Array.ConvertAll(lamps, l => l.intensity);
        glassBase = System.Array.ConvertAll(glass, m => m.GetColor("_EmissiveColor"));
        flameBase = System.Array.ConvertAll(lampFlames, m => m.GetColor("_EmissiveColor"));
        lampPos = System.Array.ConvertAll(lamps, l => l.transform.position);
        var fl = new System.Collections.Generic.List<Transform>(); var cl = new System.Collections.Generic.List<Light>();
        // The search runs over the whole hierarchy from the root, including inactive objects. Only
        // objects named "luce candela" that carry a Light count as candles.
        foreach (var t in transform.root.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "fiamma") fl.Add(t);
            if (t.name == "luce candela" && t.TryGetComponent(out Light li)) cl.Add(li);
        }
        flames = fl.ToArray();
        flameScale = System.Array.ConvertAll(flames, f => f.localScale);
        flamePos = System.Array.ConvertAll(flames, f => f.localPosition);
        candles = cl.ToArray();
        candleBase = System.Array.ConvertAll(candles, l => l.intensity);
    }
    // tremolio come nel vero: una modulazione lenta più un guizzo rapido
    static float Flicker(float t, float seed, float amount)
    {
        float s = Mathf.PerlinNoise(t * 1.3f, seed) - 0.5f;
        float f = Mathf.PerlinNoise(t * 7.5f, seed + 17.3f) - 0.5f;
        // Each noise term is roughly in -0.5 to 0.5, so the result stays near 1 ± 0.75 × amount.
        // For amount 0.3 that is about 0.78 to 1.23.
        return 1f + amount * (s * 0.9f + f * 0.6f);
    }

    void Start()
    {
        // If the profile has no Exposure override, exposure stays null and Refresh leaves exposure
        // alone.
        if (volume && volume.profile.TryGet(out Exposure e)) exposure = e;
        Refresh();
    }

    void OnDestroy()
    {
        for (int i = 0; i < glass.Length; i++) glass[i].SetColor("_EmissiveColor", glassBase[i]);
        for (int i = 0; i < lampFlames.Length; i++) lampFlames[i].SetColor("_EmissiveColor", flameBase[i]);
    }

    public void SetMode(int m)
    {
        Mode = m; PlayerPrefs.SetInt("g_light_v2", m); PlayerPrefs.Save(); Refresh();
    }

    void Update()
    {
        // Unscaled time keeps the two-second refresh running even when the time scale is zero.
        // Refresh resets the timer to 2.
        if ((update -= Time.unscaledDeltaTime) <= 0) Refresh();
        float t = Time.time;
        for (int i = 0; i < lamps.Length; i++)   // le lampade fiammeggiano; la torcia di più
        {
            var l = lamps[i]; if (!l.enabled) continue;
            bool torch = l.name == "torcia";
            // The night factor switches the lamp out during the day. A torch flickers with
            // amplitude 0.45, other lamps with 0.22.
            l.intensity = lampBase[i] * night * Flicker(t, i * 3.7f, torch ? 0.45f : 0.22f);
            float drift = torch ? 0.02f : 0.004f;
            // The lamp wanders around its cached position by up to drift / 2 in x and z.
            l.transform.position = lampPos[i] + new Vector3(Mathf.PerlinNoise(t * 2.1f, i) - 0.5f, 0f, Mathf.PerlinNoise(i, t * 2.3f) - 0.5f) * drift;
        }
        for (int i = 0; i < candles.Length; i++)   // la luce delle candele
            candles[i].intensity = candleBase[i] * Flicker(t, 50f + i * 2.9f, 0.3f);
        for (int i = 0; i < flames.Length; i++)
        {
            // il guizzo delle fiamme, lento e rapido insieme
            float k = Flicker(t, 100f + i * 1.9f, 0.35f);
            float w = (Mathf.PerlinNoise(t * 1.7f, 200 + i) - 0.5f) * 0.25f;   // la corrente d'aria la piega
            // The flame grows taller by k and narrower sideways. For k = 1.2 the y scale is × 1.2
            // and x and z are × 0.98.
            var s = flameScale[i]; flames[i].localScale = new Vector3(s.x * (1.1f - 0.1f * k), s.y * k, s.z * (1.1f - 0.1f * k));
            // It rises by half the change in height and leans by the draught term w.
            flames[i].localPosition = flamePos[i] + new Vector3(w * s.x, (k - 1f) * s.y * 0.5f, w * s.z * 0.6f);
        }
    }

    // Posizione del sole per il giorno e l'ora dell'orologio locale
    public static Vector3 SunDirection(System.DateTime local, float clockHour, out float elevation)
    {
        int doy = local.DayOfYear;
        // Approximate solar declination. When doy + 10 equals 365, the cosine is 1 and the
        // declination is -23.44°.
        float decl = -23.44f * Mathf.Cos(2f * Mathf.PI / 365f * (doy + 10));
        float b = 2f * Mathf.PI * (doy - 81) / 364f;
        // Equation of time, in minutes.
        float eot = 9.87f * Mathf.Sin(2 * b) - 7.53f * Mathf.Cos(b) - 1.5f * Mathf.Sin(b);
        var tz = System.TimeZoneInfo.Local;
        // The daylight-saving offset is removed so that the clock hour becomes standard time.
        float dst = (float)(tz.GetUtcOffset(local) - tz.BaseUtcOffset).TotalHours;   // ora legale
        // The hour angle grows 15° per hour from solar noon. At clockHour 13 with dst 1 and eot 0
        // it is 0.
        float hh = (clockHour - dst + eot / 60f - 12f) * 15f * Mathf.Deg2Rad;
        float lat = LATITUDE * Mathf.Deg2Rad, dec = decl * Mathf.Deg2Rad;
        float sinEl = Mathf.Sin(lat) * Mathf.Sin(dec) + Mathf.Cos(lat) * Mathf.Cos(dec) * Mathf.Cos(hh);
        float el = Mathf.Asin(sinEl);
        // Adding π turns the result into an azimuth measured from North.
        float az = Mathf.Atan2(Mathf.Sin(hh), Mathf.Cos(hh) * Mathf.Sin(lat) - Mathf.Tan(dec) * Mathf.Cos(lat)) + Mathf.PI; // da Nord, orario
        elevation = el * Mathf.Rad2Deg;
        float c = Mathf.Cos(el);
        // Unit vector pointing toward the sun. North maps to +x and East to -z.
        return new Vector3(c * Mathf.Cos(az), sinEl, -c * Mathf.Sin(az));
    }

    static float SunsetHour(System.DateTime now)
    {
        // The search steps one minute at a time from 14:00 and returns the first minute with the
        // sun below 2°. If none is found before 22:00, it returns 19.
        for (float h = 14f; h < 22f; h += 1f / 60f)
        {
            SunDirection(now, h, out float el);
            if (el < 2f) return h;
        }
        return 19f;
    }

    public void Refresh()
    {
        // The next automatic refresh comes two seconds later.
        update = 2f;
        var now = System.DateTime.Now;
        // The hour is chosen in this order: the command-line hour, then the real clock for mode 0,
        // then the -2 sentinel giving sunset minus 15 minutes, then the fixed mode hour.
        float hour = cmdHour ?? (Mode == 0 ? now.Hour + now.Minute / 60f + now.Second / 3600f : MODE_HOURS[Mode] < -1 ? SunsetHour(now) - 0.25f : MODE_HOURS[Mode]);
        LightHour = hour;

        // --- posizioni: il sole fa il suo giro; la Luna lo insegue sul lato opposto
        var sunDir = SunDirection(now, hour, out float elev);
        SunElevation = elev;
        var moonDir = -sunDir; float moonEl = -elev;
        // If the moon, placed opposite the sun, would be above 45°, it keeps its compass heading
        // but is lowered to 45°. For example, with the sun at -60° the moon would be at 60°.
        if (moonEl > MOON_MAX)
        {
            moonDir = (new Vector3(moonDir.x, 0f, moonDir.z).normalized * Mathf.Cos(MOON_MAX * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(MOON_MAX * Mathf.Deg2Rad));
            moonEl = MOON_MAX;
        }

        // Strength is 0 at -1° elevation and 1 at 4°, with a smooth step in between.
        float sunStr = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-1f, 4f, elev));
        float moonStr = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-1f, 4f, moonEl));
        Daylight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-6f, 8f, elev));   // 0 notte, 1 giorno alto

        // The light faces along -sunDir, that is, from the sun toward the scene.
        sun.transform.rotation = Quaternion.LookRotation(-sunDir, Vector3.up);
        sun.intensity = 100000f * sunStr;   // lux
        sun.enabled = sunStr > 0.001f;
        moon.transform.rotation = Quaternion.LookRotation(-moonDir, Vector3.up);
        moon.intensity = 0.6f * moonStr;    // lux
        moon.enabled = moonStr > 0.001f;

        // --- raggi: quando è giorno li dà il sole, quando no la luna.
        bool sunAboveMoon = elev > 0f || moonEl <= 0f;                                  // True se i raggi li dà il sole (il sole sopra l'orizzonte, oppure nessuno dei due lo è)
        Vector3 lightDir = -(sunAboveMoon ? sunDir : moonDir);
        // The beams only appear when the travel direction's x component passes 0.05, and reach
        // full strength at 0.3. Moon beams are further scaled by 0.005.
        float beamK = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.3f, lightDir.x)) * (sunAboveMoon ? sunStr : moonStr * 0.005f);
        // Sunlight shifts from orange at 2° elevation to white at 25°.
        Color beamColor = sunAboveMoon
            ? Color.Lerp(new Color(1f, 0.45f, 0.18f), Color.white, Mathf.InverseLerp(2f, 25f, elev))
            : new Color(0.5f, 0.65f, 1f);
        // Il faretto simula la luce che entra dal rettangolo della finestra:
        // orientato come il raggio, con la forma della finestra vista dal raggio.
        var beamRot = Quaternion.LookRotation(lightDir, Vector3.up);
        Vector3 right = beamRot * Vector3.right, up = beamRot * Vector3.up;
        float extW = 0, extH = 0;
        // The four window corners lie in the y–z plane and are projected onto the beam's right and
        // up axes. For light travelling along +x, the shape is 1.8 by 8, the full window.
        foreach (var c in new Vector2[] { new(-1, -1), new(1, -1), new(-1, 1), new(1, 1) })
        {
            Vector3 v = new(0f, c.y * windowSize.y / 2f, c.x * windowSize.x / 2f);
            extW = Mathf.Max(extW, Mathf.Abs(Vector3.Dot(v, right)));
            extH = Mathf.Max(extH, Mathf.Abs(Vector3.Dot(v, up)));
        }
        for (int i = 0; i < beams.Length; i++)
        {
            var b = beams[i];
            b.enabled = beamK > 0.0005f;
            if (!b.enabled) continue;
            // Each beam is moved 0.45 along the travel direction from its centre and turned to
            // match the ray.
            b.transform.SetPositionAndRotation(beamCenters[i] + lightDir * 0.45f, beamRot);
            b.intensity = beamBase[i] * beamK; b.color = beamColor;
            var hd = b.GetComponent<HDAdditionalLightData>();
            hd.shapeWidth = Mathf.Max(0.1f, extW * 2f);
            hd.shapeHeight = Mathf.Max(0.1f, extH * 2f);
        }
        // Glass emission follows daylight, or faint moonlight, but never drops below 0.0015.
        float nightK = Mathf.Max(Daylight, moonStr * 0.004f, 0.0015f);
        for (int i = 0; i < glass.Length; i++)
            glass[i].SetColor("_EmissiveColor", glassBase[i] * nightK);

        // --- luci notturne
        night = 1f - Daylight;
        for (int i = 0; i < lamps.Length; i++) lamps[i].enabled = night > 0.01f;
        for (int i = 0; i < lampFlames.Length; i++)
            lampFlames[i].SetColor("_EmissiveColor", flameBase[i] * Mathf.Max(night, 0.02f));

        // --- esposizione: di giorno non si accieca, di notte si vede.
        if (exposure)
        {
            // At night the lower limits brighten the dark room. By day the higher ones keep the
            // sun from dazzling.
            exposure.limitMin.value = Mathf.Lerp(1.5f, 6f, Daylight); exposure.limitMin.overrideState = true;
            exposure.limitMax.value = Mathf.Lerp(9f, 14f, Daylight); exposure.limitMax.overrideState = true;
            exposure.compensation.value = Mathf.Lerp(-1.7f, -0.6f, Daylight); exposure.compensation.overrideState = true;
        }
    }

    public static string Describe()
    {
        string s = MODES[Mode];
        if (!I) return s;
        // The hour wraps modulo 24 and the minutes come from the fractional part: 18.75 becomes
        // "18:45".
        int h = (int)I.LightHour % 24, m = (int)((I.LightHour - (int)I.LightHour) * 60f);
        return $"{s}   ({h:00}:{m:00}, sole a {I.SunElevation:0}°)";
    }
}
