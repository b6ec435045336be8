using UnityEngine;
using System;

/// <summary>
/// Le ganascette parallele: due dita che scorrono in orizzontale mentre il servo si apre e si
/// chiude. L'angolo del servo, in gradi, si assegna con SetServoAngle(): chiudendo su un
/// Grabbable dentro grabZone lo si afferra, riaprendo lo si rilascia.
/// </summary>
public class Gripper : MonoBehaviour
{
    public Transform fingerL;
    public Transform fingerR;
    // Spessore del singolo dito, per non farlo rientrare nel centro
    public float fingerThickness = 0.008f;
    // Quota delle dita nel gripper
    public float fingerY = 0.0695f;
    public Transform grabZone;

    // Apertura attuale fra le dita, in metri.
    public float Gap { get; private set; } = 0.030f;

    /// <summary>
    /// Servo angle at which the fingers touch the held piece, plus 2°. It is unlimited when nothing
    /// is held.
    /// </summary>
    public float CloseLimit
    {
        get
        {
            if (!Held) return float.MaxValue;
            return AngleForGap(Held.gripWidth) + 2f;
        }
    }

    private Vector3 lastPos;

    void Start()
    {
        lastPos = grabZone.position;
    }

    /// <summary>
    /// Apertura delle dita, in metri, per l'angolo del servo in gradi.
    /// </summary>
    public static float GapForAngle(float a) =>
        Mathf.Clamp(0.024f - 0.024f * (a + 5f) * Mathf.Deg2Rad, 0.002f, 0.045f);

    public static float AngleForGap(float g) => (0.024f - g) / 0.024f * Mathf.Rad2Deg - 5f;

    public void SetServoAngle(float a)
    {
        float gap = GapForAngle(a);
        // Release needs 1.5 mm of clearance beyond the piece's width, so small jitter does not
        // drop it.
        if (Held && gap > Held.gripWidth + 0.0015f)
            Release();                         // aprendo oltre il pezzo lo si lascia
        // While holding, the fingers stop at the piece's width however far the servo closes.
        if (Held) gap = Held.gripWidth;
        else
        {
            var candidate = FindCandidate();
            // A candidate is grabbed only once the gap has closed to its width.
            if (candidate && gap <= candidate.gripWidth)
            {
                Grab(candidate);
                gap = candidate.gripWidth;
            }
        }

        Gap = gap;
        // Each finger's centre sits half its thickness outside the gap, so the inner faces are
        // exactly gap apart.
        float halfOpen = gap * 0.5f + fingerThickness * 0.5f;
        fingerL.localPosition = new Vector3(-halfOpen, fingerY, 0);
        fingerR.localPosition = new Vector3(halfOpen, fingerY, 0);
    }

    private readonly Collider[] hits = new Collider[16];

    private Grabbable FindCandidate()
    {
        // Uses the Gap from the previous call, since Gap is only updated after the search. The box
        // is the current opening plus 4 mm either side.
        Vector3 half = new Vector3(Gap * 0.5f + 0.004f, 0.022f, 0.014f);
        // At most 16 colliders are examined, and any beyond that are ignored.
        int n = Physics.OverlapBoxNonAlloc(grabZone.position, half, hits, grabZone.rotation);
        Grabbable best = null;
        float bestDist = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            // Pieces are looked up through the attached Rigidbody, so colliders on child parts
            // count too.
            var g = hits[i].attachedRigidbody ? hits[i].attachedRigidbody.GetComponent<Grabbable>() : null;
            if (!g || g == Held) continue;
            Vector3 local = grabZone.InverseTransformPoint(g.transform.position);
            if (Mathf.Abs(local.x) > Gap * 0.5f + 0.004f) continue;   // dentro il passo delle ganascette
            if (Mathf.Abs(local.z) > 0.02f) continue;                 // lungo la direzione di presa
            if (Mathf.Abs(local.y) > 0.03f) continue;                 // squadratura verticale
            if (local.sqrMagnitude < bestDist) { bestDist = local.sqrMagnitude; best = g; }
        }
        return best;
    }

    private void Grab(Grabbable g)
    {
        Held = g;
        // Centra il pezzo fra le dita, lasciando altezza e profondita'.
        Vector3 local = grabZone.InverseTransformPoint(g.transform.position);
        // Centres the piece across the fingers only. Height and depth are kept.
        g.transform.position = grabZone.TransformPoint(new Vector3(0f, local.y, local.z));
        g.SetHeld(transform);
        OnGrab?.Invoke(g);
    }

    /// <summary>Rilascia il pezzo tenuto, con la velocita' del gripper.</summary>
    public void Release()
    {
        if (!Held) return;
        var g = Held;
        // Held is cleared before the piece is released and the event fires, so handlers see the
        // gripper as empty.
        Held = null;
        g.SetReleased(Velocity);
        OnRelease?.Invoke(g);
    }

    void LateUpdate()
    {
        if (Time.deltaTime > 0)
        {
            // Skipped when time is paused. The result is smoothed by half each frame, and it
            // becomes the release velocity.
            Vector3 v = (grabZone.position - lastPos) / Time.deltaTime;
            Velocity = Vector3.Lerp(Velocity, v, 0.5f);
        }
        lastPos = grabZone.position;
    }

    public Action<Grabbable> OnGrab;
    public Action<Grabbable> OnRelease;
    public Grabbable Held { get; private set; }
    public Vector3 Velocity { get; private set; }
}
