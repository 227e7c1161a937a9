using System;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;

namespace UOClone.Client
{
    /// <summary>
    /// A panel with the client's menu and options. It can be opened and closed two ways:
    /// the Escape key or the keybinding action for the options panel. The options panel
    /// holds the player's switches and tunables, grouped by tab.
    /// </summary>
    public sealed partial class GameMenuWindow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this object, so a
        /// newer instance is not unset by an older one being destroyed.
        /// </summary>
        public static GameMenuWindow Instance { get; private set; }

        public bool Visible { get; private set; }

        // The menu keeps a fixed size and is centred again on every layout pass; see
        // LayoutMenu.
        private Rect _rect = new Rect(0f, 0f, Width, 0f);
        private readonly WindowDrag _drag = new WindowDrag();

        private const float Width = 240f;
        private const float TitleHeight = 24f;
        private const float ButtonHeight = 30f;

        // Drag identity of the options panel.
        private const uint OptionsDrag = 1;
        private Rect _optionsRect = new Rect(0f, 0f, OptionsWidth, 0f);

        private GUIStyle _title, _button, _hint, _label;

        private bool _confirmQuit;
        private bool _optionsOpen;
        private bool _optionsPlaced;

        private GUIStyle _toggle;

        private void Awake()
        {
            Instance = this;
            // Only explicit-rect GUI calls are used, so Unity's layout pass is turned off for this
            // behaviour.
            useGUILayout = false;
            // The "menu" layer name is shared with BringToFront, LayerGate and UnregisterLayer;
            // renaming it in one place alone would leave those calls pointing at nothing.
            GuiWindows.RegisterLayer("menu", PointerOverWindow, DrawLayer, false, false);
        }

        /// <summary>The menu panel, or the options panel while it is open.</summary>
        public bool PointerOverWindow(Vector2 guiPoint)
            => (Visible && _rect.Contains(guiPoint)) || (_optionsOpen && _optionsRect.Contains(guiPoint));

