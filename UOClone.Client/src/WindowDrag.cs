using UnityEngine;

namespace UOClone.Client
{
    /// Title-bar dragging shared by every immediate-mode window.
    ///
    /// Begin records where on the window the pointer grabbed it; while active, Apply moves the
    /// window so that grab point stays under the mouse, and End stops the drag.
    public sealed class WindowDrag
    {
        public bool Active { get; private set; }

        /// Serial of the window being dragged, so only that window's Apply moves it.
        private uint _serial;
        private Vector2 _grabOffset;

        public uint Serial => _serial;

        public void Begin(uint serial, Vector2 mouse, Vector2 windowPos)
        {
            Active = true;
            _serial = serial;
            // Stored as an offset, so the window keeps the same grab point under the cursor rather
            // than jumping its corner to it.
            _grabOffset = mouse - windowPos;
        }

        public void End()
        {
            // Serial and offset are kept; Apply ignores them until the next Begin.
            Active = false;
        }

        /// Moves rect to mouse - grabOffset. Returns true only while this serial's drag is
        /// active.
        public bool Apply(uint serial, ref Rect rect, Vector2 mouse)
        {
            if (!Active || _serial != serial)
            {
                return false;
            }
            // Position only; size and clamping are left to the caller.
            rect.position = mouse - _grabOffset;
            return true;
        }
    }
}
