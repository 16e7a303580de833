/*
 * Orbits this transform around a target from pointer, mouse-wheel and touch input read each frame
 * through the Input System. Update runs pinch, wheel and drag handling, then inertia, then eases
 * the distance and places the camera, so the pose is rebuilt from scratch every frame. Pinch and
 * wheel only move _targetDistance, while drag and inertia only change _yaw and _pitch. HandleDrag
 * stores an angular velocity that ApplyInertia consumes once IsDragging turns false. Two or more
 * pressed touches stop drag rotation, so a pinch zooms without spinning.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace LANDANIX.Sandbox
{
    /// <summary>
    /// Orbite une camera Unity autour d'une cible.
    /// La souris, le trackpad et l'ecran tactile passent par le systeme Input.
    /// </summary>
    public sealed class OrbitCameraRig : MonoBehaviour
    {
        [Header("Cible")]
        [SerializeField] private Transform _target;

        [Header("Distance")]
        [SerializeField] private float _distance = 26f;
        [SerializeField] private float _minDistance = 12.5f;
        [SerializeField] private float _maxDistance = 60f;
        [SerializeField] private float _zoomSmoothing = 10f;

        [Header("Rotation")]
        [Tooltip("Degrés de rotation pour un glissement d'une hauteur d'écran complète.")]
        [SerializeField] private float _degreesPerScreenHeight = 220f;
        [SerializeField] private float _pitchLimit = 85f;
        [SerializeField] private bool _invertDrag;

        [Header("Inertie")]
        [Tooltip("0 désactive l'inertie. Plus la valeur est haute, plus vite le glissement s'arrête.")]
        [SerializeField] private float _inertiaDamping = 6f;

        [Header("Zoom")]
        [SerializeField] private float _wheelSensitivity = 2.5f;
        [SerializeField] private float _pinchSensitivity = 0.05f;

        /// <summary>
        /// Angles are in degrees; yaw is never wrapped, pitch is always clamped to ±_pitchLimit.
        /// </summary>
        private float _yaw = 20f;
        private float _pitch = 18f;
        /// <summary>
        /// Zoom input moves this value, and Update eases _distance toward it.
        /// </summary>
        private float _targetDistance;

        private Vector2 _angularVelocity;
        private Vector2 _lastPointerPosition;
        /// <summary>
        /// Zero means there is no pinch baseline yet, so the first two-finger frame only records a
        /// distance.
        /// </summary>
        private float _lastPinchDistance;

        /// <summary>Distance parcourue par le glissement en cours, pour separer clic et rotation.</summary>
        public float DragPixels { get; private set; }
        public bool IsDragging { get; private set; }

        private void Awake()
        {
            _targetDistance = _distance;
        }

        private void Update()
        {
            HandlePinch();
            HandleWheel();
            HandleDrag();
            ApplyInertia();

            // The factor 1 - exp(-k·dt) keeps smoothing frame-rate independent: with k = 10 and dt
            // = 0.016, it closes about 14.8% of the remaining gap each frame.
            _distance = Mathf.Lerp(_distance, _targetDistance,
                1f - Mathf.Exp(-_zoomSmoothing * Time.deltaTime));
            ApplyTransform();
        }

        private void HandleDrag()
        {
            var pointer = Pointer.current;
            if (pointer == null)
            {
                IsDragging = false;
                return;
            }

            // Un geste a deux doigts ne doit pas tourner la camera.
            if (TouchCount() >= 2)
            {
                IsDragging = false;
                return;
            }

            var position = pointer.position.ReadValue();

            // The press frame only stores a baseline and cancels inertia, so the first delta is
            // not measured from a stale position.
            if (pointer.press.wasPressedThisFrame)
            {
                IsDragging = true;
                DragPixels = 0f;
                _lastPointerPosition = position;
                _angularVelocity = Vector2.zero;
                return;
            }
            if (pointer.press.wasReleasedThisFrame)
            {
                IsDragging = false;
                return;
            }
            if (!pointer.press.isPressed)
            {
                IsDragging = false;
                return;
            }

            var delta = position - _lastPointerPosition;
            _lastPointerPosition = position;
            DragPixels += delta.magnitude;

            // At 1080 pixels tall this gives 220 / 1080 ≈ 0.204 degrees per pixel; Max guards
            // against a zero height.
            float degreesPerPixel = _degreesPerScreenHeight / Mathf.Max(1, Screen.height);
            if (_invertDrag)
                degreesPerPixel = -degreesPerPixel;

            float yawChange = delta.x * degreesPerPixel;
            // Screen y grows upward, so the sign is flipped for pitch.
            float pitchChange = -delta.y * degreesPerPixel;

            _yaw += yawChange;
            _pitch = Mathf.Clamp(_pitch + pitchChange, -_pitchLimit, _pitchLimit);

            // The velocity is in degrees per second from this frame's change only, and the guard
            // avoids dividing by zero when time is paused.
            if (Time.deltaTime > 0f)
                _angularVelocity = new Vector2(yawChange, pitchChange) / Time.deltaTime;
        }

        private void ApplyInertia()
        {
            // Coasting never runs during a drag, and it stops once the speed is below 0.01 degrees
            // per second.
            if (IsDragging || _angularVelocity.sqrMagnitude < 0.0001f)
                return;

            _yaw += _angularVelocity.x * Time.deltaTime;
            _pitch = Mathf.Clamp(_pitch + _angularVelocity.y * Time.deltaTime, -_pitchLimit, _pitchLimit);
            // With damping 6, the velocity falls to about e^-6 ≈ 0.25% after one second.
            _angularVelocity *= Mathf.Exp(-_inertiaDamping * Time.deltaTime);
        }

        private void HandleWheel()
        {
            var mouse = Mouse.current;
            if (mouse == null)
                return;

            float wheel = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(wheel) < 0.01f)
                return;

            // Only the sign of the scroll matters: each notch up brings the camera 2.5 units
            // closer, within the distance limits.
            _targetDistance = Mathf.Clamp(_targetDistance - Mathf.Sign(wheel) * _wheelSensitivity,
                _minDistance, _maxDistance);
        }

        private void HandlePinch()
        {
            var touchscreen = Touchscreen.current;
            if (touchscreen == null || TouchCount() < 2)
            {
                _lastPinchDistance = 0f;
                return;
            }

            var a = touchscreen.touches[0].position.ReadValue();
            var b = touchscreen.touches[1].position.ReadValue();
            float distance = Vector2.Distance(a, b);

            if (_lastPinchDistance > 0f)
            {
                // If the fingers spread 40 pixels, the target distance drops by 40 × 0.05 = 2
                // units.
                float change = distance - _lastPinchDistance;
                // Ecarter les doigts rapproche la camera.
                _targetDistance = Mathf.Clamp(_targetDistance - change * _pinchSensitivity,
                    _minDistance, _maxDistance);
            }

            _lastPinchDistance = distance;
        }

        /// <summary>
        /// Counts touches that are currently pressed, and returns 0 when there is no touchscreen.
        /// </summary>
        private static int TouchCount()
        {
            var touchscreen = Touchscreen.current;
            if (touchscreen == null)
                return 0;

            int active = 0;
            foreach (var touch in touchscreen.touches)
            {
                if (touch.press.isPressed)
                    active++;
            }
            return active;
        }

        private void ApplyTransform()
        {
            var center = _target != null ? _target.position : Vector3.zero;
            var orientation = Quaternion.Euler(_pitch, _yaw, 0f);

            // The camera sits _distance along the rotated back axis, and with the same rotation it
            // faces the center.
            transform.position = center + orientation * new Vector3(0f, 0f, -_distance);
            transform.rotation = orientation;
        }
    }
}
