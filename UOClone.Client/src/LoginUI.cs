/*
 * Draws the login form with Unity's immediate-mode GUI while no network server or client is
 * running, and a connecting plate with a cancel button while a client is started but not yet
 * connected. Each OnGUI pass reloads the remembered account after a connection ends, handles Tab
 * and Enter before the fields are drawn, then lays out the fields, checkbox and buttons top to
 * bottom. Logging in stores the remember choice, copies the credentials into the static
 * UOAuthenticator fields through Apply, and then starts a client or a host on the NetworkManager
 * singleton. Errors from the authenticator or from server start are shown under the plate.
 */
using Mirror;
using UnityEngine;
using UOClone.Server;

namespace UOClone.Client
{
    /// <summary>
    /// The login screen: a plate with account / password fields and the
    /// shard address. Connecting configures the authenticator and starts
    /// the client.
    /// </summary>
    public sealed class LoginUI : MonoBehaviour
    {
        private static readonly Color Backdrop = new(0.055f, 0.05f, 0.045f);
        private static readonly Color PlateBody = new(0.14f, 0.13f, 0.11f);
        private static readonly Color PlateEdge = new(0.48f, 0.42f, 0.28f);
        private static readonly Color Ink = new(0.92f, 0.9f, 0.8f);
        private static readonly Color Dim = new(0.55f, 0.52f, 0.45f);
        private static readonly Color Go = new(0.3f, 0.55f, 0.3f);
        private static readonly Color Gold = new(0.79f, 0.64f, 0.15f);

        /// <summary>
        /// The plate height is the sum of the row constants: 16 top pad, two label and field rows
        /// of 18+3+24+10, the checkbox row 18+16, login 30, gap 8, quit 24 and 16 bottom pad, which
        /// gives 238.
        /// </summary>
        private const float PlateWidth = 340f;
        private const float PadTop = 16f;
        private const float LabelH = 18f;
        private const float LabelGap = 3f;
        private const float FieldH = 24f;
        private const float FieldGap = 10f;
        private const float RememberH = 18f;
        private const float RememberGap = 16f;
        private const float LoginH = 30f;
        private const float QuitGap = 8f;
        private const float QuitH = 24f;
        private const float PadBottom = 16f;
        private const float PlateHeight = 238f;

        private string _account = "";
        private string _password = "";
        private bool _remember;
        /// <summary>
        /// True whenever a connection is active, so the next time the form is shown it reloads the
        /// remembered account and clears the password.
        /// </summary>
        private bool _fresh = true;
        /// <summary>
        /// Static, so a host set through DebugSetCredentials stays in effect for later instances
        /// and replaces ShardConfig.Host in every address shown or dialled.
        /// </summary>
        private static string _addressOverride;

        /// <summary>
        /// True only when a NetworkManager exists and neither a server nor a client is running,
        /// which are the same conditions under which OnGUI draws the login form.
        /// </summary>
        public static bool Capturing =>
            NetworkManager.singleton != null && !NetworkServer.active && !NetworkClient.active;

        private GUIStyle _titleStyle, _label, _small, _field, _buttonText, _error;

        private void EnsureStyles()
        {
            // Styles are built once on the first GUI pass, because GUI.skin can only be read
            // inside OnGUI.
            if (_titleStyle != null) return;
            // These labels are display-only; they must never grab the desktop
            // cursor when it passes over them.
            _titleStyle = UISettings.NoHover(new GUIStyle(GUI.skin.label)
            {
                fontSize = 40, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = UISettings.TextColor(Ink) }
            });
            _label = UISettings.NoHover(new GUIStyle(GUI.skin.label)
            { fontSize = 11, normal = { textColor = UISettings.TextColor(Dim) } });
            _small = UISettings.NoHover(new GUIStyle(GUI.skin.label)
            { fontSize = 10, alignment = TextAnchor.MiddleCenter, normal = { textColor = UISettings.TextColor(Dim) } });
            _field = new GUIStyle(GUI.skin.textField)
            { fontSize = 14, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(6, 6, 0, 0) };
            _buttonText = UISettings.NoHover(new GUIStyle(GUI.skin.label)
            { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { textColor = UISettings.TextColor(Ink) } });
            _error = UISettings.NoHover(new GUIStyle(GUI.skin.label)
            {
                fontSize = 12, alignment = TextAnchor.UpperCenter, wordWrap = true,
                normal = { textColor = UISettings.TextColor(new Color(1f, 0.45f, 0.4f)) }
            });
        }

