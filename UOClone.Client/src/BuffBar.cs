/*
 * Shows the player's active buffs as a draggable row of icons, each with a countdown under it.
 * Server messages replace the whole list, and the client only counts down locally from each
 * entry's end time. Bind attaches the message handler once a client connection is active and
 * clears the list when it drops. Draw runs on each GUI event to lay out the panel, handle dragging
 * and draw icons, timers and a hover tooltip. Covers repeats Draw's width, height and
 * default-position maths so that other code can test whether a point lies on the panel.
 */
using UnityEngine;
using UOClone.Shared;
using Mirror;
using System.Collections.Generic;
using UOClone.Server;

namespace UOClone.Client
{
    /// <summary>Server-authoritative buff bar. The icons are status gumps and the durations come
    /// from the server, so the client only counts down. Client GUI panel: draggable, persisted,
    /// presentation-only.</summary>
    public static class BuffBar
    {
        /// <summary>
        /// Icon and Pad set each cell's size and spacing, and TimerRow is the strip below the icons
        /// that holds the countdown text.
        /// </summary>
        private const float Icon = 30f, Pad = 3f, TimerRow = 16f;

        /// <summary>
        /// One displayed buff. EndsAt is an absolute Time.unscaledTime value, so the time left is
        /// found on each draw rather than stored.
        /// </summary>
        private struct Shown
        {
            public SpellEffect Effect;
            public string Name;
            public float EndsAt;
            public bool Sticky;
        }

        private static readonly List<Shown> _shown = new List<Shown>();
        /// <summary>
        /// Remembers whether the handler is registered, so Bind only acts when the connection state
        /// changes.
        /// </summary>
        private static bool _bound;
        private static Vector2 _dragOffset;
        /// <summary>
        /// Set by a left mouse-down on the panel and cleared on mouse-up. Draw also clears it while
        /// nothing is shown.
        /// </summary>
        private static bool _dragging;

        /// <summary>Bind after the world loads (handlers exist only once the client is active).</summary>
        public static void Bind()
        {
            // Bind only acts when the connection state and _bound disagree, so calling it again
            // with no change does nothing.
            if (NetworkClient.active && !_bound)
            {
                NetworkClient.ReplaceHandler<BuffBarMsg>(OnBuffs);
                _bound = true;
            }
            else if (!NetworkClient.active && _bound)
            {
                _bound = false;   // a new world registers a fresh handler set
                _shown.Clear();
            }
        }

        private static void OnBuffs(BuffBarMsg msg)
        {
            // Each message is a full snapshot: the old list is dropped first, and a null buffs
            // array leaves the bar empty.
            _shown.Clear();
            if (msg.buffs == null)
            {
                return;
            }
            foreach (var b in msg.buffs)
            {
                _shown.Add(new Shown
                {
                    Effect = (SpellEffect)b.effect,
                    Name = b.name,
                    EndsAt = Time.unscaledTime + b.seconds,
                    Sticky = b.seconds <= 0.05f   // no ticking timer
                });
            }
        }

        /// <summary>effect → status gump (30012 + offset).</summary>
        private static int GumpFor(SpellEffect e)
        {
            switch (e)
            {
                case SpellEffect.BuffDex: return 30012 + 43;
                case SpellEffect.BuffInt: return 30012 + 0;
                case SpellEffect.NightSight: return 30012 + 11;
                case SpellEffect.ArchProtection: return 30012 + 6;
                case SpellEffect.Protection: return 30012 + 9;
                case SpellEffect.CurseAll: return 30012 + 22;
                case SpellEffect.BlessAll: return 30012 + 12;
                case SpellEffect.DebuffStr: return 30012 + 38;
                case SpellEffect.DebuffInt: return 30012 + 3;
                case SpellEffect.ReactiveArmor: return 30012 + 39;
                case SpellEffect.DebuffDex: return 30012 + 36;
                case SpellEffect.Paralyze: return 30012 + 31;
                case SpellEffect.Poison: return 30012 + 34;
                case SpellEffect.BuffStr: return 30012 + 28;
                // Effects not listed get 0. If no texture comes back for an id, Draw falls back to
                // a plain cell labelled with the first two letters of the name.
                default: return 0;   // no icon — labelled fallback below
            }
        }

        private static string ShortLabel(string name) =>
            string.IsNullOrEmpty(name) ? "??" : name.Substring(0, Mathf.Min(2, name.Length));

        /// <summary>
        /// Values of one minute or more print as m:ss and shorter ones as whole seconds, for
        /// example 125 s gives "2:05" and 59.9 s gives "59".
        /// </summary>
        private static string Countdown(float seconds) =>
            seconds >= 60f ? $"{(int)(seconds / 60f)}:{(int)(seconds % 60f):00}"
                           : ((int)seconds).ToString();

