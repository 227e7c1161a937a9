using Mirror;
using UOClone.Server;
using UnityEngine;

using UnityEngine.InputSystem;

namespace UOClone.Client
{
    // The local player's input: hotkeys each frame, then a movement direction from
    // the keys or from right-button mouse steering, fed to the movement predictor.
    [RequireComponent(typeof(NetworkMobile))]
    public sealed class PlayerInput : MonoBehaviour
    {
        /// <summary>
        /// The last steered direction, 0 to 7, or -1 when there is none; it is the wedge the
        /// hysteresis check below holds on to.
        /// </summary>
        int _lastMouseDir = -1;
        /// <summary>
        /// The frame the current right press began; a right click consumed on this frame or any
        /// later one cancels steering.
        /// </summary>
        int _steerStartFrame = -1;



        NetworkMobile _net;

        MovementPredictor _predictor;
        // GUI pixels between the cursor and our body on the last direction read —
        // how far out the pointer is aiming.
        float _cursorGuiDistance;
        /// <summary>
        /// The world-space distance the cursor must pull away from the body before walking starts;
        /// the check compares squared lengths, so 13 becomes 169.
        /// </summary>
        const float MouseDeadZone = 13f;     // outer threshold before walking starts
        /// <summary>
        /// It is smaller than MouseDeadZone, so a pointer drifting back between 7 and 13 units
        /// keeps walking instead of flickering on and off.
        /// </summary>
        const float MouseDeadZoneInner = 7f; // inner threshold while already walking
        const float WedgeHysteresis = 8f;    // degrees of bias toward last direction

        bool _mouseSteering;  // right button is the move key between press and release
        bool _mouseWalking;   // past the dead zone this press

        void Awake() => _net = GetComponent<NetworkMobile>();

        // The eight-way direction from the keys, -1 when nothing is pressed.
        static int KeyDirection()
        {
            bool n = KeyBindings.IsPressed(GameAction.MoveUp) || Keyboard.current.upArrowKey.isPressed;
            bool e = KeyBindings.IsPressed(GameAction.MoveRight) || Keyboard.current.rightArrowKey.isPressed;
            bool s = KeyBindings.IsPressed(GameAction.MoveDown) || Keyboard.current.downArrowKey.isPressed;
            bool w = KeyBindings.IsPressed(GameAction.MoveLeft) || Keyboard.current.leftArrowKey.isPressed;
            // Diagonals are tested before single keys, so holding up and right gives 0 rather than
            // 7. Opposite keys alone fall through, so up and down together give 7.
            if (n && e) return 0;
            if (e && s) return 2;
            if (s && w) return 4;
            if (w && n) return 6;
            if (n) return 7;
            if (e) return 1;
            if (s) return 3;
            if (w) return 5;
            return -1;
        }

