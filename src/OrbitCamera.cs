using UnityEngine;
using UnityEngine.InputSystem;

// Telecamera libera: mouse per orbitare (tasto destro), spostare (tasto centrale) e zoomare (rotellina), tasti 1-4 viste predefinite.
public class OrbitCamera : MonoBehaviour
{
    struct View
    {
        public string name;
        public Vector3 target;
        public float yaw;
        public float pitch;
        public float dist;
        public bool follow;   // centrata sulla pinza
    }

    readonly View[] views =
    {
        // vista "operatore": da dietro il tavolo verso il braccio, leggermente dall'alto
        new View { name = "operatore", target = new Vector3(0f, 0.07f, 0.12f), yaw = 0f, pitch = 32f, dist = 0.80f },
        // vista laterale: profilo del braccio e del tavolo
        new View { name = "laterale", target = new Vector3(0f, 0.12f, 0.10f), yaw = -90f, pitch = 12f, dist = 0.75f },
        // dall'alto: area di lavoro
        new View { name = "dall'alto", target = new Vector3(0f, 0.0f, 0.10f), yaw = 0f, pitch = 80f, dist = 0.85f },
        // centrata sulla pinza: gira insieme alla base del braccio
        new View { name = "pinza", target = Vector3.zero, yaw = 0f, pitch = 35f, dist = 0.32f, follow = true },
    };

    // copia delle viste di allenamento, per quando si torna all'allenamento dopo una partita
    View[] trainingViews;

    // inclinazione minima usata per piazzare la camera sopra il bersaglio
    const float LOOK_UP_FROM = 5f;

    /// <summary>
    /// Views are structs, so the clone holds separate copies of the training presets that later
    /// edits to views do not touch.
    /// </summary>
    void Awake() { trainingViews = (View[])views.Clone(); }

    public Transform follow;     // punto seguito dalla vista pinza
    public Transform armBase;    // base del braccio; la vista pinza gira con essa

    int cur;
    Vector3 target;
    float yaw, pitch, dist;

    /// <summary>
    /// Only this first placement snaps; later switches glide there in LateUpdate.
    /// </summary>
    void Start() { Set(0, true); }

    /// <summary>
    /// Restores all four presets, dropping mouse changes and board views.
    /// </summary>
    public void SetTrainingView() { System.Array.Copy(trainingViews, views, views.Length); Set(0, false); }

    // telecamera per giocare contro il braccio, lato del giocatore
    public void SetBoardView(bool black, float centerZ)
    {
        // Yaw of ±90 puts the camera on the white or the black side.
        float a = black ? -90f : 90f;           // da quale lato si siede
        var t = new Vector3(0f, 0.01f, centerZ);
        views[0] = new View { name = "giocatore", target = t, yaw = a, pitch = 52f, dist = 0.55f };
        views[1] = new View { name = "di fronte al braccio", target = t + Vector3.up * 0.03f, yaw = 180f, pitch = 35f, dist = 0.6f };
        views[2] = new View { name = "dall'alto", target = t, yaw = a, pitch = 86f, dist = 0.5f };
        // The gripper view goes back to the training preset, losing any mouse changes to it.
        views[3] = trainingViews[3];            // la vista pinza resta quella dell'allenamento
        Set(0, false);
    }

    public string NextView()
    {
        Set((cur + 1) % views.Length, false);
        return views[cur].name;
    }

    void Set(int i, bool snap)
    {
        cur = i;
        if (snap)
        {
            target = views[i].target;
            yaw = views[i].yaw;
            pitch = views[i].pitch;
            dist = views[i].dist;
        }
    }

    void LateUpdate()
    {
        var kb = Keyboard.current;
        if (kb != null)
        {
            if (kb.digit1Key.wasPressedThisFrame) Set(0, false);
            if (kb.digit2Key.wasPressedThisFrame) Set(1, false);
            if (kb.digit3Key.wasPressedThisFrame) Set(2, false);
            if (kb.digit4Key.wasPressedThisFrame) Set(3, false);
        }

        var mouse = Mouse.current;
        bool manual = false;
        if (mouse != null)
        {
            Vector2 d = mouse.delta.ReadValue();
            if (mouse.rightButton.isPressed)
            {
                // Mouse drags change the stored preset, so they remain when the user comes back to
                // that view, until the presets are reset.
                views[cur].yaw += d.x * 0.25f;
                // Kept below 90 so the orbit never passes over the top and flips.
                views[cur].pitch = Mathf.Clamp(views[cur].pitch - d.y * 0.25f, -80f, 89f);
                manual = true;
            }
            float scroll = mouse.scroll.ReadValue().y;
            // Each scroll event moves 10% whatever its size: 0.80 becomes 0.72 going in, kept
            // within 0.15 to 3.
            if (scroll != 0) views[cur].dist = Mathf.Clamp(views[cur].dist * (1f - Mathf.Sign(scroll) * 0.1f), 0.15f, 3f);
            if (mouse.middleButton.isPressed && !views[cur].follow)
            {
                // panning sul piano della vista (non in quella della pinza, che è fissa nel suo asse)
                views[cur].target -= (transform.right * d.x + transform.up * d.y) * 0.0008f * dist;
                manual = true;
            }
        }

        View v = views[cur];
        Vector3 wantTarget = v.target;
        float wantYaw = v.yaw;
        // Without a follow transform the gripper view stays on its fixed target.
        if (v.follow && follow)
        {
            wantTarget = follow.position;
            wantYaw = (armBase ? armBase.eulerAngles.y : 0f) + v.yaw;
        }

        // col mouse la camera segue subito; altrimenti si avvicina piano alla vista, più in fretta quando insegue la pinza
        float k = manual ? 1f : 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f);
        // While following the gripper the target chases faster and is never snapped by mouse
        // input.
        target = Vector3.Lerp(target, wantTarget, v.follow ? 1f - Mathf.Exp(-Time.unscaledDeltaTime * 10f) : k);
        yaw = Mathf.LerpAngle(yaw, wantYaw, k);
        pitch = Mathf.Lerp(pitch, v.pitch, k);
        // Zoom always eases, even while dragging.
        dist = Mathf.Lerp(dist, v.dist, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 8f));

        // Position uses a pitch of at least 5 degrees, so a negative pitch tilts the view upward
        // while the camera stays above the target.
        Quaternion rot = Quaternion.Euler(Mathf.Max(pitch, LOOK_UP_FROM), yaw, 0f);
        transform.SetPositionAndRotation(target - rot * Vector3.forward * dist, Quaternion.Euler(pitch, yaw, 0f));
    }
}
