/*
 * Keeps an orthographic camera centred on a target transform in x and y while leaving its own z
 * unchanged. Zoom is the orthographic size: scrolling while the zoom modifier is held writes a new
 * value to UISettings.GameZoom, which is then clamped between minZoom and maxZoom each frame.
 * SetTarget moves the camera at once, and LateUpdate keeps it on the target after other updates
 * have run.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace UOClone.Client
{
    [RequireComponent(typeof(Camera))]
    public sealed class CameraFollow : MonoBehaviour
    {
        public float minZoom = 100f;
        public float maxZoom = 1200f;
        public float smoothing = 50f;

        private Camera _cam;
        private Transform _target;

        private void Awake()
        {
            _cam = GetComponent<Camera>();
            _cam.transparencySortMode = TransparencySortMode.Orthographic;
        }

        public void SetTarget(Transform target)
        {
            _target = target;
            // Place the camera on the target now, not on the next LateUpdate.
            SnapNow();
        }

        private void SnapNow()
        {
            if (_target == null) return;
            var p = _target.position;
            transform.position = new Vector3(p.x, p.y, transform.position.z);
        }

        private void LateUpdate()
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                float scroll = mouse.scroll.ReadValue().y;
                if (scroll != 0f && KeyBindings.IsPressed(GameAction.ZoomModifier))
                {
                    // Each scroll step scales the current size by 10% whatever the scroll amount.
                    // For example, 600 becomes 540 on scroll up and 660 on scroll down.
                    UISettings.GameZoom.Value = Mathf.Clamp(_cam.orthographicSize * (1f - Mathf.Sign(scroll) * 0.1f), minZoom, maxZoom);
                }
            }
            // Clamping again here also limits a stored zoom value that lies outside the range.
            _cam.orthographicSize = Mathf.Clamp(UISettings.GameZoom.Value, minZoom, maxZoom);
            // No lag, no smoothing — the camera sits exactly on the target. Position only.
            if (_target == null) return;
            var p = _target.position;
            transform.position = new Vector3(p.x, p.y, transform.position.z);
        }
    }
}