        private void OnDestroy()
        {
            GuiWindows.UnregisterLayer("menu");
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // The panel's own width. Fixed, so the options panel is the same size every
        // time it opens — see LayoutOptions.
        private const float OptionsWidth = 384f;

        // The tallest the options panel gets. Tabs whose content does not fit scroll.
        private const float OptionsHeight = 386f;

        // The height of each tunable's block — its label, reset button and slider.
        private const float TunableRowHeight = 36f;
        private const float OptionsMargin = 8f;

        // The number of buttons on the menu.
        private const int Buttons = 7;

        private int _optionsTab;
        private Vector2 _optionsScroll;
        private float _optionsContentH;

        public const float HintBarHeight = 22f;

        private static readonly string[] OptionTabs = { "Game", "Display", "Audio", "Transparency" };

        private static readonly UISettings.Tunable[] DisplayTunables =
        {
            UISettings.OutlineThickness,
            UISettings.HostileScanRange,
            UISettings.GameZoom,
            UISettings.MinimapSize,
            UISettings.MinimapZoom,
        };

        private static readonly UISettings.Tunable[] TransparencyTunables =
        {
            UISettings.CircleRadius,
            UISettings.CircleWallAlpha,
            UISettings.CircleObstacleAlpha,
            UISettings.RoofAlpha,
        };

        private static readonly UISettings.Tunable[] AudioTunables =
        {
            UISettings.MasterVolume,
            UISettings.FootstepVolume,
            UISettings.CreatureVolume,
            UISettings.CombatVolume,
            UISettings.EffectVolume,
        };

        public void ToggleOptions()
        {
            // Opening the options panel hides the menu, so the two are never drawn together from
            // this path.
            _optionsOpen = !_optionsOpen;
            if (_optionsOpen)
            {
                Visible = false;
                GuiWindows.BringToFront("menu");
            }
        }

        private void Update()
        {
            // Drag tracking runs before the keyboard checks so a drag still follows the mouse or
            // ends while keys are blocked or there is no keyboard.
            DragUpdate();

            // Update returns before any Escape or movement handling while the split keyboard gate
            // is held, so those keys stay with whatever holds it.
            if (Keyboard.current == null || KeyboardGate.KeysBlocked("split"))
            {
                return;
            }

            // No menu outside a session — nothing to return to.
            if (!NetworkClient.active)
            {
                Visible = false;
                _optionsOpen = false;
                _confirmQuit = false;
                return;
            }

            // Moving closes the menu.
            if (Visible && MovementPressed())
            {
                Visible = false;
                _confirmQuit = false;
                return;
            }

            // EscapeConsumedRecently keeps one Escape press from being handled twice, once by a
            // window that already used it and again here.
            if (!Keyboard.current.escapeKey.wasPressedThisFrame || GuiWindows.EscapeConsumedRecently)
            {
                return;
            }

            // An active spell target cursor handles Escape itself.
            if (SpellTargetCursor.Instance != null && SpellTargetCursor.Instance.Active)
            {
                return;
            }

            // An open stack menu owns Escape first — closing it leaves the game menu
            // closed rather than opening straight on top of it.
            if (ContainerWindows.Instance != null && ContainerWindows.Instance.CancelStackMenu())
            {
                return;
            }

            // So does an item held on the cursor, and after that an open split prompt —
            // cancelling either leaves everything else where it is.
            if (ContainerWindows.Instance != null && ContainerWindows.Instance.CancelHeldItem())
            {
                return;
            }

            if (ContainerWindows.Instance != null && ContainerWindows.Instance.CancelSplitPrompt())
            {
                return;
            }

            // Escape handling is a single chain: each press does exactly one thing, tried in this
            // order, and stops at the first step that applies.
            if (_optionsOpen)
            {
                _optionsOpen = false;
            }
            else if (Visible)
            {
                Visible = false;
                _confirmQuit = false;
            }
            // Otherwise the topmost open window closes first.
            else if (GuiWindows.CloseTopmost())
            {
            }
            // Then the attack target is cleared, and only after that does the menu
            // open, so each press means one thing.
            else if (TryClearAttackTarget())
            {
            }
            else
            {
                Visible = true;
                GuiWindows.BringToFront("menu");
                _confirmQuit = false;
            }
        }

        /// <summary>
        /// With nothing to close, Escape clears the local character's attack target.
        /// Returns false when there is no local character or no target.
        /// </summary>
        private static bool TryClearAttackTarget()
        {
            // No local player, as before spawning, falls through to opening the menu.
            NetworkIdentity local = NetworkClient.localPlayer;
            if (local == null)
            {
                return false;
            }
            NetworkMobile mobile = local.GetComponent<NetworkMobile>();
            // A net id of zero means no target is set.
            if (mobile == null || mobile.attackTargetNetId == 0u)
            {
                return false;
            }
            mobile.CmdClearAttack();
            NetHotkeys.Flash("Attack target cleared.");
            return true;
        }

        private static bool MovementPressed()
        {
            var k = Keyboard.current;
            // Arrow keys are checked as well as the bound movement actions, so a rebinding of
            // movement keys still lets arrows close the menu.
            return KeyBindings.WasPressedThisFrame(GameAction.MoveUp)
                || KeyBindings.WasPressedThisFrame(GameAction.MoveRight)
                || KeyBindings.WasPressedThisFrame(GameAction.MoveDown)
                || KeyBindings.WasPressedThisFrame(GameAction.MoveLeft)
                || k.upArrowKey.wasPressedThisFrame
                || k.rightArrowKey.wasPressedThisFrame
                || k.downArrowKey.wasPressedThisFrame
                || k.leftArrowKey.wasPressedThisFrame;
        }

        private void DragUpdate()
        {
            Mouse mouse = Mouse.current;
            // Mouse.current can be null when no mouse is connected; the drag then stays as it is.
            if (!_drag.Active || mouse == null)
            {
                return;
            }
            // Releasing the left button anywhere ends the drag, even outside the GUI event stream.
            if (!mouse.leftButton.isPressed)
            {
                _drag.End();
                return;
            }
            // The raw mouse position is in screen pixels; ToGui brings it into the same scaled
            // space as _optionsRect.
            Vector2 guiMouse = UISettings.ToGui(mouse.position.ReadValue());
            _drag.Apply(OptionsDrag, ref _optionsRect, guiMouse);
        }

        private bool TryBeginDrag(uint serial, Rect rect)
        {
            var e = Event.current;
            // Only a left press inside the top TitleHeight band starts a drag; for example, with
            // the panel at y=100, a press at y=130 is past the 24-unit band and is refused.
            if (e.type != EventType.MouseDown || e.button != 0 || !rect.Contains(e.mousePosition)
                || e.mousePosition.y - rect.y > TitleHeight)
            {
                return false;
            }
            _drag.Begin(serial, e.mousePosition, rect.position);
            // The event is used so the title label and controls under the press do not also react
            // to it.
            e.Use();
            return true;
        }

        private void EnsureStyles()
        {
            // Styles are built lazily inside OnGUI because GUI.skin can only be read during a GUI
            // call.
            if (_title == null)
            {
                _title = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            }

            if (_button == null)
            {
                _button = new GUIStyle(GUI.skin.button) { fontSize = 12 };
            }

            if (_label == null)
            {
                _label = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12,
                };
            }

            if (_toggle == null)
            {
                _toggle = new GUIStyle(GUI.skin.toggle) { fontSize = 12 };
            }
        }

