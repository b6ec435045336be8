using System.Collections;
using UnityEngine;

/// <summary>
/// Prova automatica (-autotest sulla riga di comando): senza menu, la routine fa giocare da sole le due
/// parti a scacchi, dama e tris col braccio, poi una partita col mouse; registra mosse, stato, pezzi
/// fuori posto e prese non riuscite, collauda le impostazioni, scrive il resoconto dei suoni ed esce.
/// </summary>
public class AutoTest : MonoBehaviour
{
    public static bool Requested = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-autotest") >= 0;
    const int MAX_MOVES = 12;               // mosse per partita al massimo, se non finisce prima

    /// <summary>Creata dopo il caricamento della prima scena, se richiesta e se c'è il menu.</summary>
    [RuntimeInitializeOnLoadMethod]
    static void Init()
    {
        if (!Requested || !FindFirstObjectByType<MainMenu>()) return;
        new GameObject("Prova automatica").AddComponent<AutoTest>();
    }

    void Start() { StartCoroutine(Run()); }

    IEnumerator Run()
    {
        var menu = FindFirstObjectByType<MainMenu>();
        var board = FindFirstObjectByType<BoardGameManager>();
        // scacchi, dama e tris col braccio; infine gli scacchi col mouse
        for (int i = 0; i < 4; i++)
        {
            bool mouse = i == 3;
            board.autoBoth = true;
            menu.StartBoardGame(i % 3, true, 0, mouse, true);
            while (!board.IsOver && board.Moves.Count < MAX_MOVES) yield return null;
            // niente altre mosse: si aspetta che il braccio abbia finito quella in corso
            board.autoBoth = false;
            for (float quiet = 0; quiet < 1f; quiet = board.RobotBusy ? 0 : quiet + Time.deltaTime) yield return null;
            Debug.Log($"Prova {board.GameTitle}{(mouse ? " col mouse" : " col braccio")}: {board.Moves.Count} mosse  {string.Join(" ", board.Moves)}");
            Debug.Log($"   stato: {board.Status}");
            Debug.Log($"   pezzi fuori posto: {board.Mismatches()}, prese non riuscite: {board.RobotFailures}");
        }
        board.Deactivate();
        yield return menu.SelfTest(s => Debug.Log("Impostazioni " + s));
        Debug.Log(SoundFx.Report());
        Application.Quit();
    }
}
