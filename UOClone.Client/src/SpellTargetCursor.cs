using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Shared;
using UOClone.UOData;

namespace UOClone.Client
{
    // The pointer becomes the cast point. While active, the next left-click is taken as the
    // selection: a mobile (click targeting), an item, or a plain tile (ground-targeted spells).
    // An open window under the pointer keeps the click — the cursor only triggers over the world.
    public sealed class SpellTargetCursor : MonoBehaviour
    {
        // What still counts as a click rather than a camera drag.
        private const float DragThreshold = 6f;

        // Last chosen target, kept across casts so the Repeat key can answer the same prompt again.
        static SpellTargetMsg _lastAnswer;
        /// <summary>
        /// Only meaningful while _hasLastAnswer is set; the default context uses it with
        /// _lastAnswer.
        /// </summary>
        static uint _lastAnswerNetId;
        static bool _hasLastAnswer;

        // Last pick PER SLOT, like Sphere's stored TARGET/ITARGET/AREA — a combat spell keeps its
        // combat foe alive while friendly spells change focus. Repeat answers from the slot the
        // current cursor context says is in play.
        static uint _lastFriendly;
        /// <summary>
        /// Zero means an empty slot for the netId and serial slots.
        /// </summary>
        static uint _lastCombat;
        static uint _lastItem;
        static Vector2Int _lastGround;
        /// <summary>
        /// Ground needs its own flag because tile (0,0) is a valid pick.
        /// </summary>
        static bool _hasGround;

        public static SpellTargetCursor Instance { get; private set; }
        public bool Active { get; private set; }
        public bool Harmful { get; private set; }
        public bool Casting { get; private set; }
        /// <summary>Context of the pending target request — tells which kind of target
        /// the server is asking for.</summary>
        public static TargetContext CurrentContext { get; private set; }
        /// <summary>Frame on which the last target answer was sent.</summary>
        public static int TargetClickFrame { get; private set; } = -1;

        /// <summary>What a hotbar stored target last answered with — repeating a cast
        /// just reuses it instead of opening the cursor every time.</summary>
        public static void RememberMobile(uint netId)
        {
            _lastAnswer = new SpellTargetMsg { targetNetId = netId };
            _lastAnswerNetId = netId;
            _hasLastAnswer = true;
            // Only the combat slot is touched; the friendly and item slots keep their picks.
            _lastCombat = netId; // UI acts come from the hotbar's stored targets = combat foe
        }

        /// <summary>Peek the stored target a context's slot remembers (netId /
        /// serial / tile) without consuming it — the hotbar buttons need it to flash ready when
        /// Repeat can answer without prompting again.</summary>
        public static bool TryPeekSlot(
            TargetContext slot,
            out uint netId,
            out uint itemSerial,
            out Vector2Int tile)
        {
            // Outs are zeroed first, so callers see empty values whenever this returns false.
            netId = 0;
            itemSerial = 0;
            tile = default;
            switch (slot)
            {
                case TargetContext.Support:
                    netId = _lastFriendly;
                    return netId != 0;
                case TargetContext.Combat:
                    netId = _lastCombat;
                    return netId != 0;
                case TargetContext.Item:
                    itemSerial = _lastItem;
                    return itemSerial != 0;
                case TargetContext.Location:
                    tile = _lastGround;
                    return _hasGround;
                default:
                    return false;
            }
        }