        private void OnGUI()
        {
            GuiWindows.StampLiveCursor();
            UISettings.BeginScaledGui();

            var manager = NetworkManager.singleton;
            if (manager == null) return;

            // Once a connection exists the same OnGUI owns the screen and
            // shows a cancel button instead of the login form.
            if (NetworkServer.active || NetworkClient.active)
            {
                // Marks the form for a reload, so leaving the connection shows the remembered
                // account again with an empty password.
                _fresh = true;
                DrawConnecting();
                return;
            }

            EnsureStyles();
            if (_fresh)
            {
                _fresh = false;
                _account = UISettings.RememberedAccount;
                // The checkbox starts ticked only if an account was remembered, and focus goes to
                // the password when the account is already filled in.
                _remember = _account.Length > 0;
                _password = "";
                _focusTarget = _account.Length > 0 ? "loginPassword" : "loginAccount";
                _focusPending = true;
            }

            var e = Event.current;
            var type = e.type;
            // For a reset click, the event is marked Used so the form's buttons and checkbox
            // ignore it, and its type is restored before the reset buttons are drawn so they still
            // receive it.
            bool resetClick = GuiWindows.WantsUiResetClick(e);
            if (resetClick)
                e.type = EventType.Used;

            var screen = UISettings.ScaledScreen;
            GuiWindows.Fill(new Rect(0, 0, screen.x, screen.y), Backdrop);

            // Centres the plate using half its width (170) and half its height (119), then moves
            // it 20 down; on a 1280 by 720 scaled screen it starts at x 470, y 261.
            var plate = new Rect(
                screen.x / 2 - 170f,
                screen.y / 2 - 119f + 20f,
                PlateWidth, PlateHeight);
            GUI.Label(new Rect(0, plate.y - 110, screen.x, 60), "UO CLONE", _titleStyle);
            GuiWindows.Fill(new Rect(screen.x / 2 - 120, plate.y - 44, 240, 1), PlateEdge);

            // Runs before the text fields are drawn, so Tab and Enter are used up here before a
            // field can handle them.
            HandleKeys(e);

            GuiWindows.Panel(plate, PlateBody, PlateEdge);
            float x = plate.x + 24f;
            float width = plate.width - 48f;
            float y = plate.y + 16f;

            GUI.Label(GuiWindows.TextFits(new Rect(x, y, width, LabelH), _label, "ACCOUNT NAME"), "ACCOUNT NAME", _label);
            // Each step is a label height plus its gap (18 + 3 = 21), or a field height plus its
            // gap (24 + 10 = 34).
            y += 21f;
            GUI.SetNextControlName("loginAccount");
            // Both fields are limited to 24 characters. Their control names are the ones
            // HandleKeys and the focus step look for.
            _account = GUI.TextField(new Rect(x, y, width, 24f), _account, 24, _field);

            y += 34f;
            GUI.Label(GuiWindows.TextFits(new Rect(x, y, width, LabelH), _label, "PASSWORD"), "PASSWORD", _label);
            y += 21f;
            GUI.SetNextControlName("loginPassword");
            _password = GUI.PasswordField(new Rect(x, y, width, 24f), _password, '*', 24, _field);

            y += 34f;
            _remember = Checkbox(new Rect(x, y, width, 18f), _remember, "Remember me", e);

            y += 34f;
            // An account made only of whitespace counts as empty, so the login button and the host
            // button stay disabled for it.
            bool canLogin = _account.Trim().Length > 0;
            if (Button(new Rect(x, y, width, LoginH), "LOG IN", canLogin, Go, e)
                && canLogin)
                DoLogin(manager);

            y += 38f;
            if (Button(new Rect(x, y, width, 24f), "QUIT", true, new Color(0.24f, 0.21f, 0.17f), e))
                Quit();

            float info = plate.yMax + FieldGap;
            GUI.Label(new Rect(0, info, screen.x, 14f), "New account names register automatically.", _small);
            GUI.Label(new Rect(0, info + 15f, screen.x, 14f),
                $"Shard: {Address()}:{ShardConfig.Port} ({ShardConfig.Source})", _small);
            if (ShardConfig.DevToolsSource.Length > 0)
                GUI.Label(new Rect(0, info + LoginH, screen.x, 14f),
                    $"Host tools: {ShardConfig.DevToolsSource}", _small);

            // The host button is available whenever the dev tools are on.
            if (ShardConfig.DevTools && Button(new Rect(plate.x, info + 48, plate.width, 20f),
                    "HOST (SERVER + PLAY)", canLogin, new Color(0.2f, 0.19f, 0.16f), e) && canLogin)
            {
                RememberOrForget();
                Apply();
                manager.StartHost();
            }

            // The authenticator's client error takes precedence, and the server start error is
            // shown only when there is no client error.
            string error = UOAuthenticator.ClientError ?? UONetworkManager.ServerStartError;
            if (!string.IsNullOrEmpty(error))
                GUI.Label(new Rect(screen.x / 2 - 320, info + 76, 640, 200), error, _error);

            // Focus is set on a Repaint pass, after the named controls have been drawn in this
            // pass, and is requested only once per reload.
            if (_focusPending && e.type == EventType.Repaint)
            {
                GUI.FocusControl(_focusTarget);
                _focusPending = false;
            }

            if (resetClick)
                e.type = type;
            GuiWindows.DrawUiPositionsButton();
            GuiWindows.DrawUiResetButton();
        }

