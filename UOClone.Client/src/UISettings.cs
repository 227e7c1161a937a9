using System;
using System.Globalization;
using System.IO;
using UOClone.Shared;
using UnityEngine;

namespace UOClone.Client
{
    /// <summary>
    /// User-adjustable interface settings, persisted to UISettings.txt (in UserSettings in the
    /// editor, in the persistent data folder in a build) so they survive restarts.
    /// </summary>
    public static class UISettings
    {
        public const string FileName = "UISettings.txt";
        public const float MinScale = 0.7f;
        public const float MaxScale = 2.5f;
        public const float DefaultScale = 1.3f;
        /// <summary>
        /// Kept within MinScale to MaxScale both when set and when loaded.
        /// </summary>
        static float _scale = DefaultScale;
        // When on, moving cancels a spell being cast. Off by default.
        static bool _moveCancelsCast;
        // Ask for confirmation before a criminal action. On by default.
        static bool _confirmCriminal = true;

        // The transparency circle around the player.
        static bool _transparencyCircle = true;

        // Ground blocked by a roof: how the client flags it.
        // 0 off; 1 corners only; 2 red tiles over the whole blocked area.
        static int _blockedTileMode = 1;

        // A red marker on your own feet tile, so you can always see where your body actually is.
        // Default on.
        static bool _selfTileMarker = true;
        // Only mark the feet tile while it is obscured by a roof: the marker is hidden in the open
        // and appears when you step under a roof.
        static bool _selfTileMarkerOnlyObscured;
        // When on, the arrow keys neither walk the player nor steer their heading.
        static bool _disableKeyboardMove;
        // When on, left click no longer moves the player.
        static bool _disableMouseMove;

        // Keep running while the run key is toggled on. Defaults on.
        static bool _alwaysRun = true;

        // The last account name typed at login, offered back next time.
        static string _rememberedAccount = "";

        // Text is authored in sRGB. Unity's non-sRGB renderers (UI Toolkit, IMGUI) pass colours
        // straight through, so linear projects render them a step too dark. When on, text
        // colours are pre-bent with gamma only where that can happen (linear colour space,
        // outside the editor). On by default.
        static bool _guiGammaFix = true;
        /// <summary>
        /// Evaluated on every call, so it follows GuiGammaFix and the active colour space. Inside
        /// the editor it is always false.
        /// </summary>
        static bool TextBendActive =>
            GuiGammaFix && !Application.isEditor
                        && QualitySettings.activeColorSpace == ColorSpace.Linear;

        /// <summary>Author a UI text colour: unchanged in gamma, encoded in linear
        /// (<see cref="GuiGammaFix"/>). Wrap every colour handed to IMGUI.</summary>
        public static Color TextColor(Color c) => TextBendActive ? c.gamma : c;

        // Off by default.
        static bool _alwaysRunUnlessHidden = false;

        // Hide roofs. On by default.
        static bool _disableRoofs = true;

        // Eased screen fades. Off reverts to an instant switch.
        static bool _smoothFades = true;

        // Open closed doors automatically. On by default.
        static bool _autoOpenDoors = true;
        /// <summary>
        /// Defaults on and is reset to on by ResetAllOptions.
        /// </summary>
        static bool _autoOpenDoorsUnlessHidden = true;
        // Draw the status bars with their anchor frame. On by default.
        static bool _showBarAnchors = true;

        /// <summary>
        /// Set only once, by EnsureLoaded. Every accessor goes through it before touching a field.
        /// </summary>
        static bool _loaded;

        /// <summary>Radius of the transparency circle around the player, in tiles.</summary>
        public static readonly Tunable CircleRadius = new Tunable(
            "CircleRadius", "Circle radius (tiles)", 1f, 12f, 2f, true);

        /// <summary>Roof opacity while indoors.</summary>
        public static readonly Tunable RoofAlpha = new Tunable(
            "RoofAlpha", "Roof opacity indoors", 0f, 1f, 0f);

        /// <summary>The lowest opacity walls fade to inside the transparency circle.</summary>
        public static readonly Tunable CircleWallAlpha = new Tunable(
            "CircleWallAlpha", "Circle: min wall opacity", 0f, 1f, 0.2f);

