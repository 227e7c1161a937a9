using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Shared;
using UOClone.UOData;

namespace UOClone.Client
{
    public sealed class ItemInteraction : MonoBehaviour
    {
        /// <summary>
        /// One window is shared by mobiles, items and plates. Clicking a different target resets
        /// the pairing.
        /// </summary>
        const float DoubleClickSeconds = 0.4f;
        MobileView _lastMobile;
        uint _lastItem;
        float _lastClickTime;

        void Update()
        {
            var mouse = Mouse.current;
            if (mouse == null || !mouse.leftButton.wasPressedThisFrame || !NetworkClient.active)
                return;
            // The spell-target flag is read before the admin picker check. The picker still wins,
            // because it returns first.
            if (Camera.main == null)
                return;
            // A pending spell target owns the next left-click.
            bool spellTarget = SpellTargetCursor.Instance != null && SpellTargetCursor.Instance.Active;
            // The admin info-picker eats the next left-click too.
            if (AdminWindow.Picking) return;
            var screenPos = mouse.position.ReadValue();
            var gui = UISettings.ToGui(screenPos);
            // Anything under the cursor that belongs to the UI keeps the click out of the
            // game world.
            if (GuiWindows.TopLayerAt(gui) != null)
                return;
            if (ContainerWindows.Instance != null && ContainerWindows.Instance.Dragging)
                return;
            var screen = new Vector3(screenPos.x, screenPos.y, 0f);
            var world = Camera.main.ScreenToWorldPoint(screen);
            // The name plate sits above the item, so a click on the text must still find
            // the item. During a pending spell target items are left alone.
            uint plateItem = spellTarget ? 0 : NameLabels.ItemPlateAt(gui);
            if (plateItem != 0)
            {
                // A double-click is two clicks on the same plate within 0.4 s of unscaled time, so
                // pausing or time scaling does not change it.
                if (_lastItem == plateItem && Time.unscaledTime - _lastClickTime < DoubleClickSeconds)
                {
                    // The result of TryGet is ignored. Missing data leaves a default struct, which
                    // falls through to the pick-up branch.
                    WorldItemsClient.Instance.TryGet(plateItem, out var plateItemData);
                    if (plateItemData.isCorpse || plateItemData.isContainer)
                        NetworkClient.Send(new OpenContainerMsg { serial = plateItem });
                    else if (GameRules.UseBeatsPickup(plateItemData.graphic))
                        NetworkClient.Send(new UseItemMsg { serial = plateItem });
                    else
                        NetworkClient.Send(new PickUpRequestMsg { serial = plateItem });
                    // Resetting to 0 means a third quick click starts a new pair instead of firing
                    // a second double-click.
                    _lastItem = 0;
                    return;
                }
                _lastItem = plateItem;
                _lastMobile = null;
                _lastClickTime = Time.unscaledTime;
                // Corpses and immovable items cannot be pressed or dragged, but clicking them
                // still arms the double-click.
                if (WorldItemsClient.Instance.TryGet(plateItem, out var plateData)
                    && !plateData.isCorpse && plateData.movable)
                {
                    // The split modifier on a stack opens the split; otherwise a press
                    // that may become a drag.
                    if (plateData.amount > 1 && KeyBindings.IsPressed(GameAction.SplitStackModifier))
                        ContainerWindows.Instance?.BeginGroundSplit(
                            plateItem, plateData.graphic, plateData.amount, plateData.hue, plateData.name, gui);
                    else
                        ContainerWindows.Instance?.BeginGroundPress(plateItem, plateData.graphic,
                            plateData.amount, gui, plateData.hue);
                }
                return;
            }
            var hit = MobileView.PickAt(world);
            if (hit != null)
            {
                // The press goes to the status bars first, even during spell targeting, so a drag
                // can pull a bar off a mobile.
                StatusWindows.Instance?.BeginWorldPress(hit, screenPos);
                if (spellTarget) return;
                if (hit.isLocalPlayer)
                {
                    // Double-clicking yourself dismounts, or toggles the paperdoll.
                    if (_lastMobile == hit && Time.unscaledTime - _lastClickTime < DoubleClickSeconds)
                    {
                        // On the local player, a double-click dismounts if mounted and otherwise
                        // toggles the paperdoll. It never attacks.
                        if (hit.Net.mounted)
                            NetworkClient.Send(new DismountMsg());
                        else
                            PaperdollWindow.Instance?.Toggle();
                        _lastMobile = null;
                        return;
                    }
                    _lastMobile = hit;
                    _lastClickTime = Time.unscaledTime;
                    return;
                }
                if (_lastMobile == hit && Time.unscaledTime - _lastClickTime < DoubleClickSeconds)
                {
                    var local = NetworkClient.localPlayer != null
                        ? NetworkClient.localPlayer.GetComponent<NetworkMobile>() : null;
                    // The order matters. Vendor is checked first, then own pet (mount), then the
                    // paperdoll in peace, and attacking is the fallback.
                    if (hit.Net.vendor != 0)
                        // Double-clicking a vendor opens its shop.
                        ShopWindow.Open(hit.netId);
                    else if (local != null && hit.Net.ownerNetId == local.netId)
                        NetworkClient.Send(new MountMsg { targetNetId = hit.netId });
                    else if (local != null && !local.warMode
                             && UOData.AnimFile.IsHumanBody(hit.Net.animBody))
                        // Peace + human body = somebody's paperdoll, not an opponent.
                        OtherPaperdollWindow.Open(hit.netId);
                    else
                        Attack(hit);
                    _lastMobile = null;
                    return;
                }
                _lastMobile = hit;
                // _lastItem is cleared so a later click on an item cannot pair with this mobile
                // click.
                _lastItem = 0;
                _lastClickTime = Time.unscaledTime;
                // A single click names the mobile.
                NetHotkeys.Flash(hit.Net.mobileName);
                // Single-clicking another player or a banker opens their menu.
                if (hit.Net.isPlayerChar || hit.Net.isBanker)
                {
                    if (!hit.isLocalPlayer && Mouse.current != null)
                        PlayerMenu.Open(hit.netId, UISettings.ToGui(
                            Mouse.current.position.ReadValue()));
                }
                return;
            }
            if (spellTarget) return;
            if (WorldItemsClient.Instance == null)
                return;
            uint serial = WorldItemsClient.Instance.PickAt(world);
            if (serial == 0)
                return;
            // The result of TryGet is ignored, so a missing item goes on as a default struct.
            WorldItemsClient.Instance.TryGet(serial, out var item);
            if (_lastItem == serial && Time.unscaledTime - _lastClickTime < DoubleClickSeconds)
            {
                // Statics carrying the door tile flag are used on double-click.
                bool isUse = MapRenderer.Instance != null
                             && (MapRenderer.Instance.StaticData(item.graphic).Flags
                                 & TileFlag.Door) != 0;
                // The door flag wins over every other check, including container and movable.
                if (isUse)
                    NetworkClient.Send(new UseItemMsg { serial = serial });
                else if (item.isContainer && !KeyBindings.IsPressed(GameAction.SplitStackModifier))
                    NetworkClient.Send(new OpenContainerMsg { serial = serial });
                else if (item.movable && GameRules.UseBeatsPickup(item.graphic))
                    NetworkClient.Send(new UseItemMsg { serial = serial });
                else if (item.movable)
                    NetworkClient.Send(new PickUpRequestMsg { serial = serial });
                else
                    NetworkClient.Send(new UseItemMsg { serial = serial });
                _lastItem = 0;
                return;
            }
            _lastItem = serial;
            _lastMobile = null;
            _lastClickTime = Time.unscaledTime;
            // A single click names the item.
            if (!string.IsNullOrEmpty(item.name)) NetHotkeys.Flash(item.name);
            // A single click is the press that may start a drag or a split, while the double-click
            // decision waits for the second click.
            if (!item.isCorpse && item.movable)
            {
                // The split modifier on a stack opens the split; otherwise a press that
                // may become a drag.
                if (item.amount > 1 && KeyBindings.IsPressed(GameAction.SplitStackModifier))
                    ContainerWindows.Instance?.BeginGroundSplit(
                        serial, item.graphic, item.amount, item.hue, item.name, gui);
                else
                    ContainerWindows.Instance?.BeginGroundPress(
                        serial, item.graphic, item.amount, gui, item.hue);
            }
        }

