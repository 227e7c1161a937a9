/*
 * Draws speech as fading text above each speaking mobile. Show appends a timed bubble to a static
 * list, and the registered "overhead" layer's draw pass expires old bubbles. The same pass
 * projects each speaker's label point into GUI space and stacks that speaker's lines upward.
 * Bubbles are walked newest first, so the newest line sits lowest with older ones above it, and
 * each line is also pushed above any overlapping nameplate rectangle. Disabling the component
 * clears the list.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UOClone.Server;

namespace UOClone.Client
{
    /// <summary>
    /// Speech renders over the speaker in the world, not only in the journal.
    /// Lines fade out after a few seconds and stack upward per mobile.
    /// World-space like NameLabels/HealthBars; pixel group, WorldToScreenPoint.
    /// </summary>
    public sealed class OverheadChat : MonoBehaviour
    {
        private sealed class Bubble
        {
/// <summary>
/// Until is an unscaled-time deadline, so a changed Time.timeScale doesn't stretch how long speech
/// stays up.
/// </summary>
public uint NetId; public string Text; public float Until;
        }
        private static readonly List<Bubble> Bubbles = new List<Bubble>();
        /// <summary>Linger time in seconds.</summary>
        private const float Seconds = 6f;

        /// <summary>Per-mobile cap, newest wins — bounds the layered stack.</summary>
        private const int MaxPerMobile = 4;

        /// <summary>Lift off the nameplate — one clear label-height between.</summary>
        private const float PlateClearance = 3f;
        private const float LineGap = 2f;
/// <summary>
/// Measured only for its line height, which sets the fixed offset above the nameplate.
/// </summary>
private static readonly GUIContent OneLine = new GUIContent("W");
private GUIStyle _style;

        public static void Show(uint netId, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            Bubbles.Add(new Bubble { NetId = netId, Text = text, Until = Time.unscaledTime + Seconds });
            // fold the oldest out when one mobile is shouting repeatedly
            var n = 0;
            // Counts from the newest end, so once this speaker has four entries every older one is
            // removed; a fifth line drops the oldest.
            for (var i = Bubbles.Count - 1; i >= 0; i--)
                if (Bubbles[i].NetId == netId && ++n > MaxPerMobile)
                    Bubbles.RemoveAt(i);
        }

        private void Awake()
        {
            useGUILayout = false;
            // The hit test always returns false, so overhead text never blocks clicks.
            GuiWindows.RegisterLayer("overhead", _ => false, DrawLayer,
                true, false);
        }

        private void OnDestroy() => GuiWindows.UnregisterLayer("overhead");

        private int _guiDragFrame = -1;
public void DrawLayer()
        {
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame))
                return;
            UISettings.BeginScaledGui();
            if (Bubbles.Count == 0 || Camera.main == null || !NetworkClient.active)
                return;
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = true
                };
            // Expiry happens only here, while drawing. Walking backwards keeps RemoveAt from
            // skipping entries.
            for (var i = Bubbles.Count - 1; i >= 0; i--)
                if (Time.unscaledTime >= Bubbles[i].Until)
                    Bubbles.RemoveAt(i);
            // Half a line plus one pixel; together with PlateClearance it places the first line
            // above the nameplate.
            var halfLinePlusOne = _style.CalcSize(OneLine).y / 2f + 1f;
            // lines for the same mobile stack upward instead of drawing
            // through each other
            var stack = new Dictionary<uint, float>();
            for (var i = Bubbles.Count - 1; i >= 0; i--)
            {
                var b = Bubbles[i];
                if (!NetworkClient.spawned.TryGetValue(b.NetId, out var id) || id == null)
                    continue;
                var view = id.GetComponent<MobileView>();
                if (view == null || view.StoreyHidden)
                    continue;
                // The anchor is LabelTop + 8 above the mobile's origin. A negative sp.z means the
                // point is behind the camera.
                var foot = view.transform.position + new Vector3(0f, view.LabelTop + 8f, 0f);
                var sp = Camera.main.WorldToScreenPoint(foot);
                if (sp.z < 0)
                    continue;
                var g = UISettings.ToGui(new Vector2(sp.x, sp.y));
                var content = new GUIContent(b.Text);
                var size = _style.CalcSize(content);
                // Lines wider than a fifth of the scaled screen wrap at that width and grow
                // taller: on a 1280-wide screen they wrap at 256 px.
                var maxW = UISettings.ScaledScreen.x / 5f;
                if (size.x > maxW)
                    size = new Vector2(maxW, _style.CalcHeight(content, maxW));
                // A mobile's first (newest) line sits just above its plate. Each older line starts
                // above the previous line's top, less LineGap.
                float bottom = stack.TryGetValue(b.NetId, out var s)
                    ? s
                    : g.y - halfLinePlusOne - PlateClearance;
                var rect = new Rect(g.x - size.x / 2f, bottom - size.y, size.x, size.y);
                // lift wholesale above any overlapping placed label
                var lifted = true;
                // Repeats until a full pass finds no overlap, because lifting over one plate can
                // land the line on another. Each lift moves the rect upward.
                while (lifted)
                {
                    lifted = false;
                    foreach (var other in NameLabels.PlacedPlates)
                        if (rect.Overlaps(other))
                        {
                            rect.y = other.yMin - rect.height - 1f;
                            lifted = true;
                        }
                }
                stack[b.NetId] = rect.yMin - LineGap;
                // Alpha stays full until the last 1.5 s, then falls linearly: 0.75 s before expiry
                // it is 0.5.
                var fade = Mathf.Clamp01((b.Until - Time.unscaledTime) / 1.5f);
                var tint = _style.normal.textColor;
                // Draws a shadow copy one pixel down-right, then the text, then restores the
                // original colour, since one style is shared by all bubbles.
                Tint(new Color(0, 0, 0, 0.8f * fade));
                GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), content, _style);
                Tint(new Color(0.98f, 0.98f, 0.92f, fade));
                GUI.Label(rect, content, _style);
                Tint(tint);
            }
        }

        private void Tint(Color c)
        {
            _style.normal.textColor = UISettings.TextColor(c);
            _style.hover.textColor = UISettings.TextColor(c);
            _style.active.textColor = UISettings.TextColor(c);
            _style.focused.textColor = UISettings.TextColor(c);
        }

        // bubbles die with the session — they belong to this shard's world
        private void OnDisable() => Bubbles.Clear();
    }
}
