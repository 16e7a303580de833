// Doublure du moteur Unity (stand-in) : le nouveau système d'entrées. Les périphériques restent
// nuls tant que l'hôte ne les installe pas ; l'hôte règle leur état avant chaque image, et
// chaque bouton compare l'état de l'image à celui de la précédente.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private static readonly List<ButtonControl> All = new List<ButtonControl>();
        private bool _now;
        private bool _before;

        public ButtonControl() { All.Add(this); }

        public bool isPressed => _now;
        public bool wasPressedThisFrame => _now && !_before;
        public bool wasReleasedThisFrame => !_now && _before;

        /// <summary>
        /// Unity's ButtonControl has no such setter; its state comes from device events. Here a new
        /// state counts as pressed or released only against what EndFrame last saved.
        /// </summary>
        public void Set(bool pressed) { _now = pressed; }

        // L'image est finie : son etat devient celui de la precedente.
        internal static void EndFrame()
        {
            foreach (var button in All) button._before = button._now;
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        private Vector2 _value;

        public Vector2 ReadValue() => _value;
        public void Set(Vector2 value) { _value = value; }
    }

    public sealed class TouchControl
    {
        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl press { get; } = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem
{
    public class Pointer
    {
        public static Pointer current { get; set; }

        /// <summary>Position en pixels, origine en bas à gauche.</summary>
        public Vector2Control position { get; } = new Vector2Control();
        public ButtonControl press { get; } = new ButtonControl();
    }

    public sealed class Mouse : Pointer
    {
        public static new Mouse current { get; set; }

        public Vector2Control scroll { get; } = new Vector2Control();
    }

    public sealed class Touchscreen
    {
        public static Touchscreen current { get; set; }

        public TouchControl[] touches { get; } = { new TouchControl(), new TouchControl(), new TouchControl(), new TouchControl(), new TouchControl() };
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }

        /// <summary>
        /// Only these keys exist here, unlike Unity's Keyboard, which has a control for every key,
        /// so Host rejects other key names.
        /// </summary>
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl digit1Key { get; } = new KeyControl();
        public KeyControl digit2Key { get; } = new KeyControl();
        public KeyControl digit3Key { get; } = new KeyControl();
        public KeyControl digit4Key { get; } = new KeyControl();
        public KeyControl digit5Key { get; } = new KeyControl();
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl xKey { get; } = new KeyControl();
        public KeyControl cKey { get; } = new KeyControl();
        public KeyControl rKey { get; } = new KeyControl();
        public KeyControl oKey { get; } = new KeyControl();
        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl leftArrowKey { get; } = new KeyControl();
        public KeyControl rightArrowKey { get; } = new KeyControl();
        public KeyControl upArrowKey { get; } = new KeyControl();
        public KeyControl downArrowKey { get; } = new KeyControl();
    }
}
