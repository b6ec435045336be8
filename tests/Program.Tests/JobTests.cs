using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>I lavori 1-6 e 13-17 di JOBS.md guidati come dalla console; poi le regole del braccio.</summary>
    public class JobTests
    {
        // ------------------------------------ aiuti

        static RobotArm Arm => Room.Get<RobotArm>();
        static bool Logged(string s) => Player.Log.Exists(l => l != null && l.Contains(s));
        static void Logs(params string[] s) { foreach (var x in s) Assert.True(Logged(x), x); }
        static void Shown(params string[] s) { foreach (var x in s) Assert.Contains(x, Room.Screen); }
        static string LastPad => Player.Log.FindLast(l => l.StartsWith("pad:"));
        static void Near(Vector3 a, Vector3 b, float tol) => Assert.True(Vector3.Distance(a, b) <= tol, $"{a} {b}");
        static float N(Match m, int i) => float.Parse(m.Groups[i].Value);

        // Testi a schermo col loro rettangolo in pixel.
        static (float x, float y, float w, float h, string t)[] Items() =>
            Regex.Matches(Room.Screen, @"^\w+ \[(-?\d+) (-?\d+) (\d+) (\d+)\] (.*)$", RegexOptions.Multiline)
                 .Select(m => (N(m, 1), N(m, 2), N(m, 3), N(m, 4), m.Groups[5].Value)).ToArray();

        // Righe della pagina Impostazioni, senza il segno della scelta.
        static string[] Settings() => Items().Where(i => i.t.Contains(":   ")).Select(i => i.t.TrimStart('>', ' ')).ToArray();

        // Clic sulla freccia ‹ › della riga di un testo a schermo.
        static void Arrow(string row, string a)
        {
            var r = Items().First(i => i.t.Contains(row));
            var b = Items().First(i => i.t == a && i.y == r.y);
            Player.Click(b.x + b.w / 2, b.y + b.h / 2);
        }

        // n pressioni del tasto.
        static void Tap(string key, int n = 1) { for (int i = 0; i < n; i++) Player.Press(key); }

        // Dal menu d'avvio, Invio su "Allenamento".
        static void Training() { Room.Start(); Player.Press("enter"); Player.Wait(0.5f); }

        // Tasti (aumenta, diminuisce) dei giunti 0-4, come li legge ArmController.
        static readonly string[][] KEYS = { new[] { "a", "d" }, new[] { "w", "s" }, new[] { "i", "k" }, new[] { "o", "u" }, new[] { "l", "j" } };

        // Tiene i tasti dei giunti, nell'ordine dato, quanto serve per gli angoli voluti (a vmax/2 °/s).
        static void Pose(float[] q, params int[] order)
        {
            foreach (int i in order)
            {
                float d = q[i] - Arm.q[i];
                int n = Mathf.RoundToInt(Mathf.Abs(d) / (Arm.joints[i].vmax / 120f));
                if (n > 0) Player.Hold(KEYS[i][d > 0 ? 0 : 1], n / 60f);
            }
        }

        // Angoli per la punta in (x, y, z) con la pinza verso il basso.
        static float[] Ik(float x, float y, float z) { var q = new float[6]; Assert.True(Arm.Inverse(new Vector3(x, y, z), 180, q)); return q; }

        // Col braccio: sopra l'oggetto, giù, Spazio chiude, su; Drop: sopra (x, z), Spazio apre.
        static void Pick(Grabbable g)
        {
            var p = g.transform.position; var up = Ik(p.x, 0.06f, p.z);
            Pose(up, 0, 2, 1, 3); Pose(Ik(p.x, 0.015f, p.z), 3, 1, 2);
            Player.Press("space"); Player.Wait(0.5f);
            Pose(up, 2, 1, 3);
        }
        static void Drop(float x, float z) { Pose(Ik(x, 0.07f, z), 0, 2, 1, 3); Player.Press("space"); Player.Wait(1); }

        // ------------------------------------ lavori

        [Fact]
        public void Job01_StartAndMenu()
        {
            Room.Start();
            Shown("SCACCHIERA CON BRACCIO ROBOTICO");
            Player.Press("esc"); Shown(">  Allenamento");  // prima di una partita Esc non fa nulla
            Player.Press("down"); Player.Press("right"); Shown(">  Gioco:   <  Dama  >");
            Arrow("Livello", "‹");  // medio -> facile
            Room.Click("Giochi con"); Shown(">  Giochi con:   <  Nero  >");  // clic sulla voce: il valore dopo
            Assert.Equal((1, 1, 0), (PlayerPrefs.GetInt("m_game"), PlayerPrefs.GetInt("m_side"), PlayerPrefs.GetInt("m_level", 1)));

            Room.Start(fresh: false);  // scelte ritrovate
            Shown("<  Dama  >", "<  Nero  >", "<  facile  >");
            Room.Click("INIZIA LA PARTITA"); Player.Wait(1);  // il bianco, il computer, muove col braccio
            Player.Press("esc"); Logs("Aspetta: il braccio sta muovendo");
            Assert.DoesNotContain("Riprendi", Room.Screen);
            for (int i = 0; i < 3600 && !Logged("Tocca a te"); i++) Player.Frame();
            Player.Press("esc"); Shown(">  Riprendi");
            Tap("space"); Assert.DoesNotContain("Riprendi", Room.Screen);
            Player.Hold("h", 2.1f); Shown("Riprendi");  // OPTIONS tenuto 2 s
            Room.Click("Esci"); Assert.True(Player.Quitting);
        }

        [Fact]
        public void Job02_Training()
        {
            Training(); Player.Wait(1);
            Shown("Tempo: 00:00.0");  // il tempo parte al primo comando
            var objs = Room.Get<GameManager>().objects;
            Pick(objs[0]);  // disteso all'indietro, lo lancia giù dal tavolo
            Pose(new float[] { 100, 90, 0, 0 }, 2, 3, 1, 0);
            Player.Press("up"); Player.Hold("a", 0.35f); Player.Hold("a+f", 0.1f); Player.Press("down"); Player.Wait(1);
            Shown("caduti: 1"); Assert.DoesNotContain("Tempo: 00:00.0", Room.Screen);

            Player.Press("r"); Player.Wait(5);  // nuova partita: oggetti sparsi, braccio a casa
            Shown("Tempo: 00:00.0"); Assert.DoesNotContain("caduti", Room.Screen);
            var t = Room.Get<GameManager>().tray.position;
            for (int i = 0; i < 3; i++) { Pick(objs[i]); Drop(t.x + (i - 1) * 0.025f, t.z + (i == 1 ? 0.025f : -0.02f)); }
            Shown("Nel cestino: 3 / 3");
            string done = Regex.Match(Room.Screen, @"Completato in (\d\d:\d\d\.\d)").Groups[1].Value;
            Assert.NotEmpty(done);
            Player.Wait(1); Shown("Tempo: " + done);  // fermo
            Room.Start(fresh: false); Shown("Record: " + done);
        }

        [Fact]
        public void Job03_ArmJointMode()
        {
            Training();
            var arm = Arm; var home = (float[])arm.q.Clone();
            for (int i = 0; i < 5; i++)
            {
                Player.Hold(KEYS[i][0], 0.5f);  // vmax/2 °/s per mezzo secondo
                Assert.Equal(home[i] + arm.joints[i].vmax / 4, arm.q[i], 1);
                var m = Regex.Match(Room.Screen, $@"J{i + 1} {arm.joints[i].name} +(-?\d+\.\d)° +(\d+) µs");
                Assert.Equal(arm.q[i], N(m, 1), 1);
                Assert.Equal(1500 + arm.q[i] * 2000 / arm.joints[i].range, N(m, 2), 0);
                Player.Hold(KEYS[i][1], 0.5f);
                Assert.Equal(home[i], arm.q[i], 1);
            }
            var p = Regex.Match(Room.Screen, @"Pinza +x +(-?\d+) y +(-?\d+) z +(-?\d+) mm");
            Near(arm.tcp.position * 1000, new Vector3(N(p, 1), N(p, 2), N(p, 3)), 1.5f);
            Player.Hold("g", 0.5f); Assert.Equal(-5, arm.q[5], 1);  // pinza a 60 °/s
            Player.Hold("f", 0.5f); Assert.Equal(-35, arm.q[5], 1);
            Player.Press("space"); Player.Wait(0.6f); Assert.Equal(30, arm.q[5], 1);
            Player.Press("space"); Player.Wait(0.6f); Assert.Equal(-35, arm.q[5], 1);
            Player.Press("up"); Shown("Velocità: veloce");
            Player.Hold("a", 0.5f); Assert.Equal(35, arm.q[0], 1);
            Tap("down", 2); Shown("Velocità: lenta");
            Player.Press("h"); Player.Wait(0.5f); Player.Press("backspace");  // HOME fermato a metà
            float stopped = arm.q[0]; Player.Wait(1);
            Logs("STOP"); Assert.Equal(stopped, arm.q[0]); Assert.InRange(stopped, 5, 30);
            Player.Press("h"); Player.Wait(2); Assert.Equal(home, arm.q);
            Player.Hold("w", 6); Assert.InRange(arm.q[1], 5, 40);  // spalla avanti contro il tavolo: si ferma sopra
            Assert.All(arm.probes, s => Assert.True(s.position.y > 0));
        }

        [Fact]
        public void Job04_ArmXyzMode()
        {
            Training(); Player.Pad(true); Player.Wait(1);
            Player.Press("tab"); Logs("Modalità XYZ"); Shown("MANUALE · XYZ");
            var tip = Arm.tcp.position;
            Player.Hold("w", 0.5f);  // avanti rispetto alla vista, che guarda verso +z
            Player.Hold("i", 0.5f);  // su
            Near(Arm.tcp.position, tip + new Vector3(0, 0.0375f, 0.0375f), 0.002f);
            tip = Arm.tcp.position;
            Player.Hold("o", 0.5f);  // inclina di 15°, la punta resta
            Near(Arm.tcp.position, tip, 0.002f); Shown("Inclinaz.  195°");
            Player.Press("2"); Player.Wait(2);  // vista laterale: avanti è verso -x
            Player.Hold("w", 0.5f); Near(Arm.tcp.position, tip + new Vector3(-0.0375f, 0, 0), 0.002f);
            Tap("up"); Player.Hold("i", 4); Logs("pad: vibrazione 0.40");  // veloce in alto fino al limite: vibra
            tip = Arm.tcp.position; Player.Wait(1); Assert.Equal(tip, Arm.tcp.position);  // e tiene la posa
        }

        [Fact]
        public void Job05_Sequences()
        {
            Training();
            Player.Hold("a", 0.5f); Tap("p");  // P registra al rilascio
            Player.Hold("d", 1); Tap("p"); Logs("Sequenza 1: registrato punto 2");
            var wp = JsonDocument.Parse(File.ReadAllText(Path.Combine(Room.Data, "sequenze.json"))).RootElement.GetProperty("slots")[0].GetProperty("wp");
            Assert.Equal(new[] { 17.5, -17.5 }, wp.EnumerateArray().Select(w => w.GetProperty("a")[0].GetDouble()));
            Tap("enter"); Player.Wait(4);  // in ciclo: dopo un giro riparte
            Shown("SEQUENZA 1"); Assert.False(Logged("Sequenza terminata"));
            Tap("enter"); Logs("Sequenza fermata");
            Player.Press("right"); Tap("enter");  // la 2 è vuota
            Logs("Sequenza 2 (0 punti)", "! sequenza vuota");
            Player.Press("left"); Player.Hold("enter", 2.1f); Player.Wait(4);  // tenuto: una volta sola
            Logs("Sequenza 1 avviata (una volta)", "Sequenza terminata");
            Assert.Equal(-17.5f, Arm.q[0], 1);

            Room.Start(fresh: false); Player.Press("enter"); Player.Wait(0.5f); Shown("Sequenza 1: 2 punti");  // ricaricata
            Player.Hold("p", 2.1f);  // P tenuto: cancella
            Logs("Sequenza 1 cancellata"); Shown("Sequenza 1: 0 punti");
            Tap("p", 101); Logs("! sequenza piena"); Shown("Sequenza 1: 100 punti");
        }

        [Fact]
        public void Job06_Camera()
        {
            Training(); Player.Wait(2);
            var cam = Camera.main.transform; var target = new Vector3(0, 0.07f, 0.12f);
            Player.Press("c"); Player.Wait(3);  // laterale: guarda verso -x
            Logs("Vista: laterale"); Assert.True(cam.forward.x < -0.9f);
            Player.Press("1"); Player.Wait(3);
            Assert.Equal(0.8f, Vector3.Distance(cam.position, target), 2);
            var f = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
            Player.Drag("right", 200, 0); Player.Wait(1);  // orbita di 50°
            var g = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
            Assert.Equal(50, Mathf.Atan2(Vector3.Dot(Vector3.Cross(f, g), Vector3.up), Vector3.Dot(f, g)) * Mathf.Rad2Deg, 0);
            Player.Scroll(1); Player.Wait(2);  // zoom del 10%
            Assert.Equal(0.72f, Vector3.Distance(cam.position, target), 2);
            var pos = cam.position; var right = cam.right;
            Player.Drag("middle", 100, 0); Player.Wait(1);  // sposta la vista di lato
            Assert.Equal(-100 * 0.0008f * 0.72f, Vector3.Dot(cam.position - pos, right), 3);
            Player.Press("4"); Player.Hold("a", 1); Player.Wait(3);  // pinza: segue la punta
            Assert.Equal(0.32f, Vector3.Distance(cam.position, Arm.tcp.position), 2);
            Assert.True(Vector3.Dot(cam.forward, (Arm.tcp.position - cam.position).normalized) > Mathf.Cos(5 * Mathf.Deg2Rad));

            Player.Press("esc"); Room.Click("INIZIA LA PARTITA"); Player.Wait(3);
            Assert.True(cam.forward.x > 0.5f);  // dal lato del bianco
            Player.Press("c"); Logs("Vista: di fronte al braccio");
        }

        [Fact]
        public void Job13_SettingsPage()
        {
            Room.Start(); Room.Click("Impostazioni"); Shown("IMPOSTAZIONI");
            Player.Press("down"); Player.Press("right"); Shown("1920 x 1080  nativa");  // a schermo intero non cambia
            Player.Press("up"); Player.Press("right"); Player.Wait(1);  // finestra, poi 1600 x 900
            Player.Press("down"); Player.Press("left"); Player.Wait(1);
            Shown("fps · 1600x900 · ray tracing ON · HDR · DLSS bilanciato");
            // HDR, bianco, ray tracing, DLSS, effetti, V-Sync, contatore, luce, musica, effetti sonori
            foreach (var k in "> > > > < > > > < <".Split(' ')) { Player.Press("down"); Player.Press(k == ">" ? "right" : "left"); }
            Player.Frame();
            Assert.Equal(new[] { "finestra", "1600 x 900", "no", "220 nits", "no (più veloce)", "prestazioni", "media", "no", "no", "giorno", "||||......  40%", "||||||....  60%" },
                         Settings().Select(r => Regex.Match(r, @"<  (.*?)(   \(|  >)").Groups[1].Value));
            Assert.DoesNotContain(" fps ", Room.Screen);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Player.Press("f4"); Player.Press("f3");  // F4 contatore, F3 ray tracing
            Shown("fps · 1600x900 · ray tracing ON · DLSS prestazioni");
            var rows = Settings();

            Room.Start(fresh: false); Player.Frame(); Room.Click("Impostazioni");  // la risoluzione salvata vale dal 2° frame
            Assert.Equal(rows, Settings()); Shown("1600x900");
        }

        [Fact]
        public void Job14_Light()
        {
            Room.Start(); Room.Click("Impostazioni"); Tap("down", 9);  // Luce
            var now = DateTime.Now; var day = Room.Get<DayNight>();
            Assert.Matches($@"ora reale del computer   \(({now:HH:mm}|{now.AddMinutes(-1):HH:mm})", Room.Screen);
            Vector3 Sun() => -day.sun.transform.forward;
            float El() => Mathf.Asin(Sun().y) * Mathf.Rad2Deg;
            const float D = Mathf.Deg2Rad;
            Tap("right");  // giorno, 13:18 (meno l'ora legale): altezza a 42° con la declinazione del giorno
            float dec = 23.44f * D * Mathf.Sin(2 * Mathf.PI * (now.DayOfYear - 81) / 365f);
            float h = (1.3f - (float)(TimeZoneInfo.Local.GetUtcOffset(now) - TimeZoneInfo.Local.BaseUtcOffset).TotalHours) * 15 * D;
            float want = Mathf.Asin(Mathf.Sin(42 * D) * Mathf.Sin(dec) + Mathf.Cos(42 * D) * Mathf.Cos(dec) * Mathf.Cos(h)) / D;
            Assert.InRange(El(), want - 3, want + 3); Shown($"sole a {El():0}°");
            Assert.True(day.sun.enabled && Sun().x < 0);  // a sud (+x è il nord)
            Assert.True(day.beams[0].enabled); Assert.False(day.lamps[0].enabled);
            Assert.InRange(day.beams[0].transform.position.x, -1.6f, -0.55f);  // nella stanza, fra la finestra a sud e il tavolo
            float beam = day.beams[0].intensity;
            Tap("right"); Player.Wait(1);  // notte: luna, lampade accese
            Assert.False(day.sun.enabled); Assert.True(day.moon.enabled);
            Assert.True(day.lamps[0].enabled && day.lamps[0].intensity > 0);
            Assert.True(!day.beams[0].enabled || day.beams[0].intensity < beam / 100);
            Tap("right");  // mattina: a est (-z), più bassa
            Assert.True(Sun().z < 0 && El() > 0 && El() < want);
            Tap("right");  // tramonto: a ovest, appena sopra l'orizzonte
            Assert.True(Sun().z > 0); Assert.InRange(El(), 0, 6);
            Room.Start(fresh: false); Room.Click("Impostazioni"); Shown("Luce:   <  tramonto");
        }

        [Fact]
        public void Job15_Sound()
        {
            Training();
            Assert.Contains("musica in riproduzione vol 0.20", SoundFx.Report());
            var hum = Arm.j2.GetComponent<AudioSource>();
            Player.Hold("a", 1); Assert.True(hum.volume > 0.05f);  // ronzio col movimento
            Player.Wait(1); Assert.True(hum.volume < 0.01f);
            var g = Room.Get<GameManager>().objects[0];
            int Posa() { var m = System.Text.RegularExpressions.Regex.Match(SoundFx.Report(), @"posa x(\d+)"); return m.Success ? int.Parse(m.Groups[1].Value) : 0; }
            int posa = Posa();  // gli oggetti sparsi poggiano già sul tavolo
            Pick(g); Drop(0.17f, 0.1f);  // presa, rilascio e posa nel cestino
            string r = SoundFx.Report();
            Assert.Contains("pinza_presa x1", r); Assert.Contains("pinza_rilascio x1", r); Assert.Equal(posa + 1, Posa());
            Player.Press("esc"); Room.Click("Impostazioni");
            Tap("down", 10); Tap("left", 5); Tap("down"); Tap("left", 7);  // musica ed effetti spenti
            Assert.Contains("musica in riproduzione vol 0.00", SoundFx.Report());
            Tap("esc", 2);
            Player.Hold("d", 1); Assert.Equal(0, hum.volume);
            Pick(g);
            Assert.Contains("pinza_presa x1", SoundFx.Report());  // nessun suono in più
        }

        [Fact]
        public void Job16_Controller()
        {
            Training(); Player.Pad(true);
            Logs("Controller collegato: DualSense Wireless Controller");
            Assert.EndsWith("luce RGBA(0.000, 0.000, 1.000, 1.000)", LastPad);  // giunti: blu
            Player.Stick(true, -1, 0, 0.5f); Assert.Equal(17.5f, Arm.q[0], 1);  // levetta sinistra: la base, come A
            Player.Button("cross"); Player.Wait(0.6f); Assert.Equal(30, Arm.q[5], 1);
            Player.Button("l3");  // XYZ: viola
            Logs("Modalità XYZ"); Assert.EndsWith("luce RGBA(0.700, 0.000, 1.000, 1.000)", LastPad);
            Player.Button("l3"); Player.Button("square");
            Player.Stick(true, 1, 0, 0.5f); Player.Button("triangle");
            Logs("registrato punto 1", "avviata (ciclo)");
            Assert.EndsWith("luce RGBA(0.000, 1.000, 0.000, 1.000)", LastPad);  // riproduzione: verde
            Player.Button("square", 2.1f); Player.Wait(1);  // sequenza cancellata durante il ciclo
            Logs("Sequenza 1 cancellata", "Sequenza terminata"); Assert.DoesNotContain(Player.Log, l => l.StartsWith("Eccezione"));
            Player.Button("circle");  // STOP: rosso e vibrazione forte
            Logs("STOP"); Assert.StartsWith("pad: vibrazione 1.00", LastPad);
            Assert.EndsWith("luce RGBA(1.000, 0.000, 0.000, 1.000)", LastPad);
            Player.Pad(false); Logs("Controller scollegato: braccio fermo");
        }

        [Fact]
        public void Job17_AutoTest()
        {
            Room.Start(autotest: true);
            for (int i = 0; i < 200000 && !Player.Quitting; i++) Player.Frame();
            Assert.True(Player.Quitting);
            foreach (var g in new[] { "Scacchi col braccio", "Dama col braccio", "Tris col braccio", "Scacchi col mouse" })
                Assert.Matches(@"[1-9]\d* mosse  \S", Player.Log.Single(l => l.StartsWith("Prova " + g + ": ")));
            Assert.Equal(4, Player.Log.Count(l => l.Contains("pezzi fuori posto: 0, prese non riuscite: 0")));
            Logs("Impostazioni SFx:", "Impostazioni SMusic:", "Impostazioni SSfx:", "Impostazioni SLight:");
            Assert.Contains(Player.Log, l => l.StartsWith("suoni: musica in riproduzione"));
        }

        // ------------------------------------ regole del braccio

        [Fact]
        public void ForwardAndInverseAgree()
        {
            Room.Start(); var arm = Arm;
            foreach (var q in new[] { new float[] { 0, 0, 100, 80, 0, 0 }, new float[] { -40, 30, 60, 70, 0, 0 },
                                      new float[] { 90, -20, 120, 50, 0, 0 }, new float[] { 120, 60, 20, 30, 0, 0 } })
            {
                Assert.True(arm.TrySet(q, false));
                var tip = RobotArm.Forward(q, out float phi);
                Near(arm.tcp.position, tip, 1e-4f);  // la punta costruita è quella calcolata
                var back = new float[6];
                Assert.True(arm.Inverse(tip, phi, back));
                Near(RobotArm.Forward(back, out float phi2), tip, 1e-4f); Assert.Equal(phi, phi2, 2);
            }
            var o = new float[6];
            Assert.False(arm.Inverse(new Vector3(0, 0.1f, 0.6f), 90, o));  // fuori portata
            Assert.False(arm.Inverse(new Vector3(0.02f, 0.15f, 0.02f), 180, o));  // a 28 mm dall'asse
            Assert.True(arm.Inverse(new Vector3(0.025f, 0.15f, 0.025f), 180, o));  // a 35 mm sì
        }

        [Fact]
        public void TrySetKeepsArmAboveTable()
        {
            Room.Start(); var arm = Arm; var home = (float[])arm.q.Clone();
            Assert.False(arm.TrySet(new float[] { 0, 60, 100, 80, 0, -35 }, false));  // punta nel tavolo: rifiutata
            Assert.Equal(home, arm.q);
            Assert.False(arm.TrySet(new float[] { 30, 60, 100, 80, 0, 10 }, true));  // per giunto: base e pinza sì, spalla no
            Assert.Equal(new float[] { 30, 0, 100, 80, 0, 10 }, arm.q);
            Assert.All(arm.probes, s => Assert.True(s.position.y > 0));
        }

        [Fact]
        public void GripperGrabsBetweenFingersAndDrops()
        {
            Room.Start(); Player.Wait(0.5f);
            var arm = Arm; var gm = Room.Get<GameManager>(); var g = gm.objects[0]; var p = g.transform.position;
            void Go(float x, float y, float z, float grip)
            {
                var q = Ik(x, y, z); q[5] = grip;
                Assert.True(arm.TrySet(q, false)); Player.Wait(0.3f);
            }
            Go(p.x + 0.05f, 0.015f, p.z, -35); Go(p.x + 0.05f, 0.015f, p.z, 30);
            Assert.Null(arm.gripper.Held);  // 5 cm di lato: si chiude sul vuoto
            Go(p.x, 0.015f, p.z, -35); Go(p.x, 0.015f, p.z, 30);
            Assert.Same(g, arm.gripper.Held); Assert.Equal(0.02f, arm.gripper.Gap, 4);  // le dita si fermano sull'oggetto
            Go(0.17f, 0.08f, 0.1f, 30); Near(g.transform.position, arm.tcp.position, 0.005f);  // sopra il cestino: lo porta
            Go(0.17f, 0.08f, 0.1f, -35); Player.Wait(1);  // aperta: cade sul fondo del cestino
            Assert.Null(arm.gripper.Held); Assert.Equal(0.014f, g.transform.position.y, 3); Assert.Equal(1, gm.InTray);
        }
    }
}
