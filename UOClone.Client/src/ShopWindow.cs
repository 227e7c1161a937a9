using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Sim;

namespace UOClone.Client
{
    /// <summary>A vendor's shop.  One panel, two tabs: Buy lets you search
    /// the vendor's stock and purchase in bulk, Sell lets you drag goods from
    /// your pack and get paid for them at the vendor's buyback rates.
    ///
    /// It is a GuiWindows layer ("shop"): Esc closes it, right-click closes
    /// it, the title strip drags it.  Rendering and input run from OnGUI.</summary>
    public sealed class ShopWindow : MonoBehaviour
    {
        public static ShopWindow Instance { get; private set; }
        public bool Visible { get; private set; }

        /// <summary>The vendor being shopped, or 0.</summary>
        public uint VendorNetId => _hasShop ? _shop.vendorNetId : 0;

        /// <summary>Capturing the keyboard right now (the search box or a
        /// quantity field).</summary>
        public static bool Capturing { get; private set; }

        /// <summary>How many of an item are staged for sale in the open shop, or 0.</summary>
        public static int PendingSellOf(uint serial)
        {
            if (Instance == null || !Instance.Visible) return 0;
            foreach (PendingSale ps in Instance._pending)
                if (ps.Serial == serial) return ps.Quantity;
            return 0;
        }

        private ShopContentsMsg _shop;
        private bool _hasShop;
        private bool _handlersBound;

        // ───────────────────────────────── window state ────────────────────

        private const float Width = 440f;
        private const float TitleHeight = 22f;
        private const float TabHeight = 22f;
        private const float SearchHeight = 24f;
        private const float RowHeight = 40f;   // tall enough for the ware icon
        private const float IconCell = 36f;
        private const int ViewRows = 9;

        private Rect _rect = new Rect(-1f, 90f, Width, 200f);
        private bool _placed;
        private readonly WindowDrag _drag = new WindowDrag();
        private int _guiDragFrame = -1;

        private enum Tab { Buy, Sell }
        private Tab _tab = Tab.Buy;
        private string _search = "";
        private Vector2 _scroll;

        /// <summary>One row of the Sell tab's staging area: the item, how many
        /// of it go to the vendor, and the vendor's offer per unit.</summary>
        private sealed class PendingSale
        {
            public uint Serial;
            public ushort Graphic;
            public string Name;
            public int Available;
            public int Quantity;
            public int PerUnit;
            public string QtyText;   // the field's own text — parse on change, never bounce mid-edit
        }
        private readonly List<PendingSale> _pending = new List<PendingSale>();
        private Vector2 _sellScroll;
        private int[] _buyQty = System.Array.Empty<int>();     // per stock line, index-aligned
        private string[] _buyQtyText = System.Array.Empty<string>();
        private uint _awaitedContainer;   // a sell-all we asked the server to send, pending its contents
        private bool _focusSearchPending;

        public bool PointerOverWindow(Vector2 guiPoint) => Visible && _rect.Contains(guiPoint);

        public void ResetPosition() =>
            _rect = new Rect(Mathf.Max(4f, UISettings.ScaledScreen.x / 2f - 220f), 90f, Width, _rect.height);

        private GUIStyle _title, _row, _price, _hint, _qtyField;
        private string _tooltip;
        private float _restockAt;   // Time.realtimeSinceStartup of the next delivery

