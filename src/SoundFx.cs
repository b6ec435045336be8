using UnityEngine;

/// <summary>
/// Suoni, creati una sola volta all'avvio: musica in loop e il ronzio dei
/// servomotori che cresce con la velocità dei giunti, più i rumori della pinza.
///
/// Non servono prefab né cablaggi: si agganciano da soli a RobotArm.
/// Si spengono lasciando quei livelli a zero con le PlayerPrefs.
/// </summary>
public class SoundFx : MonoBehaviour
{
    public static SoundFx I { get; private set; }

    public static int MusicLevel = 5, SfxLevel = 7;        // 0-10; 0 = muto, 10 = massimo

    AudioClip music, servo, grab, release, tock;
    AudioSource musicSrc, servoSrc, gripSrc;
    AudioSource[] pool = new AudioSource[6];
    int poolIdx;
    RobotArm arm;
    readonly float[] lastQ = new float[RobotArm.NJ];
    float armSpeed, gripSpeed, lastTock;
    float maxServo, maxGrip;                 // volumi effettivi massimi (per i test)
    readonly System.Collections.Generic.Dictionary<string, int> played = new();

    public static string Report()
    {
        if (!I) return "suoni: nessun SoundFx";
        var names = new System.Collections.Generic.List<string>();
        foreach (var kv in I.played) names.Add($"{kv.Key} x{kv.Value}");
        return $"suoni: musica {(I.musicSrc.isPlaying ? "in riproduzione" : "FERMA")} vol {I.musicSrc.volume:0.00}, " +
               $"servo braccio max vol {I.maxServo:0.00}, servo pinza max vol {I.maxGrip:0.00}, effetti: {string.Join(", ", names)}";
    }

    /// <summary>Creato una volta dopo il caricamento della prima scena, se c'è un braccio.</summary>
    [RuntimeInitializeOnLoadMethod]
    static void Init()
    {
        // Runs after the first scene loads. Scenes without a RobotArm get no sound object.
        if (I || !Object.FindFirstObjectByType<RobotArm>()) return;
        new GameObject("Suoni").AddComponent<SoundFx>();
    }

    void Awake()
    {
        I = this;
        MusicLevel = PlayerPrefs.GetInt("g_music", 5);
        SfxLevel = PlayerPrefs.GetInt("g_sfx", 7);
        music = Resources.Load<AudioClip>("Audio/musica");
        servo = Resources.Load<AudioClip>("Audio/servo");
        grab = Resources.Load<AudioClip>("Audio/pinza_presa");
        release = Resources.Load<AudioClip>("Audio/pinza_rilascio");
        tock = Resources.Load<AudioClip>("Audio/posa");

        // Senza un ascoltatore nella scena lo si mette sulla telecamera principale.
        if (Camera.main && !Object.FindFirstObjectByType<AudioListener>())
            Camera.main.gameObject.AddComponent<AudioListener>();

        // Music is 2D (spatial blend 0), while the servo sources are half 3D.
        musicSrc = Src(gameObject, music, true, 0);
        if (music) musicSrc.Play();          // in loop
        arm = Object.FindFirstObjectByType<RobotArm>();
        // Il ronzio del braccio parte dalla spalla e quello della pinza dalla pinza.
        var axis = arm.j2 ? arm.j2.gameObject : arm.gameObject;
        servoSrc = Src(axis, servo, true, 0.5f);
        gripSrc = Src(arm.gripper ? arm.gripper.gameObject : axis, servo, true, 0.5f);
        if (servo)
        {
            servoSrc.Play();
            gripSrc.Play();
            gripSrc.timeSamples = servo.samples / 2;   // sfasato, per non raddoppiare
        }
        // The six sources are used in turn, so the pitch set for a new one-shot does not change
        // the last five still playing.
        for (int i = 0; i < pool.Length; i++) pool[i] = Src(gameObject, null, false, 0);

        for (int i = 0; i < RobotArm.NJ; i++) lastQ[i] = arm.q[i];
        if (arm.gripper)
        {
            arm.gripper.OnGrab += g => Play(grab, g.transform.position, 0.7f, 0.08f);
            arm.gripper.OnRelease += g => Play(release, g.transform.position, 0.5f, 0.08f);
        }
        // Apply needs musicSrc, so it comes after the sources are built.
        Apply();
    }