        // Holding the right button walks the way the cursor points. The pointer is
        // measured against the eight 45-degree bearings from this body's own screen
        // position. Past the dead zone only, so a cursor sitting on the body walks
        // nothing; releasing the button ends it. A press that starts over a window,
        // or that a window consumes, steers nothing.
        int MouseDirection()
        {
            var mouse = Mouse.current;
            if (mouse == null || Camera.main == null || !mouse.rightButton.isPressed)
            {
                _mouseSteering = false;
                // Clear the inner-zone memory here, not only on the mouse-up frame
                // below (after the steer check): releasing over a window makes
                // MouseDirection return -1 on every frame after.
                _mouseWalking = false;
                _lastMouseDir = -1;
                return -1;
            }

            Vector2 screen = mouse.position.ReadValue();
            if (mouse.rightButton.wasPressedThisFrame)
            {
                // Decided once, on the press frame, so dragging the held button onto a window
                // later does not stop steering.
                _mouseSteering = !SpellTargetCursor.PointerOverAnyWindow(UISettings.ToGui(screen))
                              && !AdminWindow.Picking;
                _steerStartFrame = Time.frameCount;
            }
            // A window that consumed the right click since the press takes it over.
            if (_mouseSteering && GuiWindows.RightClickConsumedFrame >= _steerStartFrame)
                _mouseSteering = false;
            if (!_mouseSteering) return -1;

            Vector3 body = transform.position;
            // Depth 0 is enough because only the x and y of the result are used.
            Vector3 aim = Camera.main.ScreenToWorldPoint(
                new Vector3(screen.x, screen.y, 0f));
            var pull = new Vector2(aim.x - body.x, aim.y - body.y);
            Vector3 bodyOnScreen = Camera.main.WorldToScreenPoint(body);
            // This is divided by the GUI scale so that it uses the same units as RunCursorRadius,
            // whatever the UI scale is.
            _cursorGuiDistance = Vector2.Distance(screen,
                new Vector2(bodyOnScreen.x, bodyOnScreen.y)) / UISettings.Scale;
            float deadZone = _mouseWalking ? MouseDeadZoneInner : MouseDeadZone;
            if (pull.sqrMagnitude < deadZone * deadZone)
            {
                _mouseWalking = false;
                // The hysteresis check needs a valid last direction, so clearing it makes the next
                // read take the plain rounded wedge.
                _lastMouseDir = -1; // so re-entering from the inner zone is immediate
                return -1;
            }
            _mouseWalking = true;

            // atan2(x, y) gives the screen bearing: 0 is straight up, 90 right.
            // Straight up is direction 7, so bearings sit one step behind.
            float angle = Mathf.Atan2(pull.x, pull.y) * Mathf.Rad2Deg;
            // Hysteresis: keep the last direction until the pointer leaves its
            // wedge by more than WedgeHysteresis degrees.
            if (_lastMouseDir >= 0 && Mathf.Abs(Mathf.DeltaAngle(((_lastMouseDir + 1) & 7) * 45f, angle)) < 22.5f + WedgeHysteresis)
                return _lastMouseDir;

            // Rounding gives a value from -4 to 4; adding 7 and masking with & 7 folds it into 0
            // to 7. For example, -90 degrees gives -2, which becomes 5, and 180 or -180 both give
            // 3.
            int bearing = Mathf.RoundToInt(angle / 45f);
            _lastMouseDir = (bearing + 7) & 7;
            return _lastMouseDir;
        }