        /// <summary>The lowest opacity obstacles fade to inside the transparency circle.</summary>
        public static readonly Tunable CircleObstacleAlpha = new Tunable(
            "CircleObstacleAlpha", "Circle: min obstacle opacity", 0f, 1f, 0.45f);

        // ---- Sound ----

        /// <summary>Overall volume.</summary>
        public static readonly Tunable MasterVolume = new Tunable(
            "MasterVolume", "Master volume", 0f, 1f, 0.4f);

        /// <summary>Other characters' footsteps.</summary>
        public static readonly Tunable FootstepVolume = new Tunable(
            "FootstepGain", "Footsteps", 0f, 1f, 0.4f);

        /// <summary>Creature idle and death voices.</summary>
        public static readonly Tunable CreatureVolume = new Tunable(
            "CreatureGain", "Creature voices", 0f, 1f, 0.75f);

        /// <summary>Combat swings and impacts.</summary>
        public static readonly Tunable CombatVolume = new Tunable(
            "CombatGain", "Combat swings", 0f, 1f, 0.75f);

        /// <summary>Effect casting, core sound effects and doors.</summary>
        public static readonly Tunable EffectVolume = new Tunable(
            "EffectGain", "Spells and doors", 0f, 1f, 0.75f);

        /// <summary>How far, in tiles, the overhead bar cluster looks for hostile mobiles.</summary>
        public static readonly Tunable HostileScanRange = new Tunable(
            "HostileScanRange", "Hostile bars range (tiles)", 4f, 30f, 12f, true);

        // World-window zoom, in percent.
        public static readonly Tunable GameZoom = new Tunable(
            "GameZoom", "Game window zoom", 100f, 1200f, 400f, true);
        // Minimap.
        public static readonly Tunable MinimapSize = new Tunable(
            "MinimapSize", "Minimap size (px)", 132f, 320f, 220f, true);
        /// <summary>
        /// Whole steps from 1 to 5. Defaults to 1.
        /// </summary>
        public static readonly Tunable MinimapZoom = new Tunable(
            "MinimapZoom", "Minimap zoom", 1f, 5f, 1f, true);
        /// <summary>Thickness, in pixels, of the hovered entity outline.</summary>
        public static readonly Tunable OutlineThickness = new Tunable(
            "HoverOutlinePx", "Hover outline thickness (px)", 1f, 6f, 2f, true);
        // The player-to-cursor distance beyond which running comes on.
        public static readonly Tunable RunCursorRadius = new Tunable(
            "RunCursorRadius", "Run when cursor beyond (px)", 60f, 400f, 190f, true);

        // The journal window's rect, persisted.
        static Rect _chatRect = new Rect(12, -1, 460, 190);
        // The self status bars' position, persisted. (-1,-1): default spot.
        static Vector2 _selfBarPos = new Vector2(-1, -1);
        /// <summary>
        /// (-1,-1) marks the default spot here as for the self bars. Saved and loaded as "x,y".
        /// </summary>
        static Vector2 _buffBarPos = new Vector2(-1, -1);
        static Vector2 _followerListPos = new Vector2(-1, -1);
        static Vector2 _hostileListPos = new Vector2(-1, -1);

        /// <summary>The Skills list's favourites. Persisted as the "SkillFavorites"
        /// setting.</summary>
        static readonly System.Collections.Generic.HashSet<int> _skillFavorites = new();

        public static bool IsSkillFavorite(int skill)
        {
            // Loads the file first, so favourites read before any other setting still see the
            // saved set.
            EnsureLoaded();
            return _skillFavorites.Contains(skill);
        }

        public static void SetSkillFavorite(int skill, bool favorite)
        {
            EnsureLoaded();
            // HashSet Add and Remove return false when nothing changed, so the file is written
            // only when membership actually changes.
            if (favorite ? _skillFavorites.Add(skill) : _skillFavorites.Remove(skill))
                Save();
        }

