using System;
using System.IO;
using UnityEngine;

namespace Program.Tests
{
    /// <summary>Avvio comune dei test: cartella dati nuova, la stanza di SceneBuilder caricata come fa la console.</summary>
    static class Room
    {
        public static string Data;

        /// <summary>Carica la stanza e fa il primo frame; con fresh = false riusa i dati della partita precedente.</summary>
        public static void Start(bool fresh = true, bool autotest = false)
        {
            if (fresh)
            {
                Data = Path.Combine(Path.GetTempPath(), "braccio-test-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Data);
                Environment.SetEnvironmentVariable("PROGRAM_DATA", Data);
            }
            AutoTest.Requested = autotest;
            Player.Load(SceneBuilder.Build);
            Player.Frame();
        }

        public static string Screen => Player.ScreenText();

        /// <summary>Clic sul primo testo a schermo che contiene quello dato.</summary>
        public static void Click(string text)
        {
            var p = Player.Find(text) ?? throw new Exception("non a schermo: " + text + "\n" + Screen);
            Player.Click(p.x, p.y);
        }

        public static T Get<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>();
    }
}