        /// <summary>Sphere TARGETLAST: re-answer the pending cursor with the current context's
        /// remembered target; an empty slot or a vanished target only shows a message.</summary>
        public void RepeatLast()
        {
            // Repeat only answers a prompt the server has opened.
            if (!Active)
            {
                NetHotkeys.Flash("Nothing is asking for a target.");
                return;
            }

            switch (CurrentContext)
            {
                case TargetContext.Combat:
                    if (_lastCombat == 0) { NetHotkeys.Flash("No previous combat target."); break; }
                    // A target no longer spawned on this client only flashes; the cursor stays
                    // open for a manual pick.
                    if (!NetworkClient.spawned.ContainsKey(_lastCombat)) { NetHotkeys.Flash("Your last combat target is gone."); break; }
                    Answer(new SpellTargetMsg { targetNetId = _lastCombat }, _lastCombat);
                    return;
                case TargetContext.Support:
                {
                    // Falls back to the local player when the slot is empty or gone, so this fails
                    // only with no local player.
                    uint netId = _lastFriendly != 0 && NetworkClient.spawned.ContainsKey(_lastFriendly)
                        ? _lastFriendly : LocalNetId();
                    if (netId == 0) { NetHotkeys.Flash("No previous friendly target."); break; }
                    Answer(new SpellTargetMsg { targetNetId = netId }, netId);
                    return;
                }
                case TargetContext.Location:
                    if (!_hasGround) { NetHotkeys.Flash("No previous ground target."); break; }
                    // Tile answers pass netId 0, which skips the criminal check in Answer.
                    Answer(new SpellTargetMsg { hasTile = true, tileX = _lastGround.x,
                        tileY = _lastGround.y }, 0);
                    return;
                case TargetContext.Item:
                    if (_lastItem == 0) { NetHotkeys.Flash("No previous item target."); break; }
                    Answer(new SpellTargetMsg { itemSerial = _lastItem }, 0);
                    return;
                default:
                    if (!_hasLastAnswer) { NetHotkeys.Flash("No previous target."); break; }
                    // Item and tile answers carry netId 0 and skip the spawn check.
                    if (_lastAnswer.targetNetId != 0
                        && !NetworkClient.spawned.ContainsKey(_lastAnswer.targetNetId))
                    {
                        NetHotkeys.Flash("Your last target is gone.");
                        break;
                    }
                    Answer(_lastAnswer, _lastAnswerNetId);
                    return;
            }
        }

        private static uint LocalNetId() =>
            NetworkClient.localPlayer != null ? NetworkClient.localPlayer.netId : 0;

        public string SpellName { get; private set; } = "";
        private string _castName = "";

