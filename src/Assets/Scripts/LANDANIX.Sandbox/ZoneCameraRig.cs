/*
 * Places a camera in orbit around a ground-level pivot, rebuilding its pose every frame from yaw,
 * pitch and distance. Update first reads pinch, wheel and drag input, then either eases the pivot
 * toward a follow point or applies keyboard panning, and finally eases the distance toward the
 * zoom target and positions the camera. Wheel and pinch only change _targetDistance, while
 * dragging writes yaw and pitch directly. DragPixels and IsDragging expose the current press to
 * other components.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace LANDANIX.Sandbox
{
    /// <summary>
    /// Top-down camera for a zone: drag to rotate, wheel or pinch to zoom, arrows/WASD to pan.
    ///
    /// Driven by the new Input System. Touch reuses the same pitch/distance state with a
    /// different input mapping rather than a separate control scheme.
    /// </summary>
    public sealed class ZoneCameraRig : MonoBehaviour
    {
        [Header("Cadrage")]
        [SerializeField] private Vector3 _pivot = Vector3.zero;
        [SerializeField] private float _distance = 70f;
        [SerializeField] private float _minDistance = 12f;
        [SerializeField] private float _maxDistance = 160f;
        [SerializeField] private float _minPitch = 18f;
        [SerializeField] private float _maxPitch = 82f;
        [Header("Sensibilités")]
        [SerializeField] private float _degreesPerScreenHeight = 200f;
        [SerializeField] private float _panSpeed = 40f;
        [SerializeField] private float _wheelSensitivity = 5f;
        [SerializeField] private float _pinchSensitivity = 0.12f;
        [SerializeField] private float _zoomSmoothing = 10f;
        [SerializeField] private float _panLimit = 90f;
        [Header("Suivi")]
        [SerializeField] private float _followSmoothing = 8f;
        private float _yaw = 35f;
        private float _pitch = 45f;
        /// <summary>
        /// Null means free keyboard panning; when set, only its x and z are used, which keeps the
        /// pivot at ground level.
        /// </summary>
        private Vector3? _followPoint;
        /// <summary>
        /// Zoom target changed by the wheel and pinch; _distance eases toward it. Awake initialises
        /// it from _distance.
        /// </summary>
        private float _targetDistance;
        private Vector2 _lastPointerPosition;
        /// <summary>
        /// Zero means no pinch is in progress, so the first two-finger frame only records a
        /// baseline and does not jump the zoom.
        /// </summary>
        private float _lastPinchDistance;
        private bool _dragging;

        /// <summary>How far the current press has travelled in screen pixels.</summary>
        public float DragPixels { get; private set; }

        public bool IsDragging { get; private set; }

        /// <summary>
        /// Pivots the camera on a world point (or <c>null</c> to resume free panning); pitch, yaw
        /// and zoom stay under the player's control either way.
        /// </summary>
        public void SetFollowPoint(Vector3? point)
        {
            _followPoint = point;
        }

        private void Awake()
        {
            _targetDistance = _distance;
        }

        private void Update()
        {
            HandlePinch();
            HandleWheel();
            HandleDrag();
            // Keyboard panning is disabled while the camera follows a point.
            if (_followPoint.HasValue)
            {
                Vector3 followTarget = new Vector3(_followPoint.Value.x, 0f, _followPoint.Value.z);
                // 1 - exp(-k·dt) makes the easing independent of frame rate: with k = 8 and dt =
                // 0.016, about 12% of the remaining gap closes each frame.
                _pivot = Vector3.Lerp(_pivot, followTarget, 1f - Mathf.Exp(-_followSmoothing * Time.deltaTime));
            }
            else
            {
                HandlePan(Time.deltaTime);
            }

            // With smoothing 10 and dt 0.016, about 15% of the gap to the target distance closes
            // per frame.
            _distance = Mathf.Lerp(_distance, _targetDistance, 1f - Mathf.Exp(-_zoomSmoothing * Time.deltaTime));
            Quaternion orientation = Quaternion.Euler(_pitch, _yaw, 0f);
            // Rotating the offset (0, 0, -distance) puts the camera behind the pivot along its own
            // view axis, so it always faces the pivot; a positive pitch lifts it above.
            transform.SetPositionAndRotation(_pivot + (orientation * new Vector3(0f, 0f, -_distance)), orientation);
        }

        private void HandleDrag()
        {
            Pointer pointer = Pointer.current;
            // A second finger is a pinch, not a rotation; stop dragging rather than letting the
            // two fingers fight over the camera.
            if (pointer == null || TouchCount() >= 2)
            {
                _dragging = false;
                return;
            }
            Vector2 position = pointer.position.ReadValue();
            // A new press resets DragPixels and records the start position, so its first frame
            // causes no rotation.
            if (pointer.press.wasPressedThisFrame)
            {
                _dragging = true;
                IsDragging = true;
                DragPixels = 0f;
                _lastPointerPosition = position;
                return;
            }
            else if (!pointer.press.isPressed)
            {
                _dragging = false;
                IsDragging = false;
                return;
            }
            if (!_dragging)
            {
                return;
            }
            Vector2 delta = position - _lastPointerPosition;
            _lastPointerPosition = position;
            // Sums the path length rather than the net displacement, so moving away and back still
            // counts as a drag.
            DragPixels += delta.magnitude;

            // With the default 200 on a 1080-pixel-high screen, one pixel is about 0.185 degrees,
            // so a half-screen drag turns 100 degrees. Max(1, …) guards against a zero height.
            float degreesPerPixel = _degreesPerScreenHeight / Mathf.Max(1, Screen.height);
            _yaw += delta.x * degreesPerPixel;
            // Dragging upward lowers the pitch; by default the clamp keeps it between 18 and 82
            // degrees.
            _pitch = Mathf.Clamp(_pitch - (delta.y * degreesPerPixel), _minPitch, _maxPitch);
        }

        private void HandlePan(float deltaTime)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }
            Vector2 direction = Vector2.zero;
            if (keyboard.leftArrowKey.isPressed || keyboard.aKey.isPressed)
            {
                direction.x -= 1f;
            }
            if (keyboard.rightArrowKey.isPressed || keyboard.dKey.isPressed)
            {
                direction.x += 1f;
            }
            if (keyboard.upArrowKey.isPressed || keyboard.wKey.isPressed)
            {
                direction.y += 1f;
            }
            if (keyboard.downArrowKey.isPressed || keyboard.sKey.isPressed)
            {
                direction.y -= 1f;
            }
            if (direction == Vector2.zero)
            {
                return;
            }
            // Panning follows where the camera faces horizontally, not the raw world axes.
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            Vector3 right = Vector3.ProjectOnPlane(transform.right, Vector3.up).normalized;
            _pivot += ((right * direction.x) + (forward * direction.y)) * (_panSpeed * deltaTime);
            // Keeps the pivot on the ground plane and inside a square of ±_panLimit on x and z.
            _pivot = new Vector3(Mathf.Clamp(_pivot.x, -_panLimit, _panLimit), 0f, Mathf.Clamp(_pivot.z, -_panLimit, _panLimit));
        }

        private void HandleWheel()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                return;
            }
            float scroll = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) < 0.01f)
            {
                return;
            }
            // Only the sign of the scroll is used, so each wheel event moves the target by a fixed
            // 5 units; values under 0.01 count as no scroll.
            _targetDistance = Mathf.Clamp(_targetDistance - (Mathf.Sign(scroll) * _wheelSensitivity), _minDistance, _maxDistance);
        }

        private void HandlePinch()
        {
            Touchscreen touchscreen = Touchscreen.current;
            if (touchscreen == null || TouchCount() < 2)
            {
                _lastPinchDistance = 0f;
                return;
            }
            float distance = Vector2.Distance(touchscreen.touches[0].position.ReadValue(), touchscreen.touches[1].position.ReadValue());
            if (_lastPinchDistance > 0f)
            {
                // Spreading the fingers zooms in: going from 200 to 250 pixels apart lowers the
                // target by 50 × 0.12 = 6 units.
                _targetDistance = Mathf.Clamp(_targetDistance - ((distance - _lastPinchDistance) * _pinchSensitivity), _minDistance, _maxDistance);
            }
            _lastPinchDistance = distance;
        }

        /// <summary>
        /// Counts the touches that are currently pressed, not the touch slots; returns 0 when there
        /// is no touchscreen.
        /// </summary>
        private static int TouchCount()
        {
            Touchscreen touchscreen = Touchscreen.current;
            if (touchscreen == null)
            {
                return 0;
            }
            int count = 0;
            foreach (UnityEngine.InputSystem.Controls.TouchControl touch in touchscreen.touches)
            {
                if (touch.press.isPressed)
                {
                    count++;
                }
            }
            return count;
        }
    }
}
