/*
 * Shows an on-screen menu, driven by gamepad, keyboard or mouse, that starts either the arm
 * training or a board game against the computer, and edits display, light and volume settings.
 * Start restores the five game choices from PlayerPrefs, and Change writes them back on every
 * edit. Update and OnGUI both act on the same items array and the same sel index, so arrow keys
 * and mouse clicks move one shared highlight. Choose and Change carry out the selected entry.
 * Closing is only flagged through closeAtEnd and takes effect in LateUpdate.
 */
using UnityEngine;
using UnityEngine.InputSystem;

// Menu di avvio: allenamento col braccio oppure una scacchiera.
// Si apre da solo all'avvio.
public class MainMenu : MonoBehaviour
{
    public GameManager training;
    public BoardGameManager board;
    public ArmController controller;
    public OrbitCamera cam;
    public RenderQuality quality;

    public bool IsOpen { get; private set; }

    void Start()
    {
        gameIdx = PlayerPrefs.GetInt("m_game", 0);
        sideIdx = PlayerPrefs.GetInt("m_side", 0);
        // level falls back to 1 ("medio") when nothing has been saved yet; the other choices fall
        // back to their first entry.
        level = PlayerPrefs.GetInt("m_level", 1);
        controlIdx = PlayerPrefs.GetInt("m_ctl", 0);
        robotIdx = PlayerPrefs.GetInt("m_robot", 0);
        // With the automatic test, the menu never opens, and StartTraining still sets inGame, so a
        // later Open shows the Resume entry.
        if (!AutoTest.Requested) Open();       // mai in auto-prova: copre lo schermo
        else StartTraining();                  // la scelta la fa la routine di prova
    }

    /// <summary>
    /// Change calls this on every change, including settings items that touch none of these five
    /// fields.
    /// </summary>
    void Save()
    {
        PlayerPrefs.SetInt("m_game", gameIdx);
        PlayerPrefs.SetInt("m_side", sideIdx);
        PlayerPrefs.SetInt("m_level", level);
        PlayerPrefs.SetInt("m_ctl", controlIdx);
        PlayerPrefs.SetInt("m_robot", robotIdx);
        PlayerPrefs.Save();
    }

    // frame di apertura: su alcune macchine lo stesso tasto ESC arriva sia a
    // Update sia allo stato del mouse, e il menu si richiuderebbe da solo
    int openFrame = -1;

    // Apre il menu; rifiuta se il braccio sta muovendo e lo segnala.
    public void Open()
    {
        // With no BoardGameManager assigned, the busy check is skipped and the menu opens.
        if (board && board.RobotBusy)
        {
            controller.Feedback("Aspetta: il braccio sta muovendo", true);
            return;
        }
        IsOpen = true;
        openFrame = Time.frameCount;
        ShowMain();
        // sel is reset here rather than in ShowMain, because the paths that come back from the
        // settings page set sel to the Settings entry instead.
        sel = 0;
    }

    // -------------------------------------------------------------- voci

    enum Item
    {
        /// <summary>
        /// Only the arrays below fix the order on screen: the first ten items belong to the main
        /// page and the S items to the settings page.
        /// </summary>
        Resume, Training, Game, Side, Level, Control, Robot, Start, Settings, Quit,
        SScreen, SRes, SHdr, SPaper, SRt, SDlss, SFx, SVSync, SFps, SLight, SMusic, SSfx, SBack,
    }

    /// <summary>
    /// The positions in GAMES match NewGame: 0 chess, 1 dama, 2 tris.
    /// </summary>
    static readonly string[] GAMES = { "Scacchi", "Dama", "Tris" };
    static readonly string[] LEVELS = { "facile", "medio", "difficile" };
    static readonly string[] CONTROLS = { "braccio (controller)", "mouse" };
    static readonly string[] ROBOT = { "le esegue il braccio", "animate (senza braccio)" };

    // le impostazioni sullo schermo, il resto nella pagina principale
    static readonly Item[] SETTINGS =
    {
        Item.SScreen, Item.SRes, Item.SHdr, Item.SPaper, Item.SRt, Item.SDlss, Item.SFx,
        Item.SVSync, Item.SFps, Item.SLight, Item.SMusic, Item.SSfx, Item.SBack,
    };

    /// <summary>
    /// items is the page now shown and sel indexes into it. inGame turns true once training or a
    /// game has started. closeAtEnd asks LateUpdate to close the menu.
    /// </summary>
    Item[] items;
    bool settingsPage;
    int sel;
    bool inGame;
    bool closeAtEnd;

