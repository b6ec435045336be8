// Sostituto del motore Unity: IMGUI (stili, skin, GUI.Label/Box/Button/DrawTexture); non disegna nulla
// ma registra per ogni frame tipo, testo e rettangolo in pixel di schermo di ciò che si disegna.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState { public Color textColor { get; set; } = Color.black; }

    public class GUIStyle
    {
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyle() { }
        /// <summary>Copia ogni valore; padding e normal sono copie nuove, il font è lo stesso oggetto.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
            richText = other.richText; wordWrap = other.wordWrap; font = other.font;
            var p = other.padding;
            padding = p == null ? new RectOffset() : new RectOffset(p.left, p.right, p.top, p.bottom);
            normal = new GUIStyleState { textColor = other.normal != null ? other.normal.textColor : Color.black };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle
        { alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4), wordWrap = true, normal = { textColor = new Color(0.8f, 0.8f, 0.8f) } };
        public GUIStyle label { get; set; } = new GUIStyle
        { alignment = TextAnchor.UpperLeft, padding = new RectOffset(2, 2, 1, 2), wordWrap = true, normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle button { get; set; } = new GUIStyle
        { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), normal = { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    /// <summary>GUI immediata: Label, Box e Button si registrano in items; Button risponde al clic sinistro del frame.</summary>
    public static class GUI
    {
        /// <summary>Un elemento disegnato: tipo ("Label", "Box", "Button"), testo e rettangolo in pixel di schermo (origine in alto a sinistra, dopo GUI.matrix).</summary>
        internal struct Item { public string kind, text; public Rect rect; }
        internal static readonly List<Item> items = new List<Item>();
        static Vector2? click;   // clic sinistro del frame, in pixel della GUI

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;

        public static void Label(Rect position, string text) => Add("Label", position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Add("Label", position, text);
        public static void Box(Rect position, string text) => Add("Box", position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Add("Box", position, text);
        public static bool Button(Rect position, string text) => Button(position, text, skin.button);

        /// <summary>Vero se in questo frame il clic sinistro è caduto nel rettangolo; il clic vale per un solo pulsante.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            var r = Add("Button", position, text);
            if (!(click is Vector2 c) || !r.Contains(c)) return false;
            click = null;
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) { }

        static Rect Add(string kind, Rect r, string text)
        {
            var a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0));
            var b = matrix.MultiplyPoint3x4(new Vector3(r.x + r.width, r.y + r.height, 0));
            var s = new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
            items.Add(new Item { kind = kind, text = text ?? "", rect = s });
            return s;
        }

        /// <summary>Prima della fase OnGUI di ogni frame: svuota il registro e prende il clic sinistro del frame.</summary>
        internal static void BeginFrame()
        {
            items.Clear();
            var m = Mouse.current;
            var p = m.position.ReadValue();
            click = m.leftButton.wasPressedThisFrame ? new Vector2(p.x, Screen.height - p.y) : (Vector2?)null;
            ResetState();
        }

        /// <summary>Prima dell'OnGUI di ogni comportamento: matrice identità e colore bianco.</summary>
        internal static void ResetState() { matrix = Matrix4x4.identity; color = Color.white; }
    }
}