        private void Awake()
        {
            Instance = this;
            // OnGUI draws only with fixed rects, so the layout pass is turned off.
            useGUILayout = false;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private bool _handlersBound;

        private void Update()
        {
            // Handlers are bound once per connection; ReplaceHandler overwrites any earlier
            // registration.
            if (NetworkClient.active && !_handlersBound)
            {
                NetworkClient.ReplaceHandler<TargetCursorMsg>(OnTargetCursor);
                NetworkClient.ReplaceHandler<CastBarMsg>(OnCastBar);
                _handlersBound = true;
            }
            else if (!NetworkClient.active && _handlersBound)
            {
                // Handlers and remembered targets are session state and become wrong after
                // every disconnect.
                _handlersBound = false;
                // Clearing the flags is enough; _lastAnswerNetId and _lastGround are never read
                // while their flags are false.
                _hasLastAnswer = false;
                _lastFriendly = 0;
                _lastCombat = 0;
                _lastItem = 0;
                _hasGround = false;
                CurrentContext = TargetContext.None;
                Active = false;
                Casting = false;
                _pressed = false;
            }

            // The bar ends on the local unscaled clock, so a changed timeScale does not stretch
            // it.
            if (Casting && Time.unscaledTime >= _castEnds) Casting = false;

            if (!Active) return;
            // While the criminal prompt is up, a press is dropped, so a click on that dialog never
            // completes a target click.
            if (CriminalConfirm.Capturing) { _pressed = false; return; }

            Mouse mouse = Mouse.current;
            // Escape is ignored while KeyboardGate blocks keys.
            if (!KeyboardGate.KeysBlocked(null) && (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false))
            {
                // Dismiss the server prompt.
                NetworkClient.Send(new CancelTargetMsg());
                Active = false;
                GuiWindows.MarkEscapeConsumed();
                NetHotkeys.Flash("You put the spell aside.");
                return;
            }

            if (mouse == null || Camera.main == null) return;

            if (mouse.leftButton.wasPressedThisFrame)
            {
                // A press only arms the click; the target is taken on release, and only for a
                // press seen while the cursor was active.
                _pressed = true;
                _pressPoint = mouse.position.ReadValue();
                return;
            }

            if (!mouse.leftButton.wasReleasedThisFrame) return;
            bool wasClick = _pressed;
            _pressed = false;
            // With the 6px threshold a release 5px from the press still counts, 6px does not.
            if (!wasClick || Vector2.Distance(mouse.position.ReadValue(), _pressPoint) >= DragThreshold)
                return; // a camera drag, not a target

            Vector2 screen = mouse.position.ReadValue();
            // Window hit-testing below runs in GUI space.
            Vector2 gui = UISettings.ToGui(screen);

            // Order matters: status bars win, then containers on top, then any window, then the
            // world.
            if (StatusWindows.Instance != null &&
                StatusWindows.Instance.TryGetMobileAt(gui, out uint mobNetId))
            {
                Answer(new SpellTargetMsg { targetNetId = mobNetId }, mobNetId);
                return; // status bars stay a clickable target pool
            }

            // Container contents stay clickable while targeting is pending, but only when the
            // container window is the top layer under the pointer.
            if (ContainerWindows.Instance != null &&
                GuiWindows.TopLayerAt(gui) == "containers" &&
                ContainerWindows.Instance.TryPickForCursor(gui, out uint pickSerial))
            {
                Answer(new SpellTargetMsg { itemSerial = pickSerial }, 0);
                return;
            }

            // Any other window under the pointer keeps the click.
            if (PointerOverAnyWindow(gui)) return;

            Vector3 world = Camera.main.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 0f));
            MobileView mob = MobileView.PickAt(world);
            uint itemSerial = 0;
            // A mobile under the pointer hides any item there.
            if (mob == null && WorldItemsClient.Instance != null)
                itemSerial = WorldItemsClient.Instance.PickAt(world);
            // Tile targeting: the static under the cursor when there is one, else the open
            // ground, only when neither a mobile nor an item was picked.
            bool hasTile = false;
            Vector2Int tileXY = default;
            // Without a local NetworkMobile no tile is picked, and the answer carries no target at
            // all.
            if (mob == null && itemSerial == 0 && NetworkClient.localPlayer != null
                && NetworkClient.localPlayer.TryGetComponent(out NetworkMobile self))
            {
                if (MapRenderer.Instance == null
                    || !MapRenderer.Instance.TryPickStaticTile(world, self.tile.z, out tileXY))
                    tileXY = MapRenderer.TileAt(world, self.tile.z);
                hasTile = true;
            }
            SpellTargetMsg msg = new SpellTargetMsg
            {
                targetNetId = mob != null ? mob.netId : 0,
                itemSerial = itemSerial,
                hasTile = hasTile,
                tileX = tileXY.x,
                tileY = tileXY.y,
            };
            // At most one of mobile, item or tile is set in this message.
            Answer(msg, mob != null ? mob.netId : 0);
        }

        private void Answer(SpellTargetMsg msg, uint targetNetId)
        {
            // Memory is updated before any confirmation, so a declined prompt still changes what
            // Repeat answers.
            _lastAnswer = msg;
            _lastAnswerNetId = targetNetId;
            _hasLastAnswer = true;
            RememberSlot(in msg, targetNetId);
            // Set when an answer is chosen, even if it then waits on confirmation.
            TargetClickFrame = Time.frameCount;
            // Ask before a criminal act, unless we are already an outlaw or it was granted before.
            bool confirm = UISettings.ConfirmCriminalActions
                && targetNetId != 0 && targetNetId != LocalNetId()
                && !SelfIsOutlaw() && !CriminalConfirm.Granted(targetNetId);
            string who;
            if (confirm && Harmful && IsInnocent(targetNetId, out who))
            {
                // Declining sends nothing and leaves the cursor active; accepting grants the
                // target so later acts on it skip the prompt.
                CriminalConfirm.Ask(SpellName + " on " + who + " is a criminal act. Proceed?", () =>
                {
                    CriminalConfirm.Grant(targetNetId);
                    NetworkClient.Send(msg);
                    Active = false;
                });
                return;
            }
            // Helping an outlaw with a friendly spell is a crime too.
            if (confirm && CurrentContext == TargetContext.Support && IsOutlaw(targetNetId, out who))
            {
                CriminalConfirm.Ask("Helping " + who + " is a criminal act. Proceed?", () =>
                {
                    CriminalConfirm.Grant(targetNetId);
                    NetworkClient.Send(msg);
                    Active = false;
                });
                return;
            }
            NetworkClient.Send(msg);
            Active = false;
        }

