/*
 * Runs the "objects into the green tray" game. Awake sets a small physics step and contact offsets
 * and loads the saved record. Scatter lays the objects out at random, and Activate, Deactivate and
 * ResetGame hand the scene between games. The timer starts on the first NotifyActivity, and each
 * frame Update recounts the objects resting in the tray and those that have fallen. When all are
 * in, the round ends and a better time is saved; OnGUI shows counts, times and the end message.
 */
using UnityEngine;

/// <summary>Uno dei giochi della stanza: ha la sua pila di oggetti, il suo cestino
/// e il suo record. Si attiva e si disattiva.</summary>
public class GameManager : MonoBehaviour
{
    public RobotArm arm;
    public ArmController controller;
    public Grabbable[] objects;
    public Transform tray;   // cestino verde
    /// <summary>
    /// Compared against the absolute x and z of each object in the tray's local space.
    /// </summary>
    public float trayInnerHalf = 0.046f;   // mezzo lato interno del cestino
    private float t0;
    private bool running, done;
    private float elapsed;
    private int inTray, fallen;

    /// <summary>
    /// A value of 0 means no record has been set yet.
    /// </summary>
    private float best;
    private const string BEST_KEY = "record_tempo";
    private GUIStyle st, big;

    public int InTray => inTray;

    void Awake()
    {
        // passo fisico a 200 hz
        Time.fixedDeltaTime = 0.005f;
        // Offsets of 1 mm keep small objects from floating visibly above surfaces.
        Physics.defaultContactOffset = 0.001f;
        Physics.defaultSolverIterations = 12;
        foreach (var c in FindObjectsByType<Collider>(FindObjectsSortMode.None))
            c.contactOffset = 0.001f;            // anche i collider già in scena
        QualitySettings.shadowDistance = 3f;
        QualitySettings.antiAliasing = 4;         // taglia le scalettature degli oggetti
        best = PlayerPrefs.GetFloat(BEST_KEY, 0);
    }

    void Start()
    {
        Scatter();
    }

    // Dispone gli oggetti su un arco davanti al braccio, lontani dal cestino e fra loro.
    void Scatter()
    {
        var taken = new System.Collections.Generic.List<Vector3>();
        foreach (var o in objects)
        {
            var p = Vector3.zero;
            // Up to 200 random candidates are tried. If none fits, the last candidate is used
            // anyway.
            for (int tries = 0; tries < 200; tries++)
            {
                // Radius 0.15–0.25 and angle -25° to 80°. An angle of 0 points along +z, and
                // positive angles swing toward -x.
                float r = Random.Range(0.15f, 0.25f), a = Random.Range(-25f, 80f) * Mathf.Deg2Rad;
                p = new Vector3(-Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);
                // Horizontally, a candidate must be more than 0.1 from the tray and at least 0.05
                // from every object already placed.
                bool ok = Vector3.Distance(p, new Vector3(tray.position.x, 0, tray.position.z)) > 0.1f;
                foreach (var q in taken) ok &= Vector3.Distance(p, q) >= 0.05f;
                if (ok) break;
            }
            taken.Add(p);
            // Half the collider's height lifts the object to rest on y = 0, with 1 mm of
            // clearance.
            float thick = o.GetComponent<Collider>().bounds.extents.y;
            o.ResetPose();
            o.transform.SetPositionAndRotation(p + Vector3.up * (thick + 0.001f), Quaternion.Euler(0, Random.Range(0f, 90f), 0));
            // The Rigidbody pose is also set, so physics starts from the new pose.
            o.Rb.position = o.transform.position; o.Rb.rotation = o.transform.rotation;
        }
    }

    /// <summary>Si consegna la stanza a questo gioco: gli oggetti ci sono tutti.</summary>
    public void Activate()
    {
        foreach (var o in objects) o.gameObject.SetActive(true);
        enabled = true;
        ResetGame();
    }

    /// <summary>L'altro gioco prende la scena: via gli oggetti, il cestino resta.</summary>
    public void Deactivate()
    {
        // The gripper is released only if it holds one of this game's objects.
        if (arm.gripper.Held && System.Array.IndexOf(objects, arm.gripper.Held) >= 0)
            arm.gripper.Release();
        foreach (var o in objects) o.gameObject.SetActive(false);
        running = false; enabled = false;
    }

    public void ResetGame()
    {
        arm.gripper.Release();
        Scatter();
        controller.GoHome();
        running = false; done = false; elapsed = 0;
    }

    public void NotifyActivity()
    {
        // The timer starts once per round. Once done is set, it cannot restart until ResetGame
        // clears it.
        if (!running && !done) { running = true; t0 = Time.time; }
    }

    void Update()
    {
        inTray = 0; fallen = 0;
        foreach (var o in objects)
        {
            Vector3 lp = tray.InverseTransformPoint(o.transform.position);
            // An object counts as in the tray when it is not held, is inside the inner square, is
            // below 0.05 in tray space and moves slower than 0.05 m/s.
            if (!o.IsHeld && Mathf.Abs(lp.x) < trayInnerHalf && Mathf.Abs(lp.z) < trayInnerHalf && lp.y < 0.05f)
                if (o.Rb.linearVelocity.sqrMagnitude < 0.0025f) inTray++;
            // An object more than 5 cm below the table counts as fallen.
            if (o.transform.position.y < arm.tableY - 0.05f) fallen++;
        }
        if (running)
        {
            elapsed = Time.time - t0;
            if (inTray == objects.Length)
            {
                running = false; done = true;
                // A best of 0 means there is no record, so the first finish always saves.
                if (best <= 0 || elapsed < best)
                {
                    best = elapsed;
                    PlayerPrefs.SetFloat(BEST_KEY, best);
                    PlayerPrefs.Save();
                }
            }
        }
    }

    /// <summary>
    /// 75.3 seconds formats as "01:15.3"; 59.97 rounds to "01:00.0".
    /// </summary>
    static string Fmt(float t) { t = Mathf.Round(t * 10f) / 10f; return $"{(int)(t / 60):00}:{t % 60:00.0}"; }

    void OnGUI()
    {
        // alla risoluzione rilevata
        float s = Screen.height / 900f;
        // The GUI is laid out on a virtual screen 900 units high. On a 1800-pixel screen s is 2,
        // and W is the virtual width.
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
        float W = Screen.width / s;
        // The styles are built on first use inside OnGUI, where GUI.skin can be read.
        if (st == null)
        {
            st = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 17,
                padding = new RectOffset(12, 12, 8, 8), richText = true };
            st.normal.textColor = Color.white;
            big = new GUIStyle(st) { fontSize = 34, alignment = TextAnchor.MiddleCenter };
        }
        string text = $"<b>Metti gli oggetti nel cestino verde</b>\n" +
                      $"Nel cestino: {inTray} / {objects.Length}" + (fallen > 0 ? $"    caduti: {fallen}" : "") + "\n" +
                      $"Tempo: {Fmt(elapsed)}    Record: {(best > 0 ? Fmt(best) : "--")}";
        // The panel is anchored 430 units from the right edge.
        GUI.Label(new Rect(W - 430, 10, 420, 90), text, st);
        if (done)
            GUI.Label(new Rect(W / 2 - 300, 330, 600, 120),
                $"Completato in {Fmt(elapsed)}!\n<size=20>TOUCHPAD, R3 o R per una nuova partita</size>", big);
    }
}