        private string _focusTarget = "loginAccount";
        private bool _focusPending;
        // The same key press can reach HandleKeys more than once in a frame,
        // so without this guard the focus would flip straight back.
        private int _tabHandledFrame = -1;

        private void HandleKeys(Event e)
        {
            if (e.type != EventType.KeyDown) return;
            string focused = GUI.GetNameOfFocusedControl();
            if (e.keyCode == KeyCode.Tab || e.character == '\t')
            {
                // Only the first Tab in a frame switches focus between the two fields, but every
                // Tab event is used so it is never typed into a field.
                if (_tabHandledFrame != Time.frameCount)
                {
                    _tabHandledFrame = Time.frameCount;
                    GUI.FocusControl(focused == "loginAccount" ? "loginPassword" : "loginAccount");
                }
                e.Use();
            }
            else if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                     && focused == "loginPassword" && _account.Trim().Length > 0)
            {
                DoLogin(NetworkManager.singleton);
                e.Use();
            }
        }

        private void DoLogin(NetworkManager manager)
        {
            if (manager == null) return;
            RememberOrForget();
            Apply();
            Connect(manager);
        }

        private void RememberOrForget()
        {
            // Unticking the box stores an empty account name, so no account is prefilled on the
            // next reload.
            UISettings.RememberedAccount = _remember ? _account.Trim() : "";
        }

        private static void Quit() => Application.Quit();

        /// <summary>Login buttons: disabled looks disabled.</summary>
        private bool Button(Rect r, string label, bool enabled, Color body, Event e)
        {
            // A disabled button shows no hover highlight and never reports a click. An enabled one
            // is lightened 12% toward white while the mouse is over it.
            bool hover = enabled && r.Contains(e.mousePosition);
            GuiWindows.Fill(r, hover ? Color.Lerp(body, Color.white, 0.12f) : body);
            GuiWindows.Panel(r, Color.clear, enabled ? PlateEdge : new Color(0.3f, 0.27f, 0.22f));
            var style = new GUIStyle(_buttonText);
            style.normal.textColor = UISettings.TextColor(enabled ? Ink : Dim);
            UISettings.NoHover(style);
            GUI.Label(r, label, style);
            if (!enabled) return false;
            // Only a left mouse-down inside the rectangle counts as a click, and the event is used
            // so no other control reacts to it.
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                e.Use();
                return true;
            }
            return false;
        }

        /// <summary>Checkbox: a square that is filled when set.</summary>
        private bool Checkbox(Rect r, bool on, string label, Event e)
        {
            var box = new Rect(r.x, r.y + 2f, 14f, 14f);
            GuiWindows.Fill(box, new Color(0.1f, 0.09f, 0.08f));
            GuiWindows.Panel(box, Color.clear, on ? Gold : new Color(0.3f, 0.27f, 0.22f));
            if (on) GuiWindows.Fill(new Rect(box.x + 3f, box.y + 3f, 8f, 8f), Gold);
            var style = new GUIStyle(_label);
            style.normal.textColor = UISettings.TextColor(Ink);
            UISettings.NoHover(style);
            GUI.Label(new Rect(box.xMax + 8, r.y, r.width - 22, r.height), label, style);
            // The whole row, including the label, toggles the box; the new state is returned for
            // the caller to store.
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                e.Use();
                return !on;
            }
            return on;
        }

        private void DrawConnecting()
        {
            // Draws only while a client is started but not yet connected and no server runs; once
            // connected, or while hosting, nothing is drawn here.
            if (!NetworkClient.active || NetworkClient.isConnected || NetworkServer.active) return;
            EnsureStyles();
            var e = Event.current;
            var type = e.type;
            bool resetClick = GuiWindows.WantsUiResetClick(e);
            if (resetClick)
                e.type = EventType.Used;

            var screen = UISettings.ScaledScreen;
            GuiWindows.Fill(new Rect(0, 0, screen.x, screen.y), Backdrop);
            var plate = new Rect(screen.x / 2 - 150, screen.y / 2 - 46, 300, 92);
            GuiWindows.Panel(plate, PlateBody, PlateEdge);
            var label = new GUIStyle(_buttonText);
            UISettings.NoHover(label);
            GUI.Label(new Rect(plate.x, plate.y + 12, plate.width, 20),
                "Connecting to " + Address() + "…", label);
            // Cancel goes through GameMenuWindow.Disconnect to stop the pending client.
            if (Button(new Rect(plate.x + 70, plate.y + 46, plate.width - 140, 24f), "CANCEL", true,
                    new Color(0.24f, 0.21f, 0.17f), e))
                GameMenuWindow.Disconnect();
            if (resetClick)
                e.type = type;
            GuiWindows.DrawUiPositionsButton();
            GuiWindows.DrawUiResetButton();
        }

        private static string Address() => _addressOverride ?? ShardConfig.Host;

        private static void Connect(NetworkManager manager)
        {
            string host = Address();
            manager.networkAddress = host;
            if (ShardConfig.Port == ShardConfig.DefaultPort)
            {
                manager.StartClient();
                return;
            }

            // A non-default port goes through the transport's URI; a failure
            // surfaces as an ordinary client error instead of an exception
            // out of a button handler.
            try
            {
                manager.StartClient(new System.Uri($"kcp://{host}:{ShardConfig.Port}"));
            }
            catch (System.Exception e)
            {
                UOAuthenticator.ClientError =
                    $"Cannot reach shard '{host}:{ShardConfig.Port}' ({ShardConfig.Source}): {e.Message}";
            }
        }

        private void Apply()
        {
            // Trims the account but sends the password as typed, and clears any previous client
            // error so it does not stay on screen for the new attempt.
            UOAuthenticator.ClientAccount = _account.Trim();
            UOAuthenticator.ClientPassword = _password;
            UOAuthenticator.ClientError = null;
        }

        // Seam for automated tests to fill in the login form and,
        // optionally, override the shard host.
        public void DebugSetCredentials(string account, string password, string host = null)
        {
            _account = account;
            _password = password;
            // Clearing _fresh keeps the next OnGUI pass from replacing these values with the
            // remembered account. A null or empty host leaves any earlier override in place.
            _fresh = false;
            if (!string.IsNullOrEmpty(host)) _addressOverride = host;
            Apply();
        }
    }
}
