using UnityEngine;

/// <summary>
/// Metti su un pezzo (con Rigidbody e un Collider):
/// il braccio potrà sollevarlo e spostarlo.
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class Grabbable : MonoBehaviour
{
    public string label = "oggetto";
    /// <summary>Larghezza delle ganascette per questo oggetto, in metri.</summary>
    public float gripWidth = 0.025f;

    public Rigidbody Rb { get; private set; }
    public Renderer[] Renderers { get; private set; }
    public bool IsHeld { get; private set; }

    private Vector3 startPos;
    private Quaternion startRot;
    private Transform startParent;

    void Awake()
    {
        Rb = GetComponent<Rigidbody>();
        Renderers = GetComponentsInChildren<Renderer>();
        // The start pose is captured at Awake, before anything can move the piece. ResetPose
        // returns to it.
        startPos = transform.position;
        startRot = transform.rotation;
        startParent = transform.parent;

        // Contatti ravvicinati e uscita lenta dalle compenetrazioni.
        foreach (var c in GetComponentsInChildren<Collider>())
            c.contactOffset = 0.001f;
        Rb.maxDepenetrationVelocity = 0.3f;
        Rb.interpolation = RigidbodyInterpolation.Interpolate;
        Rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
    }

    public void RefreshRenderers() => Renderers = GetComponentsInChildren<Renderer>();

    public void SetHeld(Transform gripper)
    {
        IsHeld = true;
        Rb.isKinematic = true;              // durante la presa lo muove il braccio
        // Interpolation is off while the piece is kinematic and parented, so it tracks the gripper
        // transform without lag.
        Rb.interpolation = RigidbodyInterpolation.None;
        transform.SetParent(gripper, true); // resta alle ganascette fino al rilascio
    }

    public void SetReleased(Vector3 velocity)
    {
        IsHeld = false;
        transform.SetParent(startParent, true);
        Rb.isKinematic = false;             // da qui torna sotto la fisica e cade se il bordo non lo regge
        Rb.interpolation = RigidbodyInterpolation.Interpolate;
        // The throw speed inherited from the gripper is capped at 1.5 m/s.
        Rb.linearVelocity = Vector3.ClampMagnitude(velocity, 1.5f);
        Rb.angularVelocity = Vector3.zero;
    }

    private void OnCollisionEnter(Collision c)
    {
        // Held pieces make no impact sound.
        if (!IsHeld) SoundFx.Tock(transform.position, c.relativeVelocity.magnitude);
    }

    public void ResetPose()
    {
        // Releasing first restores the original parent before the pose is reset.
        if (IsHeld) SetReleased(Vector3.zero);
        transform.SetPositionAndRotation(startPos, startRot);
        // The Rigidbody pose is set too, so the next physics step does not put the old pose back.
        Rb.position = startPos;
        Rb.rotation = startRot;
        Rb.linearVelocity = Vector3.zero;
        Rb.angularVelocity = Vector3.zero;
    }
}
