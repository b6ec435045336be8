using System;
using UnityEngine;

/// <summary>
/// Limiti e taratura di un giunto del braccio: gradi ammessi, posizione di
/// riposo, velocità massima e impulso del servo.
/// </summary>
[Serializable]
public class JointSpec
{
    public string name;
    public float minDeg;
    public float maxDeg;
    public float home;
    public bool invert;
    public float vmax;            // gradi al secondo
    public float usMin = 500, usMax = 2500, range = 270;

    public JointSpec(string n, float range, float min, float max, float home, float vmax)
    {
        name = n; this.range = range; minDeg = min; maxDeg = max; this.home = home; this.vmax = vmax;
    }

    /// <summary>
    /// Pulse width in microseconds, centred between usMin and usMax. With the defaults and range
    /// 270, 0° gives 1500, 45° gives 1833 and 135° gives 2500. invert mirrors the pulse about the
    /// centre.
    /// </summary>
    public int Micros(float deg)
    {
        float r = invert ? -deg : deg;
        return Mathf.RoundToInt((usMin + usMax) * 0.5f + r * (usMax - usMin) / range);
    }
}

public class RobotArm : MonoBehaviour
{
    [Header("Snodi (creati da Braccio > Ricostruisci scena)")]
    public Transform j1, j2, j3, j4, j5, tcp;
    public Gripper gripper;
    public Transform[] probes;
    public float tableY;

    public JointSpec[] joints =
    {
        new JointSpec("base",   270f, -130f,  130f,    0f, 70f),
        new JointSpec("spalla", 270f,  -45f,  110f,    0f, 50f),
        new JointSpec("gomito", 270f, -130f,  130f,  100f, 60f),
        new JointSpec("polso",  270f, -130f,  130f,   80f, 80f),
        new JointSpec("rotaz",  180f,  -90f,   90f,    0f, 100f),
        new JointSpec("pinza",  180f,  -45f,   45f,  -35f, 120f),
    };

    /// <summary>
    /// Joint angles in degrees, in the order of joints. Apply drives only the first five, and q[5]
    /// is the gripper value.
    /// </summary>
    [NonSerialized] public float[] q = new float[NJ];

    public const int NJ = 6;
    /// <summary>
    /// Link lengths in metres.
    /// </summary>
    public const float H2 = 116f / 1000f, L1 = 150f / 1000f, L2 = 150f / 1000f;
    public const float WRIST_TO_J5 = 94.5f / 1000f, J5_TO_TCP = 79f / 1000f;
    public const float LT = WRIST_TO_J5 + J5_TO_TCP;      // 173.5 mm dal polso alla punta
    public const float GRIP_OPEN = -35f, GRIP_CLOSED = 30f;

    void Awake()
    {
        for (int i = 0; i < NJ; i++) q[i] = joints[i].home;
        Apply();
    }

    public float Clamp(int i, float d) => Mathf.Clamp(d, joints[i].minDeg, joints[i].maxDeg);

    public void Apply()
    {
        // The base angle is negated to match the -sin θ₁ x term in Forward.
        j1.localRotation = Quaternion.Euler(0,  -q[0], 0);
        j2.localRotation = Quaternion.Euler(q[1], 0, 0);
        j3.localRotation = Quaternion.Euler(q[2], 0, 0);
        j4.localRotation = Quaternion.Euler(q[3], 0, 0);
        j5.localRotation = Quaternion.Euler(0, q[4], 0);
    }

    // ----------------------------------------------------------- sicurezza

    const float MIN_CLEAR = 1f / 1000f;

    /// <summary>Quota minima sopra il tavolo della parte mobile, oggetto tenuto compreso.</summary>
    public float Clearance()
    {
        float worst = float.MaxValue;
        foreach (var p in probes) if (p) worst = Mathf.Min(worst, p.position.y);
        // The elbow and wrist pivots count 18 mm lower, so the result never stays at
        // float.MaxValue, even without probes.
        worst = Mathf.Min(worst, j3.position.y - 0.018f, j4.position.y - 0.018f);
        if (gripper && gripper.Held)
            foreach (var r in gripper.Held.Renderers) worst = Mathf.Min(worst, r.bounds.min.y);
        return worst - tableY;
    }

    /// <summary>
    /// Accepts a pose at least 1 mm clear, or one no lower than before, so an arm already too low
    /// can still move up or sideways.
    /// </summary>
    bool Ok(float c, float before) => c >= MIN_CLEAR || c >= before - 1e-5f;