        public static void Draw(Event e)
        {
            if (_shown.Count == 0 || !NetworkClient.active)
            {
                _dragging = false;
                return;
            }
            Vector2 screen = UISettings.ScaledScreen;
            Vector2 pos = UISettings.BuffBarPos;
            // For example, three buffs give w = 3 × 33 + 3 = 102 and h = 30 + 3 + 16 = 49.
            float w = _shown.Count * (Icon + Pad) + Pad,
                  h = Icon + Pad + TimerRow;
            // A negative x is the "no saved position" marker set by ResetPosition. On a 1280-wide
            // screen with three buffs the panel is placed at x = 640 − 51 = 589, y = 96.
            if (pos.x < 0f)
            {
                pos = new Vector2(screen.x / 2f - w / 2f, 96f);   // first show: centred
            }
            // Clamping only affects this frame's drawing. The stored position is left unchanged
            // until the user drags.
            pos.x = Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, screen.x - w));
            pos.y = Mathf.Clamp(pos.y, 0f, Mathf.Max(0f, screen.y - h));

            Rect panel = new Rect(pos.x, pos.y, w, h);
            if (e.type == EventType.MouseDown && e.button == 0 && panel.Contains(e.mousePosition))
            {
                _dragging = true;
                // The offset is taken against the clamped position, so the panel keeps the same
                // grip point under the cursor while dragging.
                _dragOffset = e.mousePosition - pos;
                e.Use();
            }
            else if (_dragging && e.type == EventType.MouseDrag)
            {
                // The new position is saved straight to the settings and is read back on the next
                // call.
                UISettings.BuffBarPos = e.mousePosition - _dragOffset;
                e.Use();
            }
            else if (_dragging && e.type == EventType.MouseUp)
            {
                _dragging = false;
                e.Use();
            }

            GuiWindows.Fill(panel, new Color(0.10f, 0.09f, 0.08f, 0.72f));
            GuiWindows.Outline(panel, new Color(0.55f, 0.48f, 0.32f, 0.9f), 1f);

            string tipName = null;
            float tipSeconds = 0;
            for (int i = 0; i < _shown.Count; i++)
            {
                var b = _shown[i];
                float left = b.EndsAt - Time.unscaledTime;
                // Expired entries are skipped but keep their slot, because the cell x comes from
                // the index and the panel width counts every entry.
                if (!b.Sticky && left <= 0f)
                {
                    continue;   // expired
                }
                Rect cell = new Rect(panel.x + Pad + i * (Icon + Pad), panel.y + Pad, Icon, Icon);
                // The texture lookup needs the map renderer. Without it every buff uses the
                // fallback cell.
                Texture2D tex = MapRenderer.Instance != null ? MapRenderer.Instance.GetGump(GumpFor(b.Effect)) : null;
                if (tex != null)
                {
                    GUI.DrawTexture(cell, tex, ScaleMode.ScaleToFit);
                }
                else
                {
                    GuiWindows.Fill(cell, new Color(0.26f, 0.22f, 0.16f));
                    GuiWindows.Outline(cell, new Color(0.62f, 0.54f, 0.36f), 1f);
                    GUI.Label(cell, ShortLabel(b.Name));
                }
                string timer = b.Sticky ? "•" : Countdown(left);
                GUI.Label(GuiWindows.TextFits(new Rect(cell.x - Pad, cell.yMax, Icon + Pad * 2, 14f),
                    GUI.skin.label, timer), timer);
                if (cell.Contains(e.mousePosition))
                {
                    tipName = b.Name;
                    // A time of -1 marks a buff with no end, so the tooltip shows only its name.
                    tipSeconds = b.Sticky ? -1f : left;
                }
            }
            if (tipName != null)
            {
                GuiTooltip.Draw(tipSeconds < 0 ? tipName : $"{tipName} — {Countdown(tipSeconds)}", e.mousePosition);
            }
        }

        /// <summary>Back to the default position.</summary>
        public static void ResetPosition() => UISettings.BuffBarPos = new Vector2(-1f, -1f);

        /// <summary>True if <paramref name="guiPoint"/> (GUI space, top-left origin) hits the panel —
        /// the click-through guard's exemption list.</summary>
        public static bool Covers(Vector2 guiPoint)
        {
            // Uses the same sizing and default placement as Draw so that hit tests line up with
            // the drawn panel.
            if (_shown.Count == 0)
            {
                return false;
            }
            Vector2 screen = UISettings.ScaledScreen;
            Vector2 pos = UISettings.BuffBarPos;
            float w = _shown.Count * (Icon + Pad) + Pad, h = Icon + Pad + TimerRow;
            if (pos.x < 0f)
            {
                pos = new Vector2(screen.x / 2f - w / 2f, 96f);
            }
            return new Rect(pos.x, pos.y, w, h).Contains(guiPoint);
        }
    }
}
