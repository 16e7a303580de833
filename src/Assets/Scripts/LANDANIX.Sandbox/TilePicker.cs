/*
 * Finds the planet tile under the pointer by intersecting the camera ray with the planet's sphere,
 * then recolours tiles to show hover and selection. Both are kept as tile indices with -1 for
 * none, and the selected colour takes precedence over the hover colour. A release selects a tile
 * only when the orbit rig reports a drag no longer than the tap threshold. OnGUI prints the tile
 * count, a smoothed frame rate and the neighbours of the tile on show.
 */
using LANDANIX.Core.Geometry;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LANDANIX.Sandbox
{
    /// <summary>Raycasts against the sphere and lights up the tile the camera points at.</summary>
    public sealed class TilePicker : MonoBehaviour
    {
        [Header("Couleurs d'état")]
        [SerializeField] private Color _hoverColor = new Color(0.85f, 0.85f, 0.6f);
        [SerializeField] private Color _selectedColor = new Color(1f, 0.85f, 0.3f);
        [Header("Toucher")]
        [Tooltip("Au-delà de ce déplacement en pixels, l'appui est un glissement de caméra, pas un tap.")]
        [SerializeField] private float _tapThresholdPixels = 12f;
        [SerializeField] private SandboxPlanet _planet;
        [SerializeField] private Camera _camera;
        [SerializeField] private OrbitCameraRig _rig;

        /// <summary>
        /// Repaint compares tiles against these indices to choose a colour, so they must be updated
        /// before repainting.
        /// </summary>
        private int _hovered = -1;
        private int _selected = -1;
        private float _frameTimeAverage;

        private void Update()
        {
            if (_planet == null || _planet.Grid == null || _camera == null)
            {
                return;
            }
            // Exponential moving average that gives each new frame 5% weight: from 0.020 s, a
            // 0.010 s frame makes it 0.0195 s.
            _frameTimeAverage = Mathf.Lerp(_frameTimeAverage, Time.unscaledDeltaTime, 0.05f);

            Pointer pointer = Pointer.current;
            if (pointer == null)
            {
                return;
            }
            Vector2 screenPosition = pointer.position.ReadValue();

            // Hover follows the cursor on desktop; pausing it also keeps a click from re-picking.
            if (Mouse.current != null && !(_rig != null && _rig.IsDragging))
            {
                SetHovered(TryPick(screenPosition, out int hovered) ? hovered : -1);
            }

            // A selection is only made on the frame the press is released.
            if (!pointer.press.wasReleasedThisFrame)
            {
                return;
            }
            // Finger/mouse moved too far: that was a drag, not a selection.
            if (_rig != null && _rig.DragPixels > _tapThresholdPixels)
            {
                return;
            }
            if (TryPick(screenPosition, out int selected))
            {
                Select(selected);
            }
        }

        /// <summary>
        /// Returns false with -1 when the ray misses the sphere or the sphere is not in front of
        /// the ray origin; otherwise returns the index of the tile the grid finds for the hit
        /// direction.
        /// </summary>
        private bool TryPick(Vector2 screenPosition, out int tileIndex)
        {
            tileIndex = -1;
            Ray ray = _camera.ScreenPointToRay(screenPosition);

            // Ray/sphere intersection, since the planet has no collider of its own.
            // Solving in world space and converting keeps this working if the planet is ever moved.
            Vector3 centre = _planet.transform.position;
            float radius = _planet.Radius;
            Vector3 originToCentre = ray.origin - centre;
            // Solves t² + 2bt + c = 0 with a = 1, which holds because ScreenPointToRay returns a
            // unit direction. For an origin 10 units from the centre looking straight at it with
            // radius 5: b = -10, c = 75, discriminant 25, distance 5.
            float b = Vector3.Dot(originToCentre, ray.direction);
            float c = Vector3.Dot(originToCentre, originToCentre) - (radius * radius);
            float discriminant = (b * b) - c;
            if (discriminant < 0f)
            {
                return false;
            }
            // Nearer root; it is negative when the origin is inside the sphere or the sphere lies
            // behind the camera, and both cases count as a miss.
            float distance = -b - Mathf.Sqrt(discriminant);
            if (distance < 0f)
            {
                return false;
            }

            // The hit offset from the centre is turned into the planet's local frame and
            // normalised, so the grid lookup gets a unit direction however the planet is rotated.
            Vector3 local = _planet.transform.InverseTransformDirection((ray.origin + (ray.direction * distance)) - centre).normalized;
            tileIndex = _planet.Grid.FindTile(new Vec3(local.x, local.y, local.z)).Index;
            return true;
        }

        /// <summary>
        /// Skips unchanged tiles so colours are not rewritten every frame. The old tile is
        /// repainted after _hovered changes, so it falls back to its selected or base colour.
        /// </summary>
        private void SetHovered(int tile)
        {
            if (tile == _hovered)
            {
                return;
            }
            int previous = _hovered;
            _hovered = tile;
            if (previous >= 0)
            {
                Repaint(previous);
            }
            if (_hovered >= 0 && _hovered != _selected)
            {
                _planet.SetTileColor(_hovered, _hoverColor);
            }
        }

        /// <summary>
        /// Re-selecting the current tile skips repainting the previous one but still writes the
        /// selected colour.
        /// </summary>
        private void Select(int tile)
        {
            int previous = _selected;
            _selected = tile;
            if (previous >= 0 && previous != tile)
            {
                Repaint(previous);
            }
            _planet.SetTileColor(_selected, _selectedColor);
        }

        /// <summary>
        /// Priority is selected, then hovered, then the planet's default colour.
        /// </summary>
        private void Repaint(int tile)
        {
            if (tile == _selected)
            {
                _planet.SetTileColor(tile, _selectedColor);
            }
            else if (tile == _hovered)
            {
                _planet.SetTileColor(tile, _hoverColor);
            }
            else
            {
                _planet.ResetTileColor(tile);
            }
        }

        private void OnGUI()
        {
            if (_planet == null || _planet.Grid == null)
            {
                return;
            }

            GUIStyle style = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(Screen.height * 0.022f),
                normal = { textColor = Color.white },
            };
            // An average of 0.020 s shows 50 ips and 20.0 ms; the zero check avoids dividing by
            // zero before any frame is averaged.
            float fps = _frameTimeAverage > 0f ? 1f / _frameTimeAverage : 0f;
            int display = _selected >= 0 ? _selected : _hovered;
            string text = $"Tuiles : {_planet.TileCount}    {fps:F0} ips    {(_frameTimeAverage * 1000f):F1} ms\n";
            if (display >= 0)
            {
                Tile tile = _planet.Grid.Tiles[display];
                text += $"Tuile {tile.Index} — {(tile.IsPentagon ? "PENTAGONE" : "hexagone")}\n";
                text += "Voisines : " + string.Join(", ", tile.Neighbours);
            }
            else
            {
                text += "Glisser pour tourner · molette ou pincement pour zoomer · cliquer pour sélectionner";
            }
            GUI.Label(new Rect(16f, 16f, Screen.width - 32f, Screen.height * 0.25f), text, style);
        }
    }
}
