/*
 * Draws a disc-shaped minimap as a GUI layer registered with GuiWindows, coloring the tiles around
 * the local player from radarcol.mul. DrawLayer runs on each GUI event: it syncs size and zoom
 * from UISettings, rebuilds the texture when the player's tile or the zoom changes, then handles
 * scroll zoom and right-click close, and starts a move or resize on a left press. Update carries
 * those gestures on while the left button stays down, so the two methods share _rect, _size,
 * _resizing and _drag. Rebuild fills a pixel buffer with one diamond per tile, adds the player
 * marker, and masks the square to a ringed disc.
 */
using System;
using System.IO;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.UOData;

namespace UOClone.Client
{
    // Top-right disc minimap: radar colors of the tiles around the player,
    // rebuilt when the player's tile or the zoom changes. Drag to move, the
    // grip resizes, scroll zooms, right click closes.
    public sealed class MinimapWindow : MonoBehaviour
    {
        /// <summary>
        /// The resize gesture clamps _size to these bounds, but a size read from
        /// UISettings.MinimapSize in DrawLayer is used as it is.
        /// </summary>
        const float MinSize = 132f;
        const float MaxSize = 320f;
        const float RingWidth = 5f;   // ring band inside the disc rim

        public bool Visible { get; private set; } = true;

        // The disc inscribes the square window; size only changes on edge drag.
        float _size = 192f;
        /// <summary>
        /// Scaled GUI coordinates; the x of 0 is replaced by HomePos on the first draw because
        /// _placed starts false.
        /// </summary>
        Rect _rect = new Rect(0, 8, 192f, 192f);
        bool _placed;
        readonly WindowDrag _drag = new WindowDrag();

        // square texture, scaled to the window size when drawn
        const int TexSize = 192;
        /// <summary>
        /// Caps the tiles scanned each way from the player; at zoom 1 the formula in Rebuild gives
        /// ceil(95 / 1.4142) + 2 = 70, which is already below this cap.
        /// </summary>
        const int MaxTileRadius = 116;
        const int MinZoom = 1;
        const int MaxZoom = 5;
        /// <summary>
        /// Half-diagonal of one tile's diamond in texture pixels; DrawLayer reloads it from
        /// UISettings.MinimapZoom on every GUI event.
        /// </summary>
        int _zoom = 2;

        Texture2D _tex;
        Color32[] _px;
        /// <summary>
        /// Sentinels that match no real tile or zoom, so the first draw with a player always
        /// rebuilds.
        /// </summary>
        Vector3Int _builtFor = new Vector3Int(int.MinValue, 0, 0);
        int _builtZoom = -1;
        RadarColFile _radar;
        /// <summary>
        /// Set on the first lookup, even when it fails, so a missing or unreadable file is not
        /// retried on every rebuild.
        /// </summary>
        bool _radarTried;
        int _guiDragFrame = -1;

        // resize grip: top-right corner pinned, dragged by the bottom-left
        // corner
        bool _resizing;
        float _resizeStartSize;
        Vector2 _resizeStartMouse;
        /// <summary>
        /// Top-right corner at the start of a resize; Update keeps it fixed while the size changes.
        /// </summary>
        Vector2 _resizeAnchor;

        // widgets use DiscRadius (painted area, inset from the square
        // window), not _rect, for hit testing
        float DiscRadius => _size / 2f - 1f;

        // grip on the disc's bottom-left diagonal, just inside the rim
        const float GripSize = 19f;

        public static MinimapWindow Instance { get; private set; }

        void Awake()
        {
            Instance = this;
            useGUILayout = false;
            // disc only: the square GUI.DrawTexture quad corners are not
            // hit-tested, so clicks there reach the world
            GuiWindows.RegisterLayer("minimap", PointerOverWindow, DrawLayer);
        }

        void OnDestroy()
        {
            GuiWindows.UnregisterLayer("minimap");
            // Clears the static only if it still points here, so destroying an older instance does
            // not wipe a newer one.
            if (Instance == this)
                Instance = null;
        }

        public void Toggle()
        {
            Visible = !Visible;
            if (Visible)
                GuiWindows.BringToFront("minimap");
        }

        bool InDisc(Vector2 guiPoint)
        {
            // Compares squared distances to avoid a square root; a point exactly on the rim counts
            // as inside.
            return (guiPoint - _rect.center).sqrMagnitude <= DiscRadius * DiscRadius;
        }