    // scelte per il gioco
    int gameIdx, sideIdx, level = 1, controlIdx, robotIdx;

    void ShowMain()
    {
        settingsPage = false;
        // Resume is added only once a game is running, which shifts every later entry by one, so
        // lookups use Array.IndexOf instead of fixed positions.
        items = inGame
            ? new[] { Item.Resume, Item.Training, Item.Game, Item.Side, Item.Level, Item.Control, Item.Robot, Item.Start, Item.Settings, Item.Quit }
            : new[] { Item.Training, Item.Game, Item.Side, Item.Level, Item.Control, Item.Robot, Item.Start, Item.Settings, Item.Quit };
    }

    void ShowSettings()
    {
        settingsPage = true;
        items = SETTINGS;
        // Starts the settings page on its first entry, Schermo.
        sel = 0;
    }

    // collaudo delle impostazioni: dopo ogni modifica scrive nel registro il testo della voce
    public System.Collections.IEnumerator SelfTest(System.Action<string> log)
    {
        // Sets IsOpen directly instead of calling Open, so neither the busy check nor openFrame
        // applies, and the menu stays open afterwards.
        IsOpen = true;
        ShowSettings();
        Item[] prova = { Item.SFx, Item.SMusic, Item.SSfx, Item.SLight };
        foreach (Item it in prova)
        {
            sel = System.Array.IndexOf(items, it);
            log(it + ":");
            LogSetting(it);
            // Each item is stepped down twice and then up twice without wrapping, so clamped
            // values come back to where they started. For example, effects at 2 go 1, 0 and then
            // 1, 2.
            for (int k = 0; k < 2; k++) { Change(it, -1); yield return new WaitForSeconds(0.3f); LogSetting(it); }
            for (int k = 0; k < 2; k++) { Change(it, 1); yield return new WaitForSeconds(0.3f); LogSetting(it); }
        }
        sel = System.Array.IndexOf(items, Item.SFx);

        void LogSetting(Item it) => log("   " + SettingText(it));
    }

    // -------------------------------------------------------------- azioni

    public void StartTraining()
    {
        // Turns off the board game before turning on training. The camera goes back to the saved
        // training views and the arm goes home.
        board.Deactivate();
        training.Activate();
        cam.SetTrainingView();
        controller.GoHome();
        inGame = true;                          // da qui ESC e "Riprendi" tornano al gioco
    }

    // crea il gioco scelto: 0 scacchi, 1 dama, 2 tris
    public static BoardGame NewGame(int idx) => idx switch { 2 => new TrisGame(), 1 => new DamaGame(), _ => new ChessGame() };

    /// <summary>
    /// Choose passes sideIdx 0 as humanFirst, controlIdx 1 as mouse and robotIdx 0 as robotArm.
    /// </summary>
    public void StartBoardGame(int g, bool humanFirst, int lvl, bool mouse, bool robotArm)
    {
        training.Deactivate();
        controller.GoHome();
        controller.HideHelp();       // leggenda dei comandi dell'allenamento: qui non serve
        board.Begin(NewGame(g), humanFirst, lvl, mouse, robotArm);
        inGame = true;
    }

    // voci con un valore da cambiare (frecce ‹ ›)
    static bool HasValue(Item it) => it != Item.Resume && it != Item.Training && it != Item.Settings && it != Item.Start && it != Item.Quit && it != Item.SBack;

    /// <summary>
    /// With wrap, stepping past one end jumps to the other, so Step(10, 1, 0, 10, true) gives 0.
    /// Without wrap the value is clamped, so the same call gives 10.
    /// </summary>
    static int Step(int v, int d, int min, int max, bool wrap) =>
        wrap ? (v + d < min ? max : v + d > max ? min : v + d) : Mathf.Clamp(v + d, min, max);

