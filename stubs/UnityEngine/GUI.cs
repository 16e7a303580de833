// Doublure du moteur Unity (stand-in) : l'IMGUI. Rien n'est affiché ; chaque libellé et chaque
// bouton de l'image sont notés, et un bouton répond au clic de l'image (le pointeur relâché
// dans son rectangle, en coordonnées GUI : origine en haut à gauche, y vers le bas). Comme
// dans Unity, le premier bouton qui prend le clic consomme l'événement : les suivants ne le voient plus.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static readonly List<string> Labels = new List<string>();
        public static readonly List<(Rect Rect, string Text, bool Enabled)> Buttons = new List<(Rect Rect, string Text, bool Enabled)>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        private static bool _clickUsed;

        internal static void BeginFrame()
        {
            _clickUsed = false;
            Labels.Clear();
            Buttons.Clear();
            color = Color.white;
            enabled = true;
        }

        public static void Label(Rect position, string text, GUIStyle style) { Labels.Add(text); }

        public static void DrawTexture(Rect position, Texture image) { }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Buttons.Add((position, text, enabled));
            Pointer pointer = Pointer.current;
            if (_clickUsed || !enabled || pointer == null || !pointer.press.wasReleasedThisFrame) return false;
            Vector2 at = pointer.position.ReadValue();
            _clickUsed = position.Contains(new Vector2(at.x, Screen.height - at.y));
            return _clickUsed;
        }
    }
}