        Rect GripRect()
        {
            // In GUI space y grows downward, so (-1, 1) normalized points bottom-left; at size 192
            // the radius is 95 and the grip centre sits 93 px out, about (-65.8, +65.8) from the
            // window centre.
            Vector2 c = _rect.center + new Vector2(-1f, 1f).normalized
                      * (DiscRadius - 2f);
            return new Rect(c.x - GripSize / 2f, c.y - GripSize / 2f, GripSize, GripSize);
        }

        public bool PointerOverWindow(Vector2 guiPoint)
        {
            // A hidden window never claims the pointer; the grip counts even where it pokes past
            // the disc.
            return Visible && (InDisc(guiPoint) || GripRect().Contains(guiPoint));
        }

        // reopen lands the map in its home top-right spot
        public void ResetPosition()
        {
            UISettings.MinimapSize.Reset();   // back to the default size
            _size = UISettings.MinimapSize.Value;
            _rect = new Rect(HomePos(_size), new Vector2(_size, _size));
            _placed = true;
        }

        // home spot: flush with the right edge of the scaled screen
        static Vector2 HomePos(float size)
        {
            // Clamped at 0 so a window wider than the scaled screen starts at the left edge.
            return new Vector2(Mathf.Max(0f, UISettings.ScaledScreen.x - size), 0f);
        }

        void Update()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
                return;
            // A resize outranks a drag, and releasing the left button anywhere ends whichever
            // gesture is open.
            if (_resizing)
            {
                if (!mouse.leftButton.isPressed)
                {
                    _resizing = false;
                    return;
                }
                // square window: the pointer's movement along the grip
                // diagonal drives the size
                Vector2 guiNow = UISettings.ToGui(mouse.position.ReadValue());
                Vector2 d = guiNow - _resizeStartMouse;
                // Projects the pointer's movement onto the bottom-left diagonal: moving 20 px left
                // and 20 px down gives (20 + 20) / 1.4142 ≈ 28.3, so the disc grows by about 28
                // px.
                float diag = (-d.x + d.y) / 1.4142f;
                _size = Mathf.Clamp(_resizeStartSize + diag, MinSize, MaxSize);
                // Writing the setting each frame keeps the settings sync in DrawLayer from seeing
                // a mismatch once the gesture ends.
                UISettings.MinimapSize.Value = _size;
                _rect.width = _rect.height = _size;
                // Derives x from the anchor so the top-right corner stays where it was when the
                // press began.
                _rect.x = _resizeAnchor.x - _size;
                _rect.y = _resizeAnchor.y;
                return;
            }
            if (!_drag.Active)
                return;
            if (!mouse.leftButton.isPressed)
            {
                _drag.End();
                return;
            }
            // Slot 0 matches the _drag.Begin(0, ...) call in DrawLayer.
            _drag.Apply(0, ref _rect, UISettings.ToGui(mouse.position.ReadValue()));
        }

        RadarColFile Radar()
        {
            if (_radarTried)
                return _radar;
            _radarTried = true;
            try
            {
                string path = Path.Combine(UOClientFiles.Resolve(), "radarcol.mul");
                if (File.Exists(path))
                    _radar = new RadarColFile(path);
                else
                    Debug.LogWarning("MinimapWindow: no radarcol.mul at " + path
                        + "; minimap stays blank");
            }
            catch (Exception e)
            {
                // Any read failure leaves _radar null, so Rebuild draws only the player marker and
                // the ring.
                Debug.LogWarning("MinimapWindow: could not read radarcol.mul (" + e.Message + ")");
            }
            return _radar;
        }

        void Rebuild(MapRenderer map, Vector3Int tile)
        {
            _builtFor = tile;
            _builtZoom = _zoom;
            if (_tex == null)
            {
                // Made once at the fixed TexSize; window resizes only scale the blit.
                _tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false);
                _tex.filterMode = FilterMode.Bilinear;
                _tex.wrapMode = TextureWrapMode.Clamp;
                _tex.hideFlags = HideFlags.HideAndDontSave;
                _px = new Color32[TexSize * TexSize];
            }
            Color32 clear = new Color32(0, 0, 0, 0);
            // Clearing first keeps untouched pixels transparent, including those outside the
            // scanned tiles.
            for (int i = 0; i < _px.Length; i++)
                _px[i] = clear;

