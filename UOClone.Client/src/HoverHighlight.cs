using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;

namespace UOClone.Client
{
    /// <summary>
    /// Mouseover: the mobile under the cursor is highlighted and gets a name and hp
    /// tooltip; a ground item under the cursor is highlighted and gets its name line.
    /// Over the status bars, the mobile of the hovered bar is highlighted instead.
    /// </summary>
    public sealed class HoverHighlight : MonoBehaviour
    {
        MobileView _mobile;
        uint _item;
        string _tooltip;
        Vector2 _tooltipAt;

        void Update()
        {
            // Without a mouse, a camera or a live client, any leftover highlight is removed so
            // nothing stays lit.
            if (Mouse.current == null || Camera.main == null || !NetworkClient.active)
            { Clear(); return; }
            var mouse = Mouse.current.position.ReadValue();
            var cursor = UISettings.ToGui(mouse);
            // Over a window, or mid container drag, the world is not hovered - a click
            // there never reaches the world, so no world highlight or tooltip shows.
            if (SpellTargetCursor.PointerOverAnyWindow(cursor)
                || (ContainerWindows.Instance != null && ContainerWindows.Instance.Dragging))
            {
                // Over the status bars, a hovered slot highlights its mobile or item.
                bool overBars = StatusWindows.Instance != null
                    && GuiWindows.TopLayerAt(cursor) == "bars";
                // A slot hover can give a mobile, an item, or both. A slot that names no mobile
                // clears the mobile highlight.
                if (overBars && StatusWindows.Instance.TrySlotHover(cursor,
                        out uint slotPlayer, out uint slotItem))
                {
                    MobileView slotView = null;
                    // A spawned entry can be destroyed while still listed, so the identity is
                    // null-checked before GetComponent.
                    if (slotPlayer != 0 && NetworkClient.spawned.TryGetValue(
                            slotPlayer, out var slotIdentity) && slotIdentity != null)
                        slotView = slotIdentity.GetComponent<MobileView>();
                    SetMobile(slotView);
                    SetItem(slotItem);
                    // Bar hovers never show a tooltip. Only the highlight marks the target.
                    _tooltip = null;
                    return;
                }
                // Otherwise the mobile of the bar under the cursor, if any; anything else
                // clears the highlight.
                MobileView rowView = null;
                if (overBars
                    && StatusWindows.Instance.TryGetMobileAt(cursor, out uint rowPlayer)
                    && NetworkClient.spawned.TryGetValue(rowPlayer, out var rowIdentity)
                    && rowIdentity != null)
                    rowView = rowIdentity.GetComponent<MobileView>();
                // A null rowView clears any mobile highlight left from the world.
                SetMobile(rowView);
                SetItem(0);
                _tooltip = null;
                return;
            }
            var world = Camera.main.ScreenToWorldPoint(new Vector3(mouse.x, mouse.y, 0));
            // The tooltip is drawn in GUI coordinates, so the scaled cursor position is stored,
            // not the raw mouse position.
            _tooltipAt = cursor;
            // An item name plate under the cursor wins over a mobile behind it - the same
            // answer the click path gets, and the plate already shows the name.
            uint plate = NameLabels.ItemPlateAt(cursor);
            if (plate != 0)
            { SetMobile(null); SetItem(plate); _tooltip = null; return; }
            SetMobile(MobileView.PickAt(world));
            if (_mobile != null)
            {
                SetItem(0);
                // A mobile with no name shows "unknown", so the tip never starts with a blank
                // line.
                var name = string.IsNullOrEmpty(_mobile.Net.mobileName) ? "unknown" : _mobile.Net.mobileName;
                // Ghosts show no hit points. Living mobiles show current over maximum, for example
                // "Bob\n40/50 hp".
                _tooltip = _mobile.Net.dead
                    ? name + "\n(ghost)"
                    : $"{name}\n{_mobile.Net.hits}/{_mobile.Net.maxHits} hp";
                return;
            }
            // A missing item client counts as no item, so the highlight and tip are cleared.
            uint item = WorldItemsClient.Instance != null
                ? WorldItemsClient.Instance.PickAt(world) : 0;
            SetItem(item);
            // While item names are held on screen, there is no hover tip.
            _tooltip = item != 0 && !KeyBindings.IsPressed(GameAction.ShowItemNames)
                ? ItemLabel(item) : null;
        }

        void SetMobile(MobileView view)
        {
            // Returning early keeps the same view from being turned off and back on each frame.
            if (view == _mobile) return;
            _mobile?.SetHighlighted(false);
            _mobile = view;
            _mobile?.SetHighlighted(true);
        }

        void SetItem(uint serial)
        {
            _item = serial;
            // The highlight is sent every frame, even when the serial is unchanged. Serial 0
            // clears it.
            WorldItemsClient.Instance?.SetHighlight(serial);
        }

        /// <summary>Hover tip for a world item: its name line, from the wire data.</summary>
        static string ItemLabel(uint serial)
        {
            // An item with no wire data has no tip, rather than a stub label.
            if (WorldItemsClient.Instance == null
                || !WorldItemsClient.Instance.TryGet(serial, out var data)) return null;
            return ItemLabels.Compose(data.name, data.graphic, data.amount,
                data.exceptional, data.crafter, !data.movable, data.blessed);
        }

        void Clear()
        {
            if (_mobile != null) { _mobile.SetHighlighted(false); _mobile = null; }
            SetItem(0);
            _tooltip = null;
        }

        void OnDisable() => Clear();

        void Awake() { useGUILayout = false; }

        int _guiDragFrame = -1;

        void OnGUI()
        {
            // Without this check, a repeated drag event in the same frame would draw the tip
            // twice.
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame)) return;
            UISettings.BeginScaledGui();
            if (!string.IsNullOrEmpty(_tooltip))
                GuiTooltip.Draw(_tooltip, _tooltipAt, false);
        }
    }
}