        /// <param name="min">Inclusive lower bound.</param>
        /// <param name="max">Inclusive upper bound.</param>
        /// <param name="def">The factory default, applied by Reset buttons.</param>
        /// <param name="whole">Round to whole numbers where only those are meaningful.</param>
        public sealed class Tunable
        {
            /// <summary>
            /// Stays null until the first Tunable constructor runs, so All returns an empty array
            /// before any tunable exists rather than a null list.
            /// </summary>
            static System.Collections.Generic.List<Tunable> _all; // lazy: may run before ctors
            public static System.Collections.Generic.IReadOnlyList<Tunable> All
                => _all ?? (System.Collections.Generic.IReadOnlyList<Tunable>)System.Array.Empty<Tunable>();
            public readonly string Key;
            public readonly string Label;
            public readonly float Min;
            public readonly float Max;
            public readonly float Default;
            public readonly bool Whole;
            float _value;
            internal Tunable(string key, string label, float min, float max, float def,
                bool whole = false)
            {
                Key     = key;    Label = label;
                Min     = min;    Max   = max;
                Default = def;    Whole = whole;
                // Each tunable adds itself to All on construction, so loading, saving and
                // ResetAllOptions pick it up with no other list to maintain. Keys must stay
                // unique, because loading applies a matching value to every tunable with that key.
                _value  = def;    (_all ??= new()).Add(this);
            }

            public float Value
            {
                get { EnsureLoaded(); return _value; }
                set
                {
                    EnsureLoaded();
                    // Clamp first, then round whole tunables. For example, setting 2.4 on a whole
                    // tunable whose value is 2 rounds back to 2, and the check below returns
                    // without writing the file.
                    var v = Mathf.Clamp(value, Min, Max);
                    if (Whole) v = Mathf.Round(v);
                    // Unchanged values return here so repeated identical sets do not rewrite the
                    // file.
                    if (Mathf.Approximately(v, _value)) return;
                    _value = v;
                    Save(); // sliders update a value every frame while dragging
                }
            }
            /// <summary>
            /// Rounds the loaded value. For a whole tunable this is already an integer.
            /// </summary>
            public int   Int => Mathf.RoundToInt(Value);
            public void Reset() => Value = Default;
            /// <summary>
            /// Used only while reading the file. It writes the field directly, so it neither
            /// re-enters EnsureLoaded nor saves halfway through the read. It clamps and rounds like
            /// the setter: MinimapSize = 500 in the file loads as 320.
            /// </summary>
            internal void SetLoaded(float value)
                => _value = Whole ? Mathf.Round(Mathf.Clamp(value, Min, Max))
                                  : Mathf.Clamp(value, Min, Max);
            /// <summary>
            /// Uses the invariant culture so the label reads the same under any locale, for example
            /// "0.40" or "190".
            /// </summary>
            public string Display => Whole ? Value.ToString("0", CultureInfo.InvariantCulture)
                                           : Value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static float Scale
        {
            get { EnsureLoaded(); return _scale; }
            set
            {
                EnsureLoaded();
                // Out-of-range values are clamped, for example 3.0 becomes 2.5. The file is
                // written even when the value did not change.
                _scale = Mathf.Clamp(value, MinScale, MaxScale);
                Save();
            }
        }

        public static bool MoveCancelsCast
        {
            get { EnsureLoaded(); return _moveCancelsCast; }
            set { EnsureLoaded(); _moveCancelsCast = value; Save(); }
        }

        /// <summary>Criminal actions against innocents: confirm before doing.</summary>
        public static bool ConfirmCriminalActions
        {
            get { EnsureLoaded(); return _confirmCriminal; }
            set { EnsureLoaded(); _confirmCriminal = value; Save(); }
        }

        public static bool TransparencyCircle
        {
            get { EnsureLoaded(); return _transparencyCircle; }
            set { EnsureLoaded(); _transparencyCircle = value; Save(); }
        }

        public static int BlockedTileMode
        {
            get { EnsureLoaded(); return _blockedTileMode; }
            // Only modes 0, 1 and 2 exist. For example, 5 becomes 2 and -1 becomes 0.
            set { EnsureLoaded(); _blockedTileMode = Mathf.Clamp(value, 0, 2); Save(); }
        }

        public static bool SelfTileMarker
        {
            get { EnsureLoaded(); return _selfTileMarker; }
            set { EnsureLoaded(); _selfTileMarker = value; Save(); }
        }

        public static bool SelfTileMarkerOnlyObscured
        {
            get { EnsureLoaded(); return _selfTileMarkerOnlyObscured; }
            set { EnsureLoaded(); _selfTileMarkerOnlyObscured = value; Save(); }
        }

        public static bool DisableKeyboardMove
        {
            get { EnsureLoaded(); return _disableKeyboardMove; }
            set { EnsureLoaded(); _disableKeyboardMove = value; Save(); }
        }

