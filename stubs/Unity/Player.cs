// Sostituto del motore Unity: il ciclo dei frame e la console che lo guida da testo.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Player
    {
        /// <summary>Dove si stampano registro e vibrazioni (la console); null nei test.</summary>
        public static TextWriter Out;
        /// <summary>Tutte le righe stampate dal caricamento della scena.</summary>
        public static readonly List<string> Log = new List<string>();
        internal static bool quit;
        public static bool Quitting => quit;
        static float physicsAcc;

        internal static void Print(string line) { lock (Log) Log.Add(line); Out?.WriteLine(line); }

        /// <summary>Nuovo mondo: via il precedente, tempo, input e stati del motore azzerati; poi la scena.</summary>
        public static void Load(Action build, int seed = 1)
        {
            World.Clear();
            Time.Reset(); Screen.Reset(); InputState.Reset(); HDROutputSettings.Reset(); RenderState.Reset();
            Random.Reset(seed);
            lock (Log) Log.Clear();
            quit = false; physicsAcc = 0;
            build();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (Array.Find(asm.GetReferencedAssemblies(), a => a.Name == "UnityEngine") == null) continue;
                foreach (var t in asm.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) m.Invoke(null, null);
            }
        }

        static void Each(string method, Func<MonoBehaviour, bool> when = null)
        {
            foreach (var b in World.behaviours.ToArray())
                if (b && b.isActiveAndEnabled && b.started && (when == null || when(b))) World.Call(b, method);
        }

        /// <summary>Un frame di 1/60 s: passi di fisica, Start, Update, coroutine, LateUpdate, OnGUI, distruzioni.</summary>
        public static void Frame()
        {
            if (quit) return;
            Time.Advance(); Screen.Frame(); HDROutputSettings.Frame();
            for (physicsAcc += Time.deltaTime; physicsAcc >= Time.fixedDeltaTime; physicsAcc -= Time.fixedDeltaTime)
                Physics.Step(Time.fixedDeltaTime);
            foreach (var b in World.behaviours.ToArray())
                if (b && b.isActiveAndEnabled && !b.started) { b.started = true; World.Call(b, "Start"); }
            Each("Update");
            foreach (var co in World.coroutines.ToArray()) if (!co.done && co.stepped != Time.frameCount) co.Step();
            Each("LateUpdate");
            GUI.BeginFrame();
            Each("OnGUI", b => { if (World.Has(b, "OnGUI")) GUI.ResetState(); return true; });
            World.EndOfFrame();
            InputState.EndFrame();
        }

        public static void Frames(int n) { for (int i = 0; i < n && !quit; i++) Frame(); }
        public static void Wait(float seconds) => Frames(Mathf.CeilToInt(seconds / Time.FRAME - 1e-3f));

        /// <summary>Tasti premuti insieme per il tempo dato (un frame se 0).</summary>
        public static void Hold(string keys, float seconds = 0)
        {
            var list = keys.Split('+');
            foreach (var k in list) if (!Keyboard.current.Set(k, true)) throw new ArgumentException("Tasto sconosciuto: " + k);
            if (seconds <= 0) Frame(); else Wait(seconds);
            foreach (var k in list) Keyboard.current.Set(k, false);
            Frame();   // un frame a tasti rilasciati, così la pressione seguente è nuova
        }
        public static void Press(string key) => Hold(key);

        /// <summary>Clic sinistro nel punto dato, in pixel con l'origine in alto a sinistra come la GUI.</summary>
        public static void Click(float x, float y)
        {
            Mouse.current.SetPosition(new Vector2(x, Screen.height - y));
            Mouse.current.SetButton("left", true); Frame(); Mouse.current.SetButton("left", false); Frame();
        }

        /// <summary>Trascina col tasto dato di dx, dy pixel (dy verso l'alto) nel tempo dato.</summary>
        public static void Drag(string button, float dx, float dy, float seconds = 0.5f)
        {
            int n = Mathf.Max(1, Mathf.CeilToInt(seconds / Time.FRAME));
            Mouse.current.SetButton(button, true);
            for (int i = 0; i < n && !quit; i++) { Mouse.current.Move(new Vector2(dx / n, dy / n)); Frame(); }
            Mouse.current.SetButton(button, false);
        }
        public static void Scroll(float y) { Mouse.current.Scroll(y); Frame(); }

        public static void Pad(bool on) { if (on) Gamepad.Connect(); else Gamepad.Disconnect(); Frame(); }
        public static void Button(string name, float seconds = 0)
        {
            var g = Gamepad.current ?? throw new InvalidOperationException("Nessun controller: prima 'pad'");
            if (!g.SetButton(name, true)) throw new ArgumentException("Pulsante sconosciuto: " + name);
            if (seconds <= 0) Frame(); else Wait(seconds);
            g.SetButton(name, false); Frame();
        }
        public static void Stick(bool left, float x, float y, float seconds)
        {
            var g = Gamepad.current ?? throw new InvalidOperationException("Nessun controller: prima 'pad'");
            g.SetStick(left, new Vector2(x, y)); Wait(seconds); g.SetStick(left, Vector2.zero);
        }
        public static void Trigger(bool left, float v, float seconds)
        {
            var g = Gamepad.current ?? throw new InvalidOperationException("Nessun controller: prima 'pad'");
            g.SetTrigger(left, v); Wait(seconds); g.SetTrigger(left, 0);
        }

        /// <summary>Quel che OnGUI ha disegnato nell'ultimo frame: tipo, rettangolo in pixel e testo.</summary>
        public static string ScreenText()
        {
            var sb = new StringBuilder();
            foreach (var it in GUI.items)
                if (!string.IsNullOrEmpty(it.text))
                    sb.Append(FormattableString.Invariant($"{it.kind} [{it.rect.x:0} {it.rect.y:0} {it.rect.width:0} {it.rect.height:0}] "))
                      .AppendLine(it.text.Replace("\n", "\n    "));
            return sb.ToString();
        }

        /// <summary>Centro del primo testo disegnato che contiene quello dato (per cliccarci sopra).</summary>
        public static Vector2? Find(string text)
        {
            foreach (var it in GUI.items) if (it.text != null && it.text.Contains(text)) return it.rect.center;
            return null;
        }

        const string HELP = @"Comandi (uno per riga):
  help                          questo elenco
  wait SECONDI                  lascia correre il gioco
  press TASTO                   preme un tasto per un frame (a-z, 1-4, space, enter, backspace, tab, esc, up, down, left, right, f1, f3, f4)
  hold TASTO[+TASTO...] SECONDI tiene premuti i tasti
  click X Y                     clic sinistro (pixel, origine in alto a sinistra)
  drag right|middle DX DY       trascina col tasto destro (ruota) o centrale (sposta)
  scroll N                      rotellina (positivo: avvicina)
  pad | pad off                 collega o scollega il controller PS
  button NOME [SECONDI]         cross circle square triangle options share touchpad l1 r1 l3 r3 up down left right
  stick left|right X Y SECONDI  levetta (-1..1)
  trigger l2|r2 VALORE SECONDI  grilletto (0..1)
  screen                        quel che è disegnato a schermo
  quit                          esce";

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Esegue un comando della console; false se sconosciuto.</summary>
        public static bool Command(string line)
        {
            var a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return true;
            switch (a[0])
            {
                case "help": Out?.WriteLine(HELP); return true;
                case "wait": Wait(F(a[1])); return true;
                case "press": Press(a[1]); return true;
                case "hold": Hold(a[1], F(a[2])); return true;
                case "click": Click(F(a[1]), F(a[2])); return true;
                case "drag": Drag(a[1], F(a[2]), F(a[3])); return true;
                case "scroll": Scroll(F(a[1])); return true;
                case "pad": Pad(a.Length < 2 || a[1] != "off"); return true;
                case "button": Button(a[1], a.Length > 2 ? F(a[2]) : 0); return true;
                case "stick": Stick(a[1] == "left", F(a[2]), F(a[3]), F(a[4])); return true;
                case "trigger": Trigger(a[1] == "l2", F(a[2]), F(a[3])); return true;
                case "screen": Out?.Write(ScreenText()); return true;
                case "quit": quit = true; return true;
            }
            return false;
        }

        /// <summary>La console: carica la scena e legge i comandi dall'ingresso, uno per riga, fino alla fine o a Application.Quit.</summary>
        public static void Console(Action build, bool selfRun = false)
        {
            Out = System.Console.Out;
            Load(build, Environment.TickCount);
            Frame();
            Out.WriteLine("Pronto: scrivi help per i comandi.");
            while (selfRun && !quit) Frame();   // i frame corrono da soli, come in Unity, fino a Application.Quit
            string line;
            while (!quit && (line = System.Console.ReadLine()) != null)
            {
                try { if (!Command(line)) Out.WriteLine("Comando sconosciuto: " + line + " (help per l'elenco)"); }
                catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException || e is InvalidOperationException)
                { Out.WriteLine("Comando non valido: " + e.Message); }
            }
            PlayerPrefs.Save();   // come Unity, le preferenze si scrivono all'uscita
        }
    }
}
