using UnityEngine;

namespace UOClone.Client
{
    public static class GuiTooltip
    {
        private static GUIStyle _style;
        private const float MaxLineWidth = 280f;

        /// Draws a small boxed tooltip directly beside the cursor.
        ///
        /// A null or empty string draws nothing rather than showing an empty box, and nothing
        /// is drawn while the pointer is covered by another window.
        public static void Draw(string text, Vector2 mouse, bool leftOfCursor = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            if (GuiWindows.PointerObscured)
            {
                return;
            }

            // Built once; font and colours are fixed after the first call.
            _style ??= UISettings.NoHover(new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.UpperLeft,
                wordWrap = true,
                padding = new RectOffset(6, 6, 4, 4),
                richText = false,
                normal = { textColor = UISettings.TextColor(new Color(0.96f, 0.94f, 0.82f)) }
            });

            GUIContent content = new GUIContent(text);
            // The 12px slack covers horizontal padding; long text is capped at 280px and wraps,
            // with CalcHeight giving the wrapped height.
            float width = Mathf.Min(_style.CalcSize(content).x + 12f, MaxLineWidth);
            float height = _style.CalcHeight(content, width) + 2f;
            // The box sits 12px above the cursor, offset 16px to the chosen side so it does not
            // hide the pointer.
            Rect rect = leftOfCursor
                ? new Rect(mouse.x - width - 16f, mouse.y - height - 12f, width, height)
                : new Rect(mouse.x + 16f, mouse.y - height - 12f, width, height);

            // The scaled screen, not the physical one -- under the GUI.matrix scale
            // (UISettings.Scale) a box anchored against Screen.width/height spilled straight past
            // the window's own right edge.
            Vector2 limit = UISettings.ScaledScreen;
            if (rect.x < 2f) rect.x = 2f;
            // A box spilling past the right edge is moved left of that edge, 2px in; this runs
            // after the left clamp, so a very narrow screen favours the right edge.
            if (rect.xMax > limit.x) rect.x = limit.x - rect.width - 2f;
            // With no room above the cursor, the box drops to 18px below it instead.
            if (rect.y < 0f) rect.y = mouse.y + 18f;

            GuiWindows.Panel(rect, new Color(0.10f, 0.09f, 0.08f), new Color(0.55f, 0.48f, 0.32f), 1f);
            GUI.Label(rect, content, _style);
        }
    }
}