    /// <summary>
    /// Prova la posa candidata: se porta la parte mobile sotto 1 mm dal tavolo
    /// (e più in basso di prima), con perJoint i giunti vengono applicati uno a
    /// uno tenendo solo quelli sicuri, e la pinza sempre. True se la posa intera
    /// è stata accettata.
    /// </summary>
    public bool TrySet(float[] cand, bool perJoint)
    {
        var before = (float[])q.Clone();
        float beforeC = Clearance();
        // Every candidate angle is clamped to its joint limits before testing.
        for (int i = 0; i < NJ; i++) q[i] = Clamp(i, cand[i]);
        Apply();
        if (Ok(Clearance(), beforeC)) return true;

        // On a rejected pose the arm returns to the previous angles. Without perJoint it stays
        // there.
        Array.Copy(before, q, NJ);
        if (perJoint)
        {
            float c = beforeC;
            // Joints are tried in index order, each judged against the clearance left by those
            // already accepted, so the base moves before the shoulder. Unchanged joints are
            // skipped.
            for (int i = 0; i < NJ - 1; i++)
            {
                if (Mathf.Approximately(cand[i], before[i])) continue;
                q[i] = Clamp(i, cand[i]); Apply();
                float n = Clearance();
                if (Ok(n, c)) c = n; else q[i] = before[i];
            }
            // The gripper is set without a clearance check. The method returns false even if some
            // joints moved.
            q[NJ - 1] = Clamp(NJ - 1, cand[NJ - 1]);
        }
        Apply();
        return false;
    }

    // ------------------------------------------------------------ fk / ik

    /// <summary>Punta nel frame della base: x = -sinθ₁(L₁sinθ₂+L₂sinθ₃+L_t sinφ), y = h₂+…, z = cosθ₁(…), φ = θ₂+θ₃+θ₄.</summary>
    public static Vector3 Forward(float[] a, out float phi)
    {
        // t3 is the absolute angle of the second link, the sum of shoulder and elbow. For example,
        // home (0, 0, 100, 80) gives φ = 180 and a tip at about (0, 0.066, 0.148) m.
        float t2 = a[1] * Mathf.Deg2Rad, t3 = (a[1] + a[2]) * Mathf.Deg2Rad;
        phi = a[1] + a[2] + a[3];
        float r = L1 * Mathf.Sin(t2) + L2 * Mathf.Sin(t3) + LT * Mathf.Sin(phi * Mathf.Deg2Rad);
        float y = H2 + L1 * Mathf.Cos(t2) + L2 * Mathf.Cos(t3) + LT * Mathf.Cos(phi * Mathf.Deg2Rad);
        float t1 = a[0] * Mathf.Deg2Rad;
        return new Vector3(-Mathf.Sin(t1) * r, y, Mathf.Cos(t1) * r);
    }

    /// <summary>Inversa: punta e inclinazione φ in gradi; false se fuori portata o fuori dai limiti dei giunti.</summary>
    public bool Inverse(Vector3 p, float phiDeg, float[] outQ)
    {
        float rp = Mathf.Sqrt(p.x * p.x + p.z * p.z);
        // Within 30 mm of the base axis the base angle is ill-defined, so the target is refused.
        if (rp < 30f / 1000f) return false;
        float t1 = Mathf.Atan2(-p.x, p.z) * Mathf.Rad2Deg;
        float phi = phiDeg * Mathf.Deg2Rad;

        // Wrist centre: the tool length is taken off along φ, with angles measured from vertical.
        float r = rp - LT * Mathf.Sin(phi), z = p.y - H2 - LT * Mathf.Cos(phi);
        float d2 = r * r + z * z, d = Mathf.Sqrt(d2);
        // Reach is limited to just under L1 + L2 = 0.30 m, and to at least 20 mm when folded.
        if (d > L1 + L2 - 1e-4f || d < 20f / 1000f) return false;

        // The clamp keeps Acos from returning NaN when rounding pushes the cosine past ±1. Acos is
        // never negative, so only one elbow solution is produced.
        float c = Mathf.Acos(Mathf.Clamp((d2 - L1 * L1 - L2 * L2) / (2 * L1 * L2), -1, 1));
        float alpha = Mathf.Atan2(r, z), beta = Mathf.Atan2(L2 * Mathf.Sin(c), L1 + L2 * Mathf.Cos(c));
        float s2 = alpha - beta;

        float th2 = s2 * Mathf.Rad2Deg, th3 = c * Mathf.Rad2Deg, th4 = phiDeg - th2 - th3;
        float[] s = { t1, th2, th3, th4 };
        for (int i = 0; i < 4; i++) if (s[i] < joints[i].minDeg || s[i] > joints[i].maxDeg) return false;
        // Only the first four entries of outQ are written. Rotation and gripper keep their values.
        Array.Copy(s, outQ, 4);
        return true;
    }
}
