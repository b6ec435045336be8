/*
 * Runs a board game on the robot-arm table. It builds a board of squares, highlight tiles and edge
 * labels from a BoardGame, with one piece object per occupied cell and per reserve slot, and then
 * alternates turns between the human and the computer. The human moves either with the arm and
 * then Confirm, which matches where the pieces now lie against each legal move, or by mouse clicks
 * that animate one legal move. For the computer, a cloned position is searched in a background
 * task and the move's operations are replayed with the arm or by gliding the pieces. The field
 * `state` and the coroutine handle `running` gate input so that one turn animation runs at a time,
 * and the square-to-piece array `at` must change in step with every game.Make call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

// Gestore unico dei giochi di tavolo. Disegna il tavolo, distribuisce i pezzi, guida il braccio e, se attivo, gioca il
// computer: fa vedere le sue mosse col braccio oppure facendo scorrere i pezzi.
public class BoardGameManager : MonoBehaviour
{
    public RobotArm arm;
    public ArmController controller;
    public OrbitCamera cam;
    public Transform tray;                 // il cestino dove finiscono i pezzi tolti
    public GameMaterials mats;
    public Material hlMove, hlLegal, hlHint, hlCheck, hlError, hlSelect;

    const float BOARD_Y = 0.003f;          // quota della superficie di gioco
    const float CENTER_Z = 0.183f;         // centro della scacchiera davanti alla base
    const float TRAVEL_Y = 0.085f;         // quota di sicurezza in cui spostarsi tra una casa e l'altra

    // ------------------------------------------------------------ stato

    enum State { Off, Human, Thinking, Robot, Over }
    /// <summary>
    /// Off means no board is active. Human accepts Confirm, Restore, Hint and mouse input. Thinking
    /// and Robot mean a move is being searched or animated. Over blocks further play.
    /// </summary>
    State state = State.Off;

    BoardGame game;
    /// <summary>
    /// Compared with game.Side to decide whose turn it is, and used to orient the camera and the
    /// on-screen board.
    /// </summary>
    int human = 1;                         // +1 bianco, -1 nero
    /// <summary>
    /// Used as an index into LEVELS in OnGUI, so it is expected to be 0, 1 or 2.
    /// </summary>
    int level = 1;
    bool mouseMode;                        // true se la partita è giocata col mouse
    bool robotArm = true;                  // il braccio muove i pezzi del computer e va al cestino
    /// <summary>
    /// When set, AutoHuman plays the human side after each computer move. It uses the arm and
    /// Confirm, or MouseMove in mouse mode.
    /// </summary>
    public bool autoBoth;                  // collaudo: gli avversari si giocano tra loro, senza robot

    /// <summary>
    /// Every piece object created for the current board: pieces on squares, pieces in the reserve
    /// and captured ones.
    /// </summary>
    readonly List<PObj> objs = new List<PObj>();
    /// <summary>
    /// Indexed by square s = file * n + rank, as in Center. It holds null for an empty square and
    /// is replaced by the matched assignment after a confirmed arm move.
    /// </summary>
    PObj[] at;                             // quale pezzo sta nel piano in ogni casa
    int n;
    /// <summary>
    /// Side length of one square and the board's corner in world x and z, all set in Build.
    /// </summary>
    float cell, x0, z0;
    Transform root;
    /// <summary>
    /// One flat tile per square, normally inactive. UpdateHighlights switches tiles on and sets
    /// their material each frame.
    /// </summary>
    GameObject[] hl;

    public bool Active => state != State.Off;
    public bool RobotBusy => state == State.Thinking || state == State.Robot;
    public bool MouseMode => mouseMode;
    public bool IsOver => state == State.Over;
    public int RobotFailures { get; private set; }
    public string Status { get; private set; } = "";
    public string GameTitle => game == null ? "" : game.Title;
    public IReadOnlyList<string> Moves => moves;
    readonly List<string> moves = new List<string>();   // cronologia in notazione

    /// <summary>
    /// -1 means nothing is selected. UpdateHighlights also uses -2 locally for a held reserve
    /// piece.
    /// </summary>
    int selected = -1;                     // casa del pezzo scelto (giocatore col mouse)
    GMove lastMove, hint;
    int errorSq = -1;
    /// <summary>
    /// Time.time until which errorSq stays highlighted, which is 3 s after Error.
    /// </summary>
    float errorUntil;
    /// <summary>
    /// Handle of the turn coroutine in progress, so that StopGame can cancel it.
    /// </summary>
    Coroutine running;

    // ------------------------------------------------------------ costruzione

    Vector3 Center(int s) => new Vector3(x0 + (s / n + 0.5f) * cell, BOARD_Y, z0 + (n - 1 - s % n + 0.5f) * cell);
    // Dove va la base del modellino di quella casella
    Vector3 RootPos(int s, int code) => Center(s) + Vector3.up * game.RootH(code);

    /// <summary>
    /// Inverse of Center. For example, with n = 8 a point at a = 1.5 and b = 5.5 cells gives f = 1
    /// and r = 8 - 1 - 5 = 2, so square 10, which is the square Center(10) puts at x0 + 1.5 cells
    /// and z0 + 5.5 cells. It returns -1 outside the board or above maxH.
    /// </summary>
    int SquareAt(Vector3 p, float maxH = 0.04f)
    {
        float a = (p.x - x0) / cell, b = (p.z - z0) / cell;
        // A margin of 0.05 cell around the edges still counts, and the clamp below folds that
        // margin into the edge squares.
        if (a < -0.05f || a > n + 0.05f || b < -0.05f || b > n + 0.05f || p.y > BOARD_Y + maxH) return -1;
        int f = Mathf.Clamp(Mathf.FloorToInt(a), 0, n - 1), r = n - 1 - Mathf.Clamp(Mathf.FloorToInt(b), 0, n - 1);
        return f * n + r;
    }

    /// <summary>
    /// White (+1) reserve pieces sit to the negative-x side of the board and black ones to the
    /// positive side, 24 mm beyond the edge. They are spaced 27 mm apart in z, with index 2 on the
    /// board's centre line.
    /// </summary>
    Vector3 ReservePos(int color, int i, int code)
        => new Vector3((color > 0 ? -1 : 1) * (n * cell / 2f + 0.024f), BOARD_Y + game.RootH(code), CENTER_Z + (i - 2) * 0.027f);

    void Build()
    {
        // A new Begin replaces any previous board. The lists are cleared so that stale piece
        // objects are not kept in the lookup.
        if (root) Destroy(root.gameObject);
        objs.Clear(); byGo.Clear();
        n = game.N; cell = game.Cell;
        // scacchiera centrata davanti alla base
        x0 = -n * cell / 2f;
        z0 = CENTER_Z - n * cell / 2f;
        at = new PObj[n * n];
        hl = new GameObject[n * n];

        root = new GameObject("Tavolo da gioco: " + game.Title).transform;
        float side = n * cell;
        // Box removes every collider it creates, so this frame is the only board part that gets a
        // collider.
        Box("cornice", new Vector3(0, 0.0015f, CENTER_Z), new Vector3(side + 0.012f, BOARD_Y, side + 0.012f), mats.frame).AddComponent<BoxCollider>();
        bool tris = game is TrisGame;
        for (int s = 0; s < n * n; s++)
        {
            Vector3 c = Center(s);
            // Tic-tac-toe uses its own cell material and slightly smaller cells, so that gaps show
            // between them.
            var mat = tris ? mats.trisCell : (game.DarkSquare(s) ? mats.darkSq : mats.lightSq);
            Box("casa " + BoardGame.SqName(s, n), new Vector3(c.x, 0.0026f, c.z),
                new Vector3(cell * (tris ? 0.94f : 1f), 0.001f, cell * (tris ? 0.94f : 1f)), mat);
            hl[s] = Box("evidenzia", new Vector3(c.x, 0.0033f, c.z), new Vector3(cell * 0.86f, 0.0006f, cell * 0.86f), hlMove);
            hl[s].SetActive(false);
        }
        // coordinate sulla scacchiera, come dal vivo
        var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        for (int f = 0; f < n; f++)
        {
            // Letters run along the x0 edge at each rank's z, and numbers run along the far z edge
            // at each file's x.
            Label("abcdefgh"[f].ToString(), new Vector3(x0 - 0.0035f, 0.0032f, Center(f).z), font);
            Label((f + 1).ToString(), new Vector3(Center(f * n).x, 0.0032f, z0 + side + 0.0035f), font);
        }

        var piecesRoot = new GameObject("Pezzi").transform;
        piecesRoot.SetParent(root, false);
        // A nonzero code in cs creates a piece bound to that square. Reserve pieces are created
        // afterwards for white first, then black, and have no square.
        int[] cs = game.Cells();
        for (int s = 0; s < n * n; s++)
            if (cs[s] != 0) { var po = NewObj(cs[s], piecesRoot); po.sq = s; at[s] = po; }
        for (int color = 1; color >= -1; color -= 2)          // riserva dei pezzi fuori gioco
            for (int i = 0; i < game.Reserve(color); i++)
            { var po = NewObj(color, piecesRoot); po.reserve = true; po.reserveIdx = i; }

        // Moves every new object to its square or reserve slot, kinematic and without physics
        // drift.
        foreach (var o in objs) PutBack(o);
    }

    PObj NewObj(int code, Transform parent)
    {
        // Registered in byGo so that mouse raycasts and the gripper's held object can be mapped
        // back to the piece.
        var g = game.CreatePiece(code, parent, mats);
        var o = new PObj { go = g, g = g.GetComponent<Grabbable>(), code = code };
        objs.Add(o); byGo[g] = o;
        return o;
    }

    GameObject Box(string name, Vector3 pos, Vector3 size, Material m)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // DestroyImmediate removes the collider at once, so a BoxCollider added right after, as
        // for the frame, is the only one.
        Object.DestroyImmediate(g.GetComponent<Collider>());
        g.name = name; g.transform.SetParent(root, false);
        g.transform.position = pos; g.transform.localScale = size;
        var r = g.GetComponent<Renderer>(); r.sharedMaterial = m; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return g;
    }

    void Label(string t, Vector3 pos, Font font)
    {
        var g = new GameObject("etichetta " + t);
        g.transform.SetParent(root, false);
        g.transform.position = pos;
        // An X rotation of 90 lays the text flat on the table, facing up.
        g.transform.rotation = Quaternion.Euler(90, 90, 0);
        var tm = g.AddComponent<TextMesh>();
        tm.text = t; tm.font = font; tm.fontSize = 64; tm.characterSize = 0.0007f;
        tm.anchor = TextAnchor.MiddleCenter; tm.color = new Color(0.15f, 0.1f, 0.05f);
        g.GetComponent<Renderer>().sharedMaterial = TextMaterial(font);
    }

    Material textMat;
    Material TextMaterial(Font font)
    {
        // Without a configured text material the font's own material is used as is.
        if (mats.text == null) return font.material;
        if (textMat == null)
        {
            textMat = new Material(mats.text);
            // Registered only when the shared copy is first made. It keeps the copy pointing at
            // the font atlas whenever the atlas is rebuilt.
            Font.textureRebuilt += f => { if (f == font && textMat) textMat.SetTexture("_UnlitColorMap", f.material.mainTexture); };
        }
        // Asks for the label glyphs at size 64 first, so the atlas read on the next line already
        // contains them.
        font.RequestCharactersInTexture("abcdefgh12345678", 64);
        textMat.SetTexture("_UnlitColorMap", font.material.mainTexture);
        return textMat;
    }

    // ------------------------------------------------------------ gioco

    public void Begin(BoardGame g, bool humanFirst, int lvl, bool mouse, bool useArm)
    {
        // Cancels any previous turn coroutine and releases the gripper before the fields are reset
        // for the new game.
        StopGame();
        game = g; human = humanFirst ? 1 : -1; level = lvl; mouseMode = mouse; robotArm = useArm;
        Build();
        moves.Clear(); lastMove = null; hint = null; selected = -1; RobotFailures = 0;

        arm.tableY = BOARD_Y;
        // Passes whether the human plays black, so the camera looks from that side.
        cam.SetBoardView(human < 0, CENTER_Z);
        controller.SetLocked(false);
        Status = "Tocca a te (" + game.SideName(human) + ").";
        state = State.Human;
        // If the side to move is not the human's, the computer starts at once and overwrites the
        // status set above.
        if (game.Side != human) StartComputer();
        else if (autoBoth) running = StartCoroutine(AutoHuman());   // collaudo: gioca anche per il giocatore umano
    }

    public void StopGame()
    {
        if (running != null) StopCoroutine(running);
        running = null;
        // The gripper is released so that no piece stays attached to the arm after the game stops.
        if (arm && arm.gripper) arm.gripper.Release();
        state = State.Off;
        if (controller) controller.SetLocked(false);
    }

    public void Deactivate()
    {
        StopGame();
        if (root) Destroy(root.gameObject);
        root = null;
        // Restores the table height that Begin set to BOARD_Y for the arm.
        if (arm) arm.tableY = 0;
    }

    // ------------------------------------------------------------ pezzi

    void Place(PObj o, int s)
    {
        // A piece still in the gripper is freed first, otherwise the arm would keep dragging it
        // away from the square.
        if (o.g.IsHeld) arm.gripper.Release();
        var rot = Quaternion.Euler(0, game.Yaw(o.code), 0);
        Vector3 pos = RootPos(s, o.code);
        o.go.transform.SetPositionAndRotation(pos, rot);
        // Position and rotation are written to both the transform and the kinematic body, so
        // physics does not move the piece back.
        o.g.Rb.isKinematic = true; o.g.Rb.position = pos; o.g.Rb.rotation = rot;
    }

    /// <summary>
    /// Drops the piece 50 mm above the tray with up to 30 mm of random offset and a random yaw. It
    /// turns physics back on with zero velocity so the piece falls and settles into the tray.
    /// </summary>
    void ToTray(PObj o)
    {
        if (o.g.IsHeld) arm.gripper.Release();
        Vector3 p = tray.position + new Vector3(Random.Range(-0.03f, 0.03f), 0.05f, Random.Range(-0.03f, 0.03f));
        o.go.transform.SetPositionAndRotation(p, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
        o.g.Rb.position = p; o.g.Rb.isKinematic = false; o.g.Rb.linearVelocity = Vector3.zero;
    }

    void PutBack(PObj o)
    {
        // A captured piece is moved only if it lies over the board at up to 1 m height. Anywhere
        // else it is left where it is.
        if (o.captured) { if (SquareAt(o.go.transform.position, 1.0f) >= 0) ToTray(o); return; }
        if (o.reserve)
        {
            if (o.g.IsHeld) arm.gripper.Release();
            Vector3 p = ReservePos(o.Color, o.reserveIdx, o.code);
            o.go.transform.SetPositionAndRotation(p, Quaternion.identity);
            o.g.Rb.isKinematic = true; o.g.Rb.position = p;
            return;
        }
        Place(o, o.sq);
    }

    public void Restore()
    {
        // Only allowed on the human's turn, so an animation in progress is never disturbed.
        if (state != State.Human) return;
        arm.gripper.Release();
        foreach (var o in objs) PutBack(o);
        selected = -1;
        Status = "Pezzi rimessi a posto. Tocca a te.";
    }

    void Update()
    {
        if (state == State.Off) return;

        // un pezzo libero e fermo da un po' su una casa viene messo a posto su quella casa
        foreach (var o in objs)
        {
            // Held or kinematic pieces are not free bodies, so their timer restarts.
            if (o.g.IsHeld || o.g.Rb.isKinematic) { o.still = 0; continue; }
            // The squared speed limit of 0.0004 means below 0.02 m/s. Time at rest adds up only
            // while the piece stays under it.
            o.still = o.g.Rb.linearVelocity.sqrMagnitude < 0.0004f ? o.still + Time.deltaTime : 0;
            // After 0.25 s at rest within 4 mm-scale height of the board (the default 0.04 m limit
            // of SquareAt), the piece snaps onto the square beneath it.
            if (o.still > 0.25f)
            {
                int s = SquareAt(o.go.transform.position);
                if (s >= 0) Place(o, s);
                o.still = 0;
            }
        }

        // Clicks are read only on the human's turn in mouse mode, while no controller menu is
        // open.
        if (mouseMode && state == State.Human && (!controller.menu || !controller.menu.IsOpen)) HandleMouse();
        UpdateHighlights();
    }

    /// <summary>
    /// Snaps every free piece resting over the board at once, without the 0.25 s wait of Update, so
    /// Confirm reads settled squares.
    /// </summary>
    void SettleAll()
    {
        foreach (var o in objs)
        {
            if (o.g.IsHeld || o.g.Rb.isKinematic) continue;
            int s = SquareAt(o.go.transform.position); if (s >= 0) Place(o, s);
        }
    }

    // ------------------------------------------------------------ conferma della mossa fatta a braccio

    public void Confirm()
    {
        if (state == State.Over) { Status = "Partita finita: OPTIONS (tieni 2 s) per il menu."; return; }
        if (state != State.Human) return;
        if (mouseMode) { Error("Sei nel modo mouse: clicca il pezzo e poi la casa d'arrivo."); return; }
        // A piece still in the gripper would lie at an ambiguous height, so the move cannot be
        // read yet.
        if (arm.gripper.Held) { Error("Lascia il pezzo prima di confermare."); return; }

        SettleAll();
        // obs[s] lists every piece object found over square s, so stacked pieces show up as a
        // count above one.
        var obs = new List<PObj>[n * n];
        for (int i = 0; i < n * n; i++) obs[i] = new List<PObj>();
        foreach (var o in objs)
        {
            int s = SquareAt(o.go.transform.position);
            if (s >= 0) obs[s].Add(o);
        }
        // un pezzo già preso non deve stare sul piano di gioco
        foreach (var o in objs) if (o.captured && SquareAt(o.go.transform.position) >= 0)
                { Error("La " + o.g.label + " era già stata presa: toglila dal piano di gioco.", SquareAt(o.go.transform.position)); return; }

        // nessun pezzo spostato rispetto alla posizione nota: nessuna mossa
        bool anythingChanged = false;
        for (int s = 0; s < n * n; s++)
            if (obs[s].Count != (at[s] == null ? 0 : 1) || (at[s] != null && obs[s][0] != at[s])) anythingChanged = true;
        if (!anythingChanged) { Error("Non vedo nessuna mossa: sposta un pezzo e poi premi TOUCHPAD o R3."); return; }

        // The first legal move that the observed squares fit is taken. Notation is read before
        // CommitObserved calls game.Make, so it describes the position the move starts from.
        foreach (var m in game.Legal())
        {
            PObj[] assign = Match(m, obs);
            if (assign == null) continue;
            string note = game.Notation(m);
            CommitObserved(m, assign);
            Finish(m, note);
            // Finish may have ended the game, so the computer starts only if the state is still
            // Human.
            if (state == State.Human) StartComputer();
            return;
        }
        // per l'errore si segnala una casa con un pezzo che non è il suo
        int wrong = -1;
        // The last square holding a piece whose own square is different is marked. If there is
        // none, wrong stays -1 and no square is highlighted.
        for (int s = 0; s < n * n; s++) foreach (var o in obs[s]) if (o.sq != s) wrong = s;
        Error("Mossa non valida." + game.InvalidHint() + " TRIANGOLO rimette a posto.", wrong);
    }

    /// <summary>
    /// Returns one piece per square for the position after m, or null when the observation does not
    /// fit. For a capture on d5, if the user puts the white pawn there but leaves the black one
    /// too, the black one is skipped because it is at[d5] and d5 is captured, so the count is 1 and
    /// the move still matches.
    /// </summary>
    PObj[] Match(GMove m, List<PObj>[] obs)
    {
        int[] after = game.CellsAfter(m);
        var cap = game.CapturedSquares(m);          // case da svuotare (la presa in passaggio non è sulla casa d'arrivo)
        PObj[] assign = new PObj[n * n];
        for (int s = 0; s < n * n; s++)
        {
            PObj live = null; int cnt = 0;
            foreach (var o in obs[s])
            {
                if (cap.Contains(s) && o == at[s]) continue;     // questo pezzo è quello che viene tolto
                live = o; cnt++;
            }
            // A square that must be empty after the move may hold no piece except the one being
            // captured.
            if (after[s] == 0) { if (cnt > 0) return null; continue; }
            if (cnt != 1) return null;
            // A different code is accepted only when the game allows it as a promotion on this
            // square.
            if (live.code != after[s] && !game.PromoOk(m, s, after[s], live.code)) return null;
            assign[s] = live;
        }
        return assign;
    }

    void CommitObserved(GMove m, PObj[] assign)
    {
        // Applies a matched assignment. Assigned pieces take their new squares and codes, and
        // leftover live pieces become captures.
        int[] after = game.CellsAfter(m);
        var used = new HashSet<PObj>();
        for (int s = 0; s < n * n; s++)
        {
            PObj a = assign[s]; if (a == null) continue;
            used.Add(a);
            // Clearing reserve covers a piece placed from the reserve during the move.
            a.sq = s; a.reserve = false;
            if (a.code != after[s]) { a.code = after[s]; game.RebuildPiece(a.go, a.code, mats); }
        }
        // tutti gli altri pezzi mancanti diventano prese
        foreach (var o in objs)
        {
            // Live pieces that were not assigned are the ones the move removed.
            if (used.Contains(o) || o.reserve || o.captured) continue;
            o.captured = true; o.sq = -1;
            if (SquareAt(o.go.transform.position, 1f) >= 0) ToTray(o);
        }
        // The game state advances only here, after the piece objects have been updated to the new
        // position.
        game.Make(m);
        at = assign;
        foreach (var o in objs) if (!o.captured && !o.reserve) Place(o, o.sq);
    }

    void Finish(GMove m, string note)
    {
        int k = moves.Count;
        // Even entries get the move number: with k = 4, N = 4 / 2 + 1 = 3, giving "3. note". Odd
        // entries carry only the reply.
        moves.Add(k % 2 == 0 ? (k / 2 + 1) + ". " + note : note);
        lastMove = m; hint = null; selected = -1;
        int r = game.Result();
        // A nonzero result ends the game. The win message is added when the result value equals
        // the human's side.
        if (r != 0) { state = State.Over; Status = game.ResultText(r) + (r == human ? "  HAI VINTO!" : ""); controller.Feedback(Status); return; }
        Status = game.Alert();
    }

    void Error(string msg, int sq = -1)
    {
        // The status text and the red square last 3 s, because UpdateHighlights compares Time.time
        // with errorUntil.
        Status = msg; errorSq = sq; errorUntil = Time.time + 3f;
        controller.Feedback(msg, true);
    }

    // ------------------------------------------------------------ mouse

    readonly RaycastHit[] hits = new RaycastHit[32];          // riusato per non allocare ad ogni clic
    /// <summary>
    /// Keyed by the piece's root object. HandleMouse looks up the hit collider's attached rigidbody
    /// object, so only hits whose body is on that object find a piece.
    /// </summary>
    readonly Dictionary<GameObject, PObj> byGo = new Dictionary<GameObject, PObj>();

    void HandleMouse()
    {
        // Runs only on the frame the left button goes down.
        var mouse = Mouse.current; if (mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
        Ray ray = cam.GetComponent<Camera>().ScreenPointToRay(mouse.position.ReadValue());
        // Of all piece hits, the closest along the ray wins.
        PObj hit = null; float best = float.MaxValue;
        int cnt = Physics.RaycastNonAlloc(ray, hits, 5f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < cnt; i++)
        {
            var rb = hits[i].collider.attachedRigidbody; if (rb == null) continue;
            if (byGo.TryGetValue(rb.gameObject, out var o) && hits[i].distance < best) { best = hits[i].distance; hit = o; }
        }
        int sq = -1;
        // A live piece gives its own square. Otherwise the ray meets the board plane, with a 1 m
        // height tolerance.
        if (hit != null && !hit.reserve && !hit.captured) sq = hit.sq;
        else
        {
            var plane = new Plane(Vector3.up, new Vector3(0, BOARD_Y, 0));
            if (plane.Raycast(ray, out float d)) sq = SquareAt(ray.GetPoint(d), 1f);
        }
        // clic su un proprio pezzo non ancora scelto: diventa il pezzo scelto
        if (hit != null && !hit.reserve && !hit.captured && hit.Color == game.Side && selected != hit.sq)
        { selected = hit.sq; return; }
        if (sq < 0) { selected = -1; return; }

        var legal = game.Legal();
        GMove m = legal.Find(x => x.from == selected && x.to == sq);
        // With nothing selected, a placement move onto the clicked square is looked for, as in
        // tic-tac-toe.
        if (m == null && selected < 0) m = legal.Find(x => x.from < 0 && x.to == sq);   // piazzamento (tris)
        // An error is shown only when a piece was selected. A bare click on an empty square simply
        // clears the selection.
        if (m == null) { if (selected >= 0) Error("Mossa non valida." + game.InvalidHint(), sq); selected = -1; return; }
        selected = -1;
        running = StartCoroutine(HumanAnimated(m));
    }

    public bool MouseMove(int from, int to)
    {
        // Legality is checked against the live position, and the move is refused unless it is the
        // human's turn.
        var m = game.Legal().Find(x => x.from == from && x.to == to);
        if (m == null || state != State.Human) return false;
        running = StartCoroutine(HumanAnimated(m));
        return true;
    }

    IEnumerator HumanAnimated(GMove m)
    {
        // Setting Robot here stops HandleMouse, Confirm and Restore from acting while the piece
        // glides.
        state = State.Robot;
        controller.SetLocked(true);
        string note = game.Notation(m);
        yield return Execute(m, false, true);          // a mano, senza braccio: più scorrevole
        controller.SetLocked(false);
        state = State.Human;
        // The state goes back to Human before Finish, so Finish can still switch it to Over.
        Finish(m, note);
        running = null;
        if (state == State.Human) StartComputer();
    }

    // ------------------------------------------------------------ turno del computer

    void StartComputer() { running = StartCoroutine(ComputerTurn()); }

    IEnumerator ComputerTurn()
    {
        // Thinking state and a locked controller keep the human's input out for the rest of the
        // turn.
        state = State.Thinking;
        controller.SetLocked(true);
        string alert = game.Alert();
        Status = (alert != "" ? alert + " " : "") + "Il computer pensa...";

        // The search runs on a clone, so the background task never touches the game the main
        // thread reads. The seed and level are copied into locals before Task.Run.
        var position = game.Clone();
        int seed = Random.Range(0, int.MaxValue);
        int lvl = level;
        float t0 = Time.time;
        Task<GMove> task = Task.Run(() => position.Best(lvl, seed));
        while (!task.IsCompleted || Time.time - t0 < 0.6f) yield return null;
        GMove m = task.Result;
        // No move from the search ends the game without changing the status text.
        if (m == null) { controller.SetLocked(false); state = State.Over; yield break; }

        state = State.Robot;
        string note = game.Notation(m);
        Status = (robotArm ? "Il braccio muove: " : "Il computer muove: ") + note;
        yield return Execute(m, robotArm, true);
        // After an arm move, the arm returns to its rest pose before the turn is handed back.
        if (robotArm) yield return Park();

        controller.SetLocked(false);
        running = null;
        state = State.Human;
        Finish(m, note);
        if (state == State.Over) yield break;
        // Keeps any result or alert text from Finish and adds the turn prompt after it.
        Status = (Status != "" ? Status + " " : "") + "Tocca a te.";
        controller.Feedback("Tocca a te");
        if (autoBoth) running = StartCoroutine(AutoHuman());
    }

    // Collaudo: un avversario casuale-ma-ragionevole gioca per il giocatore umano.
    IEnumerator AutoHuman()
    {
        // Plays the human side at level 0. In mouse mode the move goes through MouseMove.
        yield return new WaitForSeconds(0.3f);
        var c = game.Clone();
        var m = c.Best(0, Random.Range(0, 99999));
        if (m == null) { running = null; yield break; }
        if (mouseMode) { running = null; MouseMove(m.from, m.to); yield break; }
        Status = "Collaudo: mossa del giocatore " + game.Notation(m);
        controller.SetLocked(true);
        state = State.Robot;
        // Runs with commit false, so nothing but the physical pieces changes. Confirm below then
        // reads the move from the table exactly as it would for a person.
        yield return Execute(m, true, false); yield return Park();
        controller.SetLocked(false);
        state = State.Human;
        yield return new WaitForSeconds(0.3f);
        // The state is set back to Human and running is cleared first, because Confirm acts only
        // in the Human state.
        running = null;
        Confirm();
    }

    // ------------------------------------------------------------ animazione

    // Esegue le operazioni della mossa: o il braccio prende e posa ogni pezzo, o il pezzo scorre da solo fino alla
    // casella. Le prese vanno al cestino in entrambi i casi.
    IEnumerator Execute(GMove m, bool useArm, bool commit)
    {
        // Operations run in order, and with commit each one updates `at` at once, so a later
        // operation sees the squares the earlier ones changed.
        var ops = game.Ops(m);
        var used = new HashSet<PObj>();
        foreach (var op in ops)
        {
            PObj o;
            switch (op.kind)
            {
                case OpKind.Move:
                    o = at[op.a];
                    yield return Transfer(o, op.b, useArm);
                    if (commit) { at[op.b] = o; at[op.a] = null; o.sq = op.b; }
                    break;
                case OpKind.Remove:
                    o = at[op.a];
                    yield return Transfer(o, -1, useArm);
                    if (commit) { at[op.a] = null; o.captured = true; o.sq = -1; }
                    break;
                case OpKind.Place:
                    // Takes a reserve piece of the placing colour that is not already used in this
                    // move and is not lying on the board.
                    o = objs.Find(x => x.reserve && x.Color == op.a && !used.Contains(x) && SquareAt(x.go.transform.position) < 0);
                    used.Add(o);
                    yield return Transfer(o, op.b, useArm);
                    if (commit) { o.reserve = false; at[op.b] = o; o.sq = op.b; }
                    break;
                case OpKind.Promote:
                    // Promotion only changes the code and model. Without commit it does nothing.
                    if (commit) { var p = at[op.a]; p.code = op.b; game.RebuildPiece(p.go, p.code, mats); }
                    break;
            }
        }
        if (commit)
        {
            // The game advances after the animation, and every live piece then snaps exactly to
            // its square.
            game.Make(m);
            foreach (var o in objs) if (!o.captured && !o.reserve) Place(o, o.sq);
        }
    }

    IEnumerator Transfer(PObj o, int dest, bool useArm)
    {
        // Hands the piece to the arm routine or to the glide routine. A destination of -1 means
        // the tray.
        if (useArm) yield return PickPlace(o, dest);
        else yield return Glide(o, dest);
    }

    // Il pezzo scorre a 250 mm/s, alzandosi fino a 50 mm a metà, e tocca la casella d'arrivo col rumore dello scatto.
    IEnumerator Glide(PObj o, int dest)
    {
        // Kinematic for the whole flight, so physics does not fight the scripted path.
        o.g.Rb.isKinematic = true;
        Vector3 from = o.go.transform.position;
        Vector3 to = dest >= 0 ? RootPos(dest, o.code) : tray.position + new Vector3(Random.Range(-0.03f, 0.03f), 0.04f, Random.Range(-0.03f, 0.03f));
        // Duration is distance at 0.25 m/s, clamped to 0.35–0.9 s. For example, 0.15 m takes 0.6 s
        // and 0.05 m is raised to 0.35 s.
        float dur = Mathf.Clamp(Vector3.Distance(from, to) / 0.25f, 0.35f, 0.9f);
        for (float t = 0; t < dur; t += Time.deltaTime)
        {
            float s = Mathf.SmoothStep(0, 1, t / dur);
            // The sine term adds lift that is zero at both ends and peaks at 50 mm at the midpoint
            // of the eased path.
            Vector3 p = Vector3.Lerp(from, to, s) + Vector3.up * Mathf.Sin(s * Mathf.PI) * 0.05f;
            o.go.transform.position = p; o.g.Rb.position = p;
            yield return null;
        }
        // The final snap corrects the last frame's step, which stops short of s = 1.
        if (dest >= 0) { Place(o, dest); SoundFx.Tock(to, 0.4f); }
        else ToTray(o);
    }

    /// <summary>
    /// Rest pose with the gripper open, moved at 0.18 m/s.
    /// </summary>
    IEnumerator Park() { yield return MoveTcp(new Vector3(0, 0.17f, 0.07f), RobotArm.GRIP_OPEN, 0.18f); }

    // ------------------------------------------------------------ braccio

    // Quanto va sollevato il pezzo per presa e posa, perché la base non tocchi il tavolo.
    float PickDy(PObj o) => Mathf.Max(0.006f, 0.0165f - game.RootH(o.code));

    /// <summary>
    /// Moves one piece with the arm: above it at travel height, down, grip, up, across, down 2 mm
    /// higher than the pick, open, up. For the tray, it instead opens 75 mm up over a jittered
    /// point.
    /// </summary>
    IEnumerator PickPlace(PObj o, int dest)
    {
        Vector3 src = o.go.transform.position;
        // The opening is the larger of the default open angle and the angle for the piece's grip
        // width plus 9 mm.
        float open = Mathf.Max(RobotArm.GRIP_OPEN, Gripper.AngleForGap(o.g.gripWidth + 0.009f));
        // PickDy gives 0.0165 minus the root height, but at least 6 mm. For example, a root height
        // of 0.004 gives 12.5 mm and one of 0.012 gives 6 mm.
        float dy = PickDy(o);
        yield return MoveTcp(new Vector3(src.x, TRAVEL_Y, src.z), open, 0.16f);
        yield return MoveTcp(src + Vector3.up * dy, open, 0.08f);
        yield return Grip(arm.joints[5].maxDeg);
        // A failed grasp is counted and logged, but the move goes on. The piece is snapped into
        // place by Place or ToTray once the arm has been there.
        bool ok = arm.gripper.Held == o.g;
        if (!ok) { RobotFailures++; Debug.LogWarning("Presa non riuscita: " + o.g.label); }
        yield return MoveTcp(new Vector3(src.x, TRAVEL_Y, src.z), arm.joints[5].maxDeg, 0.10f);
        if (dest >= 0)
        {
            Vector3 d = RootPos(dest, o.code);
            yield return MoveTcp(new Vector3(d.x, TRAVEL_Y, d.z), arm.joints[5].maxDeg, 0.16f);
            yield return MoveTcp(d + Vector3.up * (dy + 0.002f), arm.joints[5].maxDeg, 0.08f);
            yield return Grip(open);
            SoundFx.Tock(d, 0.3f);
            if (!ok) Place(o, dest);
            yield return MoveTcp(new Vector3(d.x, TRAVEL_Y, d.z), open, 0.1f);
        }
        else
        {
            Vector3 t = tray.position + new Vector3(Random.Range(-0.02f, 0.02f), 0f, Random.Range(-0.02f, 0.02f));
            yield return MoveTcp(new Vector3(t.x, 0.075f, t.z), arm.joints[5].maxDeg, 0.16f);
            yield return Grip(RobotArm.GRIP_OPEN);
            if (!ok) ToTray(o);
            yield return new WaitForSeconds(0.2f);
        }
    }

    /// <summary>
    /// Eases the gripper joint linearly to the target over 0.35 s, then writes the exact target and
    /// waits one more frame.
    /// </summary>
    IEnumerator Grip(float target)
    {
        float g0 = arm.q[5];
        for (float t = 0, dur = 0.35f; t < dur; t += Time.deltaTime)
        { arm.q[5] = Mathf.Lerp(g0, target, t / dur); yield return null; }
        arm.q[5] = target; yield return null;
    }

    /// <summary>
    /// Fallback tool angles: from 180 down to 120 in steps of 5, then 185 to 195.
    /// </summary>
    static readonly float[] PHIS = { 180, 175, 170, 165, 160, 155, 150, 145, 140, 135, 130, 125, 120, 185, 190, 195 };

    // phi preferito per stare nel piano di presa; se nessuna soluzione, ordine di ripiego.
    bool Solve(Vector3 p, float preferPhi, float[] cand, out float phi)
    {
        // The preferred angle is tried first, then each fallback in turn. If every try fails, phi
        // stays the preferred value and the result is false.
        phi = preferPhi;
        if (arm.Inverse(p, preferPhi, cand)) return true;
        foreach (float a in PHIS) if (arm.Inverse(p, a, cand)) { phi = a; return true; }
        return false;
    }

    // Porta la pinza al punto dato interpolando posizione, inclinazione, rotazione del polso (verso zero) e apertura.
    IEnumerator MoveTcp(Vector3 target, float grip, float speed = 0.16f)
    {
        // cand starts as a copy of the current joints. Solve may leave a solution in it, but it is
        // refilled from arm.q each frame below.
        var cand = new float[RobotArm.NJ];
        Vector3 from = RobotArm.Forward(arm.q, out float phi0);
        System.Array.Copy(arm.q, cand, RobotArm.NJ);
        // If no end pose is found, phiEnd keeps the preferred 180.
        Solve(target, 180f, cand, out float phiEnd);
        // Duration is travel distance over speed plus angle change at 120 degrees per second, at
        // least 0.35 s. For example, 0.1 m at 0.16 m/s with no angle change takes 0.625 s.
        float dur = Mathf.Max(0.35f, Vector3.Distance(from, target) / speed + Mathf.Abs(phiEnd - phi0) / 120f);
        float g0 = arm.q[5], r0 = arm.q[4];
        for (float t = 0; ; t += Time.deltaTime)
        {
            // s is a smoothstep of the time fraction, so motion starts and stops gently.
            float u = Mathf.Clamp01(t / dur), s = u * u * (3 - 2 * u);
            System.Array.Copy(arm.q, cand, RobotArm.NJ);
            cand[4] = Mathf.Lerp(r0, 0, s);
            cand[5] = Mathf.Lerp(g0, grip, s);
            // Each frame solves for the eased point at the interpolated angle. If that fails, only
            // the wrist roll and gripper joints advance, so they still reach their targets.
            if (Solve(Vector3.Lerp(from, target, s), Mathf.Lerp(phi0, phiEnd, s), cand, out _)) arm.TrySet(cand, false);
            else { arm.q[4] = cand[4]; arm.q[5] = cand[5]; }
            // The break comes after u reaches 1 has been applied, so the final pose is always
            // written.
            if (u >= 1) break;
            yield return null;
        }
    }

    // ------------------------------------------------------------ suggerimento

    public void Hint()
    {
        if (state != State.Human) return;
        // Fixed level 1 and seed 1 are used, so the same position gives the same hint.
        hint = game.Clone().Best(1, 1);     // medio: suggerimento utile e non crudele
        if (hint != null) Status = "Suggerimento: " + game.Notation(hint);
    }

    // Pezzi la cui casa non corrisponde allo stato reale.
    public int Mismatches()
    {
        // Counts pieces out of place. A captured or reserve piece counts when it lies on the
        // board, and a live piece counts when it is not over its own square.
        int err = 0;
        foreach (var o in objs)
        {
            int s = SquareAt(o.go.transform.position);
            bool outOfPlay = o.captured || o.reserve;
            if (outOfPlay ? s >= 0 : s != o.sq) err++;
        }
        return err;
    }

    // ------------------------------------------------------------ evidenziazioni

    void UpdateHighlights()
    {
        if (hl == null) return;                       // disattivato o mai costruito: nessuna scacchiera
        // All tiles are hidden each frame and rebuilt. A later Show overrides the material of an
        // earlier one, so the order below sets priority, with errors shown on top.
        for (int s = 0; s < n * n; s++) hl[s].SetActive(false);
        void Show(int s, Material m)
        {
            // Guards the -1 used for a missing square or a placement's from field.
            if (s < 0 || s >= hl.Length) return;
            hl[s].SetActive(true);
            hl[s].GetComponent<Renderer>().sharedMaterial = m;
        }
        if (lastMove != null) { Show(lastMove.from, hlMove); Show(lastMove.to, hlMove); }

        if (state == State.Human)
        {
            int sel = selected;
            if (!mouseMode)
            {
                // In arm mode, a held piece of the side to move acts as the selection. A held
                // reserve piece becomes -2, which lights up every placement target.
                var hld = arm.gripper.Held;
                if (hld != null && byGo.TryGetValue(hld.gameObject, out var o) && o.Color == game.Side)
                    sel = o.reserve ? -2 : o.sq;
            }
            if (sel != -1)
            {
                if (sel >= 0) Show(sel, hlSelect);
                foreach (var m in game.Legal())
                    if (m.from == sel || (sel == -2 && m.from < 0)) Show(m.to, hlLegal);
            }
            if (hint != null) { Show(hint.from, hlHint); Show(hint.to, hlHint); }
        }
        if (state != State.Off) Show(game.AlertSquare(), hlCheck);     // re sotto scacco e simili
        if (Time.time < errorUntil) Show(errorSq, hlError);
    }

    // ------------------------------------------------------------ tabellone grafico (a fronte della telecamera)

    GUIStyle st, cellSt;
    static readonly string[] LEVELS = { "facile", "medio", "difficile" };

    void OnGUI()
    {
        if (state == State.Off) return;
        // The GUI is laid out for a 900-pixel-high screen and scaled. W is the screen width in
        // those scaled units.
        float scale = Screen.height / 900f;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
        float W = Screen.width / scale;
        if (st == null)
        {
            st = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 16,
                padding = new RectOffset(12, 12, 8, 8), richText = true, wordWrap = true };
            st.normal.textColor = Color.white;
            cellSt = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter,
                fontSize = 15, fontStyle = FontStyle.Bold };
        }
        var sb = new StringBuilder();
        sb.AppendLine($"<b>{game.Title.ToUpper()}</b> — tu: {game.SideName(human)}, computer: {LEVELS[level]}");
        sb.AppendLine($"<color=#FFE070>{Status}</color>");
        sb.AppendLine();
        {
            // Shows at most the last 8 entries, rounded down to an even start so each line begins
            // with a numbered move. For example, 11 entries give 3 & ~1 = 2, so entries from index
            // 2 are shown.
            int shown = Mathf.Max(0, moves.Count - 8) & ~1;
            for (int i = shown; i < moves.Count; i++) sb.Append(moves[i]).Append(i % 2 == 0 ? "  " : "\n");
        }
        sb.AppendLine();
        sb.AppendLine();
        string how = mouseMode ? "Clic sul pezzo, poi clic sulla casa d'arrivo"
                       + (game is TrisGame ? " (nel tris basta la casella)." : ".")
                     : "Muovi col braccio, poi <b>TOUCHPAD</b> o <b>R3</b> (R) per confermare.";
        sb.Append("<size=13>" + how + "\n" + (mouseMode ? "" : "Pezzi presi: mettili nel cestino o fuori dal piano di gioco.\n") +
            "QUADRATO (P) suggerimento · TRIANGOLO (Invio) rimetti a posto\nOPTIONS tieni 2 s (Esc) = menu</size>");
        GUI.Label(new Rect(W - 440, 10, 430, 290), sb.ToString(), st);

        // la scacchiera, vista dalla parte del giocatore
        float boardW = n == 3 ? 40 : 22, box = n * boardW + 12;
        float ox = W - 440 + 215 - n / 2f * boardW, oy = 310;
        GUI.Box(new Rect(ox - 6, oy - 6, box, box), "");
        Color old = GUI.color;
        var cells = game.Cells();
        for (int row = 0; row < n; row++)
            for (int col = 0; col < n; col++)
            {
                int s = row * n + col;
                // s = row * n + col, the same indexing as Center. For a human with positive side
                // the row index is reversed, otherwise the column is, so the drawing turns with
                // the player's side.
                int gr = human > 0 ? n - 1 - row : row;
                int gc = human > 0 ? col : n - 1 - col;
                var r = new Rect(ox + gc * boardW, oy + gr * boardW, boardW, boardW);
                GUI.color = lastMove != null && (s == lastMove.from || s == lastMove.to) ? new Color(0.95f, 0.85f, 0.35f)
                    : (game.DarkSquare(s) ? new Color(0.55f, 0.4f, 0.25f) : new Color(0.93f, 0.85f, 0.7f));
                // Tic-tac-toe cells are drawn 2 px smaller so gaps show between them.
                GUI.DrawTexture(new Rect(r.x, r.y, boardW - (n == 3 ? 2 : 0), boardW - (n == 3 ? 2 : 0)), Texture2D.whiteTexture);
                int code = cells[s];
                if (code != 0)
                {
                    GUI.color = Color.white;
                    string lbl = game.Letter(code);
                    cellSt.fontSize = n == 3 ? 26 : 15;
                    // Each letter is drawn twice: a translucent shadow offset by one pixel, then
                    // the coloured letter on top.
                    cellSt.normal.textColor = code > 0 ? new Color(0, 0, 0, 0.8f) : new Color(1, 1, 1, 0.5f);
                    GUI.Label(new Rect(r.x + 1, r.y + 1, boardW, boardW), lbl, cellSt);
                    cellSt.normal.textColor = game is TrisGame
                        ? (code > 0 ? new Color(0.85f, 0.2f, 0.2f) : new Color(0.2f, 0.4f, 0.9f))
                        : (code > 0 ? Color.white : Color.black);
                    GUI.Label(r, lbl, cellSt);
                }
            }
        GUI.color = old;
    }

    // ------------------------------------------------------------ strutture

    class PObj
    {
        /// <summary>
        /// The piece's root object, also the key in byGo.
        /// </summary>
        public GameObject go;
        public Grabbable g;
        public int code;            // codice del pezzo nel gioco (positivo = bianco)
        /// <summary>
        /// -1 while the piece is in the reserve or captured. Otherwise it matches the piece's index
        /// in `at`.
        /// </summary>
        public int sq = -1;
        public bool captured, reserve;
        /// <summary>
        /// Slot number in ReservePos, kept after the piece leaves the reserve.
        /// </summary>
        public int reserveIdx = -1;
        /// <summary>
        /// Seconds the free body has stayed below the rest speed in Update.
        /// </summary>
        public float still;
        public int Color => code > 0 ? 1 : -1;
    }
}
