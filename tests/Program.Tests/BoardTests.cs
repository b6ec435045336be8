using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Giochi di tavolo dal menu come li usa il giocatore (lavori 7-12) e regole di Dama e Tris.</summary>
    public class BoardTests
    {
        // ------------------------------------------------ menu, mouse, tabellone

        static string Row(string row) => Room.Screen.Split('\n').FirstOrDefault(l => l.Contains(row)) ?? "";

        // clic sulla voce finché mostra il valore voluto
        static void Set(string row, string value)
        {
            for (int i = 0; i < 4 && !Row(row).Contains(value); i++) Room.Click(row);
            Assert.Contains(value, Row(row));
        }

        static BoardGameManager Begin(string game, string side, string level, string ctl, string robot)
        {
            Room.Start();
            Set("Gioco:", game); Set("Giochi con:", side); Set("Livello del computer:", level);
            Set("I tuoi comandi:", ctl); Set("Mosse del computer:", robot);
            Room.Click("INIZIA LA PARTITA");
            var b = Room.Get<BoardGameManager>();
            Assert.True(b.Active);
            return b;
        }

        static Vector3 Sq(string name) =>
            UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).First(t => t.name == "casa " + name).position;

        // proietta un punto del mondo con la telecamera principale e ci clicca (origine in alto a sinistra)
        static void ClickAt(Vector3 p)
        {
            var c = Camera.main; var t = c.transform;
            var l = Quaternion.Inverse(t.rotation) * (p - t.position);
            float H = Screen.height, k = Mathf.Tan(c.fieldOfView * 0.5f * Mathf.Deg2Rad);
            Player.Click(Screen.width / 2f + l.x / l.z / k * H / 2, H / 2 - l.y / l.z / k * H / 2);
        }

        // vista dall'alto (tasto 3) e attesa che la telecamera arrivi
        static void TopView() { Player.Press("3"); Player.Wait(3); }

        // frame finché ok: almeno i secondi simulati dati e 10 s veri (il computer pensa in un thread, a tempo reale)
        static void Until(Func<bool> ok, float seconds = 30)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; !ok() && (i < seconds * 60 || clock.ElapsedMilliseconds < 10000); i++) Player.Frame();
            Assert.True(ok(), "tempo scaduto; stato: " + Room.Get<BoardGameManager>().Status);
        }

        // mossa col mouse a ritmo umano: clic sul pezzo, una pausa, clic sulla casa; poi la risposta del computer
        static void Mouse(BoardGameManager b, string from, string to)
        {
            if (from != null) { ClickAt(Sq(from)); Player.Wait(0.2f); }
            ClickAt(Sq(to)); Player.Wait(0.2f);
            Until(() => !b.RobotBusy);
        }

        static string Plain(string m) => m.Contains(". ") ? m.Substring(m.IndexOf(". ") + 2) : m;

        // la partita ricostruita dall'elenco delle mosse del tabellone
        static T Replay<T>(BoardGameManager b) where T : BoardGame, new()
        {
            var g = new T();
            foreach (var n in b.Moves) g.Make(g.Legal().First(m => g.Notation(m) == Plain(n)));
            return g;
        }

        static string Name(int s, int n = 8) => BoardGame.SqName(s, n);

        static Renderer Highlight(string sq) =>
            UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
                .FirstOrDefault(r => r.name == "evidenzia" && Mathf.Abs(r.transform.position.x - Sq(sq).x) < 0.005f
                                     && Mathf.Abs(r.transform.position.z - Sq(sq).z) < 0.005f);

        static Grabbable[] Pieces(string label) =>
            UnityEngine.Object.FindObjectsByType<Grabbable>(FindObjectsSortMode.None).Where(g => g.label.StartsWith(label)).ToArray();

        static bool InTray(Grabbable g)
        {
            var d = g.transform.position - Room.Get<BoardGameManager>().tray.position;
            return Mathf.Abs(d.x) < 0.05f && Mathf.Abs(d.z) < 0.05f && d.y < 0.04f;
        }

        // ------------------------------------------------ lavori

        [Fact]
        public void Job07_ScacchiScaccoAlComputerSegnalatoEInNotazione()
        {
            var b = Begin("Scacchi", "Bianco", "facile", "mouse", "animate");
            TopView();
            Assert.Contains("<b>SCACCHI</b> — tu: Bianco, computer: facile", Room.Screen);
            string[] plan = { "e4", "Ac4", "Dh5", "Df3", "d4", "Cf3", "Cc3", "Af4" };
            bool check = false;
            for (int i = 0; i < 10 && !check; i++)
            {
                var g = Replay<ChessGame>(b);
                var m = g.Legal().FirstOrDefault(x => g.Notation(x).EndsWith("+"))
                     ?? plan.Select(p => g.Legal().FirstOrDefault(x => g.Notation(x) == p)).FirstOrDefault(x => x != null)
                     ?? g.Best(0, i);
                check = g.Notation(m).EndsWith("+");
                ClickAt(Sq(Name(m.from))); Player.Wait(0.2f); ClickAt(Sq(Name(m.to))); Player.Wait(0.2f);
                if (check)
                {
                    // il computer pensa sotto scacco: avviso nel tabellone e casa del re nero evidenziata
                    Until(() => b.Status.StartsWith("Scacco!"), 3);
                    Player.Frame();
                    string king = Name(Array.IndexOf(Replay<ChessGame>(b).Cells(), -6));
                    Assert.Same(b.hlCheck, Highlight(king)?.sharedMaterial);
                    Assert.Contains("Scacco! Il computer pensa...", Room.Screen);
                }
                Until(() => !b.RobotBusy);
            }
            Assert.True(check, "nessuno scacco in 10 mosse: " + string.Join(" ", b.Moves));
            Assert.EndsWith("+", Plain(b.Moves[b.Moves.Count - 2]));
            Assert.Contains(b.Moves[b.Moves.Count - 2], Room.Screen);
            Assert.Matches(@"^(\d+\. )?([TCADR]?[a-h]?[1-8]?x?[a-h][1-8](=[TCAD])?|0-0(-0)?)[+#]?$", b.Moves.Last());
            Assert.Equal(0, b.Mismatches());
        }

        [Fact]
        public void Job08_DamaPresaObbligatoriaConSpiegazione()
        {
            var b = Begin("Dama", "Bianco", "medio", "mouse", "animate");
            TopView();
            Assert.Contains("<b>DAMA</b> — tu: Bianco, computer: medio", Room.Screen);
            // pedina su una casa chiara: mossa non valida con la spiegazione
            Mouse(b, "b3", "b4");
            Assert.Equal("Mossa non valida. Le pedine muovono in diagonale in avanti di una casa.", b.Status);
            for (int i = 0; i < 6; i++)
            {
                var g = Replay<DamaGame>(b);
                var caps = g.Legal().Where(m => Caps(m) > 0).ToList();
                if (caps.Count == 0) { var a = Sacrifices(g).FirstOrDefault() ?? Advance(g); Mouse(b, Name(a.from), Name(a.to)); continue; }
                // c'è da prendere: la mossa semplice di un'altra pedina è rifiutata con la spiegazione
                var c = g.Cells();
                int q = Enumerable.Range(0, 56).First(f => c[f] == 1 && !caps.Any(m => m.from == f)
                    && (f % 8 > 0 && c[f + 7] == 0 || f % 8 < 7 && c[f + 9] == 0));
                Mouse(b, Name(q), Name(q % 8 > 0 && c[q + 7] == 0 ? q + 7 : q + 9));
                int n = Caps(caps[0]);
                Assert.Equal($"Mossa non valida. La presa è obbligatoria: devi prendere {n} pezz{(n > 1 ? "i" : "o")}.", b.Status);
                int before = b.Moves.Count;
                Mouse(b, Name(caps[0].from), Name(caps[0].to));
                Assert.Equal(g.Notation(caps[0]), Plain(b.Moves[before]));
                Assert.Equal(0, b.Mismatches());
                Assert.Contains(Pieces("pedina nera"), InTray);     // la pedina presa è scivolata nel cestino
                return;
            }
            Assert.Fail("nessuna presa per il bianco: " + string.Join(" ", b.Moves));
        }

        static int Caps(GMove m) => ((DamaGame.DMove)m.data).caps.Count;
        static GMove Advance(DamaGame g) => g.Legal().OrderByDescending(m => m.to).First();

        // mosse del bianco che costringono il nero a prendere
        static IEnumerable<GMove> Sacrifices(DamaGame g) => g.Legal().Where(m =>
        { var c = (DamaGame)g.Clone(); c.Make(m); return c.Legal().Any(x => Caps(x) > 0); });

        [Fact]
        public void Job09_TrisFinoAllEsito()
        {
            var b = Begin("Tris", "X", "facile", "mouse", "animate");
            TopView();
            Assert.Contains("<b>TRIS</b> — tu: X, computer: facile", Room.Screen);
            for (int i = 0; i < 5 && !b.IsOver; i++)
            {
                var m = Replay<TrisGame>(b).Best(2, i);
                Mouse(b, null, Name(m.to, 3));
                Assert.Equal(0, b.Mismatches());
            }
            Assert.True(b.IsOver);
            var g = Replay<TrisGame>(b);
            int r = g.Result();
            Assert.NotEqual(-1, r);                           // giocando bene X non perde
            Assert.Equal(r == 1 ? "Tris! Ha vinto X.  HAI VINTO!" : "Patta: nessun tris.", b.Status);
            // gettoni presi dalle riserve: quelli in gioco sono sulle loro caselle
            Assert.Equal(b.Moves.Count, g.Cells().Count(c => c != 0));
            Assert.Equal(10 - b.Moves.Count, Pieces("gettone").Count(t => Mathf.Abs(t.transform.position.x) > 0.07f));
        }

        [Fact]
        public void Job10_MossaColMouse()
        {
            var b = Begin("Scacchi", "Bianco", "medio", "mouse", "animate");
            TopView();
            // mossa illegale: errore e casa d'arrivo evidenziata
            ClickAt(Sq("e2")); Player.Wait(0.2f); ClickAt(Sq("e5")); Player.Wait(0.2f);
            Assert.Equal("Mossa non valida. Controlla che il tuo re non resti sotto scacco.", b.Status);
            Assert.Same(b.hlError, Highlight("e5")?.sharedMaterial);
            Assert.Empty(b.Moves);
            Player.Wait(3);
            Assert.Null(Highlight("e5"));                                  // il lampo dura 3 s
            // due clic di seguito, come due righe "click X Y" della console
            var pawn = Pieces("pedone").OrderBy(p => (p.transform.position - Sq("e2")).sqrMagnitude).First();
            ClickAt(Sq("e2")); ClickAt(Sq("e4"));
            Player.Wait(0.2f);
            Assert.True(pawn.transform.position.y > 0.03f, "il pedone non scorre");   // a metà strada è sollevato
            Until(() => b.Moves.Count == 2 && !b.RobotBusy);
            Assert.Equal("1. e4", b.Moves[0]);
            Assert.Equal(Sq("e4").x, pawn.transform.position.x, 3);
            Assert.EndsWith("Tocca a te.", b.Status);
            Assert.Equal(0, b.Mismatches());
        }

        // ------------------------------------------------ braccio coi tasti

        static readonly string[] KEYS = { "a", "d", "w", "s", "i", "k", "o", "u" };   // + e - di base, spalla, gomito, polso

        // porta la punta in p, pinza in giù, tenendo i tasti dei giunti il tempo calcolato con RobotArm.Inverse, a piccoli passi
        static void Reach(Vector3 p, int steps = 6)
        {
            var arm = Room.Get<RobotArm>();
            float[] q0 = (float[])arm.q.Clone(), q = (float[])arm.q.Clone();
            Assert.True(arm.Inverse(p, 180, q), "fuori portata: " + p);
            for (int k = 1; k <= steps; k++)
                for (int j = 0; j < 4; j++)
                {
                    int n = Mathf.RoundToInt((q0[j] + (q[j] - q0[j]) * k / steps - arm.q[j]) / (arm.joints[j].vmax * 0.5f / 60f));
                    if (n != 0) Player.Hold(KEYS[2 * j + (n > 0 ? 0 : 1)], Math.Abs(n) / 60f);
                }
            Assert.True((RobotArm.Forward(arm.q, out _) - p).magnitude < 0.003f, "punta lontana da " + p);
        }

        static void Grab(Grabbable t)
        {
            var p = t.transform.position;
            Reach(new Vector3(p.x, 0.06f, p.z)); Reach(p + Vector3.up * 0.0115f, 3);
            Player.Hold("g", 0.6f);
            Assert.Same(t, Room.Get<RobotArm>().gripper.Held);
        }

        static void Drop(Vector3 p)
        {
            var tip = RobotArm.Forward(Room.Get<RobotArm>().q, out _);
            Reach(new Vector3(tip.x, 0.06f, tip.z), 3); Reach(new Vector3(p.x, 0.06f, p.z));
            Reach(new Vector3(p.x, 0.0215f, p.z), 3);
            Player.Hold("f", 0.5f);
            Assert.Null(Room.Get<RobotArm>().gripper.Held);
            Reach(new Vector3(p.x, 0.06f, p.z), 3);
            Player.Wait(0.5f);
        }

        [Fact]
        public void Job11_MossaColBraccio()
        {
            var b = Begin("Tris", "X", "medio", "braccio", "animate");
            Player.Wait(1);
            Player.Press("r");
            Assert.StartsWith("Non vedo nessuna mossa", b.Status);
            Player.Press("p");
            Assert.StartsWith("Suggerimento: X in ", b.Status);
            var token = Pieces("gettone X").OrderBy(t => (t.transform.position - Sq("b2")).sqrMagnitude).First();
            var start = token.transform.position;
            Grab(token);
            Player.Press("r");
            Assert.Equal("Lascia il pezzo prima di confermare.", b.Status);
            Drop(Sq("b2"));
            // Invio rimette il gettone nella riserva
            Player.Press("enter");
            Assert.Equal("Pezzi rimessi a posto. Tocca a te.", b.Status);
            Assert.True((token.transform.position - start).magnitude < 0.001f);
            Assert.Empty(b.Moves);
            Grab(token); Drop(Sq("b2"));
            Player.Press("r");
            Assert.Equal("1. X in b2", b.Moves.FirstOrDefault());
            Until(() => b.Moves.Count == 2 && !b.RobotBusy);
            Assert.Equal(0, b.Mismatches());
            Assert.Equal(Sq("b2").x, token.transform.position.x, 3);
        }

        [Fact]
        public void Job12_MossaDelComputerColBraccioEScorrendo()
        {
            var b = Begin("Dama", "Bianco", "facile", "mouse", "le esegue il braccio");
            var arm = Room.Get<RobotArm>();
            TopView();
            GMove s = null;
            for (int i = 0; i < 4 && s == null; i++)
            {
                var g = Replay<DamaGame>(b);
                s = Sacrifices(g).FirstOrDefault();
                if (s == null) Mouse(b, Name(Advance(g).from), Name(Advance(g).to));
            }
            Assert.NotNull(s);
            ClickAt(Sq(Name(s.from))); Player.Wait(0.2f); ClickAt(Sq(Name(s.to)));
            Until(() => b.Status.StartsWith("Il braccio muove: "), 5);
            // il nero deve prendere: il braccio prende, porta e posa la sua pedina, getta quella presa nel cestino, parcheggia
            string note = b.Status.Substring("Il braccio muove: ".Length);
            Until(() => arm.gripper.Held != null, 10);
            Assert.StartsWith("pedina nera", arm.gripper.Held.label);
            Until(() => !b.RobotBusy);
            Assert.Contains("x", note);
            Assert.Equal(note, Plain(b.Moves.Last()));
            Assert.Contains(b.Moves.Last(), Room.Screen);
            // la mappa del tabellone ha una lettera (con la sua ombra) per ogni pezzo rimasto
            Assert.Equal(2 * Replay<DamaGame>(b).Cells().Count(c => c != 0),
                         Room.Screen.Split('\n').Count(l => l.StartsWith("Label") && (l.EndsWith("] o") || l.EndsWith("] D"))));
            Assert.Contains("Preso: pedina bianca", Player.Log);
            Assert.Contains(Pieces("pedina bianca"), InTray);
            Assert.Equal(0, b.RobotFailures);
            Assert.Equal(0, b.Mismatches());
            Assert.True((RobotArm.Forward(arm.q, out _) - new Vector3(0, 0.17f, 0.07f)).magnitude < 0.005f, "braccio non parcheggiato");
            Assert.EndsWith("Tocca a te.", b.Status);

            // nuova partita dal menu (Esc) col nero e le mosse animate: il bianco del computer scorre senza braccio
            Player.Press("esc");
            Set("Giochi con:", "Nero"); Set("Mosse del computer:", "animate");
            Room.Click("INIZIA LA PARTITA");
            Until(() => b.Status.StartsWith("Il computer muove: "), 5);
            note = b.Status.Substring("Il computer muove: ".Length);
            Assert.Contains("<b>DAMA</b> — tu: Nero, computer: facile", Room.Screen);
            var tip = arm.tcp.position;
            Player.Wait(0.2f);
            Assert.Contains(Pieces("pedina bianca"), p => p.transform.position.y > 0.02f);   // a metà strada è sollevata
            Until(() => !b.RobotBusy);
            Assert.Equal("1. " + note, b.Moves.Single());
            Assert.Equal(tip, arm.tcp.position);
            Assert.Equal(0, b.Mismatches());
        }

        // ------------------------------------------------ regole

        // posizione di dama (case e codici: 1 pedina, 2 dama, negativi il nero) scritta nei campi privati c e side
        static DamaGame Dama(int side, params (string sq, int code)[] ps)
        {
            var g = new DamaGame(); var c = new int[64];
            foreach (var (sq, code) in ps) c[(sq[1] - '1') * 8 + sq[0] - 'a'] = code;
            var f = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            typeof(DamaGame).GetField("c", f).SetValue(g, c); typeof(DamaGame).GetField("side", f).SetValue(g, side);
            return g;
        }

        static string[] Moves(BoardGame g) => g.Legal().Select(g.Notation).OrderBy(x => x, StringComparer.Ordinal).ToArray();

        static void Play(BoardGame g, params string[] ns)
        {
            foreach (var n in ns) g.Make(g.Legal().FirstOrDefault(m => g.Notation(m) == n) ?? throw new Exception("mossa assente: " + n));
        }

        [Fact]
        public void DamaPreseObbligatorieEPrioritaItaliane()
        {
            // più pezzi: la doppia presa della pedina batte la singola, e nessuna mossa semplice
            var g = Dama(1, ("b3", 1), ("c4", -1), ("e6", -1), ("f3", 1), ("g4", -1));
            Assert.Equal(new[] { "b3xd5xf7" }, Moves(g));
            Assert.Equal(" La presa è obbligatoria: devi prendere 2 pezzi.", g.InvalidHint());
            // a parità di pezzi prende la dama, non la pedina
            g = Dama(1, ("d3", 2), ("e4", -1), ("b3", 1), ("c4", -1));
            Assert.Equal(new[] { "d3xb5", "d3xf5" }, Moves(g));
            Assert.Equal(" La presa è obbligatoria: devi prendere 1 pezzo, con la dama.", g.InvalidHint());
            // poi chi prende più dame
            Assert.Equal(new[] { "d3xf5" }, Moves(Dama(1, ("d3", 2), ("e4", -2), ("c4", -1))));
            // poi chi incontra prima la dama
            Assert.Equal(new[] { "d3xf5xh7" }, Moves(Dama(1, ("d3", 2), ("c4", -1), ("c6", -2), ("e4", -2), ("g6", -1))));
            // la pedina non prende la dama
            g = Dama(1, ("b3", 1), ("c4", -2));
            Assert.Equal(new[] { "b3-a4" }, Moves(g));
            Assert.Equal(" Le pedine muovono in diagonale in avanti di una casa.", g.InvalidHint());
            // la promozione chiude la presa: la nuova dama non continua su d7
            g = Dama(1, ("a6", 1), ("b7", -1), ("d7", -1));
            Assert.Equal(new[] { "a6xc8 (dama)" }, Moves(g));
            Play(g, "a6xc8 (dama)");
            Assert.Equal(new[] { 2, -1, 0 }, new[] { g.Cells()[58], g.Cells()[51], g.Cells()[49] });
            Assert.Equal(-1, g.Side);
        }

        [Fact]
        public void DamaFinePartita()
        {
            // il nero non può muovere né prendere: vince il bianco
            var g = Dama(-1, ("h3", -1), ("g2", 1), ("f1", 1));
            Assert.Empty(g.Legal());
            Assert.Equal(1, g.Result());
            Assert.Equal("Ha vinto il Bianco.", g.ResultText(g.Result()));
            // 40 mosse per parte senza prese né mosse di pedina: patta
            g = Dama(1, ("b1", 2), ("g8", -2));
            for (int i = 0; i < 20; i++)
            {
                Assert.Equal(0, g.Result());
                Play(g, "b1-a2", "g8-h7", "a2-b1", "h7-g8");
            }
            Assert.Equal(2, g.Result());
            Assert.Equal("Patta.", g.ResultText(2));
        }

        [Fact]
        public void TrisDifficileNonPerdeMai()
        {
            // ogni risposta possibile dell'avversario, col computer a X e a O
            int games = 0;
            void Walk(BoardGame g, int ai)
            {
                int r = g.Result();
                if (r != 0) { Assert.NotEqual(-ai, r); games++; return; }
                var replies = g.Side == ai ? new List<GMove> { g.Best(2, games) } : g.Legal();
                foreach (var m in replies) { var c = g.Clone(); c.Make(m); Walk(c, ai); }
            }
            Walk(new TrisGame(), 1); Walk(new TrisGame(), -1);
            Assert.True(games > 100, games.ToString());
        }

        [Fact]
        public void TrisVittoriaEPatta()
        {
            var g = new TrisGame();
            Play(g, "X in a1", "O in b1", "X in b2", "O in c1", "X in c3");
            Assert.Equal(1, g.Result());
            Assert.Equal("Tris! Ha vinto X.", g.ResultText(1));
            Assert.Empty(g.Legal());
            g = new TrisGame();
            Play(g, "X in a1", "O in b2", "X in a2", "O in a3", "X in b1", "O in c1");
            Assert.Equal("Tris! Ha vinto O.", g.ResultText(g.Result()));
            g = new TrisGame();
            Play(g, "X in b2", "O in a1", "X in c1", "O in a3", "X in a2", "O in c2", "X in b3", "O in b1");
            Assert.Equal(0, g.Result());
            Play(g, "X in c3");
            Assert.Equal("Patta: nessun tris.", g.ResultText(g.Result()));
            Assert.Empty(g.Legal());
        }
    }
}