        public static bool DisableMouseMove
        {
            get { EnsureLoaded(); return _disableMouseMove; }
            set { EnsureLoaded(); _disableMouseMove = value; Save(); }
        }

        /// <summary>Keep walking/riding as Running whenever the run key is toggled on.</summary>
        public static bool AlwaysRun
        {
            get { EnsureLoaded(); return _alwaysRun; }
            set { EnsureLoaded(); _alwaysRun = value; Save(); }
        }

        public static string RememberedAccount
        {
            // Never returns null. A null assignment is stored as an empty string.
            get { EnsureLoaded(); return _rememberedAccount ?? ""; }
            set { EnsureLoaded(); _rememberedAccount = value ?? ""; Save(); }
        }

        /// <summary>Text colours bent through gamma where Unity would otherwise render them a
        /// step too dark (linear colour space only). On by default.</summary>
        public static bool GuiGammaFix
        {
            get { EnsureLoaded(); return _guiGammaFix; }
        }

        public static bool AlwaysRunUnlessHidden
        {
            get { EnsureLoaded(); return _alwaysRunUnlessHidden; }
            set { EnsureLoaded(); _alwaysRunUnlessHidden = value; Save(); }
        }

        /// <summary>Hide the roofs. On by default.</summary>
        public static bool DisableRoofs
        {
            get { EnsureLoaded(); return _disableRoofs; }
            set { EnsureLoaded(); _disableRoofs = value; Save(); }
        }

        /// <summary>Ease screen fades instead of switching instantly.</summary>
        public static bool SmoothFades
        {
            get { EnsureLoaded(); return _smoothFades; }
            set { EnsureLoaded(); _smoothFades = value; Save(); }
        }

        public static bool AutoOpenDoors
        {
            get { EnsureLoaded(); return _autoOpenDoors; }
            set { EnsureLoaded(); _autoOpenDoors = value; Save(); }
        }

        public static bool AutoOpenDoorsUnlessHidden
        {
            get { EnsureLoaded(); return _autoOpenDoorsUnlessHidden; }
            set { EnsureLoaded(); _autoOpenDoorsUnlessHidden = value; Save(); }
        }

        public static bool ShowBarAnchors
        {
            get { EnsureLoaded(); return _showBarAnchors; }
            set { EnsureLoaded(); _showBarAnchors = value; Save(); }
        }

        public static Rect ChatRect
        {
            get { EnsureLoaded(); return _chatRect; }
            set { EnsureLoaded(); _chatRect = value; Save(); }
        }

        public static Vector2 SelfBarPos
        {
            get { EnsureLoaded(); return _selfBarPos; }
            set { EnsureLoaded(); _selfBarPos = value; Save(); }
        }

        public static Vector2 BuffBarPos
        {
            get { EnsureLoaded(); return _buffBarPos; }
            set { EnsureLoaded(); _buffBarPos = value; Save(); }
        }

        public static Vector2 FollowerListPos
        {
            get { EnsureLoaded(); return _followerListPos; }
            set { EnsureLoaded(); _followerListPos = value; Save(); }
        }

        public static Vector2 HostileListPos
        {
            get { EnsureLoaded(); return _hostileListPos; }
            set { EnsureLoaded(); _hostileListPos = value; Save(); }
        }

        /// <summary>
        /// IMGUI gateway. Scales the whole IMGUI screen by
        /// <see cref="Scale"/> regardless of screen resolution, consistent across platforms.
        /// Call once at the top of every OnGUI.
        /// </summary>
        /// <remarks>
        /// Also hands every OnGUI the project's own <see cref="GUISkin"/> (see
        /// <see cref="ApplyProjectSkin"/>).
        /// </remarks>
        public static void BeginScaledGui()
        {
            ApplyProjectSkin();
            // Reading Scale also triggers the first load, so the file is read before the first
            // scaled frame.
            var s = Scale;
            // At scale 1 the matrix is left as it is rather than replaced.
            if (!Mathf.Approximately(s, 1f))
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                                           new Vector3(s, s, 1f));
        }