        void Update()
        {
            if (!_net.isLocalPlayer || Keyboard.current == null) return;

            // Macros and the trade window tick regardless of gates.
            MacroRunner.Tick();
            TradeWindow.Tick();

            // Returning here also skips the predictor tick, so no direction at all is fed while
            // movement is blocked.
            if (KeyboardGate.MovementBlocked()) return;

            if (!KeyboardGate.KeysBlocked())
            {
                // Rebindable always-available gestures.
                if (KeyBindings.WasPressedThisFrame(GameAction.ToggleKeyBindings))
                    KeyBindingsWindow.Instance?.Toggle();
                if (KeyBindings.WasPressedThisFrame(GameAction.ToggleHelp) &&
                    HelpWindow.Instance != null)
                {
                    HelpWindow.Instance.Visible = !HelpWindow.Instance.Visible;
                    if (HelpWindow.Instance.Visible) GuiWindows.BringToFront("help");
                }
                if (KeyBindings.WasPressedThisFrame(GameAction.ToggleOptions))
                    GameMenuWindow.Instance?.ToggleOptions();
                if (KeyBindings.WasPressedThisFrame(GameAction.ToggleMinimap))
                    MinimapWindow.Instance?.Toggle();
                if (KeyBindings.WasPressedThisFrame(GameAction.ToggleAdminPanel))
                    AdminPanel.Toggle();
                if (_net.dead && KeyBindings.WasPressedThisFrame(GameAction.Resurrect))
                {
                    _net.CmdResurrect();
                    // Returning here skips movement for the frame the resurrect command is sent.
                    return;
                }

                if (KeyBindings.WasPressedThisFrame(GameAction.ToggleWarMode))
                {
                    // Optimistically flip the local view so the animation switches
                    // stances on the very next frame instead of waiting a round trip
                    // for the server's authoritative bit to come back.
                    bool predicted = !_net.warMode;
                    _net.CmdSetWarMode(predicted);
                    var mv = _net.GetComponent<MobileView>();
                    if (mv != null) mv.WarModeOverride = predicted ? 1 : 0;
                }
                if (KeyBindings.WasPressedThisFrame(GameAction.ClearTarget))
                    _net.CmdClearAttack();
                if (KeyBindings.WasPressedThisFrame(GameAction.TogglePaperdoll))
                    PaperdollWindow.Instance?.Toggle();
                if (Macros.TryGetPressed(out MacroDef macro)) MacroRunner.Run(macro);
                if (KeyBindings.WasPressedThisFrame(GameAction.ToggleBarAnchors))
                    StatusWindows.Instance?.ToggleAnchors();
                // B opens a status bar for every hostile within the scan range (Shift+B
                // dismisses them all); holding B previews the range ring and each
                // mouse-wheel notch widens/narrows it and adds any newly-in-range ones.
                if (KeyBindings.WasPressedThisFrame(GameAction.NearbyHostileBars) &&
                    StatusWindows.Instance != null)
                {
                    if (Keyboard.current.shiftKey.isPressed) StatusWindows.Instance.CloseAllBars();
                    else StatusWindows.Instance.OpenHostileBars();
                }
                if (KeyBindings.IsPressed(GameAction.NearbyHostileBars) &&
                    StatusWindows.Instance != null)
                {
                    StatusWindows.Instance.ShowRangeIndicator();
                    float wheel = Mouse.current != null
                        ? Mouse.current.scroll.ReadValue().y : 0f;
                    if (wheel != 0f)
                    {
                        // Each notch moves the range by exactly one, whatever the scroll delta is,
                        // because only the sign is used.
                        UISettings.HostileScanRange.Value += Mathf.Sign(wheel);
                        StatusWindows.Instance.OpenHostileBars(true);
                    }
                }
                if (KeyBindings.WasPressedThisFrame(GameAction.ToggleSpellbook))
                    SpellbookWindow.Instance?.Toggle();
            }

            // Direction: keys first unless keyboard movement is disabled, then
            // wherever the player is pointing unless mouse movement is disabled.
            bool mouseSteer = false;
            int dir = UISettings.DisableKeyboardMove ? -1 : KeyDirection();
            // A key direction always wins over the mouse, and MouseDirection is not even called on
            // those frames, so its steering state is left as it was.
            if (dir < 0 && !UISettings.DisableMouseMove) { dir = MouseDirection(); mouseSteer = dir >= 0; }
            // Created lazily on the first unblocked frame of the local player, not in Awake, which
            // also runs for remote copies.
            if (_predictor == null)
                _predictor = new MovementPredictor(_net, GetComponent<MobileView>());
            _predictor.Tick(dir, ComputeRun(mouseSteer));
        }

        // The walk modifier wins outright and a character out of stamina walks;
        // always-run runs (unless hidden, when so set); otherwise mouse steering
        // runs once the cursor is far enough out from the body.
        bool ComputeRun(bool mouseSteer)
        {
            if (KeyBindings.IsPressed(GameAction.WalkModifier)) return false;
            // Stamina at 1 or below forces walking even when AlwaysRun is set.
            if (PaperdollWindow.LocalSheet is { } sheet && sheet.stam <= 1)
                return false;
            if (UISettings.AlwaysRun)
            {
                if (!UISettings.AlwaysRunUnlessHidden || !_net.hidden)
                    return true;
            }
            // Keyboard movement runs only through AlwaysRun; the cursor distance counts only while
            // steering with the mouse.
            return mouseSteer && _cursorGuiDistance >= UISettings.RunCursorRadius.Value;
        }
    }
}