        /// <summary>
        /// The target is remembered before the attack is tried, even when the attack is then
        /// refused.
        /// </summary>
        static void Attack(MobileView target)
        {
            SpellTargetCursor.RememberMobile(target.netId);
            AttackBody(target);
        }

        /// <summary>
        /// The attack itself: refused in peace, and an attack on an innocent asks for
        /// confirmation first when criminal actions are to be confirmed.
        /// </summary>
        static void AttackBody(MobileView target)
        {
            var ident = NetworkClient.localPlayer;
            if (ident == null) return;
            var local = ident.GetComponent<NetworkMobile>();
            if (local == null) return;
            if (!local.warMode)
            { NetHotkeys.Flash("You are at peace. Press Tab to enter war mode."); return; }
            // Notoriety 1 is treated as innocent. A grant is per target, so a mobile that was
            // already confirmed is attacked without asking again.
            if (UISettings.ConfirmCriminalActions && target.Net.notoriety == (byte)Notoriety.Innocent && !CriminalConfirm.Granted(target.netId))
            {
                // The id is copied before the callback, which looks up the local player again when
                // it runs, because it may run after this frame.
                var netId = target.netId;
                var name = string.IsNullOrEmpty(target.Net.mobileName) ? "that innocent" : target.Net.mobileName;
                CriminalConfirm.Ask($"Attacking {name} is a criminal act. Proceed?", () =>
                {
                    CriminalConfirm.Grant(netId);
                    NetworkClient.localPlayer?.GetComponent<NetworkMobile>()?.CmdAttack(netId);
                });
                return;
            }
            local.CmdAttack(target.netId);
        }

    }
}