        /// <summary>
        /// Points the IMGUI stack at the project's own clone of the current skin, built once:
        /// the label, box and window styles have their hover, active and focused states
        /// flattened to the normal state, and where text bending is active every style's text
        /// colours are gamma-encoded.
        /// </summary>
        static GUISkin _projectSkin;
        static void ApplyProjectSkin()
        {
            if (_projectSkin == null)
            {
                var chrome = GUI.skin;
                // With no current skin nothing is cloned and GUI.skin is not set. The next call
                // tries again.
                if (chrome == null) return;
                // The clone is built only once per process. Whether text bending is active is
                // decided at that moment, so later changes do not re-encode it, and colours are
                // never encoded twice.
                _projectSkin = UnityEngine.Object.Instantiate(chrome); // styles unshared
                _projectSkin.name = "UOClone";
                // Only label, box and window are flattened here. Buttons and other controls keep
                // their hover and active looks.
                foreach (var style in new[] { _projectSkin.label, _projectSkin.box,
                                              _projectSkin.window })
                    FlattenText(style);
                if (TextBendActive) EncodeSkinTextColors(_projectSkin);
            }
            // Assigned on every call because GUI.skin must be set within each OnGUI for the
            // project skin to apply there.
            GUI.skin = _projectSkin;
        }

        /// <summary>Encodes every style's text colours in place (the clone's styles are its
        /// own, created once per process by ApplyProjectSkin).</summary>
        static void EncodeSkinTextColors(GUISkin skin)
        {
            EncodeStyleText(skin.label);
            EncodeStyleText(skin.box);
            EncodeStyleText(skin.window);
            EncodeStyleText(skin.button);
            EncodeStyleText(skin.toggle);
            EncodeStyleText(skin.textField);
            EncodeStyleText(skin.textArea);
            EncodeStyleText(skin.horizontalSlider);
            EncodeStyleText(skin.horizontalSliderThumb);
            EncodeStyleText(skin.verticalSlider);
            EncodeStyleText(skin.verticalSliderThumb);
            EncodeStyleText(skin.horizontalScrollbar);
            EncodeStyleText(skin.verticalScrollbar);
            EncodeStyleText(skin.scrollView);
            // Custom styles may be absent, and EncodeStyleText also skips null entries.
            if (skin.customStyles != null)
                foreach (var style in skin.customStyles) EncodeStyleText(style);
            // The text cursor and selection colours are encoded too, so they match the bent text.
            skin.settings.cursorColor = skin.settings.cursorColor.gamma;
            skin.settings.selectionColor = skin.settings.selectionColor.gamma;
        }

        static void EncodeStyleText(GUIStyle s)
        {
            if (s == null) return;
            s.normal.textColor = s.normal.textColor.gamma;
            s.hover.textColor = s.hover.textColor.gamma;
            s.active.textColor = s.active.textColor.gamma;
            s.focused.textColor = s.focused.textColor.gamma;
            s.onNormal.textColor = s.onNormal.textColor.gamma;
            s.onHover.textColor = s.onHover.textColor.gamma;
            s.onActive.textColor = s.onActive.textColor.gamma;
            s.onFocused.textColor = s.onFocused.textColor.gamma;
        }

        // ---- Hover chrome suppression ----

        /// <summary>
        /// Set a style's hover, active and focused states to mirror its normal state colors
        /// and background, in place.
        /// Returns the style for call-site chaining.
        /// </summary>
        public static GUIStyle NoHover(GUIStyle style)
        {
            FlattenText(style);
            return style;
        }

        /// <summary>
        /// Applies <see cref="NoHover"/> to multiple styles at once.
        /// </summary>
        public static void NoHover(params GUIStyle[] styles)
        {
            foreach (var style in styles) FlattenText(style);
        }

        /// <summary>
        /// Sets a style's hover.textColor = normal.textColor and hover.background = normal.background,
        /// active.textColor = normal.textColor and active.background = normal.background,
        /// focused.textColor = normal.textColor and focused.background = normal.background,
        /// onHover.textColor = onNormal.textColor, onActive.textColor = onNormal.textColor.
        /// </summary>
        static void FlattenText(GUIStyle style)
        {
            if (style == null) return;
            // Only text colours and the background textures of the hover, active and focused
            // states are copied. On-state backgrounds are left as they are.
            style.hover.textColor   = style.normal.textColor;
            style.hover.background  = style.normal.background;
            style.active.textColor  = style.normal.textColor;
            style.active.background = style.normal.background;
            style.focused.textColor = style.normal.textColor;
            style.focused.background= style.normal.background;
            style.onHover.textColor  = style.onNormal.textColor;
            style.onActive.textColor = style.onNormal.textColor;
        }