        public void DrawLayer()
        {
            // Returns early on a repeated draw in the same frame, which would otherwise handle the
            // title drag twice.
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame)) return;
            UISettings.BeginScaledGui();
            GuiWindows.LayerGate("shop", Event.current);
            if (!Visible || !_hasShop) { Capturing = false; return; }
            if (_title == null)
            {
                _title = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
                _row = new GUIStyle(GUI.skin.button) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
                _price = UISettings.NoHover(new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11, alignment = TextAnchor.MiddleRight,
                    normal = { textColor = UISettings.TextColor(new Color(0.95f, 0.85f, 0.45f)) },
                });
                _hint = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleLeft };
                // The quantity field: centred and tight.
                _qtyField = new GUIStyle(GUI.skin.textField)
                {
                    fontSize = 11, alignment = TextAnchor.MiddleCenter,
                    padding = new RectOffset(2, 2, 0, 0),
                };
            }
            _tooltip = null;

            Event e = Event.current;
            // Esc leaves the search/quantity fields first.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && Capturing)
            {
                GUI.FocusControl(null);
                Capturing = false;
                GuiWindows.MarkEscapeConsumed();
                e.Use();
            }

            if (_tab == Tab.Buy) DrawBuyTab(e);
            else DrawSellTab(e);

            string focused = GUI.GetNameOfFocusedControl();
            // The quantity fields' control names are "sellQty<n>" and "buyQty<n>".
            Capturing = focused == "shopSearch" || focused.StartsWith("sellQty", System.StringComparison.Ordinal)
                         || focused.StartsWith("buyQty", System.StringComparison.Ordinal);

            // Header drag (the buttons sit below it) and the tooltip band.
            GuiTooltip.Draw(_tooltip, e.mousePosition, false);
            if (e.type == EventType.MouseDown && e.button == 0 &&
                new Rect(_rect.x, _rect.y, _rect.width, TitleHeight).Contains(e.mousePosition))
            {
                _drag.Begin(0, e.mousePosition, _rect.position);
                e.Use();
            }
        }

        /// <summary>Handle the shared chrome (panel, title, tabs) — returns
        /// false when right-click closed the window.  height is the panel's.</summary>
        private bool DrawChrome(Event e, float height)
        {
            _rect.height = height;
            if (!_placed) { _placed = true; ResetPosition(); }
            if (GuiWindows.DraggedHome(_rect)) ResetPosition();
            GuiWindows.ClampToScreen(ref _rect);
            // A right-click inside the window closes it before anything is drawn, and the caller
            // must stop drawing when false comes back.
            if (GuiWindows.ConsumeRightClick(_rect)) { Close(); return false; }

            GuiWindows.Panel(_rect, new Color(0.13f, 0.12f, 0.1f), new Color(0.55f, 0.48f, 0.32f));
            GuiWindows.Fill(new Rect(_rect.x + 1, _rect.y + 1, _rect.width - 2, TitleHeight), new Color(0.26f, 0.22f, 0.16f));
            GUI.Label(new Rect(_rect.x, _rect.y + 2, _rect.width, TitleHeight),
                      $"{_shop.vendorName}  —  you carry {_shop.gold} gold", _title);

            // Tabs sit under the title bar (below the drag strip).
            float half = (_rect.width - 8f) / 2f;
            Rect buyTab = new Rect(_rect.x + 4, _rect.y + TitleHeight + 2, half, TabHeight - 4);
            Rect sellTab = new Rect(buyTab.xMax, buyTab.y, half, buyTab.height);
            string sellLabel = _pending.Count > 0 ? $"Sell ({_pending.Count})" : "Sell";
            DrawTabButton(buyTab, "Buy", _tab == Tab.Buy, () => _tab = Tab.Buy);
            DrawTabButton(sellTab, sellLabel, _tab == Tab.Sell, () => _tab = Tab.Sell);
            return true;
        }

        private void DrawTabButton(Rect r, string label, bool active, System.Action select)
        {
            if (active)
            {
                GuiWindows.Fill(r, new Color(0.32f, 0.27f, 0.18f));
                GuiWindows.Outline(r, new Color(0.72f, 0.62f, 0.4f));
                // _title is shared with the window title, so the highlight colour is restored
                // right after this label.
                Color was = _title.normal.textColor;
                _title.normal.textColor = UISettings.TextColor(new Color(0.97f, 0.92f, 0.75f));
                GUI.Label(r, label, _title);
                _title.normal.textColor = was;
            }
            else if (GuiWindows.Button(r, label, _row))
                select();
        }

        // ───────────────────────────────── buy tab ─────────────────────────

        private void DrawBuyTab(Event e)
        {
            // Filter the stock (out-of-stock lines stay put, shown dimmed).
            List<int> visible = new List<int>();
            if (_shop.goods != null)
                for (int i = 0; i < _shop.goods.Length; i++)
                    if (_search.Length == 0 || (_shop.goods[i].name ?? "").IndexOf(_search, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        visible.Add(i);
            // The panel grows to show the whole (filtered) stock, up to ViewRows
            // at a time before the list scrolls.
            int viewRows = Mathf.Clamp(visible.Count, 3, ViewRows);
            if (!DrawChrome(e, TitleHeight + TabHeight + SearchHeight + viewRows * RowHeight + 30f)) return;

            // Search box under the tabs.
            float y = _rect.y + TitleHeight + TabHeight + 3f;
            GUI.Label(new Rect(_rect.x + 8, y, 48, 18), "Find:", _title);
            GUI.SetNextControlName("shopSearch");
            _search = GUI.TextField(new Rect(_rect.x + 52, y, Width - 150, 18), _search, 30);
            if (_focusSearchPending)
            {
                GUI.FocusControl("shopSearch");
                if (e.type == EventType.Repaint) _focusSearchPending = false;  // focus landed — stop asking
            }
            if (_search.Length > 0 && GuiWindows.Button(new Rect(_rect.x + Width - 92, y, 20, 18), "x", _row))
                _search = "";
            GUI.Label(new Rect(_rect.x + Width - 70, y, 62, 18), $"{visible.Count} items", _price);

            // The stock list.
            Rect listRect = new Rect(_rect.x + 4, _rect.y + TitleHeight + TabHeight + SearchHeight + 2,
                                     Width - 8, viewRows * RowHeight);
            float contentW = listRect.width - 18f;
            _scroll = GUI.BeginScrollView(listRect, _scroll, new Rect(0, 0, contentW, visible.Count * RowHeight));
            for (int v = 0; v < visible.Count; v++)
            {
                int i = visible[v];
                VendorGoodData good = _shop.goods[i];
                Rect r = new Rect(0f, v * RowHeight, contentW, RowHeight - 2);

                if (good.available <= 0)
                {
                    GuiWindows.Fill(r, new Color(0.16f, 0.15f, 0.13f));
                    DrawWareIcon(r, good.graphic, dimmed: true);
                    Color was = _hint.normal.textColor;
                    _hint.normal.textColor = UISettings.TextColor(new Color(0.5f, 0.42f, 0.38f));
                    GUI.Label(new Rect(r.x + IconCell + 8f, r.y, contentW - IconCell - 140f, r.height), good.name, _hint);
                    _hint.normal.textColor = was;
                    Color priceWas = _price.normal.textColor;
                    _price.normal.textColor = UISettings.TextColor(new Color(0.6f, 0.45f, 0.4f));
                    GUI.Label(new Rect(r.xMax - 130, r.y, 124, r.height), "out of stock", _price);
                    _price.normal.textColor = priceWas;
                    if (r.Contains(e.mousePosition)) _tooltip = $"{good.name} — out of stock until the next delivery";
                    continue;
                }

                // The window never offers more than 100 units in one purchase; n is re-clamped
                // each frame into 1..stock, so a saved quantity above current stock shrinks to fit
                // after a catalogue refresh.
                int stock = Mathf.Min(good.available, 100);   // per-purchase cap
                int n = Mathf.Clamp(_buyQty[i], 1, stock);
                // A first estimate for the name colour; it is recomputed after the quantity
                // controls because the field or slider may change n this frame.
                int cost = good.price * n;
                bool canAfford = _shop.gold >= cost;

                GuiWindows.Fill(r, new Color(0.18f, 0.17f, 0.14f));
                DrawWareIcon(r, good.graphic, dimmed: false);
                Color nameWas = _hint.normal.textColor;
                _hint.normal.textColor = UISettings.TextColor(canAfford ? new Color(0.95f, 0.93f, 0.85f) : new Color(0.6f, 0.5f, 0.45f));
                GUI.Label(new Rect(r.x + IconCell + 8f, r.y, r.xMax - 244 - IconCell - 8, r.height), good.name, _hint);
                _hint.normal.textColor = nameWas;

                if (stock > 1)
                {
                    // The amount: a number field and a slider, both on the same quantity.
                    GUI.SetNextControlName($"buyQty{i}");
                    string typed = DigitsOnly(GUI.TextField(new Rect(r.xMax - 240, r.y + 3, 44, 17), _buyQtyText[i] ?? "1", 4, _qtyField));
                    // The text is stored as typed and parsed only when it changes, so an empty or
                    // partial field is not rewritten mid-edit; an empty string fails the parse and
                    // leaves n where it was.
                    if (typed != _buyQtyText[i])
                    {
                        _buyQtyText[i] = typed;
                        if (int.TryParse(typed, out int f))
                            n = Mathf.Clamp(f, 1, stock);
                    }
                    GUI.Label(new Rect(r.xMax - 192, r.y + 2, 56, 16), $"of {good.available}", _hint);
                    int picked = Mathf.RoundToInt(GUI.HorizontalSlider(
                        new Rect(r.xMax - 240, r.y + SearchHeight, 104, 12), n, 1f, stock));
                    // Comparing the rounded slider value with n means a typed quantity the slider
                    // already shows is not overwritten; only an actual slider move replaces the
                    // field text.
                    if (picked != n)
                    {
                        n = picked;
                        _buyQtyText[i] = picked.ToString();
                        GUI.FocusControl(null);   // the number follows the slider; no typing target mid-drag
                    }
                }
                else GUI.Label(new Rect(r.xMax - 240, r.y, 44, r.height), "x1", _hint);
                // Writing n back keeps the per-line quantity index-aligned with _shop.goods, since
                // i is the stock index, not the filtered row index.
                _buyQty[i] = n;
                cost = good.price * n;
                canAfford = _shop.gold >= cost;
                GUI.Label(new Rect(r.xMax - 136, r.y, 58, r.height), $"{cost} gp", _price);

                // The button reacts to a click even when unaffordable, but the purchase is only
                // sent when the gold covers cost; the server answers with a new catalogue through
                // OnShop.
                if (GuiWindows.Button(new Rect(r.xMax - 72, r.y + (r.height - 20f) / 2, 66, 20), "Buy", _row) && canAfford)
                    NetworkClient.Send(new BuyItemMsg { vendorNetId = _shop.vendorNetId, index = i, quantity = n });
                if (r.Contains(e.mousePosition))
                    _tooltip = canAfford
                        ? $"{good.name} x{n} — {cost} gold ({good.available} in stock at {good.price} gp each)"
                        : $"{good.name} x{n} — {cost} gold (you cannot afford this)";
            }
            GUI.EndScrollView();

            GUI.Label(new Rect(_rect.x + 6, _rect.yMax - 22, 200, 18), "Drag an item here to sell.", _hint);
            // Seconds left, floored at zero once the delivery time passes; for example 125 seconds
            // shows as "restock 2:05".
            int secs = Mathf.Max(0, Mathf.CeilToInt(_restockAt - Time.realtimeSinceStartup));
            GUI.Label(new Rect(_rect.xMax - 106, _rect.yMax - 22, 100, 18), $"restock {secs / 60}:{secs % 60:00}", _price);
        }

        // ───────────────────────────────── sell tab ────────────────────────

        private void DrawSellTab(Event e)
        {
            // The panel grows to what's staged (up to ViewRows, then the sheet
            // scrolls).
            int viewRows = Mathf.Clamp(_pending.Count, 3, ViewRows);
            if (!DrawChrome(e, TitleHeight + TabHeight + viewRows * RowHeight + 32f)) return;

            Rect area = new Rect(_rect.x + 4, _rect.y + TitleHeight + TabHeight + 2,
                                 Width - 8, viewRows * RowHeight);
            float contentW = area.width - 18f;
            if (_pending.Count == 0)
            {
                GUI.Label(new Rect(area.x, area.y + area.height / 2 - 20, area.width, RowHeight),
                          "Drag items from your pack here\nto add them to the sale.", _title);
            }

            int total = 0;
            int removeAt = -1;
            _sellScroll = GUI.BeginScrollView(area, _sellScroll,
                                              new Rect(0, 0, contentW, _pending.Count * RowHeight));
            for (int i = 0; i < _pending.Count; i++)
            {
                PendingSale ps = _pending[i];
                int lineTotal = ps.PerUnit * ps.Quantity;
                total += lineTotal;

                Rect r = new Rect(0f, i * RowHeight, contentW, RowHeight - 2);
                GuiWindows.Fill(r, new Color(0.18f, 0.17f, 0.14f));
                DrawWareIcon(r, ps.Graphic, dimmed: false);
                Color nameWas = _hint.normal.textColor;
                _hint.normal.textColor = UISettings.TextColor(new Color(0.95f, 0.93f, 0.85f));
                GUI.Label(new Rect(r.x + IconCell + 8f, r.y, r.xMax - 244 - IconCell - 8, r.height), ps.Name, _hint);
                _hint.normal.textColor = nameWas;

                // How many go to the vendor — type it or slide to it (same pair
                // as the buy rows).
                if (ps.Available > 1)
                {
                    GUI.SetNextControlName($"sellQty{i}");
                    string typedSell = DigitsOnly(GUI.TextField(new Rect(r.xMax - 240, r.y + 3, 44, 17), ps.QtyText ?? "1", 4, _qtyField));
                    if (typedSell != ps.QtyText)
                    {
                        ps.QtyText = typedSell;
                        if (int.TryParse(typedSell, out int g))
                            ps.Quantity = Mathf.Clamp(g, 1, ps.Available);
                    }
                    GUI.Label(new Rect(r.xMax - 192, r.y + 2, 56, 16), $"of {ps.Available}", _hint);
                    int picked = Mathf.RoundToInt(GUI.HorizontalSlider(
                        new Rect(r.xMax - 240, r.y + SearchHeight, 104, 12), ps.Quantity, 1f, ps.Available));
                    if (picked != ps.Quantity)
                    {
                        ps.Quantity = picked;
                        ps.QtyText = picked.ToString();
                        GUI.FocusControl(null);
                    }
                }
                else GUI.Label(new Rect(r.xMax - 240, r.y, 44, r.height), "x1", _hint);

                Color priceWas = _price.normal.textColor;
                _price.normal.textColor = UISettings.TextColor(new Color(0.62f, 0.6f, 0.52f));
                GUI.Label(new Rect(r.xMax - 136, r.y, 58, r.height), $"{ps.PerUnit} gp ea", _price);
                _price.normal.textColor = priceWas;
                GUI.Label(new Rect(r.xMax - 76, r.y, 52, r.height), $"{lineTotal} gp", _price);
                if (GuiWindows.Button(new Rect(r.xMax - 20, r.y + (r.height - 16f) / 2, 16, 16), "x", _row))
                    removeAt = i;
                if (r.Contains(e.mousePosition))
                    _tooltip = $"{ps.Name} — {ps.Quantity} of {ps.Available} at {ps.PerUnit} gp each = {lineTotal} gold";
            }
            GUI.EndScrollView();

            // Removal waits until after the loop so the list is not changed while rows are still
            // being drawn from it; focus is dropped because "sellQty<n>" names shift down by one
            // after the removal.
            if (removeAt >= 0)
            {
                _pending.RemoveAt(removeAt);
                GUI.FocusControl(null);
            }

            const float footerLift = 26f;
            float footerY = _rect.yMax - footerLift;
            if (_pending.Count > 0 && GuiWindows.Button(new Rect(_rect.x + 6, footerY - 1, 56, 22), "Clear", _row))
            {
                _pending.Clear();
                GUI.FocusControl(null);
            }
            GUI.Label(new Rect(_rect.x + 70, footerY, 140, 20), $"Total: {total} gp", _price);
            if (_pending.Count > 0 && GuiWindows.Button(new Rect(_rect.xMax - 110, footerY - 1, 104, 22), $"Sell ({total} gp)", _row))
                ConfirmSale();
        }

        private void ConfirmSale()
        {
            SellLineData[] lines = new SellLineData[_pending.Count];
            for (int i = 0; i < _pending.Count; i++)
                lines[i] = new SellLineData
                {
                    serial = _pending[i].Serial,
                    quantity = (ushort)Mathf.Clamp(_pending[i].Quantity, 1, ushort.MaxValue),
                };
            NetworkClient.Send(new SellItemsMsg { vendorNetId = _shop.vendorNetId, lines = lines });
            // The staging area is emptied as soon as the message is sent, without waiting for the
            // server to confirm the sale.
            _pending.Clear();   // optimistic
        }

        /// <summary>A ware's art at the row's left, scaled to fit the icon cell
        /// (at most 1.5x) and centred in it.</summary>
        private static void DrawWareIcon(Rect r, ushort graphic, bool dimmed)
        {
            Sprite art = MapRenderer.Instance?.GetStaticSprite(graphic);
            if (art == null) return;
            Texture t = art.texture;
            // Largest size that fits the cell (1.5x cap — cropped art
            // stays small) and CENTRED in it: a real item's frame crop varies
            // by graphic.
            Rect cell = new Rect(r.x + 2, r.y + 2, IconCell, r.height - 4f);
            // Example: a 24x48 texture in a 36x36 cell gives min(1.5, 0.75, 1.5) = 0.75, drawing
            // 18x36; a 10x10 texture is capped at 1.5x, giving 15x15 instead of 36x36.
            float scale = Mathf.Min(cell.width / t.width, cell.height / t.height, 1.5f);
            float iw = t.width * scale, ih = t.height * scale;
            if (dimmed) GUI.color = new Color(1f, 1f, 1f, 0.35f);
            GUI.DrawTexture(new Rect(cell.x + (cell.width - iw) / 2f, cell.y + (cell.height - ih) / 2f, iw, ih), t,
                            ScaleMode.StretchToFill, alphaBlend: true);
            // GUI.color is global IMGUI state; resetting it stops the dim tint spilling onto later
            // controls.
            GUI.color = Color.white;
        }

        private static string DigitsOnly(string text)
        {
            // Walking from the end lets characters be removed without skipping the one that slides
            // into the removed index.
            for (int i = text.Length - 1; i >= 0; i--)
                if (!char.IsDigit(text[i])) text = text.Remove(i, 1);
            return text;
        }

        public string DebugState() => _hasShop
            ? $"{_shop.vendorName} gold:{_shop.gold} goods:{_shop.goods?.Length ?? 0} " +
              $"visible:{Visible} tab:{_tab} pending:{_pending.Count}"
            : "no shop";

        /// Test hook: stage a pack item for sale through the drop path, exactly
        /// as the drop host does.
        public int DebugStage(uint serial, int amount)
        {
            SellDropped(serial, amount);
            return _pending.Count;
        }

        // ─────────────────────────────── lifecycle ─────────────────────────

        /// <summary>Send the open request; the window appears when the
        /// catalogue comes back.</summary>
        public static void Open(uint vendorNetId)
        {
            if (NetworkClient.active)
                NetworkClient.Send(new OpenShopMsg { vendorNetId = vendorNetId });
        }

        /// <summary>The vendor's per-unit offer for a graphic in this vendor's
        /// catalogue, or 0.</summary>
        private int BuybackFor(ushort graphic)
        {
            if (_shop.goods != null)
                foreach (VendorGoodData d in _shop.goods)
                    if (d.graphic == graphic) return d.buyback;
            return 0;
        }

        public void SellDropped(uint serial, int amount = 0)
        {
            if (!_hasShop || !NetworkClient.active) return;
            if (ContainerWindows.Instance == null ||
                !ContainerWindows.Instance.TryFindItem(serial, out ContainerItemData item))
            {
                NetHotkeys.Flash("Only goods in your pack can be sold.");
                return;
            }
            // A container is a crate to empty, not a thing to sell — stage its
            // contents, waiting for them if they aren't known yet.
            if (item.isContainer)
            {
                StageContainer(serial);
                return;
            }
            if (StageOne(item, amount))
                _tab = Tab.Sell;   // show the staged sale
            else
                NetHotkeys.Flash("They have no interest in that.");
        }

        /// <summary>Stage one pack item for sale.  <paramref name="amountWanted"/>
        /// 0 means all of it, n takes that many as far as the item has.  False
        /// when the vendor's catalogue has no buyback line for its graphic.</summary>
        private bool StageOne(ContainerItemData item, int amountWanted)
        {
            int per = BuybackFor(item.graphic);
            if (per <= 0) return false;
            string name = item.name;
            if (string.IsNullOrEmpty(name) && MapRenderer.Instance != null)
                name = MapRenderer.Instance.StaticName(item.graphic, item.amount);
            if (string.IsNullOrEmpty(name)) name = $"item {item.graphic:x4}";

            // An amount of 0 still counts as one item, so every item staged has at least one unit
            // available.
            int whole = Mathf.Max(1, item.amount);
            PendingSale ps = _pending.Find(pd => pd.Serial == item.serial);
            // Dropping the same item again adds only what is not yet staged; for example with 50
            // in the pack and 30 staged, spare is 20.
            int spare = whole - (ps?.Quantity ?? 0);   // what this staging area hasn't got yet
            if (spare <= 0) return true;               // already staged in full — a no-op, not a refusal
            // amountWanted 0 or less takes all that remains; otherwise it takes the request up to
            // what remains.
            int take = amountWanted <= 0 ? spare : Mathf.Min(amountWanted, spare);
            if (ps == null)
            {
                ps = new PendingSale { Serial = item.serial, Graphic = item.graphic, Name = name,
                                       Available = whole, Quantity = take, PerUnit = per };
                _pending.Add(ps);
            }
            else
            {
                ps.Quantity += take;
                // Available follows the latest known pack count, but Quantity is not lowered here,
                // and spare above already kept it within whole.
                ps.Available = whole;   // a fresh drop refreshes the count
            }
            ps.QtyText = ps.Quantity.ToString();
            return true;
        }

        /// <summary>A dropped container: stage every item at its top level the
        /// vendor will take.  If its contents aren't known yet, ask the server
        /// to open it; the contents arrive through NotifyContainerContents.</summary>
        private void StageContainer(uint serial)
        {
            ContainerItemData[] contents = ContainerWindows.Instance.WindowContents(serial);
            if (contents == null)
            {
                // Only one container wait is held at a time; a second drop before the first answer
                // replaces the serial waited for.
                _awaitedContainer = serial;
                NetworkClient.Send(new OpenContainerMsg { serial = serial });
                return;
            }
            StageAll(contents);
        }

        public void NotifyContainerContents(uint serial)
        {
            // Contents for any other container are ignored, so the player's own container windows
            // never trigger staging.
            if (serial != _awaitedContainer) return;
            _awaitedContainer = 0;
            ContainerItemData[] contents = ContainerWindows.Instance?.WindowContents(serial);
            if (contents != null) StageAll(contents);
            // The window was opened only to read the contents, so it is closed even when no
            // contents arrived.
            ContainerWindows.Instance?.CloseWindow(serial);   // it was ours to view, not ours to keep
        }

        private void StageAll(ContainerItemData[] contents)
        {
            int staged = 0, refused = 0;
            foreach (ContainerItemData i in contents)
            {
                // StageOne is skipped for nested containers through the short-circuit, so they
                // fall through to the refused count with no server request.
                if (!i.isContainer && StageOne(i, 0)) staged++;
                // Nested containers count as refused.
                else refused++;
            }
            if (staged > 0) _tab = Tab.Sell;
            NetHotkeys.Flash(staged > 0
                ? refused > 0
                    ? $"{staged} kind(s) of goods staged; the vendor passed on {refused}."
                    : $"{staged} kind(s) of goods staged for sale."
                : "They want nothing from that container.");
        }

        private void Close()
        {
            Visible = false;
            Capturing = false;
            // Closing throws away the staged sale and any pending container wait, so nothing
            // staged outlasts the window.
            _pending.Clear();
            _awaitedContainer = 0;
        }

        private void OnDestroy()
        {
            GuiWindows.UnregisterLayer("shop");
            Capturing = false;
            if (Instance == this) Instance = null;
        }

        // ─────────────────────────────── per-frame ─────────────────────────

        private void Awake()
        {
            Instance = this;
            useGUILayout = false;
            // The hit test only claims the pointer while the window is visible, so a closed shop
            // never blocks clicks beneath its old rectangle.
            GuiWindows.RegisterLayer("shop", p => Visible && _rect.Contains(p), DrawLayer);
            GuiWindows.SetEscCloser("shop", () => { if (!Visible) return false; Close(); return true; });
        }

        private void Update()
        {
            if (NetworkClient.active && !_handlersBound)
            {
                // The handler is bound once per connection and rebound after a reconnect, because
                // the disconnect branch clears the flag.
                NetworkClient.ReplaceHandler<ShopContentsMsg>(OnShop, true);
                _handlersBound = true;
            }
            else if (!NetworkClient.active && _handlersBound)
            {
                _handlersBound = false;
                Close();
                // Dropping _hasShop makes VendorNetId return 0 and stops drawing until a new
                // catalogue arrives.
                _hasShop = false;
            }

            // Wandering off (more than 6 tiles) ends the trade.
            if (Visible && _hasShop && NetworkClient.localPlayer != null)
            {
                NetworkMobile me = NetworkClient.localPlayer.GetComponent<NetworkMobile>();
                NetworkMobile vendor = null;
                if (NetworkClient.spawned.TryGetValue(_shop.vendorNetId, out NetworkIdentity vi) && vi != null)
                    vendor = vi.GetComponent<NetworkMobile>();
                // The distance is the larger of the two axis gaps, so diagonals count as one tile;
                // the window also closes when either mobile is missing from the client.
                if (me == null || vendor == null || Mathf.Max(Mathf.Abs(me.tile.x - vendor.tile.x),
                                                              Mathf.Abs(me.tile.y - vendor.tile.y)) > WorldSim.VendorRange)
                    Close();
            }

            // Header drag release (OnGUI drag logic can drop a mouse-up —
            // poll the control instead).
            Mouse mouse = Mouse.current;
            if (!_drag.Active || mouse == null) return;
            // A release seen only by the input system still ends the drag even when OnGUI missed
            // the mouse-up.
            if (!mouse.leftButton.isPressed) { _drag.End(); return; }
            _drag.Apply(0, ref _rect, UISettings.ToGui(mouse.position.ReadValue()));
        }

        private void OnShop(ShopContentsMsg msg)
        {
            // A catalogue from the same open vendor is a refresh and keeps the search, tab, scroll
            // and staged sale; a new vendor, or a reopen after closing, starts over.
            bool fresh = !Visible || !_hasShop || _shop.vendorNetId != msg.vendorNetId;
            _shop = msg;
            _hasShop = true;
            Visible = true;
            // restockSeconds is relative, so it is turned into an absolute real time that the
            // footer countdown can read every frame.
            _restockAt = Time.realtimeSinceStartup + msg.restockSeconds;
            GuiWindows.BringToFront("shop");
            int stock = msg.goods?.Length ?? 0;
            // Quantities are kept on a refresh only when the stock line count is unchanged,
            // because they are matched to lines by index.
            if (fresh || _buyQty.Length != stock)
            {
                _buyQty = new int[stock];
                _buyQtyText = new string[stock];
                for (int i = 0; i < stock; i++) { _buyQty[i] = 1; _buyQtyText[i] = "1"; }
            }
            if (fresh)
            {
                _scroll = Vector2.zero;
                _sellScroll = Vector2.zero;
                _search = "";
                _tab = Tab.Buy;
                _pending.Clear();
                _awaitedContainer = 0;
                // Focus is requested on each pass until a Repaint pass runs, since the search
                // field must exist in the frame before focus lands on it.
                _focusSearchPending = true;
            }
        }
    }
}
