using UnityEngine;

namespace UOClone.Client
{
    /// Modal confirmation for attacks that flag crimes: "Are you sure you
    /// want to attack?" in the player's own words. Skipped entirely when crime
    /// confirmation is turned off in the UI settings.
    ///
    /// Approvals are kept per key for a short grace window (see
    /// <see cref="Grant"/> and <see cref="Granted"/>). While the modal is open,
    /// further Asks are ignored, so any number of simultaneous verdicts ask
    /// once, not independently per attack.
    public static class CriminalConfirm
    {
        /// <summary>
        /// Null whenever the modal is closed; Answer resets it together with _onYes.
        /// </summary>
        static string _message;
        static System.Action _onYes;
        static Rect _rect;

        /// <summary>
        /// The modal is open exactly while a Yes callback is pending, so clearing _onYes in Answer
        /// is what closes it.
        /// </summary>
        public static bool Capturing => _onYes != null;
        public static bool Covers(Vector2 guiPoint) => Capturing && _rect.Contains(guiPoint);

        // Approvals keyed by target, each valid until its grace window runs
        // out. Never shared across keys: a grant on one target can't approve
        // a different one.
        static readonly System.Collections.Generic.Dictionary<uint, float> _granted = new();
        const float GraceSeconds = 10f;

        /// Was <paramref name="key"/> approved within the grace window?
        public static bool Granted(uint key)
            => _granted.TryGetValue(key, out float until) && Time.unscaledTime < until;

        /// Mark <paramref name="key"/> as approved for the next
        /// <see cref="GraceSeconds"/> seconds.
        public static void Grant(uint key)
            => _granted[key] = Time.unscaledTime + GraceSeconds;

        /// Open the modal unless crime confirmation is turned off (then
        /// [onYes] runs at once) or one is already open. Yes, or Enter, runs
        /// [onYes]; No, or Escape, does nothing.
        public static void Ask(string message, System.Action onYes)
        {
            // With confirmation off the action runs at once and no grant or modal state is
            // touched.
            if (!UISettings.ConfirmCriminalActions)
            {
                onYes();
                return;
            }
            // A second Ask while one is open is dropped with its callback, not queued, so that
            // action never runs.
            if (Capturing)
                return;
            ModalLayer.EnsureRegistered();
            _message = message;
            _onYes = onYes;
            var scaled = UISettings.ScaledScreen;
            // 340 by 104 box centred in scaled GUI space; on a 1280 by 720 scaled screen that is x
            // 470, y 300.
            _rect = new Rect(scaled.x / 2f - 170, scaled.y / 2f - 60, 340, 104);
        }

        static void Answer(bool yes)
        {
            // The callback is taken and cleared before it runs, so an Ask made from inside it can
            // open a new modal instead of being dropped.
            var action = _onYes;
            _onYes = null;
            _message = null;
            if (yes)
                action?.Invoke();
        }

        public static void Draw(Event e)
        {
            if (!Capturing)
                return;
            // Keys are handled before anything is drawn, and the event is used so nothing beneath
            // also acts on Enter or Escape.
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            {
                Answer(true);
                e.Use();
                return;
            }
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                Answer(false);
                e.Use();
                return;
            }

            var r = _rect;
            GuiWindows.Panel(r, new Color(0.13f, 0.12f, 0.1f), new Color(0.62f, 0.32f, 0.22f));
            GuiWindows.Fill(new Rect(r.x + 2, r.y + 2, r.width - 4, 22), new Color(0.32f, 0.18f, 0.14f));
            GUI.Label(new Rect(r.x + 10, r.y + 5, r.width - 20, 18), "Think twice");
            GUI.Label(new Rect(r.x + 12, r.y + 30, r.width - 24, 40), _message);

            if (GuiWindows.Button(new Rect(r.x + 44, r.yMax - 32, 110, 24), "Yes (Enter)", GUI.skin.button))
                Answer(true);
            if (GuiWindows.Button(new Rect(r.xMax - 154, r.yMax - 32, 110, 24), "No (Esc)", GUI.skin.button))
                Answer(false);
        }
    }
}