        /// <summary>The screen size divided by <see cref="Scale"/>: the canvas size in the
        /// scaled GUI coordinates.</summary>
        public static Vector2 ScaledScreen
            => new(Screen.width / Scale, Screen.height / Scale);

        /// <summary>
        /// Convert a screen-space pointer position (bottom-left origin, e.g.
        /// Mouse.current.position.ReadValue()) into the scaled IMGUI coordinate
        /// system <see cref="BeginScaledGui"/> renders in. Use for every mouse
        /// hit-test against gump/panel rects while scaled.
        /// </summary>
        public static Vector2 ToGui(Vector2 mouseScreenPosition)
        {
            var s = Scale;
            // Divides by scale and flips y to IMGUI's top-left origin. For example, at height 1080
            // and scale 1.5, the pointer (300, 980) maps to (200, 66.7).
            return new Vector2(mouseScreenPosition.x / s,
                               (Screen.height - mouseScreenPosition.y) / s);
        }

        /// <summary>Reset every option to its factory default, persisting the result.</summary>
        public static void ResetAllOptions()
        {
            EnsureLoaded();
            // The remembered account, GuiGammaFix, window positions and skill favourites are not
            // reset here. Only the listed flags and every tunable return to their defaults.
            _scale = DefaultScale; _moveCancelsCast = false; _confirmCriminal = true;
            _transparencyCircle = true; _blockedTileMode = 1; _selfTileMarker = true; _selfTileMarkerOnlyObscured = false;
            _disableKeyboardMove = false; _disableMouseMove = false; _alwaysRun = true; _alwaysRunUnlessHidden = false;
            _disableRoofs = true; _smoothFades = true; _autoOpenDoors = true;
            _autoOpenDoorsUnlessHidden = true; _showBarAnchors = true;
            // Each Reset goes through the Value setter, which may save per tunable. The final Save
            // still writes the full reset state.
            foreach (var t in Tunable.All) t.Reset();
            Save();
        }

        // ---- persistence ----

        static string SettingsPath => SettingsFilePath(FileName);

        /// <summary>The settings file's path: UserSettings beside the project's Assets in the
        /// editor, the persistent data folder in a build.</summary>
        public static string SettingsFilePath(string fileName) =>
            Path.Combine(Application.isEditor
                             ? Directory.GetParent(Application.dataPath).FullName
                             : Application.persistentDataPath,
                         Application.isEditor ? "UserSettings" : ".",
                         fileName);

