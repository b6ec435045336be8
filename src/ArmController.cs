/*
 * Reads a PlayStation gamepad and the keyboard every frame and turns them into motion of a
 * six-joint arm: either direct per-joint jogging, or Cartesian jogging of the wrist solved through
 * the arm's inverse kinematics. Button presses become down, short or two-second long events that
 * record waypoints, play them back, switch slot, speed or mode, or go home. Recorded sequences are
 * kept in four slots and written to a JSON file under the persistent data path. Update runs a
 * fixed order each frame: detect a controller change, handle buttons, handle sticks, advance
 * playback, advance the timed move, cap the gripper, place the floor marker, then send rumble and
 * light-bar colour. The scratch array cand is shared by the timed move, stick jogging and the IK
 * search, which never overlap within a frame because of that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;

/// <summary>
/// Controller PlayStation (DualShock 4 / DualSense) e tastiera.
///   Levetta sinistra  base + spalla        Levetta destra  gomito + polso
///   L1/R1  polso giù/su                    L2/R2  apri/chiudi pinza
///   CROCE apri-chiudi                     CERCHIO stop immediato
///   QUADRATO registra punto (tieni: cancella)
///   TRIANGOLO riproduci in ciclo (tieni: una volta)
///   OPTIONS HOME (tieni: menu)  SHARE vista
///   L3 modalità XYZ      Frecce ▲▼ velocità  ◀▶ sequenza
/// In XYZ la levetta sinistra muove il polso su un piano orizzontale
/// rispetto alla vista, la destra su/giù cambia l'altezza, L1/R1 inclinano.
/// </summary>
public class ArmController : MonoBehaviour
{
    public RobotArm arm;
    public GameManager game;
    public OrbitCamera cam;
    public BoardGameManager board;
    public MainMenu menu;

    /// <summary>
    /// While true, the sticks and every button after SHARE are ignored; OPTIONS held for the menu
    /// and SHARE still work. Set through SetLocked.
    /// </summary>
    bool locked;
    [Header("Aiuto a terra")]
    /// <summary>Linea luminosa sotto al polso e punto sul tavolo.</summary>
    public Transform aimRod;
    public Transform aimDot;

    const float PLAY_SPEED = 40f;    // deg/s riproducendo
    const float HOME_SPEED = 30f;    // deg/s con la pinza libera
    const float GRIP_SPEED = 150f;   // deg/s aprendo o chiudendo la pinza
    const float XYZ_SPEED = 0.15f;   // m/s

    /// <summary>
    /// Cap on waypoints per slot; RecordPoint refuses the 101st point.
    /// </summary>
    const int MAX_WP = 100;

    const int NSLOTS = 4;
    enum Mode { Manual, Playing }
    Mode mode = Mode.Manual;
    /// <summary>
    /// Multiplier for joint and XYZ speed, picked by speedLevel (0..2, starting at medium); the
    /// arrow keys clamp it to this range.
    /// </summary>
    static readonly float[] SPEED_LEVELS = { 0.25f, 0.5f, 1f };
    int speedLevel = 1;
    bool xyzMode;
    bool wasXyzInput;
    /// <summary>
    /// Cartesian wrist target and wanted tilt in degrees, seeded from forward kinematics on the
    /// first frame of XYZ input and then moved by the sticks.
    /// </summary>
    Vector3 xyzTarget;
    float xyzPhi;
    /// <summary>
    /// Index of the waypoint currently being played; -1 before the first one so UpdatePlay's
    /// increment lands on 0.
    /// </summary>
    int playIdx = -1;

    /// <summary>
    /// Current sequence slot, 0..NSLOTS-1; shown to the user as slot + 1.
    /// </summary>
    int slot;

    // movimento verso la prossima posizione
    bool moving;
    bool playLoop;
    /// <summary>
    /// Start and clamped end joint angles of the timed move that UpdateMove interpolates between.
    /// </summary>
    readonly float[] from_ = new float[RobotArm.NJ], to_ = new float[RobotArm.NJ];
    /// <summary>
    /// Shared scratch joint array written by UpdateMove, HandleSticks and TryXyz before each
    /// arm.TrySet call.
    /// </summary>
    readonly float[] cand = new float[RobotArm.NJ];
    /// <summary>
    /// moveT0 and moveDur use scaled Time.time; dwellUntil is the scaled time at which playback may
    /// start the next waypoint.
    /// </summary>
    float moveT0, moveDur, dwellUntil;
    int curPause;
    float stopFlashUntil;

    // sequenze salvate su file
    [Serializable] class WP { public int pause; public float[] a = new float[RobotArm.NJ]; }
    /// <summary>
    /// Waypoints of one slot, in recorded order; each WP holds joint angles and a pause in
    /// milliseconds.
    /// </summary>
    [Serializable] class Slot { public List<WP> wp = new List<WP>(); }
    [Serializable] class SeqFile { public Slot[] slots; }
    SeqFile seq;
    /// <summary>
    /// Always the list of the current slot, so changing slot changes what record, clear and play
    /// act on.
    /// </summary>
    List<WP> Seq => seq.slots[slot].wp;
    string SeqPath => Path.Combine(Application.persistentDataPath, "sequenze.json");

    /// <summary>
    /// Keeps only the seven most recent messages for the Monitor panel; each is also sent to the
    /// Unity console.
    /// </summary>
    readonly List<string> log = new List<string>();
    void Msg(string s)
    {
        log.Add(s);
        if (log.Count > 7) log.RemoveAt(0);
        Debug.Log(s);
    }

    // pad riletto a ogni frame
    struct Pad
    {
        /// <summary>
        /// Stick and trigger values are sums of gamepad and keyboard input, so pressing a key while
        /// the stick is pushed can exceed 1; Curve clamps the stick axes back to ±1.
        /// </summary>
        public float lx, ly, rx, ry, l2, r2;
        public bool l1, r1, cross, circle, square, triangle;
        public bool options, share, touch, l3;
        public bool up, down, left, right;
    }
    Gamepad lastPad;
    bool showHelp = true;

    // eventi dei pulsanti (pressione, breve, lungo di 2 s)
    const int EV_DOWN = 1, EV_SHORT = 2, EV_LONG = 4;
    /// <summary>
    /// Indexes into bs, one per button that needs press and hold events; N is the count used to
    /// size the array.
    /// </summary>
    enum B { Cross, Square, Triangle, Circle, Options, Share, Touch, L3, Up, Down, Left, Right, N }
    /// <summary>
    /// down is the previous frame's pressed state, t the unscaled time of the press, longDone
    /// whether EV_LONG has already fired for this press.
    /// </summary>
    struct BtnState { public bool down; public float t; public bool longDone; }
    readonly BtnState[] bs = new BtnState[(int)B.N];
    /// <summary>
    /// Returns 1 for plus only, -1 for minus only and 0 when both or neither are held.
    /// </summary>
    static float Key(UnityEngine.InputSystem.Controls.KeyControl plus,
                     UnityEngine.InputSystem.Controls.KeyControl minus)
    { return (plus.isPressed ? 1f : 0f) - (minus.isPressed ? 1f : 0f); }

    /// <summary>
    /// Starts from a zeroed Pad, fills it from the current gamepad if any, then adds or ORs the
    /// keyboard on top, so either device or both drive the arm. F1 toggles the help panel here
    /// because its wasPressedThisFrame edge is read once per frame.
    /// </summary>
    Pad ReadPad()
    {
        Pad p = default;
        var g = Gamepad.current;
        if (g != null)
        {
            Vector2 l = g.leftStick.ReadValue(), r = g.rightStick.ReadValue();
            p.lx = l.x; p.ly = l.y; p.rx = r.x; p.ry = r.y;
            p.l2 = g.leftTrigger.ReadValue(); p.r2 = g.rightTrigger.ReadValue();
            p.l1 = g.leftShoulder.isPressed; p.r1 = g.rightShoulder.isPressed;
            p.cross = g.buttonSouth.isPressed; p.circle = g.buttonEast.isPressed;
            p.square = g.buttonWest.isPressed; p.triangle = g.buttonNorth.isPressed;
            p.options = g.startButton.isPressed; p.share = g.selectButton.isPressed;
            p.l3 = g.leftStickButton.isPressed;
            p.up = g.dpad.up.isPressed; p.down = g.dpad.down.isPressed;
            p.left = g.dpad.left.isPressed; p.right = g.dpad.right.isPressed;
            p.touch = g.rightStickButton.isPressed;
            if (g is DualShockGamepad ds) p.touch |= ds.touchpadButton.isPressed;
        }
        var k = Keyboard.current;
        if (k != null)
        {
            p.lx += Key(k.dKey, k.aKey);
            p.ly += Key(k.wKey, k.sKey);
            p.rx += Key(k.lKey, k.jKey);
            p.ry += Key(k.iKey, k.kKey);
            p.l1 |= k.uKey.isPressed; p.r1 |= k.oKey.isPressed;
            p.l2 += k.fKey.isPressed ? 1 : 0; p.r2 += k.gKey.isPressed ? 1 : 0;
            p.cross |= k.spaceKey.isPressed; p.circle |= k.backspaceKey.isPressed;
            p.square |= k.pKey.isPressed; p.triangle |= k.enterKey.isPressed;
            p.options |= k.hKey.isPressed; p.share |= k.cKey.isPressed;
            p.touch |= k.rKey.isPressed; p.l3 |= k.tabKey.isPressed;
            p.up |= k.upArrowKey.isPressed; p.down |= k.downArrowKey.isPressed;
            p.left |= k.leftArrowKey.isPressed; p.right |= k.rightArrowKey.isPressed;
            if (k.f1Key.wasPressedThisFrame) showHelp = !showHelp;
        }
        return p;
    }

    /// <summary>
    /// Turns the raw pressed state into event bits. Pressed at t=10: EV_DOWN that frame. Released
    /// at 10.5: EV_SHORT. Still held at 12.0: EV_LONG once, and its later release gives nothing
    /// because longDone is set. A single call can return only one of the three bits.
    /// </summary>
    int Events(B b, bool pressed)
    {
        ref BtnState s = ref bs[(int)b];
        float now = Time.unscaledTime;
        const float LONG = 2.0f;
        int ev = 0;
        if (pressed && !s.down) { s.down = true; s.t = now; s.longDone = false; ev |= EV_DOWN; }
        else if (!pressed && s.down) { s.down = false; if (!s.longDone) ev |= EV_SHORT; }
        else if (pressed && !s.longDone && now - s.t >= LONG) { s.longDone = true; ev |= EV_LONG; }
        return ev;
    }

    /// <summary>
    /// Squares the magnitude while keeping the sign: 0.5 gives 0.25, -0.5 gives -0.25, and 1.5 is
    /// clamped to 1 first.
    /// </summary>
    static float Curve(float v)
    {
        v = Mathf.Clamp(v, -1f, 1f);
        return v * Mathf.Abs(v);   // parte dolce al centro, brusca in fondo
    }

    // --- vibrazione + colore della luce ---------------------------------------
    static float Trig(float v) { return v < 0.04f ? 0 : (v - 0.04f) / 0.96f; }
    /// <summary>
    /// Each pulse stores start time in x, end time in y and motor strength in z, all on the
    /// unscaled clock.
    /// </summary>
    readonly List<Vector3> pulses = new List<Vector3>();   // start, end, forza

    /// <summary>Vibrazione breve: conferma un'azione o segnala un impatto.</summary>
    void Rumble(float sec, float force = 0.5f)
    {
        pulses.Add(new Vector3(Time.unscaledTime, Time.unscaledTime + sec, force));
    }

    /// <summary>n colpetti corti (sequenza, velocità o modalità scelta).</summary>
    void RumbleN(int n)
    {
        // Three taps start 0.25 s apart (at +0, +0.25, +0.5), each lasts 0.12 s at strength 0.6;
        // pulses with a future start wait in the list until their time comes.
        for (int i = 0; i < n; i++)
            pulses.Add(new Vector3(Time.unscaledTime + i * 0.25f,
                Time.unscaledTime + i * 0.25f + 0.12f, 0.6f));
    }

    /// <summary>
    /// Makes LightColor report red for the next 0.6 s of unscaled time.
    /// </summary>
    void FlashRed() { stopFlashUntil = Time.unscaledTime + 0.6f; }

    /// <summary>
    /// Priority order: a recent stop or error flash is red, then green during playback, then purple
    /// in XYZ mode and blue in joint mode.
    /// </summary>
    Color LightColor
    {
        get
        {
            if (Time.unscaledTime < stopFlashUntil) return Color.red;
            if (mode == Mode.Playing) return Color.green;
            return xyzMode ? new Color(0.7f, 0, 1) : Color.blue;
        }
    }

    // A ogni frame toglie gli impulsi scaduti, prende la forza più alta tra
    // quelli in corso e la manda al gamepad con il colore della barra
    // luminosa, solo quando uno dei due è cambiato.
    float sentForce = -1;
    /// <summary>
    /// Together with sentForce caches the last values sent to the pad; sentForce starts at -1 so
    /// the first frame always sends, and Update resets it to -1 when a controller connects.
    /// </summary>
    Color sentColor = Color.clear;
    /// <summary>
    /// Expired pulses are removed before the null check, so the list drains even with no gamepad.
    /// The strongest active pulse becomes both motor speeds. DualSense and DualShock 4 get motors
    /// and light bar in one call, any other pad gets only the motors.
    /// </summary>
    void UpdateHaptics(Gamepad gp)
    {
        float now = Time.unscaledTime, want = 0;
        pulses.RemoveAll(p => p.y < now);
        foreach (var p in pulses) if (p.x <= now) want = Mathf.Max(want, p.z);
        if (gp == null) return;
        Color col = LightColor;
        if (Mathf.Approximately(want, sentForce) && col == sentColor) return;
        sentForce = want;
        sentColor = col;
        if (gp is DualSenseGamepadHID ds)
            ds.SetMotorSpeedsAndLightBarColor(want, want, col);
        else if (gp is DualShock4GamepadHID d4)
            d4.SetMotorSpeedsAndLightBarColor(want, want, col);
        else
            gp.SetMotorSpeeds(want, want);
    }

    // --- movimento -----------------------------------------------------------
    void StartMove(float[] dest, float speed)
    {
        // The move time comes from the joint that travels furthest: 60° at PLAY_SPEED 40 takes 1.5
        // s, and any move shorter than 0.3 s is stretched to 0.3 s. Because from_ is read from the
        // current angles, a new call replaces any move in progress.
        float longest = 0;
        for (int i = 0; i < RobotArm.NJ; i++)
        {
            from_[i] = arm.q[i];
            to_[i] = arm.Clamp(i, dest[i]);
            longest = Mathf.Max(longest, Mathf.Abs(to_[i] - from_[i]));
        }
        moveDur = Mathf.Max(0.3f, longest / speed);
        moveT0 = Time.time;
        moving = true;
    }

    /// <summary>
    /// Advances the timed move by smoothstep easing; at t=0.25 the arm is 15.6% of the way, at
    /// t=0.5 halfway.
    /// </summary>
    void UpdateMove()
    {
        if (!moving) return;
        // Past the end t is clamped to 1 so the final frame still sets the exact destination
        // before the move ends.
        float t = (Time.time - moveT0) / moveDur;
        if (t >= 1f)
        {
            t = 1f;
            moving = false;
            // During playback the waypoint's pause starts only when the move arrives; 300 ms
            // becomes 0.3 s of dwell.
            if (mode == Mode.Playing) dwellUntil = Time.time + curPause / 1000f;
        }
        // accelerazione/decelerazione dolci
        float e = t * t * (3f - 2f * t);
        // When arm.TrySet rejects this step, the whole move and any playback stop, and the arm
        // stays at its last accepted pose.
        for (int i = 0; i < RobotArm.NJ; i++) cand[i] = from_[i] + (to_[i] - from_[i]) * e;
        // se il passo porterebbe il braccio contro il tavolo, si ferma tutto
        if (!arm.TrySet(cand, false))
        {
            StopAll();
            FlashRed(); Rumble(0.4f, 1f);
            Msg("STOP: il braccio toccherebbe il tavolo");
        }
    }

    /// <summary>
    /// Stops only the timed move and playback; it does not touch the XYZ target or the gripper.
    /// </summary>
    void StopAll() { moving = false; mode = Mode.Manual; }

    /// <summary>
    /// Drives every joint, including the gripper, to its configured home angle at HOME_SPEED and
    /// drops out of playback.
    /// </summary>
    public void GoHome()
    {
        var dest = new float[RobotArm.NJ];
        for (int i = 0; i < RobotArm.NJ; i++) dest[i] = arm.joints[i].home;
        mode = Mode.Manual;
        StartMove(dest, HOME_SPEED);
    }

    /// <summary>Apri/chiudi pinza poco a poco anziché di scatto.</summary>
    void ToggleGrip()
    {
        // The gripper counts as closed when it holds an object or its angle is above -2.5°; then
        // it opens, otherwise it closes, as a timed move of joint 5 alone with the others kept at
        // their current angles.
        bool closed = arm.gripper.Held || arm.q[5] > -2.5f;
        var dest = (float[])arm.q.Clone();
        dest[5] = closed ? RobotArm.GRIP_OPEN : RobotArm.GRIP_CLOSED;
        StartMove(dest, GRIP_SPEED);
    }

    // --- sequenze ------------------------------------------------------------
    void LoadSeq()
    {
        // Any read or parse error is only logged, leaving seq null so the check below builds an
        // empty set.
        try
        {
            if (File.Exists(SeqPath))
                seq = JsonUtility.FromJson<SeqFile>(File.ReadAllText(SeqPath));
        }
        catch (Exception e) { Debug.LogWarning(e); }
        // A missing file, a bad parse or a file with a slot count other than NSLOTS gives four
        // empty slots; the next SaveSeq then overwrites the file with them.
        if (seq == null || seq.slots == null || seq.slots.Length != NSLOTS)
        {
            seq = new SeqFile { slots = new Slot[NSLOTS] };
            for (int i = 0; i < NSLOTS; i++) seq.slots[i] = new Slot();
        }
    }

    void SaveSeq()
    {
        // Writes all slots each time, pretty-printed; write errors are logged and the in-memory
        // sequence is kept.
        try { File.WriteAllText(SeqPath, JsonUtility.ToJson(seq, true)); }
        catch (Exception e) { Debug.LogWarning(e); }
    }

    /// <summary>
    /// Appends the current pose to the active slot and saves immediately; a full slot only gives a
    /// red flash and a strong rumble.
    /// </summary>
    void RecordPoint(int pause)
    {
        if (Seq.Count >= MAX_WP) { Msg("! sequenza piena"); FlashRed(); Rumble(0.6f, 1f); return; }
        var wp = new WP { pause = pause };
        // Angles are rounded to one decimal place, so 12.34° is stored as 12.3°.
        for (int i = 0; i < RobotArm.NJ; i++) wp.a[i] = Mathf.Round(arm.q[i] * 10f) / 10f;
        Seq.Add(wp);
        SaveSeq();
        Msg("Sequenza " + (slot + 1) + ": registrato punto " + Seq.Count);
        Rumble(0.08f, 0.5f);
    }

    /// <summary>
    /// Empties only the active slot; reached by holding SQUARE, and allowed during playback, in
    /// which case UpdatePlay stops on the next step.
    /// </summary>
    void ClearSlot()
    {
        Seq.Clear();
        SaveSeq();
        Msg("Sequenza " + (slot + 1) + " cancellata");
        Rumble(0.5f, 0.8f);
    }

    /// <summary>
    /// Refuses an empty slot. Resetting playIdx to -1 and dwellUntil to 0 lets the next UpdatePlay
    /// start the first waypoint at once, after any move already running.
    /// </summary>
    void StartPlay(bool loop)
    {
        if (Seq.Count == 0) { Msg("! sequenza vuota"); FlashRed(); Rumble(0.3f, 1f); return; }
        playLoop = loop;
        playIdx = -1;
        dwellUntil = 0;
        mode = Mode.Playing;
        Msg("Sequenza " + (slot + 1) + " avviata (" + (loop ? "ciclo" : "una volta") + ")");
    }

    /// <summary>
    /// Steps to the next waypoint only once the previous move has ended and its dwell has passed.
    /// At the end a looping sequence wraps to 0; a one-shot sequence, or a slot emptied during
    /// playback, returns to manual.
    /// </summary>
    void UpdatePlay()
    {
        if (mode != Mode.Playing || moving || Time.time < dwellUntil) return;
        playIdx++;
        if (playIdx >= Seq.Count)
        {
            if (!playLoop || Seq.Count == 0) { mode = Mode.Manual; Msg("Sequenza terminata"); return; }
            playIdx = 0;
        }
        curPause = Seq[playIdx].pause;
        StartMove(Seq[playIdx].a, PLAY_SPEED);
    }

    void ChangeSlot(int s)
    {
        // Wraps in both directions: -1 becomes 3 and 4 becomes 0, then the pad taps out the slot
        // number.
        slot = (s + NSLOTS) % NSLOTS;
        RumbleN(slot + 1);
        Msg("Sequenza " + (slot + 1) + " (" + Seq.Count + " punti)");
    }

    // --- ciclo ---------------------------------------------------------------
    void Start()
    {
        // Sequences must be loaded before any button can record or play, since Seq indexes into
        // seq.slots.
        LoadSeq();
        // Grabs get a light rumble and both grab and release are logged; the object's label is
        // shown in the message.
        arm.gripper.OnGrab += g => { Rumble(0.1f, 0.35f); Msg("Preso: " + g.label); };
        arm.gripper.OnRelease += g => Msg("Lasciato: " + g.label);
        Msg("Braccio pronto. Collega il controller PS (USB o Bluetooth). F1 = aiuto");
    }

    /// <summary>
    /// Resets haptics only on the current gamepad, so the motors do not keep running after the
    /// component is disabled.
    /// </summary>
    void OnDisable()
    {
        // spegne la vibrazione
        Gamepad.current?.ResetHaptics();
    }

    /// <summary>
    /// Playback runs before the timed move so a new waypoint's move starts interpolating in the
    /// same frame. The gripper cap and the servo update follow every kind of motion, and haptics
    /// come last so flashes and rumbles raised this frame are sent at once.
    /// </summary>
    void Update()
    {
        float dt = Time.deltaTime;

        var pad = Gamepad.current;
        // Detects connect, disconnect or switch of the current gamepad; losing it stops all
        // motion.
        if (pad != lastPad)
        {
            if (pad != null) { Msg("Controller collegato: " + pad.displayName); RumbleN(slot + 1); sentForce = -1; }
            else { StopAll(); Msg("Controller scollegato: braccio fermo"); }
            lastPad = pad;
        }

        Pad p = ReadPad();
        // Computed before HandleButtons, so when a long OPTIONS opens the menu this frame the
        // sticks still run once.
        bool inMenu = menu && menu.IsOpen;
        HandleButtons(p, inMenu);
        // durante la partita anche il tasto Esc apre il menu
        var kb = Keyboard.current;
        // Escape opens the menu only when it was not already open at the start of the frame.
        if (kb != null && kb.escapeKey.wasPressedThisFrame && menu && !inMenu) menu.Open();

        // Any stick, trigger or L1/R1 input hides the help panel and tells an enabled game there
        // was activity.
        if (!inMenu && !locked && HandleSticks(p, dt))
        {
            showHelp = false;
            if (game && game.enabled) game.NotifyActivity();
        }

        UpdatePlay();
        UpdateMove();
        // Keeps the gripper angle at or below the gripper's CloseLimit whatever moved it this
        // frame, before the servo receives it.
        arm.q[5] = Mathf.Min(arm.q[5], arm.gripper.CloseLimit);
        arm.gripper.SetServoAngle(arm.q[5]);
        UpdateAim();
        UpdateHaptics(pad);
    }

    // --- pulsanti ------------------------------------------------------------
    void HandleButtons(Pad p, bool inMenu)
    {
        // All buttons are sampled before the menu check so their state stays current while the
        // menu is open. A button still held when the menu closes then gives no fresh EV_DOWN, and
        // marking it as long-pressed keeps its release from giving an EV_SHORT either.
        int cross = Events(B.Cross, p.cross), sqr = Events(B.Square, p.square);
        int tri = Events(B.Triangle, p.triangle), circ = Events(B.Circle, p.circle);
        int opt = Events(B.Options, p.options), share = Events(B.Share, p.share);
        int touch = Events(B.Touch, p.touch), l3 = Events(B.L3, p.l3);
        int up = Events(B.Up, p.up), down = Events(B.Down, p.down);
        int left = Events(B.Left, p.left), right = Events(B.Right, p.right);

        // While the menu is open every held button is marked long-done, so no action fires from a
        // press that began or continued in the menu.
        if (inMenu) { for (int i = 0; i < bs.Length; i++) bs[i].longDone |= bs[i].down; return; }

        // OPTIONS fires EV_DOWN on press and EV_LONG after 2 s, so holding it first starts homing
        // and then opens the menu. This check and SHARE run before the lock check.
        if ((opt & EV_LONG) != 0 && menu) { menu.Open(); return; }   // OPTIONS tenuto = menu
        if ((share & EV_DOWN) != 0 && cam) Msg("Vista: " + cam.NextView());

        // Everything below is blocked while locked, including STOP, but SetLocked already stops
        // motion when locking.
        if (locked) return;

        bool minigame = board && board.Active;

        // CIRCLE is handled before the other actions, so a later press in the same frame, such as
        // CROSS or OPTIONS, can still start a new move.
        if ((circ & EV_DOWN) != 0) { StopAll(); FlashRed(); Rumble(0.15f, 1f); Msg("STOP"); }

        // CROSS cancels playback and toggles the gripper whether or not the board minigame is
        // active.
        if ((cross & EV_DOWN) != 0)
        { mode = Mode.Manual; ToggleGrip(); if (game && game.enabled) game.NotifyActivity(); }

        if (minigame)
        {
            // durante il gioco della scacchiera i bottoni fanno altro
            if ((sqr & EV_DOWN) != 0) board.Hint();
            if ((tri & EV_DOWN) != 0) board.Restore();
            if ((touch & EV_DOWN) != 0) board.Confirm();
        }
        else
        {
            // SQUARE records only on a short release, so a hold that reaches 2 s clears the slot
            // instead of recording a point first.
            if ((sqr & EV_SHORT) != 0) RecordPoint(300);
            if ((sqr & EV_LONG) != 0) ClearSlot();
            if ((tri & EV_SHORT) != 0)
            {
                if (mode == Mode.Playing) { StopAll(); Msg("Sequenza fermata"); }
                else StartPlay(true);
            }
            // A long TRIANGLE plays once; its release gives no short event, so it does not also
            // toggle looping playback.
            if ((tri & EV_LONG) != 0) StartPlay(false);
            if ((touch & EV_DOWN) != 0 && game && game.enabled) game.ResetGame();
        }

        // A short OPTIONS tap goes home on press; this also runs after a long press that just
        // opened the menu, on the frame it began.
        if ((opt & EV_DOWN) != 0) { GoHome(); Msg("HOME"); }
        // Up and down step speedLevel within 0..2 and rumble 1 to 3 taps for slow, medium or fast.
        if ((up & EV_DOWN) != 0) { speedLevel = Mathf.Min(2, speedLevel + 1); RumbleN(speedLevel + 1); }
        if ((down & EV_DOWN) != 0) { speedLevel = Mathf.Max(0, speedLevel - 1); RumbleN(speedLevel + 1); }
        // Changing slot is blocked during playback so the sequence being played keeps pointing at
        // the same list.
        if (mode != Mode.Playing)
        {
            if ((right & EV_DOWN) != 0) ChangeSlot(slot + 1);
            if ((left & EV_DOWN) != 0) ChangeSlot(slot - 1);
        }
        if ((l3 & EV_DOWN) != 0)
        {
            xyzMode = !xyzMode;
            // Cleared so the next XYZ input reseeds the target from the current pose instead of an
            // old one.
            wasXyzInput = false;
            Msg(xyzMode ? "Modalità XYZ: muovi la pinza nello spazio" : "Modalità giunti: un servo alla volta");
            RumbleN(xyzMode ? 2 : 1);
        }
    }

    /// <summary>
    /// Locking also stops motion and forgets the XYZ seed; unlocking changes nothing else.
    /// </summary>
    public void SetLocked(bool l) { locked = l; if (l) { StopAll(); wasXyzInput = false; } }

    /// <summary>Messaggio nel Monitor con vibrazione; barra rossa se è un errore.</summary>
    public void Feedback(string msg, bool error = false)
    {
        Msg(msg);
        if (error) { FlashRed(); Rumble(0.3f, 0.8f); }
        else RumbleN(1);
    }

    public void HideHelp() => showHelp = false;

    // --- levette -------------------------------------------------------------
    bool HandleSticks(Pad p, float dt)
    {
        // Returns true when any control asked for motion this frame, even if the arm could not
        // follow.
        float speed = SPEED_LEVELS[speedLevel];
        // R2 closes and L2 opens; with both pressed equally they cancel out.
        float grip = Trig(p.r2) - Trig(p.l2);

        if (!xyzMode)
        {
            // Each entry is a command in -1..1 per joint; the base is negated so the stick's sign
            // maps to the opposite base direction.
            float[] cmd =
            {
                -Curve(p.lx),                          // J1 base
                Curve(p.ly),                           // J2 spalla
                Curve(p.ry),                           // J3 gomito
                (p.r1 ? 1 : 0) - (p.l1 ? 1 : 0),       // J4 polso
                Curve(p.rx),                           // J5 rotazione polso
                grip,                                  // J6 pinza
            };
            // With no input nothing is written to the arm, so a timed move or playback continues
            // undisturbed.
            bool any = false;
            foreach (float v in cmd) if (v != 0) any = true;
            if (!any) return false;

            // Any manual input cancels a running move or playback before the arm is jogged.
            Interrupt();
            System.Array.Copy(arm.q, cand, RobotArm.NJ);
            // Each joint advances by command × its vmax × speed multiplier × frame time; a quarter
            // command at medium speed moves the joint at one eighth of its vmax.
            for (int i = 0; i < RobotArm.NJ; i++) cand[i] += cmd[i] * arm.joints[i].vmax * speed * dt;
            // A rejected step leaves the arm where it was and gives a rate-limited rumble.
            if (!arm.TrySet(cand, true)) BumpTable();
            return true;
        }
        else
        {
            // Piano orizzontale rispetto alla vista: destra=X, avanti=Z.
            Vector2 xz = new Vector2(Curve(p.lx), Curve(p.ly));
            // Vertical speed comes from the right stick's Y axis; its X axis still turns the
            // wrist.
            float y = Curve(p.ry);
            float tilt = (p.r1 ? 1 : 0) - (p.l1 ? 1 : 0);
            // Any translation, tilt, wrist turn or grip counts as input; with none, the seed is
            // dropped so the next input reseeds from wherever the arm ends up.
            bool any = (xz != Vector2.zero) || y != 0 || tilt != 0 || Curve(p.rx) != 0 || grip != 0;
            if (!any) { wasXyzInput = false; return false; }

            Interrupt();
            // On the first frame of continuous XYZ input, target and tilt come from forward
            // kinematics of the current joints, so the wrist starts from its real position.
            if (!wasXyzInput)
            {
                xyzTarget = RobotArm.Forward(arm.q, out xyzPhi);
                xyzPhiActual = xyzPhi;
                wasXyzInput = true;
            }
            // Without a camera, forward is world +Z and side is world +X; with one, its forward
            // and right are flattened onto the horizontal plane.
            Vector3 fwd = Vector3.forward, side = Vector3.right;
            if (cam) { fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
                       side = Vector3.ProjectOnPlane(cam.transform.right, Vector3.up).normalized; }
            // Full forward stick at medium speed moves the target 0.15 × 0.5 = 0.075 m per second.
            Vector3 delta = (side * xz.x + fwd * xz.y + Vector3.up * y) * XYZ_SPEED * speed * dt;
            // L1/R1 change the wanted tilt at 60° per second times the speed multiplier, held
            // within -30° to 250°, the same range TryXyz accepts.
            xyzPhi = Mathf.Clamp(xyzPhi + tilt * 60f * speed * dt, -30f, 250f);
            System.Array.Copy(arm.q, cand, RobotArm.NJ);
            cand[4] += Curve(p.rx) * arm.joints[4].vmax * speed * dt;   // rotazione del polso
            cand[5] += grip * arm.joints[5].vmax * speed * dt;          // pinza (non è nell'IK)
            // The wrist-rotation and grip steps are written into cand before the IK search below.
            bool ok = TryXyz(xyzTarget + delta, dt);

            // Se il passo così com'è non passa, prova solo alcune sue componenti
            // (radiale, trasversale, verticale) invece di restare fermo.
            if (!ok && delta != Vector3.zero)
            {
                // The step is split along the horizontal direction from the origin to the target
                // (along), the horizontal rest (across), and the vertical part (up).
                var rd = new Vector3(xyzTarget.x, 0, xyzTarget.z).normalized;
                var along = Vector3.Project(new Vector3(delta.x, 0, delta.z), rd);
                var across = new Vector3(delta.x, 0, delta.z) - along;
                var up = new Vector3(0, delta.y, 0);
                // Tried in order from the two-part combinations to single components; the first
                // one TryXyz accepts is used, and zero-length candidates are skipped.
                Vector3[] alt = { across + up, along + up, across + along, across, along, up };
                foreach (var d in alt)
                    if (d.sqrMagnitude > 1e-12f && TryXyz(xyzTarget + d, dt)) { ok = true; break; }
            }

            // When no variant works, the first four joints are reset to the current pose and
            // TrySet is called again, so the last two joints take whatever cand now holds while
            // the wrist stays put.
            if (!ok)
            {
                // Contro il limite: tengo la posizione raggiunta e avviso.
                System.Array.Copy(arm.q, cand, 4);
                arm.TrySet(cand, false);
                // The limit rumble comes only when translation or tilt was asked for, so turning
                // the wrist or the gripper alone never buzzes.
                if (delta != Vector3.zero || tilt != 0) BumpLimit();
            }
            return true;
        }
    }

    float xyzPhiActual;   // inclinazione usata davvero, insegue xyzPhi
    /// <summary>
    /// Shared by BumpTable and BumpLimit, so the two kinds of rumble also rate-limit each other.
    /// </summary>
    float lastBump;

    // Prova prima l'inclinazione voluta (raggiunta poco a poco), poi quelle
    // vicine a passi di 2,5°, finché l'IK trova una soluzione.
    bool TryXyz(Vector3 tgt, float dt)
    {
        // The tilt actually used moves toward the wanted tilt by at most 90° per second.
        float rate = 90f * dt;
        float phiStep = Mathf.MoveTowards(xyzPhiActual, xyzPhi, rate);
        // k=0 tries the eased tilt; k=1..12 try offsets from the current tilt of -2.5, +2.5, -5,
        // +5 … up to +15°.
        for (int k = 0; k <= 12; k++)
        {
            // Integer division pairs the steps: k=3 gives (4/2)=2 × 2.5 = 5 with a negative sign,
            // k=4 gives +5.
            float off = ((k + 1) / 2) * 2.5f * (k % 2 == 0 ? 1 : -1);
            float phi = k == 0 ? phiStep : xyzPhiActual + off;
            // Angles outside -30°..250° are skipped, not clamped.
            if (phi < -30f || phi > 250f) continue;
            if (arm.Inverse(tgt, phi, cand))
            {
                // The first IK solution that the arm rejects ends the search without trying other
                // tilts, and the target is not moved.
                if (!arm.TrySet(cand, false)) { BumpTable(); return false; }   // sbatterebbe sul tavolo: non si muove
                // The target and tilt advance only on success, so a blocked step does not make
                // xyzTarget drift away from the real wrist.
                xyzTarget = tgt;
                xyzPhiActual = phi;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Stops only when something automatic is running, so the message is logged once rather than
    /// every frame of stick input.
    /// </summary>
    void Interrupt()
    {
        if (moving || mode == Mode.Playing)
        {
            StopAll();
            Msg("Interrotto dal controller");
        }
    }

    /// <summary>
    /// At most one table rumble every 0.4 s of unscaled time, however many rejected steps happen in
    /// a frame.
    /// </summary>
    void BumpTable()
    {
        if (Time.unscaledTime - lastBump > 0.4f)
        {
            lastBump = Time.unscaledTime;
            Rumble(0.12f, 0.9f);
        }
    }

    /// <summary>
    /// Weaker and rarer than BumpTable: at most every 0.6 s since the last bump of either kind.
    /// </summary>
    void BumpLimit()
    {
        // meno forte: accompagna il comando che il braccio non segue
        if (Time.unscaledTime - lastBump > 0.6f)
        {
            lastBump = Time.unscaledTime;
            Rumble(0.06f, 0.4f);
        }
    }

    // --- aiuto a terra -------------------------------------------------------
    readonly RaycastHit[] rayHits = new RaycastHit[16];

    /// <summary>
    /// Places a thin rod straight down from the gripper tip to the nearest surface below and a dot
    /// on that surface; does nothing unless both objects are assigned.
    /// </summary>
    void UpdateAim()
    {
        if (!aimRod || !aimDot) return;
        Vector3 tip = arm.tcp.position;
        // Looks at most 2 m down, ignores triggers, and keeps at most 16 hits, which come back in
        // no guaranteed order.
        int n = Physics.RaycastNonAlloc(tip, Vector3.down, rayHits, 2f, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        // With no usable hit, the foot falls back to the table height directly under the tip.
        Vector3 foot = new Vector3(tip.x, arm.tableY, tip.z);
        for (int i = 0; i < n; i++)
        {
            var tr = rayHits[i].collider.transform;
            // il braccio e l'oggetto tenuto dalla pinza non contano
            if (tr.IsChildOf(arm.transform) || (arm.gripper.Held && tr.IsChildOf(arm.gripper.Held.transform))) continue;
            // Keeps the closest remaining hit, since the non-alloc raycast does not sort its
            // results.
            if (rayHits[i].distance < best) { best = rayHits[i].distance; foot = rayHits[i].point; }
        }
        // A minimum of 0.5 mm keeps the rod's scale above zero when the tip is at or below the
        // foot.
        float len = Mathf.Max(0.0005f, tip.y - foot.y);
        aimRod.position = (tip + foot) * 0.5f;
        aimRod.localScale = new Vector3(0.0012f, len * 0.5f, 0.0012f);
        aimDot.position = foot + Vector3.up * 0.0006f;
    }

    // --- schermo -------------------------------------------------------------
    GUIStyle box, mono, small;

    /// <summary>
    /// All layout uses a 900-pixel-tall reference that is scaled to the real screen; at 1080 px the
    /// scale is 1.2.
    /// </summary>
    void OnGUI()
    {
        float s = Screen.height / 900f;      // le coordinate si riferiscono a 900 px
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));

        // Styles are built lazily on the first OnGUI call because GUI.skin can only be read inside
        // OnGUI.
        if (box == null)
        {
            box = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 15, padding = new RectOffset(10, 10, 8, 8) };
            box.normal.textColor = Color.white;
            mono = new GUIStyle(box) { font = Font.CreateDynamicFontFromOSFont(new[] { "Consolas", "Courier New" }, 15) };
            small = new GUIStyle(box) { fontSize = 13 };
        }

        var g = Gamepad.current;
        // During playback shows the 1-based waypoint being played out of the slot's total.
        string modo = mode == Mode.Playing ? $"SEQUENZA {slot + 1} ({playIdx + 1}/{Seq.Count})"
            : moving ? "MOVIMENTO"
            : xyzMode ? "MANUALE · XYZ" : "MANUALE · GIUNTI";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Controller: " + (g != null ? g.displayName : "nessuno (tastiera)"));
        sb.AppendLine("Modo: " + modo);
        sb.AppendLine($"Velocità: {new[] { "lenta", "media", "veloce" }[speedLevel]}   Sequenza {slot + 1}: {Seq.Count} punti");
        sb.AppendLine();
        for (int i = 0; i < RobotArm.NJ; i++)
        {
            var j = arm.joints[i];
            sb.AppendLine($"J{i + 1} {j.name,-7}{arm.q[i],7:0.0}°  {j.Micros(arm.q[i]),5} µs");
        }
        // Position and tilt shown are from forward kinematics of the current joints, in
        // millimetres, not the XYZ target.
        var tip = RobotArm.Forward(arm.q, out float phi);
        sb.AppendLine();
        sb.AppendLine($"Pinza  x{tip.x * 1000,5:0} y{tip.y * 1000,5:0} z{tip.z * 1000,5:0} mm");
        sb.Append($"Inclinaz. {phi,4:0}°   apertura {arm.gripper.Gap * 1000:0} mm");
        // Shown when TryXyz is using a tilt more than 1° away from the one asked for.
        if (xyzMode && Mathf.Abs(xyzPhi - xyzPhiActual) > 1f)
            sb.Append($"\n(inclinata in automatico: voluta {xyzPhi:0}°)");
        GUI.Label(new Rect(10, 10, 360, 290), sb.ToString(), mono);

        GUI.Label(new Rect(10, 740, 520, 150), "Monitor\n" + string.Join("\n", log), small);

        if (showHelp)
        {
            bool inGame = board && board.Active;
            bool inMenu = menu && menu.IsOpen;
            // The help panel is hidden during the board minigame and while the menu is open; its x
            // position is measured from the right edge in scaled units.
            if (!inGame && !inMenu)
                GUI.Label(new Rect(Screen.width / s - 430f, 160, 420, 470), "<b>Controller PS</b>   (F1 nasconde)\n"
                + "Levetta sinistra   base (dx-sx) / spalla (su-giù)\n"
                + "Levetta destra     gomito (su-giù) / rotaz. polso\n"
                + "L1 / R1            polso giù / su\n"
                + "L2 / R2            apri / chiudi pinza\n"
                + "CROCE  apri/chiudi di colpo    CERCHIO  STOP\n"
                + "QUADRATO   registra punto (2 s: cancella)\n"
                + "TRIANGOLO  riproduci in ciclo (2 s: una volta)\n"
                + "OPTIONS  HOME   (tieni 2 s: menu)\n"
                + "Frecce su/giù velocità, sx/dx sequenza 1-4\n"
                + "L3  modalità XYZ (lev. sinistra = piano,\n"
                + "     lev. destra su/giù = altezza, L1/R1 = incl.)\n"
                + "SHARE (Xbox: View) vista   TOUCHPAD o R3  nuova partita\n"
                + "Xbox: A=croce B=cerchio X=quadrato Y=triangolo\n"
                + "\n<b>Tastiera</b>: A/D W/S J/L I/K U/O, F/G pinza,\n"
                + "Spazio croce, Backspace STOP, P quadrato,\n"
                + "Invio triangolo, H home, Tab XYZ, frecce,\n"
                + "C vista, R nuova partita, Esc menu\n"
                + "Mouse: tasto destro ruota, rotella zoom,\n"
                + "tasto centrale sposta, 1-4 viste",
                    new GUIStyle(small) { richText = true });
        }
    }
}