    static AudioSource Src(GameObject go, AudioClip c, bool loop, float spatial)
    {
        var s = go.AddComponent<AudioSource>();
        s.clip = c; s.loop = loop; s.playOnAwake = false; s.volume = 0;
        s.spatialBlend = spatial; s.minDistance = 2; s.maxDistance = 20; s.dopplerLevel = 0;
        return s;
    }

    public void Apply()
    {
        PlayerPrefs.SetInt("g_music", MusicLevel);
        PlayerPrefs.SetInt("g_sfx", SfxLevel);
        PlayerPrefs.Save();
        // Level 5 gives 0.6 × 0.5^1.6 ≈ 0.20, level 10 gives 0.6, and level 0 gives silence.
        musicSrc.volume = 0.6f * Mathf.Pow(MusicLevel / 10f, 1.6f);
    }

    float Sfx => Mathf.Pow(SfxLevel / 10f, 1.6f);

    void Update()
    {
        // The floor avoids dividing by zero when deltaTime is 0, for example at timeScale 0.
        float dt = Mathf.Max(Time.deltaTime, 1e-4f);
        float sum = 0, gripDeg;
        // Arm speed sums the five arm joints in degrees per second. The gripper, q[5], is measured
        // separately.
        for (int i = 0; i < 5; i++) sum += Mathf.Abs(arm.q[i] - lastQ[i]);
        gripDeg = Mathf.Abs(arm.q[5] - lastQ[5]);
        System.Array.Copy(arm.q, lastQ, lastQ.Length);
        // Exponential smoothing at a rate of 18 per second. At 60 fps each frame moves about 26%
        // toward the new speed.
        armSpeed = Mathf.Lerp(armSpeed, sum / dt, 1f - Mathf.Exp(-dt * 18));
        gripSpeed = Mathf.Lerp(gripSpeed, gripDeg / dt, 1f - Mathf.Exp(-dt * 18));

        // The hum is at full strength from 90°/s. The square root makes slow motion audible: a
        // quarter of that speed gives half volume, and pitch rises from 0.85 to 1.25.
        float k1 = Mathf.Clamp01(armSpeed / 90f), k2 = Mathf.Clamp01(gripSpeed / 90f);
        servoSrc.volume = Sfx * 0.32f * Mathf.Sqrt(k1);
        servoSrc.pitch = 0.85f + 0.4f * k1;
        gripSrc.volume = Sfx * 0.22f * Mathf.Sqrt(k2);
        gripSrc.pitch = 1.45f + 0.3f * k2;
        maxServo = Mathf.Max(maxServo, servoSrc.volume);
        maxGrip = Mathf.Max(maxGrip, gripSrc.volume);
    }

    void Play(AudioClip c, Vector3 pos, float vol, float pitchVar)
    {
        if (!c || SfxLevel == 0) return;
        // Counted for Report before playing. Clips skipped above are not counted.
        played[c.name] = played.TryGetValue(c.name, out int n) ? n + 1 : 1;
        var s = pool[poolIdx = (poolIdx + 1) % pool.Length];
        s.pitch = 1 + Random.Range(-pitchVar, pitchVar);
        s.PlayOneShot(c, vol * Sfx);
    }

    /// <summary>Tick di posa: si sente a ogni contatto col tavolo, campane o piattaforma.</summary>
    public static void Tock(Vector3 pos, float speed = 0.4f)
    {
        // Al massimo un tick ogni 50 ms.
        if (!I || speed < 0.06f || Time.time - I.lastTock < 0.05f) return;
        // A speed under 0.06 is silent. Volume 0.25 + 1.2 × speed reaches 1 at speed 0.625, and
        // the default 0.4 gives 0.73.
        I.lastTock = Time.time;
        I.Play(I.tock, pos, Mathf.Clamp01(0.25f + speed * 1.2f), 0.12f);
    }

}