    void Change(Item it, int d, bool wrap = false)
    {
        // Adding Length keeps the remainder non-negative for d = -1: gameIdx 0 gives (0 - 1 + 3) %
        // 3 = 2. Game and level always wrap, whatever the wrap flag says.
        if (it == Item.Game) gameIdx = (gameIdx + d + GAMES.Length) % GAMES.Length;
        // Side, control and robot have two values each, so any step flips them and d is ignored.
        if (it == Item.Side) sideIdx = 1 - sideIdx;
        if (it == Item.Level) level = (level + d + LEVELS.Length) % LEVELS.Length;
        if (it == Item.Control) controlIdx = 1 - controlIdx;
        if (it == Item.Robot) robotIdx = 1 - robotIdx;
        Save();

        // luci e volumi: non stanno in RenderQuality
        if (it == Item.SLight) { if (DayNight.I) DayNight.I.SetMode((DayNight.Mode + d + DayNight.MODES.Length) % DayNight.MODES.Length); return; }
        // Both volumes run from 0 to 10 and are pushed to the sound system at once when it exists.
        if (it == Item.SMusic || it == Item.SSfx)
        {
            if (it == Item.SMusic) SoundFx.MusicLevel = Step(SoundFx.MusicLevel, d, 0, 10, wrap);
            else SoundFx.SfxLevel = Step(SoundFx.SfxLevel, d, 0, 10, wrap);
            if (SoundFx.I) SoundFx.I.Apply();
            return;
        }

        // Without a RenderQuality, every remaining settings item does nothing.
        if (!quality) return;
        RenderQuality q = quality;
        switch (it)
        {
            case Item.SScreen:
                q.screenMode = (q.screenMode + d + RenderQuality.SCREEN.Length) % RenderQuality.SCREEN.Length;
                q.RequestScreen(); break;
            case Item.SRes:
                // While the resolution is locked, the resolution entry cannot change it.
                if (q.ResolutionLocked) break;
                q.resIdx = Step(q.resIdx, d, 0, q.resolutions.Count - 1, wrap);
                q.RequestScreen(); break;
            case Item.SHdr:
                q.hdr = !q.hdr;
                q.ApplyHdr(); break;
            case Item.SPaper:
                // Brightness moves in steps of 20 nits from 80 up to 400 (step 16). For example,
                // 200 gives step 6, plus 1 gives 7, and that gives 220.
                q.paperWhite = 80 + 20 * Step(Mathf.RoundToInt((q.paperWhite - 80) / 20f), d, 0, 16, wrap);
                q.ApplyHdr(); break;
            case Item.SRt:
                // Toggles ray tracing in either direction, ignoring d.
                q.Apply(!RenderQuality.RayTracing); break;
            case Item.SDlss:
                // Cycles the DLSS index through 0 to 4, wrapping both ways.
                q.dlss = (q.dlss + d + 5) % 5;
                q.ApplyDlss(); break;
            case Item.SFx:
                q.effects = Step(q.effects, d, 0, 2, wrap);
                q.ApplyEffects(); break;
            case Item.SVSync:
                q.vsync = !q.vsync;
                q.ApplyVSync(); break;
            case Item.SFps:
                // Only flips the flag; there is no apply call for this item.
                q.showFps = !q.showFps; break;
        }
    }

    void Choose()
    {
        switch (items[sel])
        {
            case Item.Settings: ShowSettings(); return;
            // Goes back to the main page with Settings highlighted, the same as ESC on the
            // settings page.
            case Item.SBack: ShowMain(); sel = System.Array.IndexOf(items, Item.Settings); return;
            // Falls through to Resume, so starting training or a game also closes the menu at the
            // end of the frame.
            case Item.Training: StartTraining(); goto case Item.Resume;
            case Item.Start: StartBoardGame(gameIdx, sideIdx == 0, level, controlIdx == 1, robotIdx == 0); goto case Item.Resume;
            case Item.Quit: Application.Quit(); return;
            case Item.Resume: closeAtEnd = true; return;
            // Confirming a value item steps it up with wrapping, so volume 10 goes back to 0,
            // while the arrows stop at 10.
            default: Change(items[sel], 1, wrap: true); return;   // confermare una scelta la fa girare al valore successivo
        }
    }

