/*
 * Drives the sandbox from outside the engine's own loop. The constructor registers the scenes,
 * makes one mouse, keyboard and touchscreen the current devices, resets Time.timeScale to 1 and
 * loads the requested scene. The input helpers set device state and then run whole frames through
 * PlayerLoop.RunFrame, so scripts see presses and releases as changes from one frame to the next.
 * Click, Drag, Pinch and Hold release and then run one more frame. The read-side properties expose
 * what GUI and Graphics recorded during the last frame run, and Show turns them into text,
 * together with the scene name and camera position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace LANDANIX.Example
{
    /// <summary>
    /// La part d'Unity : installe les périphériques, charge une scène, fait tourner des images
    /// de 1/30 s et règle les entrées que les scripts lisent ; relit l'interface et les dessins
    /// de la dernière image.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Every frame advances by this fixed step, so 30 frames make one second of game time.
        /// </summary>
        public const float FrameStep = 1f / 30f;

        private readonly Mouse _mouse = new Mouse();
        private readonly Keyboard _keyboard = new Keyboard();
        private readonly Touchscreen _touchscreen = new Touchscreen();

        public Host(string scene)
        {
            Scenes.Register();
            Mouse.current = _mouse;
            // The mouse is also the current Pointer, which GUI.Button reads to decide whether it
            // was clicked.
            Pointer.current = _mouse;
            Keyboard.current = _keyboard;
            Touchscreen.current = _touchscreen;
            Time.timeScale = 1f;
            SceneManager.LoadScene(scene);
            SceneManager.LoadPending();
        }

        public string Scene => SceneManager.GetActiveScene().name;
        public IReadOnlyList<string> Labels => GUI.Labels;
        public IReadOnlyList<(Rect Rect, string Text, bool Enabled)> Buttons => GUI.Buttons;
        public IReadOnlyList<(string Mesh, string Material, int Instances)> DrawCalls => Graphics.Calls;
        public Vector3 CameraPosition => UnityEngine.Object.FindObjectOfType<Camera>().transform.position;

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) PlayerLoop.RunFrame(FrameStep);
        }

        /// <summary>Pointeur en pixels, origine en bas à gauche.</summary>
        public void Point(float x, float y) { _mouse.position.Set(new Vector2(x, y)); }

        public void Press(bool pressed) { _mouse.press.Set(pressed); }

        /// <summary>
        /// The press and the release get separate frames, because a GUI button only answers in the
        /// frame where the press goes from held to released.
        /// </summary>
        public void Click(float x, float y)
        {
            Point(x, y);
            Press(true);
            Frames(1);
            Press(false);
            Frames(1);
        }

        public void Drag(float x1, float y1, float x2, float y2)
        {
            Point(x1, y1);
            Press(true);
            Frames(1);
            // Ten moves follow the press frame, 12 frames in all; from (0, 0) to (100, 50) the
            // first step puts the pointer at (10, 5) and the tenth lands exactly on (100, 50).
            for (int i = 1; i <= 10; i++)
            {
                Point(x1 + (x2 - x1) * i / 10f, y1 + (y2 - y1) * i / 10f);
                Frames(1);
            }
            Press(false);
            Frames(1);
        }

        public void Scroll(float dy)
        {
            _mouse.scroll.Set(new Vector2(0f, dy));
            Frames(1);
            // The scroll delta lasts one frame, so the next frame run reads no scroll.
            _mouse.scroll.Set(Vector2.zero);
        }

        /// <summary>Deux doigts de part et d'autre du centre, écartés de <paramref name="from"/> à <paramref name="to"/> pixels en 10 images.</summary>
        public void Pinch(float from, float to)
        {
            var centre = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            for (int i = 0; i <= 10; i++)
            {
                // Half the finger gap is interpolated over 11 frames: from 100 to 300 it goes 50,
                // 60, … 150, so the fingers start 100 and end 300 pixels apart.
                float half = (from + (to - from) * i / 10f) * 0.5f;
                SetTouch(0, new Vector2(centre.x - half, centre.y), true);
                SetTouch(1, new Vector2(centre.x + half, centre.y), true);
                Frames(1);
            }
            SetTouch(0, centre, false);
            SetTouch(1, centre, false);
            Frames(1);
        }

        public void Key(string name) { Hold(name, 1); }

        public void Hold(string name, int frames)
        {
            KeyControl key = KeyOf(name);
            key.Set(true);
            // With frames at 0 or less, no frame runs while the key is down, so scripts never see
            // it pressed.
            Frames(frames);
            key.Set(false);
            Frames(1);
        }

        /// <summary>
        /// Clique au centre du dernier bouton dessiné dont le texte commence par <paramref name="text"/>,
        /// puis fait tourner une image : l'effet du bouton, pris après les libellés, s'y voit.
        /// </summary>
        public void Button(string text)
        {
            // Buttons holds the tuples from the last frame run. With no match, LastOrDefault gives
            // the default tuple, whose Text is null. An empty prefix matches every button and
            // picks the last one.
            var found = Buttons.LastOrDefault(b => b.Text.StartsWith(text, StringComparison.Ordinal));
            if (found.Text == null) throw new ArgumentException($"Aucun bouton ne commence par « {text} ».");
            // Moves the rectangle's centre from GUI coordinates (top-left origin) to pointer
            // pixels (bottom-left origin). On a screen 600 pixels high, a rectangle at y 100 with
            // height 40 has its centre at GUI y 120, so the pointer goes to y 480.
            Click(found.Rect.x + found.Rect.width * 0.5f, Screen.height - (found.Rect.y + found.Rect.height * 0.5f));
            Frames(1);
        }

        public string Show()
        {
            var text = new StringBuilder();
            text.AppendLine("Scène : " + Scene);
            foreach (var label in Labels) text.AppendLine("Libellé : " + label.Replace("\n", "\n          "));
            foreach (var (_, caption, enabled) in Buttons)
                text.AppendLine("Bouton : " + caption.Replace("\n", " · ") + (enabled ? "" : " [off]"));
            foreach (var (mesh, material, instances) in DrawCalls)
                text.AppendLine($"Dessin : {mesh} / {material} ×{instances}");
            Vector3 camera = CameraPosition;
            // Invariant culture keeps '.' as the decimal mark whatever the machine's locale.
            text.Append(FormattableString.Invariant($"Caméra : ({camera.x:F2}, {camera.y:F2}, {camera.z:F2})"));
            return text.ToString();
        }

        private void SetTouch(int index, Vector2 position, bool pressed)
        {
            _touchscreen.touches[index].position.Set(position);
            _touchscreen.touches[index].press.Set(pressed);
        }

        private KeyControl KeyOf(string name)
        {
            // The property name is built from the argument, so 'escape' finds escapeKey and
            // 'digit1' finds digit1Key. The lookup is case-sensitive and only finds keys that
            // Keyboard declares.
            var property = typeof(Keyboard).GetProperty(name + "Key");
            if (property == null) throw new ArgumentException($"Touche inconnue : {name}.");
            return (KeyControl)property.GetValue(_keyboard);
        }
    }
}