            RadarColFile radar = Radar();
            int zoom = _zoom;
            // At zoom 2: 95 / (2 * 1.4142) = 33.6, ceiling 34, plus 2 gives 36 rows each way.
            // PlotDiamond clips any diamond that falls off the texture.
            int maxRow = Mathf.Min(MaxTileRadius, Mathf.CeilToInt(95f / (zoom * 1.4142f)) + 2);
            if (radar != null)
            {
                for (int dr = -maxRow; dr <= maxRow; dr++)
                {
                    for (int dc = -maxRow; dc <= maxRow; dc++)
                    {
                        (byte r, byte g, byte b) = TileColor(map, radar,
                            tile.x + dc, tile.y + dr);
                        // Rotates the tile grid 45 degrees: each step in x moves the diamond zoom
                        // px right and down on screen, each step in y moves it left and down, so
                        // neighbouring diamonds touch edge to edge.
                        PlotDiamond(TexSize, (dc - dr) * zoom, (dc + dr) * zoom,
                            zoom, new Color32(r, g, b, 255));
                    }
                }
            }
            // player marker at the center
            PlotDiamond(TexSize, 0, 0, Mathf.Max(2, zoom), new Color32(64, 230, 76, 255));
            // Runs after all tiles and the marker so the ring and rim paint over them and the
            // square's corners turn transparent.
            MaskToDisc(TexSize);
            _tex.SetPixels32(_px);
            // Uploads without regenerating mipmaps (the texture has none) and keeps the pixels
            // readable.
            _tex.Apply(false, false);
        }

        // the highest static's radar color wins; without statics the land
        // tile's color is used
        static (byte, byte, byte) TileColor(MapRenderer map, RadarColFile radar, int x, int y)
        {
            // Because of >=, a later static at the same Z replaces an earlier one.
            int bestZ = int.MinValue;
            ushort bestId = 0;
            foreach (WorldStatic s in map.StaticsWithFlagsAt(x, y))
            {
                if (s.Z >= bestZ)
                {
                    bestZ = s.Z;
                    bestId = s.Id;
                }
            }
            // Only true when the loop saw no static.
            if (bestZ <= int.MinValue)
                return radar.Land(map.LandCellAt(x, y).Id);
            return radar.Static(bestId);
        }

        void PlotDiamond(int size, int u, int v, int z, Color32 c)
        {
            // u and v are offsets from the texture centre (96, 96 at TexSize 192).
            int cu = size / 2 + u;
            int cv = size / 2 + v;
            for (int du = -z; du <= z; du++)
            {
                int row = cv + du;
                if (row < 0 || row >= size)
                    continue;
                // Texture2D row 0 is the bottom of the image, so flipping makes a larger v land
                // lower on screen.
                int py = size - 1 - row;
                // Width shrinks by one each side per row away from the centre; z = 2 gives rows 1,
                // 3, 5, 3, 1 px wide.
                int half = z - Mathf.Abs(du);
                for (int col = cu - half; col <= cu + half; col++)
                {
                    if (col < 0 || col >= size)
                        continue;
                    _px[py * size + col] = c;
                }
            }
        }

        // disc mask over the square: a sandstone ring band with a dark rim
        // at both edges, transparent beyond the disc.
        void MaskToDisc(int size)
        {
            Color32 ring = new Color32(140, 122, 82, 255);
            Color32 rim = new Color32(52, 45, 30, 255);
            // At size 192: centre 95.5, outer 95, inner 90. Rims cover (93.8, 95] and (90, 91.2),
            // the ring fills between them, and pixels within 90 keep the map.
            float c = (size - 1) / 2f;
            float outer = size / 2f - 1f;
            float inner = outer - RingWidth;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c, dy = y - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d > outer)
                        _px[y * size + x] = default;
                    else if (d > outer - 1.2f || (d > inner && d < inner + 1.2f))
                        _px[y * size + x] = rim;
                    else if (d > inner)
                        _px[y * size + x] = ring;
                }
            }
        }

        public void DrawLayer()
        {
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame))
                return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("minimap", Event.current);
            // Nothing draws unless the network client is active, a local player exists and the map
            // is built.
            if (!Visible || !NetworkClient.active)
                return;
            NetworkIdentity idn = NetworkClient.localPlayer;
            MapRenderer map = MapRenderer.Instance;
            if (idn == null || map == null || !map.Built)
                return;
            // an open resize gesture owns the size (never settings resets)
            if (!_resizing && !Mathf.Approximately(_size, UISettings.MinimapSize.Value))
            {
                // A size taken from settings keeps the right edge in place, but never lets the
                // window pass the screen's right side.
                float right = _rect.xMax;
                _size = UISettings.MinimapSize.Value;
                _rect.width = _rect.height = _size;
                _rect.x = Mathf.Min(right - _size, UISettings.ScaledScreen.x - _size);
            }
            _zoom = UISettings.MinimapZoom.Int;
            NetworkMobile mobile = idn.GetComponent<NetworkMobile>();
            if (mobile == null)
                return;
            // tile and zoom changes refresh; resizing freezes the bitmap so
            // the blit scales the latest pixels
            if (_tex == null || (!_resizing && (mobile.tile != _builtFor || _zoom != _builtZoom)))
                Rebuild(map, mobile.tile);
            if (!_placed)
            {
                _rect.position = HomePos(_size);
                _placed = true;
            }
            // Dropping the window on its home spot also restores the default size through
            // ResetPosition.
            if (GuiWindows.DraggedHome(_rect))
                ResetPosition();
            GuiWindows.ClampToScreen(ref _rect);
            // Keeps the right edge on screen after ClampToScreen.
            _rect.x = Mathf.Min(_rect.x, UISettings.ScaledScreen.x - _rect.width);

            // scroll over the disc zooms and is consumed before the world
            Event e = Event.current;
            Rect grip = GripRect();
            bool inDisc = InDisc(e.mousePosition);

            if (e.type == EventType.ScrollWheel && inDisc)
            {
                // Scrolling up gives a negative delta.y, so zoom 2 becomes 3; the result stays
                // within 1..5 and is saved to settings.
                _zoom = Mathf.Clamp(_zoom - (int)Mathf.Sign(e.delta.y), MinZoom, MaxZoom);
                UISettings.MinimapZoom.Value = _zoom;
                // Consuming the scroll keeps the world behind the disc from also reacting to it.
                e.Use();
            }

            if (inDisc && GuiWindows.ConsumeRightClick(_rect))
            {
                // close like every window
                Visible = false;
                return;
            }

            // Drawn in this order so the grip and coordinate pins sit on top of the map.
            GUI.DrawTexture(_rect, _tex);
            DrawGrip(grip);
            DrawCoords(mobile.tile);

            if (e.type == EventType.MouseDown && e.button == 0)
            {
                // Checked before the disc because the grip overlaps the rim, so a press there
                // resizes instead of moving the window.
                if (grip.Contains(e.mousePosition))
                {
                    _resizing = true;
                    _resizeStartSize = _size;
                    _resizeStartMouse = e.mousePosition;
                    _resizeAnchor = new Vector2(_rect.xMax, _rect.y);
                    e.Use();
                }
                else if (inDisc)
                {
                    // Update applies this drag on later frames until the button is released.
                    _drag.Begin(0, e.mousePosition, _rect.position);
                    e.Use();
                }
            }
        }

        GUIStyle _coordStyle;

        const float PinWidth = 74f;
        const float PinHeight = 14f;

        // x/y/z panels stacked in the window's top-right corner
        void DrawCoords(Vector3Int tile)
        {
            if (_coordStyle == null)
            {
                // Built lazily here because GUI.skin is only usable while GUI code runs.
                _coordStyle = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11,
                    alignment = TextAnchor.MiddleRight,
                    normal = { textColor = UISettings.TextColor(new Color(0.85f, 0.82f, 0.65f)) }
                });
            }
            // Pins sit 2 px inside the top-right corner, 15 px apart, so each 14 px pin leaves a 1
            // px gap below it.
            float x = _rect.xMax - PinWidth - 2f;
            float y = _rect.y + 2f;
            string[] lines = { "x " + tile.x, "y " + tile.y, "z " + tile.z };
            for (int i = 0; i < lines.Length; i++)
            {
                Rect pin = new Rect(x, y, PinWidth, PinHeight);
                GuiWindows.Fill(pin, new Color(0f, 0f, 0f, 0.55f));
                GUI.Label(new Rect(pin.x, pin.y, pin.width - 6f, pin.height),
                          lines[i], _coordStyle);
                y += 15f;
            }
        }

        // sandstone handle with a dark outline and three dark dots along
        // its bottom-right corner
        static void DrawGrip(Rect grip)
        {
            Color face = new Color(0.55f, 0.48f, 0.32f);
            Color edge = new Color(0.2f, 0.18f, 0.12f);
            GuiWindows.Fill(grip, face);
            GuiWindows.Outline(grip, edge, 1f);
            // Three 2x2 dots stepping 3 px up and left from near the grip's bottom-right corner.
            for (int i = 0; i < 3; i++)
                GuiWindows.Fill(new Rect(
                    grip.xMax - 5f - i * 3f, grip.yMax - 4f - i * 3f, 2f, 2f), edge);
        }
    }
}