    void Update()
    {
        // Skips the frame in which Open was called, so the same press that opened the menu is not
        // read again.
        if (!IsOpen || Time.frameCount == openFrame) return;
        var g = Gamepad.current;
        var k = Keyboard.current;
        // Either device can be missing, so each flag checks for null and takes a press from the
        // gamepad or the keyboard.
        bool up = g != null && g.dpad.up.wasPressedThisFrame || k != null && k.upArrowKey.wasPressedThisFrame;
        bool down = g != null && g.dpad.down.wasPressedThisFrame || k != null && k.downArrowKey.wasPressedThisFrame;
        bool left = g != null && g.dpad.left.wasPressedThisFrame || k != null && k.leftArrowKey.wasPressedThisFrame;
        bool right = g != null && g.dpad.right.wasPressedThisFrame || k != null && k.rightArrowKey.wasPressedThisFrame;
        bool ok = g != null && g.buttonSouth.wasPressedThisFrame || k != null && (k.enterKey.wasPressedThisFrame || k.spaceKey.wasPressedThisFrame);
        bool esc = g != null && g.buttonEast.wasPressedThisFrame || k != null && k.escapeKey.wasPressedThisFrame;

        // Adding Length - 1 moves up with wrapping: from entry 0 it goes to the last entry.
        if (up) sel = (sel + items.Length - 1) % items.Length;
        if (down) sel = (sel + 1) % items.Length;
        if (left || right) Change(items[sel], right ? 1 : -1);
        // Confirm is handled after up and down, so a confirm in the same frame acts on the newly
        // selected entry.
        if (ok) Choose();
        // On the main page, ESC closes the menu only once a game is running; before the first
        // start it does nothing.
        if (esc) { if (settingsPage) { ShowMain(); sel = System.Array.IndexOf(items, Item.Settings); } else if (inGame) closeAtEnd = true; }
    }

    void LateUpdate()
    {
        // Closing waits until here, so IsOpen stays true through every Update of the frame in
        // which Resume, Start or ESC was pressed.
        if (closeAtEnd) { IsOpen = false; closeAtEnd = false; }
    }

    // -------------------------------------------------------------- liste

    string SideText => gameIdx == 2 ? (sideIdx == 0 ? "X (comincia)" : "O") : (sideIdx == 0 ? "Bianco (comincia)" : "Nero");

    /// <summary>
    /// Builds the label for the main-page entries and passes every other item to SettingText.
    /// </summary>
    string Text(Item it) => it switch
    {
        Item.Resume => "Riprendi",
        Item.Training => "Allenamento  —  prendi gli oggetti e mettili nel cestino",
        Item.Game => $"Gioco:   <  {GAMES[gameIdx]}  >",
        Item.Side => $"Giochi con:   <  {SideText}  >",
        Item.Level => $"Livello del computer:   <  {LEVELS[level]}  >",
        Item.Control => $"I tuoi comandi:   <  {CONTROLS[controlIdx]}  >",
        Item.Robot => $"Mosse del computer:   <  {ROBOT[robotIdx]}  >",
        Item.Settings => "Impostazioni  (schermo, HDR, ray tracing, DLSS, volume...)",
        Item.Start => $"INIZIA LA PARTITA  ({GAMES[gameIdx]} contro il computer)",
        Item.Quit => "Esci",
        _ => SettingText(it),
    };

    /// <summary>
    /// Draws a bar for a level from 0 to 10: 7 gives seven bars, three dots and "70%", and 0 gives
    /// "spento".
    /// </summary>
    static string Bar(int v) => v == 0 ? "spento" : new string('|', v) + new string('.', 10 - v) + $"  {v * 10}%";

    string SettingText(Item it)
    {
        RenderQuality q = quality;
        // Without a RenderQuality, every settings label is empty, including the light and volume
        // entries.
        if (!q) return "";
        Vector2Int r = q.resolutions[q.resIdx];
        return it switch
        {
            Item.SScreen => $"Schermo:   <  {RenderQuality.SCREEN[q.screenMode]}  >",
            Item.SRes => q.ResolutionLocked
                ? $"Risoluzione:   {q.Native.x} x {q.Native.y}  nativa  (si cambia in modalità finestra)"
                : $"Risoluzione:   <  {r.x} x {r.y}  >",
            Item.SHdr => $"HDR:   <  {(q.hdr ? "sì" : "no")}  >    {RenderQuality.HdrState}",
            Item.SPaper => $"Luminosità del bianco in HDR:   <  {q.paperWhite:0} nits  >",
            Item.SRt => !RenderQuality.Supported
                ? "Ray tracing: non supportato da questa scheda"
                : $"Ray tracing:   <  {(RenderQuality.RayTracing ? "sì (RTX)" : "no (più veloce)")}  >   (F3)",
            Item.SDlss => $"DLSS:   <  {RenderQuality.DLSS[q.dlss]}  >",
            Item.SFx => $"Qualità effetti (nebbia, luce, riflessi):   <  {RenderQuality.EFFECTS[q.effects]}  >",
            Item.SVSync => $"V-Sync (niente strappi, max 60 fps):   <  {(q.vsync ? "sì" : "no")}  >",
            Item.SFps => $"Contatore FPS in alto:   <  {(q.showFps ? "sì" : "no")}  >   (F4)",
            Item.SLight => $"Luce:   <  {DayNight.Describe()}  >",
            Item.SMusic => $"Volume musica:   <  {Bar(SoundFx.MusicLevel)}  >",
            Item.SSfx => $"Volume effetti (servo, pinza, pezzi):   <  {Bar(SoundFx.SfxLevel)}  >",
            _ => "< Indietro"
        };
    }