        static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before reading, so a getter reached during the load never starts a second read.
            // A failed read is also not retried. If an exception occurs, lines applied before it
            // keep their values and the rest stay at defaults.
            _loaded = true;
            try
            {
                var path = SettingsPath;
                if (!File.Exists(path)) return;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var eq = raw.IndexOf('=');
                    // Skips lines with no '=' and lines that start with '='. The "#" header line
                    // written by Save has no '=' and is dropped here.
                    if (eq <= 0) continue; // blank, comment, or malformed
                    var key = raw.Substring(0, eq).Trim();
                    var val = raw.Substring(eq + 1).Trim();
                    // Lines apply in file order, so a key that appears twice takes its last value.
                    // Unknown keys and unparsable values leave the current value untouched.
                    if (key == "Scale"
                        && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var s))
                        _scale = Mathf.Clamp(s, MinScale, MaxScale);
                    else if (key == "MoveCancelsCast" && bool.TryParse(val, out var mc))
                        _moveCancelsCast = mc;
                    else if (key == "ConfirmCriminalActions" && bool.TryParse(val, out var cc))
                        _confirmCriminal = cc;
                    else if (key == "TransparencyCircle" && bool.TryParse(val, out var tc))
                        _transparencyCircle = tc;
                    else if (key == "BlockedTileMode" && int.TryParse(val, out var btm))
                        _blockedTileMode = Mathf.Clamp(btm, 0, 2);
                    else if (key == "BlockedTilesAlways" && bool.TryParse(val, out var ba) && ba)
                        _blockedTileMode = 2; // legacy: rides along with the corners glow
                    else if (key == "BlockedTileBorders" && bool.TryParse(val, out var bt) && !bt)
                        _blockedTileMode = 0; // legacy: the borders toggle now means "none at all"
                    else if (key == "SelfTileMarker" && bool.TryParse(val, out var stm))
                        _selfTileMarker = stm;
                    else if (key == "SelfTileMarkerOnlyObscured" && bool.TryParse(val, out var stmo))
                        _selfTileMarkerOnlyObscured = stmo;
                    else if (key == "DisableKeyboardMove" && bool.TryParse(val, out var dkm))
                        _disableKeyboardMove = dkm;
                    else if (key == "DisableMouseMove" && bool.TryParse(val, out var dmm))
                        _disableMouseMove = dmm;
                    else if (key == "RememberedAccount")
                        _rememberedAccount = val; // accounts are plain text
                    else if (key == "GuiGammaFix" && bool.TryParse(val, out var gg))
                        _guiGammaFix = gg;
                    else if (key == "AlwaysRun" && bool.TryParse(val, out var alwaysRun))
                        _alwaysRun = alwaysRun;
                    else if (key == "AlwaysRunUnlessHidden" && bool.TryParse(val, out var urun))
                        _alwaysRunUnlessHidden = urun;
                    else if (key == "DisableRoofs" && bool.TryParse(val, out var hr))
                        _disableRoofs = hr;
                    else if (key == "SmoothFades" && bool.TryParse(val, out var sf))
                        _smoothFades = sf;
                    else if (key == "AutoOpenDoors" && bool.TryParse(val, out var autoOpen))
                        _autoOpenDoors = autoOpen;
                    else if (key == "AutoOpenDoorsUnlessHidden" && bool.TryParse(val, out var ucd))
                        _autoOpenDoorsUnlessHidden = ucd;
                    else if (key == "ShowBarAnchors" && bool.TryParse(val, out var showAnchors))
                        _showBarAnchors = showAnchors;
                    else if (key == "SelfBarPos")
                    {
                        // Needs exactly two invariant-culture numbers, for example "-1,-1". Any
                        // other shape keeps the previous position.
                        var parts = val.Split(',');
                        if (parts.Length == 2
                            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var bx)
                            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var by))
                            _selfBarPos = new Vector2(bx, by);
                    }
                    else if (key == "BuffBarPos")
                    {
                        var parts = val.Split(',');
                        if (parts.Length == 2
                            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var bx)
                            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var by))
                            _buffBarPos = new Vector2(bx, by);
                    }
                    else if (key == "FollowerListPos")
                    {
                        var parts = val.Split(',');
                        if (parts.Length == 2
                            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var fx)
                            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var fy))
                            _followerListPos = new Vector2(fx, fy);
                    }
                    else if (key == "HostileListPos")
                    {
                        var parts = val.Split(',');
                        if (parts.Length == 2
                            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var hx)
                            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var hy))
                            _hostileListPos = new Vector2(hx, hy);
                    }
                    else if (key == "SkillFavorites")
                    {
                        // Clears first, so the last SkillFavorites line read defines the whole
                        // set. Empty entries and non-numeric parts are skipped.
                        _skillFavorites.Clear(); // reload replaces, not union
                        foreach (var part in val.Split(',',
                                     StringSplitOptions.RemoveEmptyEntries))
                            if (int.TryParse(part.Trim(), out var skill)) _skillFavorites.Add(skill);
                    }
                    else if (key == "ChatRect")
                    {
                        var parts = val.Split(',');
                        // Needs exactly four numbers in x,y,width,height order. Otherwise the
                        // default rect stays.
                        if (parts.Length == 4
                            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var cx)
                            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var cy)
                            && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var cw)
                            && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var ch))
                            _chatRect = new Rect(cx, cy, cw, ch);
                    }
                    else if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var fv))
                        foreach (var t in Tunable.All)
                            if (t.Key == key) t.SetLoaded(fv);
                }
            }
            catch (Exception ex)
            {
                // Reading never throws to the caller. The game continues with whatever values were
                // set.
                Debug.LogWarning($"UISettings: could not read settings ({ex.Message}); using defaults");
            }
        }

        static void Save()
        {
            try
            {
                var path = SettingsPath;
                // Creates the UserSettings folder, or the data folder, the first time a save
                // happens.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The whole file is rebuilt from memory on every save. Lines the code does not
                // write, including older keys and hand-added comments, are dropped.
                var lines = new System.Collections.Generic.List<string>
                {
                    $"# UO-Clone interface settings.",
                    $"Scale = {_scale.ToString("0.##", CultureInfo.InvariantCulture)}",
                    $"MoveCancelsCast = {_moveCancelsCast}",
                    $"ConfirmCriminalActions = {_confirmCriminal}",
                    $"TransparencyCircle = {_transparencyCircle}",
                    $"BlockedTileMode = {_blockedTileMode}",
                    $"SelfTileMarker = {_selfTileMarker}",
                    $"SelfTileMarkerOnlyObscured = {_selfTileMarkerOnlyObscured}",
                    $"DisableKeyboardMove = {_disableKeyboardMove}",
                    $"DisableMouseMove = {_disableMouseMove}",
                    $"AlwaysRun = {_alwaysRun}",
                    $"RememberedAccount = {_rememberedAccount}",
                    $"GuiGammaFix = {_guiGammaFix}",
                    $"AlwaysRunUnlessHidden = {_alwaysRunUnlessHidden}",
                    $"DisableRoofs = {_disableRoofs}",
                    $"SmoothFades = {_smoothFades}",
                    $"AutoOpenDoors = {_autoOpenDoors}",
                    $"AutoOpenDoorsUnlessHidden = {_autoOpenDoorsUnlessHidden}",
                    $"ShowBarAnchors = {_showBarAnchors}",
                    $"ChatRect = {string.Join(",", new[] { _chatRect.x.ToString("0.#", CultureInfo.InvariantCulture), _chatRect.y.ToString("0.#", CultureInfo.InvariantCulture), _chatRect.width.ToString("0.#", CultureInfo.InvariantCulture), _chatRect.height.ToString("0.#", CultureInfo.InvariantCulture) })}",
                    $"BuffBarPos = {_buffBarPos.x.ToString("0.#", CultureInfo.InvariantCulture)},{_buffBarPos.y.ToString("0.#", CultureInfo.InvariantCulture)}",
                    $"SelfBarPos = {_selfBarPos.x.ToString("0.#", CultureInfo.InvariantCulture)},{_selfBarPos.y.ToString("0.#", CultureInfo.InvariantCulture)}",
                    $"FollowerListPos = {_followerListPos.x.ToString("0.#", CultureInfo.InvariantCulture)},{_followerListPos.y.ToString("0.#", CultureInfo.InvariantCulture)}",
                    $"HostileListPos = {_hostileListPos.x.ToString("0.#", CultureInfo.InvariantCulture)},{_hostileListPos.y.ToString("0.#", CultureInfo.InvariantCulture)}",
                    $"SkillFavorites = {JoinSorted(_skillFavorites)}",
                };
                // Tunables follow the fixed lines in construction order. Three decimals keeps
                // values such as 0.45 intact.
                foreach (var t in Tunable.All) // slider tunables persist as their keys
                    lines.Add($"{t.Key} = {t.Value.ToString("0.###", CultureInfo.InvariantCulture)}");
                // Overwrites the file in full. Failures are logged and leave the in-memory values
                // as they are.
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"UISettings: could not save settings ({ex.Message})");
            }
        }

        /// <summary>
        /// Sorted so the saved list is stable, for example {12,3,7} is written as "3,7,12".
        /// </summary>
        static string JoinSorted(System.Collections.Generic.HashSet<int> values)
        {
            var sorted = new System.Collections.Generic.List<int>(values);
            sorted.Sort();
            return string.Join(",", sorted);
        }
    }
    // Settings key cheat sheet (file rewritten when UI settings save):
    //   CircleRadius          Circle radius in tiles (tunable)
    //   RoofAlpha             Roof opacity indoors (tunable)
    //   CircleWallAlpha       Circle: min wall opacity (tunable)
    //   CircleObstacleAlpha   Circle: min obstacle opacity (tunable)
    //   HostileScanRange      How far the bars look for hostiles, tiles (tunable)
    //   GameZoom              World zoom percent (tunable)
    //   MinimapSize           Minimap px (tunable)
    //   MinimapZoom           Minimap zoom level (tunable)
    //   HoverOutlinePx        Hover outline thickness px (tunable)
    //   RunCursorRadius       Cursor distance for running (tunable)
}