        // A separate slot per context — a combat spell cast on a friend must not replace the
        // combat foe, and vice versa.
        private void RememberSlot(in SpellTargetMsg msg, uint targetNetId)
        {
            switch (CurrentContext)
            {
                case TargetContext.Combat:
                    // Item or tile picks carry netId 0 and leave the combat foe in place.
                    if (targetNetId != 0) _lastCombat = targetNetId;
                    break;
                case TargetContext.Support:
                    // Mobiles failing IsFriendlyMemory are answered but not remembered.
                    if (targetNetId != 0 && IsFriendlyMemory(targetNetId)) _lastFriendly = targetNetId;
                    break;
                case TargetContext.Location:
                    if (msg.hasTile) { _lastGround = new Vector2Int(msg.tileX, msg.tileY); _hasGround = true; }
                    break;
                case TargetContext.Item:
                    if (msg.itemSerial != 0) _lastItem = msg.itemSerial;
                    break;
            }
        }

        private static bool IsFriendlyMemory(uint netId)
        {
            // The local player always qualifies, even when not found in spawned.
            if (netId == LocalNetId()) return true;
            if (!NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity id) || id == null) return false;
            NetworkMobile mob = id.GetComponent<NetworkMobile>();
            if (mob == null) return false;
            // Innocents, own pets/summons and human-bodied mobiles are valid for a Friendly repeat.
            return mob.notoriety == (byte)Notoriety.Innocent
                || mob.ownerNetId == LocalNetId()
                || AnimFile.IsHumanBody((int)mob.animBody);
        }

        // Criminals and murderers count as outlaws.
        static bool IsOutlaw(uint netId, out string who)
        {
            who = "that outlaw";
            if (!NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity id) || id == null) return false;
            NetworkMobile mob = id.GetComponent<NetworkMobile>();
            if (mob == null) return false;
            switch ((Notoriety)mob.notoriety) { case Notoriety.Criminal: case Notoriety.Murderer: break; default: return false; }
            if (!string.IsNullOrEmpty(mob.mobileName)) who = mob.mobileName;
            return true;
        }

        // Whether the local player is already a criminal or murderer.
        static bool SelfIsOutlaw()
        {
            NetworkIdentity self = NetworkClient.localPlayer;
            NetworkMobile mob = self != null ? self.GetComponent<NetworkMobile>() : null;
            // With no local player or NetworkMobile the player counts as innocent, so
            // confirmations still apply.
            Notoriety n = mob != null ? (Notoriety)mob.notoriety : Notoriety.Innocent;
            return n == Notoriety.Criminal || n == Notoriety.Murderer;
        }

        // Harmful spells on innocents are criminal acts.
        static bool IsInnocent(uint netId, out string who)
        {
            who = "that innocent";
            if (!NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity id)) return false;
            NetworkMobile mob = id.GetComponent<NetworkMobile>();
            if (mob == null || mob.notoriety != (byte)Notoriety.Innocent) return false;
            if (!string.IsNullOrEmpty(mob.mobileName)) who = mob.mobileName;
            return true;
        }

        // True when any window lies under the given GUI point.
        public static bool PointerOverAnyWindow(Vector2 guiPoint) => GuiWindows.TopLayerAt(guiPoint) != null;

        private void OnTargetCursor(TargetCursorMsg msg)
        {
            // An inactive message closes the cursor but still overwrites name, harm flag and
            // context.
            Active = msg.active;
            SpellName = msg.spellName ?? "";
            Harmful = msg.harmful;
            CurrentContext = (TargetContext)msg.context;
            if (Active)
            {
                // The cast bar is hidden while a target is chosen; a later CastBarMsg brings it
                // back.
                Casting = false; // target first, then the bar
                NetHotkeys.Flash(SpellName + " is ready — choose a target.");
            }
        }

        private void OnCastBar(CastBarMsg msg)
        {
            // Zero or negative seconds hide the bar and leave the previous name and times
            // untouched.
            Casting = msg.active && msg.seconds > 0f;
            if (!Casting)
                return;
            _castName = msg.spellName ?? "";
            _castTotal = msg.seconds;
            // Two seconds sent at unscaled time 10 ends the bar at 12.
            _castEnds = Time.unscaledTime + msg.seconds;
        }

        private bool _pressed;
        private Vector2 _pressPoint;
        private GUIStyle _prompt;
        private float _castTotal, _castEnds;
        private int _guiDragFrame = -1;

        private void OnGUI()
        {
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame)) return;
            if (!Active && !Casting) return;
            UISettings.BeginScaledGui();

            // While casting only the bar is drawn, even if a target prompt is open.
            if (Casting)
            {
                DrawCastBar();
                return;
            }

            // Built lazily here because GUI.skin is only available inside OnGUI.
            if (_prompt == null)
                _prompt = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = UISettings.TextColor(new Color(0.75f, 0.85f, 1f)) },
                });
            var scaled = UISettings.ScaledScreen;
            // The prompt spans the full width 28% down; a scaled height of 600 puts it at y 168.
            GUI.Label(new Rect(0, scaled.y * 0.28f, scaled.x, 24),
                "Target for " + SpellName + "  —  Esc to cancel (right-hold still walks)", _prompt);

            if (Mouse.current == null)
                return;
            // The mouse position is in screen space; convert it to GUI space.
            Vector2 m = UISettings.ToGui(Mouse.current.position.ReadValue());
            Color c = new Color(0.55f, 0.75f, 1f, 0.95f);
            // Two 28x2 rects centred on the pointer form the crosshair.
            GuiWindows.Fill(new Rect(m.x - 14, m.y - 1, 28, 2), c);
            GuiWindows.Fill(new Rect(m.x - 1, m.y - 14, 2, 28), c);
        }

        private void DrawCastBar()
        {
            // A zero total would divide by zero in the fraction below.
            if (Mouse.current == null || _castTotal <= 0f)
                return;
            if (_prompt == null)
                _prompt = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = UISettings.TextColor(new Color(0.75f, 0.85f, 1f)) },
                });

            // Fraction of time remaining, so the fill shrinks; 0.5s left of 2s gives 0.25, a
            // 14.5px fill of the 58px inner width.
            float pct = Mathf.Clamp01(Mathf.Max(0f, _castEnds - Time.unscaledTime) / _castTotal);
            Vector2 m = UISettings.ToGui(Mouse.current.position.ReadValue());
            // A 60x7 bar centred under the pointer, 22px below it.
            Rect bar = new Rect(m.x - 30, m.y + 22, 60, 7);
            GuiWindows.Panel(bar, new Color(0.06f, 0.06f, 0.08f), new Color(0.45f, 0.4f, 0.62f), 1f);
            GuiWindows.Fill(new Rect(bar.x + 1, bar.y + 1, (bar.width - 2) * pct, bar.height - 2),
                new Color(0.55f, 0.6f, 1f));
            var nameStyle = new GUIStyle(_prompt) { fontSize = 10 };
            // The 140px label starts 40px left of the bar, which centres it on the bar.
            GUI.Label(new Rect(bar.x - 40, bar.yMax + 1, 140, 14), _castName, nameStyle);
        }
    }
}