    void OnGUI()
    {
        if (!IsOpen) return;
        // The layout is designed for a screen 900 units high. For example, at 1920x1080 the scale
        // s is 1.2 and the width w is 1600 units.
        float s = Screen.height / 900f;
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1));
        float w = Screen.width / s;

        // Unity lets GUI.skin be read only inside OnGUI, so the styles are built on the first call
        // and cached in the fields below.
        if (title == null)
        {
            title = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = Color.white;
            item = new GUIStyle(GUI.skin.box) { fontSize = 19, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(24, 12, 4, 4) };
            item.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            itemSel = new GUIStyle(item) { fontStyle = FontStyle.Bold };
            itemSel.normal.textColor = new Color(1f, 0.85f, 0.3f);
            hint = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            hint.normal.textColor = new Color(0.8f, 0.8f, 0.8f);
            arrow = new GUIStyle(GUI.skin.button) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        }

        float pw = settingsPage ? 900 : 760;
        float rowH = 50;
        // The panel height grows by 50 per entry: the ten in-game entries give 650 and y = 125,
        // and the thirteen settings entries give 800 and y = 50.
        float ph = 150 + items.Length * rowH;
        float x = (w - pw) / 2, y = (900 - ph) / 2;

        Color backup = GUI.color;
        // Draws the dark, semi-transparent panel with a tinted white texture, then restores the
        // tint so the buttons are not darkened.
        GUI.color = new Color(0, 0, 0, 0.78f);
        GUI.DrawTexture(new Rect(x, y, pw, ph), Texture2D.whiteTexture);
        GUI.color = backup;

        GUI.Label(new Rect(x, y + 12, pw, 50), settingsPage ? "IMPOSTAZIONI" : "SCACCHIERA CON BRACCIO ROBOTICO", title);

        for (int i = 0; i < items.Length; i++)
        {
            Item it = items[i];
            // le scelte della partita sono rientrate rispetto alle altre voci
            bool game = it == Item.Game || it == Item.Side || it == Item.Level || it == Item.Control || it == Item.Robot;
            // Rows start 75 below the top of the panel and are 42 high, which leaves an 8-unit
            // gap. The game choices are indented a further 30.
            Rect r = new Rect(x + 30 + (game ? 30 : 0), y + 75 + i * rowH, pw - 60 - (game ? 30 : 0), rowH - 8);
            if (HasValue(it))
            {
                Rect lr = new Rect(r.xMax - 92 - 4, r.y, 46, r.height);
                Rect rr = new Rect(r.xMax - 46, r.y, 46, r.height);
                // The row label gives up 102 units of width so it does not overlap the two 46-wide
                // arrow buttons and the gap between them.
                r.width -= 102;
                // An arrow click selects its row and steps the value without wrapping, like the
                // left and right keys.
                if (GUI.Button(lr, "‹", arrow)) { sel = i; Change(it, -1); }
                if (GUI.Button(rr, "›", arrow)) { sel = i; Change(it, 1); }
            }
            // A click on the row selects it and then confirms it, so a value entry moves to its
            // next value with wrapping.
            if (GUI.Button(r, (i == sel ? ">  " : "    ") + Text(it), i == sel ? itemSel : item)) { sel = i; Choose(); }
        }
        GUI.Label(new Rect(x + 20, y + ph - 64, pw - 40, 56),
            "Croce su/giù sceglie · sinistra/destra cambia l'opzione · CROCE (Xbox: A) conferma" + (inGame ? " · CERCHIO (B) torna al gioco" : "") +
            "\nCol mouse: ‹ e › abbassano e alzano, un clic sulla voce passa al valore successivo.",
            hint);
    }

    /// <summary>
    /// These styles stay null until the first OnGUI call builds them.
    /// </summary>
    GUIStyle title, item, itemSel, hint, arrow;
}
