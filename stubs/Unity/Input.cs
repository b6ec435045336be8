// Sostituto del motore Unity: Input System con tastiera, mouse e controller DualSense, il cui stato
// si imposta tra un frame e l'altro (console, test) e si confronta con quello alla fine del frame prima.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.DualShock;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>Un controllo di un dispositivo: a fine frame ricorda il suo stato come "precedente".</summary>
    public abstract class InputControl
    {
        internal virtual void Latch() { }
        internal abstract void Clear();
    }

    public class AxisControl : InputControl
    {
        internal float value, prev;
        public float ReadValue() => value;
        internal override void Latch() => prev = value;
        internal override void Clear() => value = prev = 0;
    }

    /// <summary>Pulsante (o grilletto) con valore 0..1, premuto da 0.5 in su come la soglia predefinita di Unity.</summary>
    public class ButtonControl : AxisControl
    {
        const float PRESS = 0.5f;
        public bool isPressed => value >= PRESS;
        public bool wasPressedThisFrame => value >= PRESS && prev < PRESS;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl
    {
        internal Vector2 value;
        public virtual Vector2 ReadValue() => value;
        internal override void Clear() => value = Vector2.zero;
    }

    public class StickControl : Vector2Control { }

    /// <summary>Croce direzionale: quattro pulsanti.</summary>
    public class DpadControl : InputControl
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
        internal override void Latch() { up.Latch(); down.Latch(); left.Latch(); right.Latch(); }
        internal override void Clear() { up.Clear(); down.Clear(); left.Clear(); right.Clear(); }
    }
}

namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
        readonly List<InputControl> controls = new List<InputControl>();
        public string displayName { get; }
        internal InputDevice(string displayName) => this.displayName = displayName;
        internal void Reg(params InputControl[] cs) => controls.AddRange(cs);
        internal void Latch() { foreach (var c in controls) c.Latch(); }
        internal void Clear() { foreach (var c in controls) c.Clear(); }
        internal static bool Press(ButtonControl b, bool down) { if (b == null) return false; b.value = down ? 1 : 0; return true; }
    }

    /// <summary>La tastiera, sempre presente. Nomi dei tasti per Set: a-z, 1-4, space, enter, backspace, tab, esc, frecce, f1, f3, f4.</summary>
    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<string, KeyControl> keys = new Dictionary<string, KeyControl>();

        Keyboard() : base("Keyboard")
        {
            var names = new List<string> { "1", "2", "3", "4", "space", "enter", "backspace", "tab", "escape", "up", "down", "left", "right", "f1", "f3", "f4" };
            for (char c = 'a'; c <= 'z'; c++) names.Add(c.ToString());
            foreach (var n in names) { var k = new KeyControl(); keys[n] = k; Reg(k); }
            keys["esc"] = keys["escape"];
        }

        /// <summary>Preme o rilascia un tasto per nome; false se il nome è sconosciuto.</summary>
        internal bool Set(string key, bool down) => key != null && keys.TryGetValue(key.ToLowerInvariant(), out var k) && Press(k, down);

        public KeyControl aKey => keys["a"]; public KeyControl cKey => keys["c"]; public KeyControl dKey => keys["d"];
        public KeyControl fKey => keys["f"]; public KeyControl gKey => keys["g"]; public KeyControl hKey => keys["h"];
        public KeyControl iKey => keys["i"]; public KeyControl jKey => keys["j"]; public KeyControl kKey => keys["k"];
        public KeyControl lKey => keys["l"]; public KeyControl oKey => keys["o"]; public KeyControl pKey => keys["p"];
        public KeyControl rKey => keys["r"]; public KeyControl sKey => keys["s"]; public KeyControl uKey => keys["u"];
        public KeyControl wKey => keys["w"];
        public KeyControl digit1Key => keys["1"]; public KeyControl digit2Key => keys["2"];
        public KeyControl digit3Key => keys["3"]; public KeyControl digit4Key => keys["4"];
        public KeyControl spaceKey => keys["space"]; public KeyControl enterKey => keys["enter"];
        public KeyControl backspaceKey => keys["backspace"]; public KeyControl tabKey => keys["tab"];
        public KeyControl escapeKey => keys["escape"];
        public KeyControl upArrowKey => keys["up"]; public KeyControl downArrowKey => keys["down"];
        public KeyControl leftArrowKey => keys["left"]; public KeyControl rightArrowKey => keys["right"];
        public KeyControl f1Key => keys["f1"]; public KeyControl f3Key => keys["f3"]; public KeyControl f4Key => keys["f4"];
    }

    /// <summary>Il mouse, sempre presente; posizione in pixel con l'origine in basso a sinistra dello schermo.</summary>
    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();

        Mouse() : base("Mouse") { Reg(position, delta, scroll, leftButton, rightButton, middleButton); Centre(); }

        internal void Centre() => position.value = new Vector2(Screen.width / 2f, Screen.height / 2f);
        internal void SetPosition(Vector2 bottomLeftPixels) => position.value = bottomLeftPixels;
        /// <summary>Sposta il puntatore; più spostamenti nello stesso frame si sommano nel delta.</summary>
        internal void Move(Vector2 d) { position.value += d; delta.value += d; }
        /// <summary>Rotellina in questo frame (positivo: in avanti); si somma se chiamata più volte.</summary>
        internal void Scroll(float y) => scroll.value += new Vector2(0, y);
        internal bool SetButton(string name, bool down) => Press(name switch
        {
            "left" => leftButton, "right" => rightButton, "middle" => middleButton, _ => null,
        }, down);
    }

    /// <summary>Un gamepad; current è null finché non se ne collega uno. Registra e stampa la vibrazione che riceve.</summary>
    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; private set; }
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        /// <summary>Ultime velocità dei motori ricevute (0..1).</summary>
        internal float low, high;

        internal Gamepad(string displayName) : base(displayName)
        {
            Reg(leftStick, rightStick, leftTrigger, rightTrigger, leftShoulder, rightShoulder, buttonSouth, buttonEast,
                buttonWest, buttonNorth, startButton, selectButton, leftStickButton, rightStickButton, dpad);
        }

        public virtual void SetMotorSpeeds(float low, float high) => Haptics(low, high, null);
        public virtual void ResetHaptics() => Haptics(0, 0, null);

        /// <summary>Registra motori (e luce, se il pad ne ha una) e stampa una riga per ogni comando.</summary>
        internal void Haptics(float lo, float hi, Color? light)
        {
            low = Math.Clamp(lo, 0f, 1f); high = Math.Clamp(hi, 0f, 1f);
            var line = string.Format(CultureInfo.InvariantCulture, "pad: vibrazione {0:0.00} {1:0.00}", low, high);
            if (this is DualShockGamepad ds)
            {
                if (light is Color c) ds.light = c;
                line += string.Format(CultureInfo.InvariantCulture, ", luce RGBA({0:0.000}, {1:0.000}, {2:0.000}, {3:0.000})", ds.light.r, ds.light.g, ds.light.b, ds.light.a);
            }
            Player.Print(line);
        }

        /// <summary>Collega un DualSense e lo rende current; se è già collegato restituisce quello.</summary>
        internal static DualSenseGamepadHID Connect() => current as DualSenseGamepadHID ?? (DualSenseGamepadHID)(current = new DualSenseGamepadHID());
        internal static void Disconnect() => current = null;

        /// <summary>Nomi PlayStation: cross circle square triangle options share touchpad l1 r1 l2 r2 l3 r3 up down left right.</summary>
        internal bool SetButton(string name, bool down) => Press(name?.ToLowerInvariant() switch
        {
            "cross" => buttonSouth, "circle" => buttonEast, "square" => buttonWest, "triangle" => buttonNorth,
            "options" => startButton, "share" => selectButton, "touchpad" => (this as DualShockGamepad)?.touchpadButton,
            "l1" => leftShoulder, "r1" => rightShoulder, "l2" => leftTrigger, "r2" => rightTrigger,
            "l3" => leftStickButton, "r3" => rightStickButton,
            "up" => dpad.up, "down" => dpad.down, "left" => dpad.left, "right" => dpad.right, _ => null,
        }, down);

        /// <summary>Levetta sinistra o destra; un vettore più lungo di 1 è riportato a lunghezza 1.</summary>
        internal void SetStick(bool left, Vector2 v)
        {
            float m = (float)Math.Sqrt(v.x * v.x + v.y * v.y);
            if (m > 1) v = new Vector2(v.x / m, v.y / m);
            (left ? leftStick : rightStick).value = v;
        }
        /// <summary>Grilletto L2 (left) o R2, 0..1.</summary>
        internal void SetTrigger(bool left, float v) => (left ? leftTrigger : rightTrigger).value = Math.Clamp(v, 0f, 1f);
    }

    /// <summary>Stato dell'input per il ciclo dei frame.</summary>
    internal static class InputState
    {
        /// <summary>Fine frame: lo stato di ogni controllo diventa il "precedente"; delta e rotellina del mouse a zero.</summary>
        internal static void EndFrame()
        {
            Keyboard.current.Latch(); Mouse.current.Latch(); Gamepad.current?.Latch();
            Mouse.current.delta.value = Vector2.zero; Mouse.current.scroll.value = Vector2.zero;
        }

        /// <summary>Nuova scena: tutto rilasciato, mouse al centro dello schermo, controller scollegato.</summary>
        internal static void Reset()
        {
            Keyboard.current.Clear(); Mouse.current.Clear(); Mouse.current.Centre();
            Gamepad.current?.Clear(); Gamepad.Disconnect();
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad
    {
        public ButtonControl touchpadButton { get; } = new ButtonControl();
        /// <summary>Ultimo colore ricevuto dalla barra luminosa.</summary>
        internal Color light;
        internal DualShockGamepad(string displayName) : base(displayName) => Reg(touchpadButton);
    }

    public class DualShock4GamepadHID : DualShockGamepad
    {
        internal DualShock4GamepadHID() : base("Wireless Controller") { }
        public bool SetMotorSpeedsAndLightBarColor(float low, float high, Color color) { Haptics(low, high, color); return true; }
    }

    public class DualSenseGamepadHID : DualShockGamepad
    {
        internal DualSenseGamepadHID() : base("DualSense Wireless Controller") { }
        public bool SetMotorSpeedsAndLightBarColor(float low, float high, Color color) { Haptics(low, high, color); return true; }
    }
}