        /// <summary>
        /// Draws the hint bar, the menu and the options panel for this GUI layer.
        /// </summary>
        public void DrawLayer()
        {
            // Returns early when this layer was already drawn for the same drag event, using
            // _guiDragFrame as the per-frame guard.
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame))
            {
                return;
            }
            // Scaled GUI is begun before any drawing, so every rect below is in scaled units
            // rather than screen pixels.
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("menu", Event.current, false);
            EnsureStyles();
            DrawHint();

            if (NetworkClient.active)
            {
                GuiWindows.DrawUiPositionsButton();
            }

            // Layout runs before the right-click check so the rects tested are this frame's
            // positions.
            LayoutMenu();
            if (_optionsOpen)
            {
                LayoutOptions();
            }

            // Right-click closes one window at a time: the options panel first, then
            // the menu. ConsumeRightClick spends the press, so the panel below cannot
            // take it.
            if (_optionsOpen && GuiWindows.ConsumeRightClick(_optionsRect))
            {
                _optionsOpen = false;
            }
            else if (Visible && GuiWindows.ConsumeRightClick(_rect))
            {
                Visible = false;
                _confirmQuit = false;
            }

            // The menu first, the options panel on top of it.
            if (Visible)
            {
                DrawMenu();
            }

            if (_optionsOpen)
            {
                DrawOptions();
                // The options panel is dragged by its title bar.
                TryBeginDrag(OptionsDrag, _optionsRect);
            }

            // Runs last so any window that took the click has already used it, and only an
            // unclaimed press dismisses the menu.
            DismissOnWorldClick();
        }

        /// <summary>
        /// A click outside every window closes the menu and is used up.
        /// </summary>
        private void DismissOnWorldClick()
        {
            if (!Visible)
            {
                return;
            }

            Event e = Event.current;
            // A press over any window is left alone, so clicks meant for other windows do not
            // close the menu.
            if (e.type != EventType.MouseDown || SpellTargetCursor.PointerOverAnyWindow(e.mousePosition))
            {
                return;
            }

            Visible = false;
            _confirmQuit = false;
            e.Use();
        }

        private void LayoutMenu()
        {
            // Seven 36-unit rows plus title and padding: 24 + 8 + 7*36 + 4 = 288.
            _rect.height = TitleHeight + 8f + Buttons * 36f + 4f;
            _rect.width = Width;

            Vector2 screen = UISettings.ScaledScreen;
            // Centring runs every layout pass, so the menu cannot be moved and ignores screen-size
            // changes by recentring.
            _rect.position = new Vector2((screen.x - Width) / 2f, (screen.y - _rect.height) / 2f);
            GuiWindows.ClampToScreen(ref _rect);
        }

        private void DrawMenu()
        {
            bool hosting = NetworkServer.active && NetworkClient.active;

            GuiWindows.Panel(_rect, new Color(0.13f, 0.12f, 0.10f), new Color(0.55f, 0.48f, 0.32f), 2f);
            GuiWindows.Fill(new Rect(_rect.x + 2f, _rect.y + 2f, _rect.width - 4f, TitleHeight),
                new Color(0.26f, 0.22f, 0.16f));

            string account = UOAuthenticator.ClientAccount;
            GUI.Label(new Rect(_rect.x, _rect.y + 3f, _rect.width, TitleHeight),
                string.IsNullOrEmpty(account) ? "Game Menu" : "Game Menu — " + account, _title);

            // While the options panel overlaps the pointer, menu buttons beneath it draw but do
            // not act on a click.
            bool covered = _optionsOpen && _optionsRect.Contains(Event.current.mousePosition);

            float y = _rect.y + TitleHeight + 8f;

            // Each call hands out the next row, so a button added above another shifts
            // everything under it. 36f between rows.
            Rect Next()
            {
                Rect result = new Rect(_rect.x + 16f, y, Width - 32f, ButtonHeight);
                y += 36f;
                return result;
            }

            // Presses are also ignored during a drag, so releasing a dragged panel over a button
            // does not trigger it.
            bool Press(Rect r, string label) =>
                GuiWindows.Button(r, label, _button) && !covered && !_drag.Active;

            if (Press(Next(), "WARP TO SPAWN (DEBUG)"))
            {
                if (NetworkClient.active)
                {
                    NetworkClient.Send(new WarpToSpawnMsg());
                }
                Visible = false;
            }

            // Opening another window closes the menu.
            if (Press(Next(), "Controls  (" + KeyBindings.Display(GameAction.ToggleKeyBindings) + ")"))
            {
                KeyBindingsWindow.Instance?.Toggle();
                Visible = false;
            }

            if (Press(Next(), "Options  (" + KeyBindings.Display(GameAction.ToggleOptions) + ")"))
            {
                _optionsOpen = true;
                Visible = false;
            }

            // The guide opens as another window rather than nesting here.
            if (Press(Next(), "Help  (" + KeyBindings.Display(GameAction.ToggleHelp) + ")  — how combat works"))
            {
                if (HelpWindow.Instance != null)
                {
                    HelpWindow.Instance.Visible = true;
                    // The guide is another window now and has to take its turn in the
                    // stack rather than open behind the windows already open.
                    GuiWindows.BringToFront("help");
                }
                Visible = false;
            }

            if (Press(Next(), "Return to login screen"))
            {
                Disconnect();
                Visible = false;
            }

            // Quit needs two presses; the first only arms _confirmQuit, which every close path
            // clears.
            string quitLabel = _confirmQuit ? "Really quit? Click again" : "Quit game";
            if (Press(Next(), quitLabel))
            {
                if (_confirmQuit)
                {
                    Disconnect();
                    QuitApplication();
                }
                else
                {
                    _confirmQuit = true;
                }
            }

            if (Press(Next(), "Resume"))
            {
                Visible = false;
                _confirmQuit = false;
            }

            // Anchored just below the menu's bottom edge; the label is empty unless this client is
            // also the server.
            GUI.Label(new Rect(_rect.x, _rect.yMax - 2f, _rect.width, 18f),
                hosting ? "You are hosting: leaving stops the server." : "", _button);
        }

        /// <summary>
        /// Returns to the login screen: leaves the session, and if this client was the
        /// host that also stops the embedded server.
        /// </summary>
        public static void Disconnect()
        {
            // With no network manager there is nothing to stop, and the call does nothing.
            if (NetworkManager.singleton == null)
            {
                return;
            }

            // Host mode is checked first: stopping only the client would leave the embedded server
            // running.
            if (NetworkServer.active && NetworkClient.isConnected)
            {
                NetworkManager.singleton.StopHost();
            }
            else if (NetworkClient.active)
            {
                NetworkManager.singleton.StopClient();
            }
            else if (NetworkServer.active)
            {
                // A server with no client.
                NetworkManager.singleton.StopServer();
            }
        }

        private static void QuitApplication()
        {
            UnityEngine.Application.Quit();
        }

        private void LayoutOptions()
        {
            Vector2 full = UISettings.ScaledScreen;
            _optionsRect.width = OptionsWidth;
            // The panel is capped to the screen height less the margin, so on a short screen it
            // shrinks and its tabs scroll.
            _optionsRect.height = Mathf.Min(OptionsHeight, full.y - OptionsMargin);

            // A drag back home makes the panel take its home position again.
            if (GuiWindows.DraggedHome(_optionsRect))
            {
                _optionsPlaced = false;
            }

            // The home position is applied once per placement; after that a dragged position is
            // kept until ResetPosition or a drag back home.
            if (!_optionsPlaced)
            {
                _optionsPlaced = true;
                // The left edge, centred vertically.
                _optionsRect.position = new Vector2(OptionsMargin,
                    Mathf.Max(4f, (full.y - _optionsRect.height) / 2f));
            }

            // Clamped every pass so a screen resize or scale change cannot leave the panel off
            // screen.
            GuiWindows.ClampToScreen(ref _optionsRect);
        }

        /// <summary>
        /// Opens the options panel over the game, as the keybinding action does, and
        /// closes the menu.
        /// </summary>
        public void OpenOptions()
        {
            _optionsOpen = true;
            Visible = false;
        }

        /// <summary>
        /// Leaves the session and closes the menu.
        /// </summary>
        public void LeaveGame()
        {
            Disconnect();
            Visible = false;
        }

        private void DrawOptions()
        {
            GuiWindows.Panel(_optionsRect, new Color(0.13f, 0.12f, 0.10f), new Color(0.55f, 0.48f, 0.32f), 2f);
            GuiWindows.Fill(new Rect(_optionsRect.x + 2f, _optionsRect.y + 2f, _optionsRect.width - 4f, TitleHeight),
                new Color(0.26f, 0.22f, 0.16f));
            GUI.Label(new Rect(_optionsRect.x, _optionsRect.y + 3f, _optionsRect.width, TitleHeight),
                "Options", _title);

            // The tab row sits below the title bar; TryBeginDrag accepts only the top
            // TitleHeight band of the panel.
            float y = _optionsRect.y + TitleHeight + 8f;

            // Built here too because DrawResetTab and DrawOptionTab may run before the first
            // DrawOptionTab built it.
            if (_tabStyle == null)
            {
                _tabStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12,
                    alignment = TextAnchor.MiddleCenter,
                };
            }

            // One row of tabs sized to their labels, with Reset at the right end.
            float tabX = _optionsRect.x + 14f;
            for (int i = 0; i < OptionTabs.Length; i++)
            {
                // Each tab is 16 units wider than its label text, with 3 units between tabs.
                float tw = _tabStyle.CalcSize(new GUIContent(OptionTabs[i])).x + 16f;
                DrawOptionTab(i, new Rect(tabX, y, tw, HintBarHeight));
                tabX += tw + 3f;
            }

            DrawResetTab(new Rect(_optionsRect.xMax - 14f - 48f, y, 48f, HintBarHeight));
            y += 32f;

            float contentTop = y;

            // The bottom row is fixed, so the scrolling rows stop above it.
            float closeY = _optionsRect.yMax - ButtonHeight;
            Rect viewport = new Rect(_optionsRect.x + 2f, contentTop,
                _optionsRect.width - 4f, closeY - 6f - contentTop);

            // Each tab draws its own rows and reports where they end; the scroll view
            // keeps whatever does not fit in view.
            _optionsScroll = GUI.BeginScrollView(viewport, _optionsScroll,
                new Rect(_optionsRect.x, contentTop, _optionsRect.width - TitleHeight,
                    Mathf.Max(viewport.height, _optionsContentH)));

            float contentBottom;
            switch (_optionsTab)
            {
                case 0:
                    contentBottom = DrawGameTab(contentTop);
                    break;
                case 1:
                    contentBottom = DrawDisplayTab(contentTop);
                    break;
                case 2:
                    contentBottom = DrawAudioTab(contentTop);
                    break;
                default:
                    contentBottom = DrawTransparencyTab(contentTop);
                    break;
            }

            GUI.EndScrollView();
            // Stored for the next frame's scroll view, since the height is only known after the
            // tab has drawn.
            _optionsContentH = contentBottom - contentTop;

            if (GuiWindows.Button(new Rect(_optionsRect.x + 14f, closeY, 90f, HintBarHeight), "Close", _button))
            {
                _optionsOpen = false;
            }
        }

        private void DrawOptionTab(int index, Rect rect)
        {
            if (_tabStyle == null)
            {
                _tabStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12,
                    alignment = TextAnchor.MiddleCenter,
                };
            }

            bool active = _optionsTab == index;
            GuiWindows.Fill(rect, active ? new Color(0.32f, 0.27f, 0.18f) : new Color(0.18f, 0.16f, 0.13f));
            GuiWindows.Outline(rect, new Color(0.48f, 0.42f, 0.28f), 1f);
            GUI.Label(rect, OptionTabs[index], _tabStyle);

            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
            {
                _optionsTab = index;
                // Switching tabs scrolls back to the top so a short tab does not open scrolled
                // past its content.
                _optionsScroll = Vector2.zero;
                e.Use();
            }
        }

        private GUIStyle _tabStyle, _resetTabStyle;

        private void DrawResetTab(Rect rect)
        {
            if (_resetTabStyle == null)
            {
                _resetTabStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12,
                    alignment = TextAnchor.MiddleCenter,
                    // Reset is a reset, not a tab: it gets the alert colour.
                    normal = { textColor = UISettings.TextColor(new Color(0.85f, 0.55f, 0.48f)) },
                };
            }

            GuiWindows.Fill(rect, new Color(0.20f, 0.14f, 0.12f));
            GuiWindows.Outline(rect, new Color(0.52f, 0.32f, 0.26f), 1f);
            GUI.Label(rect, "Reset", _resetTabStyle);

            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
            {
                // The press is used before asking so it does not also reach the panel below or
                // start a drag.
                e.Use();

                // Resetting every option in one press is too easy to regret, so it asks
                // first. Key bindings and macros are not cleared.
                HotkeyConflictPrompt.Ask(
                    "Reset all options to their default values?",
                    "menu",
                    () =>
                    {
                        UISettings.ResetAllOptions();
                        NetHotkeys.Flash("Options reset to their defaults. Key bindings and macros were not touched.");
                    },
                    () => { });
            }
        }

        /// <summary>
        /// The audio tab: one volume slider per channel.
        /// </summary>
        private float DrawAudioTab(float y)
        {
            foreach (UISettings.Tunable tunable in AudioTunables)
            {
                y = DrawTunable(tunable, y);
            }
            return y;
        }

        private float DrawToggle(float y, bool value, string label, Action<bool> apply)
        {
            bool next = GUI.Toggle(new Rect(_optionsRect.x + 14f, y, _optionsRect.width - 28f, 20f),
                value, label, _toggle);
            // Apply only runs on a change, so settings are not rewritten every frame.
            if (next != value)
            {
                apply(next);
            }
            return y + 24f;
        }

        /// <summary>
        /// The options that shape play itself rather than how it looks — the interface
        /// scale, casting, criminal-act confirmation, movement and doors.
        /// </summary>
        private float DrawGameTab(float y)
        {
            GUI.Label(new Rect(_optionsRect.x + 14f, y, 200f,
                18f), $"Interface scale: {UISettings.Scale:0.00}x", _label);
            y += 20f;
            float scaled = GUI.HorizontalSlider(new Rect(_optionsRect.x + 14f,
                y, _optionsRect.width - 90f, 18f), UISettings.Scale, UISettings.MinScale, UISettings.MaxScale);
            // The scale is only written back on a real change, avoiding a write every repaint from
            // float noise.
            if (!Mathf.Approximately(scaled, UISettings.Scale))
            {
                UISettings.Scale = scaled;
            }
            if (GuiWindows.Button(new Rect(_optionsRect.xMax - 68f, y - 3f, 56f, HintBarHeight), "Reset", _button))
            {
                // 1.3 is this slider's default scale.
                UISettings.Scale = UISettings.DefaultScale;
            }
            y += 28f;

            y = DrawToggle(y, UISettings.MoveCancelsCast,
                " Moving cancels a spell (otherwise you cannot move)", v =>
                {
                    UISettings.MoveCancelsCast = v;
                    // Server-side, so both sides gate on the same thing — a client
                    // switch alone would let a moved character finish a spell.
                    if (NetworkClient.active)
                    {
                        NetworkClient.Send(new SetCastOptionsMsg { moveCancelsCast = v });
                    }
                });

            y = DrawToggle(y, UISettings.ConfirmCriminalActions,
                " Ask before criminal acts (attacking innocents, looting claimed corpses)", v =>
                {
                    UISettings.ConfirmCriminalActions = v;
                });

            // The two movement disables are mutually exclusive: turning one on turns
            // the other off, so some way to move always remains.
            y = DrawToggle(y, UISettings.DisableKeyboardMove, " Disable WASD movement", v =>
            {
                UISettings.DisableKeyboardMove = v;
                if (v)
                {
                    UISettings.DisableMouseMove = false;
                }
            });
            y = DrawToggle(y, UISettings.DisableMouseMove, " Disable mouse movement (hold right button)", v =>
            {
                UISettings.DisableMouseMove = v;
                if (v)
                {
                    UISettings.DisableKeyboardMove = false;
                }
            });
            y = DrawToggle(y, UISettings.AlwaysRun, " Always run (off: cursor distance sets the gait)", v =>
            {
                UISettings.AlwaysRun = v;
            });
            if (UISettings.AlwaysRun)
            {
                y = DrawToggle(y, UISettings.AlwaysRunUnlessHidden, " ...except while hidden", v =>
                {
                    UISettings.AlwaysRunUnlessHidden = v;
                });
            }
            // Doors walked into can be opened automatically, optionally not while
            // hidden.
            y = DrawToggle(y, UISettings.AutoOpenDoors, " Open doors automatically when walking into them", v =>
            {
                UISettings.AutoOpenDoors = v;
            });
            // The sub-option only shows while its parent is on, and its rows shift the tab's
            // height, which the scroll height then follows.
            if (UISettings.AutoOpenDoors)
            {
                y = DrawToggle(y, UISettings.AutoOpenDoorsUnlessHidden, " ...except while hidden", v =>
                {
                    UISettings.AutoOpenDoorsUnlessHidden = v;
                });
            }
            return y;
        }

        /// <summary>
        /// The display switches for what is drawn over the game — the floor marker
        /// under the character, the health bar anchors, the blocked-tile outlines and
        /// the display tunables.
        /// </summary>
        private float DrawDisplayTab(float y)
        {
            y = DrawToggle(y, UISettings.SelfTileMarker, " Green tile under your character", v =>
            {
                UISettings.SelfTileMarker = v;
            });
            if (UISettings.SelfTileMarker)
            {
                y = DrawToggle(y, UISettings.SelfTileMarkerOnlyObscured, " ...only when obscured", v =>
                {
                    UISettings.SelfTileMarkerOnlyObscured = v;
                });
            }

            y = DrawToggle(y, UISettings.ShowBarAnchors,
                " Show health bar list anchors (" + KeyBindings.Display(GameAction.ToggleBarAnchors) + ")", v =>
                {
                    UISettings.ShowBarAnchors = v;
                });

            // The blocked-tile overlay is a three-way choice rather than a switch: off,
            // only when obscured, or every nearby blocking obstacle.
            GUI.Label(new Rect(_optionsRect.x + 14f, y, _optionsRect.width - 28f, 18f), "Blocked-tile outlines", _label);
            y += 20f;
            y = DrawRadio(y, 0, " Off");
            y = DrawRadio(y, 1, " Only when obscured");
            y = DrawRadio(y, 2, " All nearby blocking obstacles");
            y += 6f;

            foreach (UISettings.Tunable tunable in DisplayTunables)
            {
                y = DrawTunable(tunable, y);
            }

            return y;
        }

        private float DrawRadio(float y, int mode, string label)
        {
            if (GUI.Toggle(new Rect(_optionsRect.x + 26f, y, _optionsRect.width - 40f, 20f),
                UISettings.BlockedTileMode == mode, label, _toggle) && UISettings.BlockedTileMode != mode)
            {
                UISettings.BlockedTileMode = mode;
            }
            return y + 22f;
        }

        private float DrawTransparencyTab(float y)
        {
            y = DrawToggle(y, UISettings.TransparencyCircle, " See through walls around me", v =>
            {
                UISettings.TransparencyCircle = v;
            });
            y = DrawToggle(y, UISettings.DisableRoofs, " Hide roofs everywhere", v =>
            {
                UISettings.DisableRoofs = v;
            });
            y = DrawToggle(y, UISettings.SmoothFades, " Fade smoothly (off: snap)", v =>
            {
                UISettings.SmoothFades = v;
            });
            y += 6f;

            foreach (UISettings.Tunable tunable in TransparencyTunables)
            {
                y = DrawTunable(tunable, y);
            }

            return y;
        }

        /// <summary>
        /// One named knob: its name and value on a line above its own slider, with a
        /// Reset button beside the name. The block is one fixed height whatever the
        /// tab it sits in.
        /// </summary>
        private float DrawTunable(UISettings.Tunable tunable, float y)
        {
            GUI.Label(new Rect(_optionsRect.x + 14f, y, _optionsRect.width - 100f, 18f), tunable.Label + ": " + tunable.Display, _label);

            if (GuiWindows.Button(new Rect(_optionsRect.xMax - 58f, y - 1f, 46f, 18f), "Reset", _button))
            {
                tunable.Reset();
            }
            y += 19f;

            float value = GUI.HorizontalSlider(new Rect(_optionsRect.x + 14f, y, _optionsRect.width - 76f, 16f), tunable.Value, tunable.Min, tunable.Max);
            // Written back every draw, not only on change, so the tunable receives its own value
            // each frame.
            tunable.Value = value;
            // Each block advances exactly TunableRowHeight: 19 for the label line plus 17 after
            // the slider, 36 in all.
            return y + TunableRowHeight - 19f;
        }

        /// <summary>
        /// Makes the options panel take its home position the next time it is laid out.
        /// </summary>
        public void ResetPosition()
        {
            _optionsPlaced = false;
        }

        /// <summary>
        /// Windows not yet created are skipped by the null checks.
        /// </summary>
        public static void ResetAllWindowPositions()
        {
            Instance?.ResetPosition();

            ContainerWindows.Instance?.ResetPositions();
            StatusWindows.Instance?.ResetPositions();
            PaperdollWindow.Instance?.ResetPosition();
            SpellbookWindow.Instance?.ResetPosition();
            SkillsWindow.Instance?.ResetPosition();
            ChatWindow.Instance?.ResetPosition();
            MinimapWindow.Instance?.ResetPosition();
            ShopWindow.Instance?.ResetPosition();
            HelpWindow.Instance?.ResetPosition();
            KeyBindingsWindow.Instance?.ResetPosition();
            CraftWindow.Instance?.ResetPosition();
            OtherPaperdollWindow.Instance?.ResetPosition();
            AdminPanel.Instance?.ResetPosition();
            AdminWindow.Instance?.ResetPosition();
            BuffBar.ResetPosition();
            NetHotkeys.Flash("Interface positions reset.");
        }

        private void DrawHint()
        {
            if (!NetworkClient.active)
            {
                return; // there is nothing to show a hint about before a session
            }

            if (_hint == null)
            {
                _hint = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 12,
                    normal = { textColor = UISettings.TextColor(new Color(0.85f, 0.82f, 0.65f)) },
                });
            }

            // The bound keys for help, options and controls, then Escape for the menu.
            string hint = KeyBindings.Display(GameAction.ToggleHelp) + " — help    "
                + KeyBindings.Display(GameAction.ToggleOptions) + " — options    "
                + KeyBindings.Display(GameAction.ToggleKeyBindings) + " — controls    "
                + "Esc — menu";
            // The backing bar is a fixed 386 units wide while the label may run to 440, so a long
            // binding name can spill past the dark band.
            GuiWindows.Fill(new Rect(0f, 0f, 386f, HintBarHeight), new Color(0f, 0f, 0f, 0.55f));
            GUI.Label(new Rect(6f, 2f, 440f, 18f), hint, _hint);
        }

        /// <summary>Frame guard for GuiWindows.SkipRepeatedDrag.</summary>
        private int _guiDragFrame = -1;
    }
}
