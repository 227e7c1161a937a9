/*
 * Draws and drives a crafting window for one tool. A non-refresh CraftMenuMsg resets the local
 * session, rebuilds the category rail from the message's entries and shows the window; a refresh
 * message only swaps the entries while the window is open. Each GUI pass through DrawLayer lays
 * out a category rail, a recipe list, a detail panel and a queue region, and clicks there change
 * shared fields such as _cat, _sel, _queue and _at. While a batch is running and not paused,
 * Update sends one CraftRequestMsg per tick for the head row, and OnCraftResult moves the head
 * once that row's count is met. Source and Deposit containers are picked through server round
 * trips, and queue layouts are kept as named templates in a tab-separated settings file that every
 * instance shares through static fields.
 */
using System;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;

namespace UOClone.Client
{
    /// <summary>
    /// The crafting window, opened by the server's CraftMenuMsg.
    ///
    /// Layout: a category rail down the left, the craftable list in the middle, and a detail
    /// panel that shows the numbers - skill, materials and odds - before a crafter spends
    /// materials to find out. Pieces you can't make go grey, not hidden.
    ///
    /// Selection and scroll are local; a refreshing CraftMenuMsg rebuilds the entry list in place,
    /// so a skill rising while the window is open shows without reopening it.
    /// </summary>
    public sealed class CraftWindow : MonoBehaviour
    {
        /// <summary>
        /// Holds the most recently awakened window. OnDestroy clears it only when it still points
        /// at this instance, so destroying an older window does not wipe a newer one's
        /// registration.
        /// </summary>
        public static CraftWindow Instance { get; private set; }

        void Awake()
        {
            Instance = this;

            // Every control in this window is placed with explicit rects through GUI rather than
            // GUILayout, so the layout pass is switched off.
            useGUILayout = false;
            // The template list is static and the loaded flag is set on the first call, so a
            // second window instance reuses the list already read instead of reading the file
            // again.
            EnsureTemplatesLoaded();
            // ESC closes the template menu first; the window stays up until the next press.
            GuiWindows.RegisterLayer("craft", PointerOverWindow, DrawLayer, false);
            GuiWindows.SetEscCloser("craft", () =>
            {
                if (_tplOpen) { _tplOpen = false; return true; }
                // With the template menu shut and the window hidden, the closer returns false,
                // which leaves the Escape press unhandled here.
                if (!_visible) return false;
                Close();
                return true;
            });
        }

        /// <summary>
        /// Only hides the window; the queue rows and selection stay in memory. A later non-refresh
        /// CraftMenuMsg, the only kind that shows the window again, clears them through
        /// ResetSession anyway.
        /// </summary>
        void Close()
        {
            if (_running) StopQueue("");  // closing with a batch in flight stops it
            _visible = false;
            _tplOpen = false;
        }

        void OnDestroy()
        {
            // Removes the "craft" layer that Awake registered, so GuiWindows no longer calls
            // DrawLayer or PointerOverWindow on a destroyed object.
            GuiWindows.UnregisterLayer("craft");
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // A click inside the window (or its open template menu) does nothing in the world.
        public bool PointerOverWindow(Vector2 guiPoint)
        {
            // While hidden, the window claims no point, so every click passes through to the
            // world.
            if (!_visible)
            {
                return false;
            }

            if (_rect.Contains(guiPoint))
            {
                return true;
            }

            // the template menu opens above its caret
            return _tplOpen && TemplateMenuRect().Contains(guiPoint);
        }

        void Update()
        {
            // The handlers are registered once per connection. _bound goes back to false whenever
            // NetworkClient is inactive, so a reconnect registers them again, and ReplaceHandler
            // takes the place of any handler already set for that message type rather than adding
            // a second one.
            if (!_bound && NetworkClient.active)
            {
                NetworkClient.ReplaceHandler<CraftMenuMsg>(msg =>
                {
                    // a refresh for a window that isn't open is dropped
                    if (msg.refresh && !_visible)
                    {
                        return;
                    }

                    // The entries array is replaced even on a refresh, so the entry indices held
                    // by queue rows and by _sel are read against the new array from then on;
                    // SendNextCraft stops a batch whose head index falls outside it, and
                    // DrawDetail shows its placeholder for an out-of-range selection.
                    _menu = msg;
                    if (!msg.refresh)
                    {
                        // This has to run before RebuildCategories: ResetSession sets _cat to "",
                        // which makes RebuildCategories choose the first crafting group. On a
                        // refresh _cat is kept as long as that category still exists.
                        ResetSession();
                    }

                    RebuildCategories();

                    // A refresh returns before BringToFront, so updated numbers never raise the
                    // window over another one or force it visible.
                    if (msg.refresh)
                    {
                        return;
                    }

                    _visible = true;
                    GuiWindows.BringToFront("craft");
                });

                // Every CraftResultMsg arrives here, including results of one-shot Craft Now
                // requests, and OnCraftResult counts one only while the queue is waiting for its
                // own answer.
                NetworkClient.ReplaceHandler<CraftResultMsg>(OnCraftResult);

                // The server's answer about the crafter's Source/Deposit container: its serial,
                // graphic and name.
                NetworkClient.ReplaceHandler<CraftContainerMsg>(msg =>
                {
                    // Any slot byte other than Resource is written to the Deposit slot. Both Slot
                    // objects are read by DrawSlotButton, so the settings column shows the new
                    // container on the next GUI pass.
                    Slot slot = msg.slot == (byte)CraftSlot.Resource ? _resource : _deposit;
                    slot.Serial = msg.serial;
                    slot.Graphic = msg.graphic;

                    // no name sent: fall back to the static's own name
                    slot.Name = string.IsNullOrEmpty(msg.name) && msg.graphic != 0 && MapRenderer.Instance != null
                        ? MapRenderer.Instance.StaticName(msg.graphic)
                        : msg.name;
                });

                _bound = true;
            }

            // A dropped connection hides the window and clears the run flags directly instead of
            // through StopQueue, so no stop sound is requested and _halt keeps whatever text it
            // had. Clearing Capturing hands the keyboard back.
            if (!NetworkClient.active)
            {
                _bound = false;
                _visible = false;
                _running = _paused = false;  // a dead connection takes a queue with it
                Capturing = false;
            }

            // Ticks use unscaled time, so a changed time scale neither speeds up nor stalls the
            // queue. SendNextCraft sets _nextTick to now plus 0.55 s on each send, and StartQueue
            // or Resume set it to 0 so the first request goes out on the next Update. The timer
            // alone decides the next send: it does not wait for the previous CraftResultMsg.
            if (_running && !_paused && Time.unscaledTime >= _nextTick)
            {
                SendNextCraft();
            }

            // ring the Source or Deposit container whose setting is under the pointer
            if (WorldItemsClient.Instance != null)
            {
                // Hover flags are written by DrawSlotButton during the GUI pass, so the ring
                // follows the pointer as of the last drawn frame. Source wins when both flags are
                // set, and 0 is passed when neither is hovered.
                WorldItemsClient.Instance.SetDepositRing(
                    _resource.Hover ? _resource.Serial : (_deposit.Hover ? _deposit.Serial : 0u));
            }

            Mouse m = Mouse.current;
            // A drag exists only after a left mouse-down on the title strip in DrawLayer.
            // Releasing the button ends it; while the button is held, the pointer is converted to
            // GUI space and moves _rect.
            if (!_drag.Active || m == null) return;

            if (!m.leftButton.isPressed)
            {
                _drag.End();
                return;
            }

            _drag.Apply(0, ref _rect, UISettings.ToGui(m.position.ReadValue()));
        }

        // -------------------------------- data

        void RebuildCategories()
        {
            // Builds the tab list in first-seen order. Example: entry categories Armour, Weapons,
            // Armour, Recycle give Armour, Weapons, Recycle. Search is then inserted at the front,
            // giving Search, Armour, Weapons, Recycle, and Recycle is moved ahead of it: Recycle,
            // Search, Armour, Weapons. An empty _cat then becomes Armour.
            _cats.Clear();
            if (_menu.entries == null) return;

            foreach (var e in _menu.entries)
            {
                if (string.IsNullOrEmpty(e.category))
                {
                    continue;
                }

                if (!_cats.Contains(e.category))
                {
                    _cats.Add(e.category);
                }
            }

            // Search before the crafting groups: a search across the whole tool
            if (_cats.Count > 0)
            {
                // Search is added only when at least one real category exists. With no categories
                // at all, VisibleRows and DrawList treat the whole window as a search view without
                // a tab.
                _cats.Insert(0, SearchTab);
            }

            // recycling goes to the top, ahead of Search
            if (_cats.Remove(RecycleTab))
            {
                // List.Remove returns false when no entry has the Recycle category, so the tab is
                // moved to the front only when it exists.
                _cats.Insert(0, RecycleTab);
            }

            if (!_cats.Contains(_cat))
            {
                // A tab that vanished in a refresh, or the empty _cat left by ResetSession, falls
                // back to the first crafting group.
                _cat = FirstCraftCategory();
            }
        }

        /// <summary>
        /// Skips the two synthetic or special tabs. When only Recycle exists the list is Recycle,
        /// Search, and the fallback returns Recycle; an empty rail returns "".
        /// </summary>
        string FirstCraftCategory()
        {
            foreach (var c in _cats)
            {
                if (c != SearchTab && c != RecycleTab)
                {
                    return c;
                }
            }

            return _cats.Count > 0 ? _cats[0] : "";
        }

        // Every craft entry on the tool (recycle entries left out).
        int CraftEntryCount()
        {
            // Reads _menu.entries without a null check; it is reached only from drawing, and
            // DrawLayer returns before drawing when the entries are null.
            int n = 0;
            foreach (var e in _menu.entries)
            {
                if (!e.recycle)
                {
                    n++;
                }
            }

            return n;
        }

        // The rows the current tab shows: Search lists every craft entry that matches the query,
        // any other tab the entries of its own category.
        System.Collections.Generic.List<int> VisibleRows()
        {
            // Returns indices into _menu.entries rather than the entries themselves, because those
            // indices are what CraftRequestMsg and the queue rows carry.
            var rows = new System.Collections.Generic.List<int>();
            if (_menu.entries == null) return rows;

            // With no categories, the list always acts as a search, matching the search box that
            // DrawList shows in that case.
            bool search = _cat == SearchTab || _cats.Count == 0;
            // The query is trimmed and lower-cased once per call. Example: "  Helm " becomes
            // "helm" and matches "Plate Helm"; an empty query keeps every non-recycle entry.
            string q = _query.Trim().ToLowerInvariant();

            for (int i = 0; i < _menu.entries.Length; i++)
            {
                var e = _menu.entries[i];
                // Search lists only craft entries; recycle entries show only under a tab whose
                // category they carry.
                if (search && e.recycle) continue;
                if (!search && e.category != _cat) continue;

                if (search && q.Length > 0 && !e.name.ToLowerInvariant().Contains(q))
                {
                    continue;
                }

                rows.Add(i);
            }

            return rows;
        }

        /// <summary>
        /// Together with CountIn, it gives the rail's "makeable/total" figure for a group, such as
        /// 3/8 when three of eight entries have canMake set.
        /// </summary>
        int MakeableIn(string category)
        {
            int n = 0;
            foreach (var e in _menu.entries)
            {
                if (e.category == category && e.canMake)
                {
                    n++;
                }
            }

            return n;
        }

        // Every row in a group, not just the makeable ones.
        int CountIn(string category)
        {
            int n = 0;
            foreach (var e in _menu.entries)
            {
                if (e.category == category)
                {
                    n++;
                }
            }

            return n;
        }

        // The first "graphic,count" pair of a recipe's material list.
        static void FirstMaterial(string materials, out ushort graphic, out int count)
        {
            // Both outputs start at zero, so a null or empty list reports no material and a cost
            // of 0.
            graphic = 0;
            count = 0;
            if (string.IsNullOrEmpty(materials))
            {
                return;
            }

            // Only the first material of the list is read. Example: "100,12;200,3" gives graphic
            // 100 and count 12. Input such as "100", "abc,3" or "100,x" fails the checks, and both
            // values go back to 0 even when one of the parses succeeded.
            string[] pair = materials.Split(';')[0].Split(',');
            if (pair.Length != 2 || !ushort.TryParse(pair[0], out graphic) || !int.TryParse(pair[1], out count))
            {
                graphic = 0;
                count = 0;
            }
        }

        // -------------------------------- the craft queue

        /// <summary>Where this entry sits in the queue, or -1.</summary>
        int QueueIndexOf(int entry)
        {
            // Reports only the first matching row. LoadTemplate can queue the same entry twice,
            // and the recipe list's "-" button then removes the first of them.
            for (int i = 0; i < _queue.Count; i++)
            {
                if (_queue[i].Index == entry)
                {
                    return i;
                }
            }

            return -1;
        }

        // One tick: send the head row's next craft, or stop the batch with what came of it.
        void SendNextCraft()
        {
            // A running batch with no menu or no rows ends quietly with an empty halt message.
            if (_menu.entries == null || _queue.Count == 0)
            {
                StopQueue("");
                return;
            }

            bool skippedByMaterials = false;
            // Counts the blocked rows skipped during this call; reaching the queue length means a
            // whole lap found nothing to send.
            int seen = 0;
            while (true)
            {
                // past the last row: start the pass over, and stop unless looping
                if (_at >= _queue.Count)
                {
                    // Done and Tried are zeroed on every row at the end of each pass, looping or
                    // not, so a batch that simply finishes shows no DONE figures in the queue
                    // list.
                    foreach (var r in _queue)
                    {
                        r.Done = 0;
                        r.Tried = 0;
                    }
                    _at = 0;

                    if (!_loop)
                    {
                        StopQueue("");
                        return;
                    }
                }

                if (seen >= _queue.Count)
                {
                    // Example with Loop and AutoSkip on and three blocked rows: _at walks 0, 1 and
                    // 2 with seen going to 3, the wrap sets _at back to 0, and this check stops
                    // the batch. The message names recycling only when every row skipped was a
                    // recycle row.
                    StopQueue(skippedByMaterials ? "Nothing in the queue can be made right now." : "Nothing left to recycle.");
                    return;
                }

                var row = _queue[_at];

                // an entry that is no longer on the menu stops the batch
                if (row.Index < 0 || row.Index >= _menu.entries.Length)
                {
                    // Entries are looked up by stored index, so a refresh that shortens the
                    // entries array can leave a row pointing past its end.
                    StopQueue("That recipe is no longer on the menu.");
                    return;
                }

                var e = _menu.entries[row.Index];
                if (!e.canMake)
                {
                    // blocked: the queue pauses on the row unless AutoSkip is on; recycle rows
                    // are always skipped
                    if (e.recycle || _autoSkip) { if (!e.recycle) skippedByMaterials = true; _at++; }
                    else { _paused = true; _halt = "Paused: you cannot make " + row.Name + " right now."; return; }
                    seen++;
                    continue;
                }

                // The next tick time is set before sending, and the waiting flag ties the next
                // CraftResultMsg to this row.
                _nextTick = Time.unscaledTime + TickSeconds;
                _awaitingQueueResult = true;

                // The entry index goes out as a byte together with the tool's serial from the
                // current menu.
                NetworkClient.Send(new CraftRequestMsg { toolSerial = _menu.toolSerial, index = (byte)row.Index });
                return;
            }
        }

        // A row advances on its own attempt's result, not on menu refreshes.
        void OnCraftResult(CraftResultMsg msg)
        {
            // Results arrive while nothing is awaited, for example for a one-shot Craft Now; a
            // head already past the last row has no row to credit.
            if (!_awaitingQueueResult || _at >= _queue.Count)
            {
                return;
            }

            _awaitingQueueResult = false;

            // this batch's totals: an attempt that spent nothing counts as neither success nor failure
            if (msg.ok)
            {
                _statDone++;
                _statUsed += msg.spent;
                _statBack += msg.returned;
                if (msg.exceptional) _statExc++;
            }
            else if (msg.spent > 0)
            {
                _statFail++;
                _statWasted += msg.spent;
            }

            var row = _queue[_at];
            if (msg.ok) row.Done++;

            // AutoRetry off: every paid attempt counts, hit or miss
            if (msg.ok || msg.spent > 0) row.Tried++;

            // Example with Want 3. AutoRetry on: success, fail, success, success reaches Done 3
            // after four paid attempts. AutoRetry off: success, fail, success reaches Tried 3
            // after three attempts, and the head moves on with Done at 2.
            bool reached = _autoRetry ? row.Done >= row.Want : row.Tried >= row.Want;
            if (reached)
            {
                // Only the head index moves here; the next tick in Update decides whether to wrap,
                // skip or send.
                _at++;
            }
        }

        // a fresh menu (not a refresh) starts the session over
        void ResetSession()
        {
            // Puts every queue setting back to its field default, AutoRetry on included. It runs
            // only for a non-refresh menu, so queues, selection and scroll survive refreshes.
            _queue.Clear();
            _at = 0;
            _running = _paused = false;
            _loop = false;
            _autoRetry = true;
            _autoSkip = false;
            _awaitingQueueResult = false;
            ResetRunStats();
            _sel = -1;
            _query = "";
            _cat = "";
            _halt = "";
            _tplName = "";
            _tplOpen = false;
            _listScroll = _queueScroll = Vector2.zero;

            // Source/Deposit are server fields: forget the local copies until the server sends them again
            _resource.Serial = _deposit.Serial = 0u;
            // Zeroed serials make Slot.Set false, so the settings buttons read "backpack" until a
            // CraftContainerMsg arrives.
            _resource.Graphic = _deposit.Graphic = 0;
            _resource.Name = _deposit.Name = "";
        }

        void ResetRunStats()
        {
            _statExc = _statDone = _statUsed = _statFail = _statWasted = _statBack = 0;
        }

        void StartQueue()
        {
            // An empty queue leaves the batch idle, which is why Begin only arms when rows exist.
            if (_queue.Count == 0)
            {
                return;
            }

            // The totals and per-row counts start from zero; _nextTick 0 makes the first request
            // go out on the next Update.
            ResetRunStats();
            foreach (var r in _queue)
            {
                r.Done = 0;
                r.Tried = 0;
            }

            _at = 0;
            _halt = "";
            _running = true;
            _paused = false;
            _nextTick = 0f;
        }

        /// <summary>
        /// Stopping leaves _at and the row counts as they were, so DONE figures stay visible until
        /// the next Begin. An empty reason clears any previous halt message.
        /// </summary>
        void StopQueue(string why)
        {
            // a running batch that stops says so with a sound
            if (_running && NetworkClient.localPlayer != null)
            {
                // The stop sound is placed at the local player's tile and is skipped when there is
                // no local player or it has no NetworkMobile.
                var nm = NetworkClient.localPlayer.GetComponent<NetworkMobile>();
                if (nm != null)
                {
                    SoundPlayer.Instance.PlayAt(QueueStopSound, nm.tile.x, nm.tile.y, 1.0f);
                }
            }

            _running = false;
            _paused = false;
            _halt = why;
        }

        // -------------------------------- geometry

        const float RailWidth = 132f;
        const float DetailWidth = 208f;
        const float ListWidth = 300f;
        const float Width = 640f;
        const float DividerWidth = 2f;

        const float TitleHeight = 20f;
        const float RowHeight = 30f;
        const float HeadHeight = 16f;
        /// <summary>
        /// The rail, the recipe list and the detail panel share this height; the queue region
        /// starts below it.
        /// </summary>
        const float ListHeight = 260f;

        const float IconSize = 24f;

        // Columns right of the name are anchored to the right edge; the name column takes what is left.
        const float ColDotX = 5f;    // the availability dot, hard left
        const float ColIconX = 15f;
        const float ColNameX = 46f;
        const float ColQueueW = 40f; // the centred queue column: header word over its + button
        const float ColCostW = 30f;  // materials, right-aligned
        const float ColTypeW = 38f;  // material icon
        const float ColSkillW = 36f; // required skill / on-hand count, right-aligned, big enough for "100.0"
        const int QueueMax = 9999;   // the largest quantity a queue row takes
        /// <summary>
        /// The minimum spacing, in unscaled seconds, between two queue requests.
        /// </summary>
        const float TickSeconds = 0.55f;

        // The right-anchored columns, right-to-left.
        static Rect QueueCell(Rect r) => new Rect(r.xMax - ColQueueW, r.y, ColQueueW, r.height);
        static Rect CostCell(Rect r) => new Rect(r.xMax - ColQueueW - ColCostW, r.y, ColCostW, r.height);
        static Rect TypeCell(Rect r) => new Rect(r.xMax - ColQueueW - ColCostW - ColTypeW, r.y, ColTypeW, r.height);
        /// <summary>
        /// Each cell starts at the row's right edge minus its own width and the widths of every
        /// column to its right. For a 284-wide row: queue at 244, cost at 214, type at 176 and
        /// skill at 140.
        /// </summary>
        static Rect SkillCell(Rect r) => new Rect(r.xMax - ColQueueW - ColCostW - ColTypeW - ColSkillW, r.y, ColSkillW, r.height);
        /// <summary>
        /// The name cell runs from 46 to 4 px short of the skill column; in the 284-wide row above
        /// it is 140 - 0 - 46 - 4 = 90 px wide.
        /// </summary>
        static Rect NameCell(Rect r) => new Rect(r.x + ColNameX, r.y, SkillCell(r).x - r.x - ColNameX - 4f, r.height);

        // -------------------------------- windowed

        Rect _rect = new Rect(360, 120, Width, 460);
        readonly WindowDrag _drag = new WindowDrag();
        /// <summary>
        /// Frame marker that GuiWindows.SkipRepeatedDrag reads and updates; DrawLayer returns at
        /// once whenever that call reports true.
        /// </summary>
        int _guiDragFrame = -1;

        /// <summary>Put the window back where it opens, kept inside the screen.</summary>
        public void ResetPosition()
        {
            Vector2 s = UISettings.ScaledScreen;
            // Each axis takes the opening spot unless it would not fit, and never goes below 4 px.
            // Example: with an 800x600 scaled screen and the 640x465 window, x = max(4, min(360,
            // 156)) = 156 and y = max(4, min(120, 131)) = 120.
            _rect.position = new Vector2(Mathf.Max(4f, Mathf.Min(360f, s.x - _rect.width - 4f)), Mathf.Max(4f, Mathf.Min(120f, s.y - _rect.height - 4f)));
        }

        // -------------------------------- state

        CraftMenuMsg _menu;
        bool _visible;
        /// <summary>
        /// True once the message handlers are registered for the current connection; Update clears
        /// it when the connection goes away.
        /// </summary>
        bool _bound;

        /// <summary>
        /// Tab names in display order, rebuilt by RebuildCategories; Search is synthetic, while
        /// Recycle is an ordinary server category that is moved to the top.
        /// </summary>
        readonly System.Collections.Generic.List<string> _cats = new System.Collections.Generic.List<string>();
        const string SearchTab = "Search", RecycleTab = "Recycle";
        string _cat = "";
        /// <summary>
        /// An index into _menu.entries, or -1 for no selection; tab changes, search edits and new
        /// menus reset it.
        /// </summary>
        int _sel = -1;
        string _query = "";
        Vector2 _listScroll;
        Vector2 _queueScroll;

        // Per-batch totals - cleared when StartQueue takes a run.
        int _statExc, _statDone, _statUsed, _statFail, _statWasted, _statBack;

        // The craft queue: a to-do list the client walks row by row, one CraftRequestMsg per tick.
        // Nothing is sent until the player presses Begin.
        sealed class QueueRow
        {
            /// <summary>
            /// The menu entry index at the time of queuing; it is sent as-is, even when a later
            /// refresh has changed which entry sits there.
            /// </summary>
            public int Index;
            /// <summary>
            /// Name and Output are copied from the entry, so the row still draws, and LoadTemplate
            /// can match by name, without looking the entry up again.
            /// </summary>
            public string Name;
            public ushort Output;
            /// <summary>
            /// Successful attempts in the current pass; zeroed by StartQueue and at each end of a
            /// pass.
            /// </summary>
            public int Done;
            /// <summary>
            /// Paid attempts, successes or failures that spent material; used instead of Done when
            /// AutoRetry is off.
            /// </summary>
            public int Tried;
            public bool Recycle;  // a recycle (smelt) entry
            public int Want = 1;  // how many to make (QTY)
            /// <summary>
            /// The raw text of the quantity box. Partial or invalid typing stays visible here while
            /// Want keeps the last valid number.
            /// </summary>
            public string QtyText = "1";
        }

        readonly System.Collections.Generic.List<QueueRow> _queue = new System.Collections.Generic.List<QueueRow>();
        bool _autoRetry = true;  // retry a failed attempt vs. count it spent
        int _at;                 // the head row - the one the next tick crafts
        bool _loop;              // wrap to the first row when the queue reaches its end
        bool _autoSkip;          // walk past a row you can't make right now, instead of halting on it
        bool _running;           // armed by Begin; Pause stops without clearing - Begin resumes
        bool _paused;
        /// <summary>
        /// Set by SendNextCraft when a request goes out and cleared by the first CraftResultMsg
        /// that follows, so only one result is credited per request.
        /// </summary>
        bool _awaitingQueueResult;
        string _halt = "";       // WHY a batch stopped, when there's more than "it ran out"
        /// <summary>
        /// The unscaled time at or after which Update may send the next queue request.
        /// </summary>
        float _nextTick;

        const string TemplatesFile = "CraftTemplates.txt";

        static readonly Color PanelBody = new Color(0.14f, 0.13f, 0.11f);
        static readonly Color PanelEdge = new Color(0.48f, 0.42f, 0.28f);
        static readonly Color Strip = new Color(0.26f, 0.22f, 0.16f);
        static readonly Color Ink = new Color(0.92f, 0.9f, 0.8f);
        static readonly Color Dim = new Color(0.55f, 0.52f, 0.45f);
        static readonly Color Go = new Color(0.30f, 0.55f, 0.30f);
        static readonly Color No = new Color(0.56f, 0.29f, 0.23f);
        static readonly Color Gold = new Color(0.79f, 0.64f, 0.15f);
        static readonly Color Rule = new Color(0.18f, 0.16f, 0.13f);
        static readonly Color Divider = new Color(0.42f, 0.37f, 0.26f);
        // the lit colour of the Source/Deposit settings
        static readonly Color Deposit = new Color(0.36f, 0.84f, 0.55f);

        /// <summary>
        /// Styles are created lazily in EnsureStyles, because GUI.skin can only be read during a
        /// GUI call.
        /// </summary>
        GUIStyle _title, _row, _rowDim, _head, _small, _name, _field, _cell, _cellDim;
        /// <summary>
        /// Static, so every window instance shares one template list; it is read once by
        /// EnsureTemplatesLoaded and written back whole by SaveTemplates.
        /// </summary>
        static readonly System.Collections.Generic.List<Template> Saved = new System.Collections.Generic.List<Template>();
        static bool _templatesLoaded;

        /// <summary>True while a text field in this window holds the keyboard.</summary>
        public static bool Capturing { get; private set; }

        // -------------------------------- queue templates --------------------------------

        sealed class Template
        {
            public string Name;
            /// <summary>
            /// Each row keeps the entry's name, its quantity and whether it is a recycle entry;
            /// LoadTemplate matches rows back to the menu by name and kind.
            /// </summary>
            public System.Collections.Generic.List<(string name, int want, bool recycle)> Rows;
        }

        static void EnsureTemplatesLoaded()
        {
            if (_templatesLoaded)
            {
                return;
            }

            // The flag is set before reading, so a read that throws is not tried again, and Saved
            // keeps whatever templates were parsed before the failure.
            _templatesLoaded = true;

            try
            {
                string path = UISettings.SettingsFilePath(TemplatesFile);
                if (!System.IO.File.Exists(path))
                {
                    return;
                }

                Template current = null;
                foreach (string ln in System.IO.File.ReadAllLines(path))
                {
                    // A "T<tab>name" line starts a template; an "R<tab>want<tab>recycle<tab>name"
                    // line adds a row to the template above it. Any other line, including the
                    // header line and R lines before the first T, is skipped, and want is read
                    // without clamping.
                    string[] p = ln.Split('\t');
                    if (p.Length == 2 && p[0] == "T")
                    {
                        current = new Template { Name = p[1], Rows = new System.Collections.Generic.List<(string, int, bool)>() };
                        Saved.Add(current);
                        continue;
                    }

                    if (p.Length == 4 && p[0] == "R" && current != null
                        && int.TryParse(p[1], out int want) && bool.TryParse(p[2], out bool rec))
                    {
                        current.Rows.Add((p[3], want, rec));
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("CraftWindow: could not read templates (" + e.Message + ")");
            }
        }

        static void SaveTemplates()
        {
            try
            {
                string path = UISettings.SettingsFilePath(TemplatesFile);
                // The settings folder is created if it is missing, then the whole file is
                // rewritten from Saved.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

                var lines = new System.Collections.Generic.List<string> { "# UO-Clone crafting queue templates." };
                foreach (var t in Saved)
                {
                    // Tabs in names become spaces so a name cannot split into extra fields;
                    // "Full<tab>Suit" is stored as "Full Suit". The recycle flag is written as
                    // True or False, which bool.TryParse reads back.
                    lines.Add("T\t" + t.Name.Replace('\t', ' '));
                    foreach (var row in t.Rows)
                    {
                        lines.Add($"R\t{row.want}\t{row.recycle}\t{row.name.Replace('\t', ' ')}");
                    }
                }

                System.IO.File.WriteAllLines(path, lines);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("CraftWindow: could not save templates (" + e.Message + ")");
            }
        }

        string _tplName = "";
        bool _tplOpen;

        /// <summary>
        /// Sits 162 px from the window's left edge, just right of the 150-wide name box that starts
        /// at 6, and 26 px above the window's bottom edge.
        /// </summary>
        Rect TemplateCaretRect() => new Rect(_rect.x + 162f, _rect.yMax - 26f, 16f, 18f);

        Rect TemplateMenuRect()
        {
            // Height is 8 plus 20 per template, at least one row, capped at 140. Example: 3
            // templates give 68; 7 or more give 140. The menu opens 2 px above the caret.
            float h = Mathf.Min(140f, 8f + Mathf.Max(1, Saved.Count) * TitleHeight);
            Rect caret = TemplateCaretRect();
            return new Rect(caret.x, caret.y - h - 2f, 200f, h);
        }

        /// <summary>
        /// Cleared at the start of each DrawLayer pass; whichever control sets it last in a pass
        /// decides the tooltip drawn at the end of it.
        /// </summary>
        string _hoverTip;

        readonly Slot _resource = new Slot(), _deposit = new Slot();

        /// <summary>
        /// A Source or Deposit setting as the server last reported it. Serial 0 means unset, which
        /// the buttons show as the backpack; Hover is written while drawing and read by Update to
        /// ring the container.
        /// </summary>
        sealed class Slot
        {
            public uint Serial;
            public ushort Graphic;
            public string Name = "";
            public bool Hover;
            public bool Set => Serial != 0;
        }

        /// <summary>
        /// Each style is created once and then reused on every pass; the checks are per style, so
        /// they can be filled at any time.
        /// </summary>
        void EnsureStyles()
        {
            if (_title == null)
            {
                _title = UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { textColor = UISettings.TextColor(Ink) } });
            }

            if (_row == null)
            {
                _row = UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 12, normal = { textColor = UISettings.TextColor(Ink) } });
            }

            if (_rowDim == null)
            {
                _rowDim = UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 12, normal = { textColor = UISettings.TextColor(Dim) } });
            }

            if (_head == null)
            {
                _head = UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 10, normal = { textColor = UISettings.TextColor(Dim) } });
            }

            if (_small == null)
            {
                _small = UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 11, normal = { textColor = UISettings.TextColor(Dim) } });
            }

            if (_name == null)
            {
                _name = UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 13, normal = { textColor = UISettings.TextColor(Ink) } });
            }

            if (_cell == null)
            {
                _cell = UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true, alignment = TextAnchor.MiddleLeft, normal = { textColor = UISettings.TextColor(Ink) } });
            }

            if (_cellDim == null)
            {
                _cellDim = UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true, alignment = TextAnchor.MiddleLeft, normal = { textColor = UISettings.TextColor(Dim) } });
            }

            if (_field == null)
            {
                _field = new GUIStyle(GUI.skin.textField) { fontSize = 12 };
            }
        }

        /// <summary>A static's icon, scaled into the cell.</summary>
        static void DrawIcon(Rect cell, ushort graphic, bool dimmed, float maxScale = 1.5f)
        {
            // Nothing is drawn when no MapRenderer exists or it has no sprite for the graphic.
            DrawSprite(cell, MapRenderer.Instance?.GetStaticSprite(graphic), dimmed, maxScale);
        }

        /// <summary>A stacked material's art for the given amount.</summary>
        static void DrawStackIcon(Rect cell, ushort graphic, int amount, bool dimmed, float maxScale)
        {
            // The flat sprite is passed with the amount to ItemArt.SpriteFor; with no flat sprite,
            // nothing is drawn.
            Sprite flat = MapRenderer.Instance?.GetStaticSprite(graphic);
            DrawSprite(cell, flat == null ? null : ItemArt.SpriteFor(flat, graphic, amount), dimmed, maxScale);
        }

        /// <summary>The static's name with anything from its '%' on cut off - for the material
        /// column's tooltip.</summary>
        static string MaterialName(ushort graphic)
        {
            if (MapRenderer.Instance == null)
            {
                return "";
            }

            // A missing name gives "". Example: "iron ingot%s" becomes "iron ingot"; a name with
            // no '%' comes back whole.
            string full = MapRenderer.Instance.StaticData(graphic).Name ?? "";
            int cut = full.IndexOf('%');
            return cut < 0 ? full : full.Substring(0, cut).TrimEnd();
        }

        static void DrawSprite(Rect cell, Sprite icon, bool dimmed, float maxScale)
        {
            if (icon == null) return;

            Texture tex = icon.texture;
            // The texture is scaled to fit the cell without exceeding maxScale, then centred.
            // Example: a 10x12 texture in a 24x24 cell gives min(2.4, 2, 1.5) = 1.5, so it is
            // drawn 15x18; a 48x48 texture gives 0.5, drawn 24x24.
            float scale = Mathf.Min(cell.width / tex.width, cell.height / tex.height, maxScale);
            float w = tex.width * scale, h = tex.height * scale;

            if (dimmed)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.4f);
            }

            GUI.DrawTexture(new Rect(cell.x + (cell.width - w) / 2f, cell.y + (cell.height - h) / 2f, w, h), tex, ScaleMode.StretchToFill, true);
            // GUI.color is reset to white after every draw, so the dimming does not leak into the
            // controls that follow.
            GUI.color = Color.white;
        }

        // -------------------------------- drawing


        public void DrawLayer()
        {
            // Each pass runs in this order: the drag check, scaled GUI, the layer gate, sizing and
            // clamping, the panels, the template menu on top, keyboard capture and finally the
            // tooltip.
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame))
            {
                return;
            }

            UISettings.BeginScaledGui();

            GuiWindows.LayerGate("craft", Event.current);

            // A hidden window or a menu without entries gives the keyboard back to the game.
            if (!_visible || _menu.entries == null)
            {
                Capturing = false;
                return;
            }

            EnsureStyles();
            _hoverTip = null;
            // The rows are computed before the search box runs, so an edited query shows in the
            // list from the next pass on.
            var rows = VisibleRows();

            // a click away from the template menu and its caret closes the menu
            bool closeMenu = _tplOpen && Event.current.type == EventType.MouseDown
                                      && !TemplateMenuRect().Contains(Event.current.mousePosition)
                                      && !TemplateCaretRect().Contains(Event.current.mousePosition);

            // the fixed block (title strip and lists) plus the queue region under it
            _rect.width = Width;
            // 20 + 2 + 260 + 183 = 465 px tall, since QueueHeight works out to 183.
            _rect.height = TitleHeight + 2f + ListHeight + QueueHeight;

            // a window dragged out of reach comes back where it opens
            if (GuiWindows.DraggedHome(_rect))
            {
                ResetPosition();
            }

            // Clamping runs after the reset, so even the opening position is kept on screen.
            GuiWindows.ClampToScreen(ref _rect);

            // a right click over the window closes it
            if (GuiWindows.ConsumeRightClick(_rect))
            {
                // Returns before anything is drawn, so the closed window does not flash one more
                // frame.
                Close();
                return;
            }

            GuiWindows.Panel(_rect, PanelBody, PanelEdge, 1f);

            var strip = new Rect(_rect.x + 1, _rect.y + 1, _rect.width - 2, TitleHeight);
            GuiWindows.Fill(strip, Strip);
            GUI.Label(GuiWindows.TextFits(strip, _title, _menu.title), _menu.title, _title);

            // grab the title strip to move
            Event e = Event.current;
            // Starting a drag also shuts the template menu, and the event is used so the panels
            // below do not react to the same click.
            if (e.type == EventType.MouseDown && e.button == 0 && strip.Contains(e.mousePosition))
            {
                _drag.Begin(0, e.mousePosition, _rect.position);
                _tplOpen = false;
                e.Use();
            }

            // Rail at x+1, 132 wide; list at x+134, 300 wide; detail at x+435, 204 wide, ending at
            // x+639 inside the 640 window; the queue fills the full width under all three.
            var rail = new Rect(_rect.x + 1, _rect.y + TitleHeight + 2, RailWidth, ListHeight);
            var list = new Rect(_rect.x + RailWidth + DividerWidth, _rect.y + TitleHeight + 2, ListWidth, ListHeight);
            var detail = new Rect(_rect.x + RailWidth + ListWidth + 3f, _rect.y + TitleHeight + 2, 204f, ListHeight);
            var queue = new Rect(_rect.x + 1, _rect.y + TitleHeight + 2 + ListHeight + 2, _rect.width - 2, QueueHeight);

            // a mouse event over the open template menu is hidden from the panels drawn beneath it
            bool engulf = _tplOpen && (e.type == EventType.MouseDown || e.type == EventType.MouseUp || e.type == EventType.MouseDrag)
                         && TemplateMenuRect().Contains(e.mousePosition);

            // The event type is set to Ignore while the panels draw, so they skip a click meant
            // for the menu, and restored afterwards so DrawTemplateMenu, drawn last and on top,
            // sees the real event.
            var savedType = e.type;
            if (engulf)
            {
                e.type = EventType.Ignore;
            }

            DrawRail(rail);
            DrawList(list, rows);
            DrawDetail(detail);
            DrawQueue(queue);

            if (engulf)
            {
                e.type = savedType;
            }

            // closeMenu was decided before the panels ran, because a handled MouseDown has its
            // type changed to Used and would no longer be seen as a MouseDown here.
            if (closeMenu)
            {
                _tplOpen = false;
            }

            if (_tplOpen)
            {
                DrawTemplateMenu();
            }

            string focused = GUI.GetNameOfFocusedControl();
            // The names come from SetNextControlName: the search box, the template box and one
            // quantity box per queue row, named craftRowQty0, craftRowQty1 and so on, hence the
            // prefix test.
            Capturing = focused == "craftSearch" || focused == "craftTemplate" || focused.StartsWith("craftRowQty", System.StringComparison.Ordinal);

            // no tooltip while the template menu is open
            if (!string.IsNullOrEmpty(_hoverTip) && !_tplOpen)
            {
                GuiTooltip.Draw(_hoverTip, Event.current.mousePosition);
            }
        }

        void DrawRail(Rect area)
        {
            // The divider is drawn even with an empty rail, so the column edge stays in place.
            GuiWindows.Fill(new Rect(area.xMax, area.y, DividerWidth, area.height), Divider);

            if (_cats.Count == 0)
            {
                return;
            }

            float y = area.y + 2;
            foreach (var c in _cats)
            {
                var row = new Rect(area.x + 1, y, area.width - 2, TitleHeight);
                bool on = c == _cat;

                if (on)
                {
                    GuiWindows.Fill(row, Strip);
                    GuiWindows.Fill(new Rect(row.x, row.y, 2, row.height), Gold);
                }

                GUIStyle style = on ? _row : _rowDim;
                GUI.Label(GuiWindows.TextFits(new Rect(row.x + 8, row.y, row.width - 46, row.height), style, c), c, style);

                // The Search tab shows every craft entry; any other tab shows makeable over total,
                // such as 3/8.
                string count = c == SearchTab ? CraftEntryCount().ToString() : $"{MakeableIn(c)}/{CountIn(c)}";
                GUI.Label(GuiWindows.TextFits(new Rect(row.xMax - 42, row.y, 36, row.height), _head, count), count,
                    new GUIStyle(_head) { alignment = TextAnchor.MiddleRight });

                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && row.Contains(Event.current.mousePosition))
                {
                    // A tab change clears the selection and the scroll, because the old selection
                    // need not appear among the new tab's rows.
                    _cat = c;
                    _sel = -1;
                    _listScroll = Vector2.zero;
                    Event.current.Use();
                }

                y += TitleHeight;

                // a rule under the Search tab
                if (c == SearchTab)
                {
                    GuiWindows.Fill(new Rect(row.x, y, row.width, 1f), Rule);
                    y += 3f;
                }
            }
        }

        void DrawList(Rect area, System.Collections.Generic.List<int> rows)
        {
            float y = area.y;

            if (_cat == SearchTab || _cats.Count == 0)
            {
                // The search box appears on the Search tab or when there are no categories at all,
                // limited to 40 characters; the space to its right holds the match count and the
                // clear button.
                var box = new Rect(area.x + 4, y + 2, area.width - 74, TitleHeight - 2);
                GUI.SetNextControlName("craftSearch");
                string q = GUI.TextField(box, _query, 40, _field);
                if (q != _query)
                {
                    _query = q;
                    _sel = -1;
                    _listScroll = Vector2.zero;
                }

                string hint = $"{rows.Count} of {CraftEntryCount()}";
                GUI.Label(GuiWindows.TextFits(new Rect(box.xMax + 4, box.y, 44, TitleHeight - 2), _head, hint), hint, _head);

                // The button is dimmed while the query is empty, and a click on it then changes
                // nothing.
                if (GuiWindows.Button(new Rect(area.xMax - IconSize, box.y, TitleHeight, TitleHeight - 2), "x", _query.Length > 0 ? _row : _rowDim) && _query.Length > 0)
                {
                    _query = "";
                    _sel = -1;
                }

                // Moves the header below the search row by one footer height (22 px).
                y += QueueFooterH;
            }

            // On the Recycle tab, the skill and cost columns show the count held and the yield
            // instead.
            bool recycling = _cat == RecycleTab;
            var hdr = new Rect(area.x, y, area.width - 16, HeadHeight);
            GUI.Label(GuiWindows.TextFits(NameCell(hdr), _head, "ITEM"), "ITEM", _head);

            var right = new GUIStyle(_head) { alignment = TextAnchor.MiddleRight };
            GUI.Label(GuiWindows.TextFits(SkillCell(hdr), right, recycling ? "HAVE" : "SKILL"), recycling ? "HAVE" : "SKILL", right);

            var centred = new GUIStyle(_head) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(GuiWindows.TextFits(TypeCell(hdr), centred, "TYPE"), "TYPE", centred);
            GUI.Label(GuiWindows.TextFits(CostCell(hdr), right, recycling ? "YIELD" : "COST"), recycling ? "YIELD" : "COST", right);
            GUI.Label(GuiWindows.TextFits(QueueCell(hdr), centred, "QUEUE"), "QUEUE", centred);

            Vector2 headMouse = Event.current.mousePosition;
            if (NameCell(hdr).Contains(headMouse)) _hoverTip = "The piece each recipe makes.";
            else if (SkillCell(hdr).Contains(headMouse)) _hoverTip = recycling ? "How many of that piece your Source holds." : "The minimum skill to attempt the piece.";
            else if (TypeCell(hdr).Contains(headMouse)) _hoverTip = "The material it takes - hover a pile to name it.";
            else if (CostCell(hdr).Contains(headMouse)) _hoverTip = recycling ? "Ingots that come back per piece melted." : "Materials one attempt takes.";
            else if (QueueCell(hdr).Contains(headMouse)) _hoverTip = "Add a piece to the crafting queue, or take it out.";

            GuiWindows.Fill(new Rect(area.x, y + HeadHeight, area.width, 1f), Rule);
            y += HeadHeight + 1;

            // The list takes the rest of the column; the content width leaves 16 px for the
            // scrollbar. Example: 12 rows give 360 px of content against a 243 px view on a plain
            // tab, so it scrolls.
            var listArea = new Rect(area.x, y, area.width, area.yMax - y);
            var content = new Rect(0, 0, listArea.width - 16, rows.Count * RowHeight);

            _listScroll = GUI.BeginScrollView(listArea, _listScroll, content);

            for (int i = 0; i < rows.Count; i++)
            {
                // Rows use content coordinates from 0, and inside a scroll view
                // Event.mousePosition is in the same space, so the row hit tests line up.
                DrawRow(new Rect(0, i * RowHeight, content.width, RowHeight), rows[i]);
            }

            var columnProbe = new Rect(0, 0, content.width, 0);
            // The column lines run to the taller of the content and the view, so they reach the
            // bottom on a short list.
            float dividerH = Mathf.Max(content.height, listArea.height);
            foreach (float dx in new[] { SkillCell(columnProbe).x, TypeCell(columnProbe).x, CostCell(columnProbe).x, QueueCell(columnProbe).x })
            {
                GuiWindows.Fill(new Rect(dx, 0, 1, dividerH), Rule);
            }

            GUI.EndScrollView();

            GuiWindows.Fill(new Rect(area.xMax, area.y, DividerWidth, area.height), Divider);
        }

        void DrawRow(Rect r, int index)
        {
            // The index comes from VisibleRows, so it is always inside the current entries array.
            var e = _menu.entries[index];
            bool canMake = e.canMake;

            if (_sel == index)
            {
                GuiWindows.Fill(r, Strip);
            }

            ushort matGraphic;
            int matCount;
            FirstMaterial(e.materials, out matGraphic, out matCount);

            GuiWindows.Fill(new Rect(r.x, r.yMax - 1, r.width, 1), Rule);

            // the availability dot: green when makeable, dim for recycle rows, red otherwise
            bool redMaterials = !canMake && !e.recycle;
            // The dot is green when the entry can be made, dim for a blocked recycle row and red
            // for a blocked craft row.
            GuiWindows.Fill(new Rect(r.x + ColDotX, r.y + r.height * 0.5f - 3, 6, 6), canMake ? Go : e.recycle ? Dim : (redMaterials ? No : Dim));

            var iconRect = new Rect(r.x + ColIconX, r.y + (r.height - IconSize) / 2f, IconSize, IconSize);
            GuiWindows.Fill(iconRect, new Color(0.11f, 0.1f, 0.08f));
            DrawIcon(iconRect, e.output, !canMake);

            GUI.Label(NameCell(r), e.name, canMake ? _cell : _cellDim);

            var right = new GUIStyle(canMake ? _row : _rowDim) { alignment = TextAnchor.MiddleRight };
            // Recycle rows show the count held, such as "x4"; craft rows show the minimum skill
            // with one decimal, clamped at zero, so -5 shows "0.0" and 72 shows "72.0".
            string skill = e.recycle ? $"x{e.held}" : Mathf.Max(0f, e.minSkill).ToString("0.0");
            GUI.Label(GuiWindows.TextFits(SkillCell(r), right, skill), skill, right);

            // the material's art, for its amount
            if (matGraphic != 0)
            {
                Rect tc = TypeCell(r);
                float band = r.height - 2;
                DrawStackIcon(new Rect(tc.x + (tc.width - band) / 2f, r.y + 1, band, band), matGraphic, matCount, !canMake, maxScale: 2.25f);

                if (tc.Contains(Event.current.mousePosition))
                {
                    _hoverTip = MaterialName(matGraphic);
                }
            }

            // Craft rows show their cost in red when a cost is known and the row is blocked; a
            // blocked row with no known cost is dim, and a makeable one is in ink.
            var cost = new GUIStyle(right)
            {
                normal = { textColor = UISettings.TextColor(e.recycle ? (canMake ? Ink : Dim) : (matCount > 0 && !canMake ? No : (canMake ? Ink : Dim))) }
            };
            UISettings.NoHover(cost);
            string costText = matCount.ToString();
            GUI.Label(GuiWindows.TextFits(CostCell(r), cost, costText), costText, cost);

            // queue/un-queue in place
            int qi = QueueIndexOf(index);
            Rect queueCell = QueueCell(r);
            // A 20x20 button centred in the 40-wide queue column and in the 30-high row.
            Rect queueRect = new Rect(queueCell.x + (queueCell.width - TitleHeight) / 2f, r.y + (r.height - TitleHeight) / 2f, TitleHeight, TitleHeight);
            bool over = queueRect.Contains(Event.current.mousePosition);
            GuiWindows.Fill(queueRect, qi >= 0 ? (over ? new Color(0.24f, 0.34f, 0.25f) : new Color(0.18f, 0.26f, 0.19f)) : (over ? new Color(0.19f, 0.17f, 0.14f) : new Color(0.13f, 0.12f, 0.10f)));
            GuiWindows.Panel(queueRect, Color.clear, over ? new Color(0.85f, 0.72f, 0.42f) : (qi >= 0 ? Go : Rule), 1f);
            var queueGlyph = new GUIStyle(_row) { alignment = TextAnchor.MiddleCenter, normal = { textColor = UISettings.TextColor(qi >= 0 ? new Color(0.75f, 0.87f, 0.75f) : Dim) } };
            GUI.Label(GuiWindows.TextFits(queueRect, queueGlyph, "-"), qi >= 0 ? "-" : "+", queueGlyph);

            if (queueRect.Contains(Event.current.mousePosition))
            {
                _hoverTip = qi >= 0 ? "Click to remove from the crafting queue." : "Click to add to the crafting queue.";
            }

            Event ev = Event.current;
            if (ev.type != EventType.MouseDown || ev.button != 0)
            {
                return;
            }

            if (queueRect.Contains(ev.mousePosition))
            {
                if (qi >= 0)
                {
                    // Example: queue A, B, C with the head on C (_at 2). Removing A drops _at to
                    // 1, still C. Removing the head row itself leaves _at on the row after it, and
                    // removing the last one leaves _at equal to the count, which the next tick
                    // treats as the end of a pass.
                    _queue.RemoveAt(qi);
                    // the head keeps pointing at the same row; the count itself is the end of a pass
                    if (qi < _at)
                    {
                        _at--;
                    }
                }
                else
                {
                    // New rows go to the end of the queue with the default quantity of 1.
                    _queue.Add(new QueueRow { Index = index, Name = e.name, Output = e.output, Recycle = e.recycle });
                }

                ev.Use();
                return;
            }

            // The queue button is checked first and uses the click, so pressing + or - does not
            // also select the row.
            if (r.Contains(ev.mousePosition))
            {
                _sel = index;
                ev.Use();
            }
        }

        void DrawDetail(Rect area)
        {
            // A selection left pointing past the end of the entries after a refresh falls back to
            // the placeholder.
            if (_sel < 0 || _sel >= _menu.entries.Length)
            {
                GUI.Label(GuiWindows.TextFits(new Rect(area.x + 6, area.y + 6, area.width - 12, TitleHeight - 2), _rowDim, "Pick something to make."), "Pick something to make.", _rowDim);
                return;
            }

            var e = _menu.entries[_sel];

            ushort matGraphic;
            int matCount;
            FirstMaterial(e.materials, out matGraphic, out matCount);

            float y = area.y + 4;

            GUI.Label(GuiWindows.TextFits(new Rect(area.x + 6, y, area.width - 12, TitleHeight), _name, e.name), e.name, _name);
            y += QueueFooterH;

            if (e.recycle)
            {
                // a recycle row shows only what the Source holds and what it gives back
                y = Stat(area, y, "In source", e.held.ToString(), e.held > 0 ? Ink : Dim, "How many your Source container holds to melt.");
                // The first material's count is read as ingots back per piece: 1 gives "1 ingot",
                // 3 gives "3 ingots".
                y = Stat(area, y, "Returns", matCount == 1 ? "1 ingot" : $"{matCount} ingots", Gold, "Ingots that come back per piece melted.");

                y += 4;

                // The forge notice appears only when the Source holds pieces but the server still
                // marks the row as not makeable.
                if (e.held > 0 && !e.canMake)
                {
                    GUIStyle need = new GUIStyle(_small);
                    need.normal.textColor = UISettings.TextColor(No);
                    UISettings.NoHover(need);
                    GUI.Label(GuiWindows.TextFits(new Rect(area.x + 6, y, area.width - 12, HeadHeight), need, "You must be near a forge."), "You must be near a forge.", need);
                }

                y += 18f;
            }
            else
            {
                // what one attempt costs against what the Source holds
                y = Stat(area, y, "Materials", $"{matCount} / {e.held}", e.held >= matCount ? Ink : No, "What one attempt costs / how many your Source holds.");

                y = Stat(area, y, "Requires", e.minSkill <= 0f ? "none" : e.minSkill.ToString("0.0"), Ink, "The minimum skill to attempt this piece.");

                // some pieces also ask a second skill
                if (!string.IsNullOrEmpty(e.secondSkill))
                {
                    // The second skill's colour comes from the server's secondOk flag, not from a
                    // comparison made here.
                    y = Stat(area, y, e.secondSkill, e.secondMin.ToString("0.0"), e.secondOk ? Ink : No, "This piece also asks a second trade of its maker.");
                }

                y = Stat(area, y, "Your skill", _menu.playerSkill.ToString("0.0"), _menu.playerSkill >= e.minSkill ? Ink : No, "Your skill in this trade right now.");

                // success is a fraction shown as a rounded percentage. Example: 0.346 shows "35%",
                // yet its meter is red because 0.346 is below the 0.35 cut-off.
                y = Stat(area, y, "Success", $"{Mathf.RoundToInt(e.success * 100f)}%", Ink, "The chance one attempt succeeds, at your skill.");
                y = Meter(area, y, e.success, e.success < 0.35f ? No : Go);

                y = Stat(area, y, "Exceptional", $"{Mathf.RoundToInt(e.exceptional * 100f)}%", e.exceptional > 0f ? Gold : Dim, "The chance a success comes out exceptional, at your skill.");
                y = Meter(area, y, e.exceptional, Gold);

                y += 4;
            }

            // a one-shot craft of the selected row; disabled while the queue is crafting
            bool midRun = _running && !_paused;
            Rect craft = new Rect(area.x + 6, y, area.width - 12, QueueFooterH);
            GuiWindows.Fill(craft, e.canMake && !midRun ? Go : new Color(0.2f, 0.19f, 0.16f));

            var craftStyle = new GUIStyle(_row) { alignment = TextAnchor.MiddleCenter, normal = { textColor = UISettings.TextColor(e.canMake && !midRun ? new Color(0.95f, 0.97f, 0.93f) : Dim) } };
            UISettings.NoHover(craftStyle);
            string craftText = e.recycle ? "Smelt" : "Craft Now";
            GUI.Label(GuiWindows.TextFits(craft, craftStyle, craftText), craftText, craftStyle);

            if (craft.Contains(Event.current.mousePosition))
            {
                _hoverTip = midRun ? "The queue is crafting right now." : "One attempt, hit or miss - the queue is not touched.";
            }

            Event ev = Event.current;
            if (ev.type == EventType.MouseDown && ev.button == 0 && craft.Contains(ev.mousePosition))
            {
                if (e.canMake && !midRun)
                {
                    // Sends the selected index straight away and touches neither the queue nor the
                    // waiting flag.
                    NetworkClient.Send(new CraftRequestMsg { toolSerial = _menu.toolSerial, index = (byte)_sel });
                }

                // The click is used even when the button is disabled, so it does not fall through
                // to anything drawn later.
                ev.Use();
            }

            y += IconSize;

            if (midRun)
            {
                GUI.Label(GuiWindows.TextFits(new Rect(area.x + 6, y, area.width - 12, 16), _small, "The queue is crafting."), "The queue is crafting.", _small);
                y += 18f;
            }

            // a large preview of the piece in whatever space is left
            var icon = new Rect(area.x + 6, y + 4, area.width - 12, area.yMax - y - 10);
            // The preview fills whatever height is left below the button and is drawn only when
            // that exceeds 28 px, scaled up to at most 4x.
            if (icon.height > 28)
            {
                DrawIcon(icon, e.output, !e.canMake, 4f);
            }
        }

        /// <summary>
        /// The key sits left in 90 px and the value right-aligned in 90 px at the panel's edge; the
        /// tooltip zone spans the whole line. Returns the next line's y, 17 px lower, so calls can
        /// be chained.
        /// </summary>
        float Stat(Rect area, float y, string key, string value, Color colour, string tip = null)
        {
            GUI.Label(GuiWindows.TextFits(new Rect(area.x + 6, y, 90, 16), _small, key), key, _small);

            var st = new GUIStyle(_row) { alignment = TextAnchor.MiddleRight };
            st.normal.textColor = UISettings.TextColor(colour);
            UISettings.NoHover(st);
            GUI.Label(GuiWindows.TextFits(new Rect(area.xMax - 96, y, 90, 16), st, value), value, st);

            if (tip != null && new Rect(area.x + 6, y, area.width - 12, 16).Contains(Event.current.mousePosition))
            {
                _hoverTip = tip;
            }

            return y + 17f;
        }

        float Meter(Rect area, float y, float t, Color colour)
        {
            var track = new Rect(area.x + 6, y + 1, area.width - 12, 4);
            GuiWindows.Fill(track, new Color(0.2f, 0.18f, 0.15f));
            // The fill is clamped to the track: 1.4 fills it completely and -0.2 leaves it empty.
            // Returns y plus 8 px for the next line.
            GuiWindows.Fill(new Rect(track.x, track.y, track.width * Mathf.Clamp01(t), track.height), colour);
            return y + 8f;
        }

        // -------------------------------- the craft queue --------------------------------
        //
        // Below the list, a to-do list. Nothing is sent until Begin; recycle rows are requests too.

        const float SettingsHeight = 117f;
        const float QueueTopPad = 4f;
        const float QueueTitleH = 16f;
        const float QueueStatsH = 15f;
        const float QueueHeadH = 14f;
        const float QColClearW = 40f;
        const float QColQtyW = 52f;    // wide enough for the 4-digit quantity box
        const float QColDoneW = 50f;
        const float QueueGap = 3f;
        const float QueueHaltH = 15f;
        /// <summary>
        /// Also used elsewhere as a row step: the search row and the gap under the detail panel's
        /// name are each this 22 px tall.
        /// </summary>
        const float QueueFooterH = 22f;
        const float QueueBotPad = 6f;   // slack between the footer and the window's own edge

        static Rect QClearCell(Rect r) => new Rect(r.xMax - QColClearW, r.y, QColClearW, r.height);
        static Rect QQtyCell(Rect r) => new Rect(r.xMax - QColClearW - QColQtyW, r.y, QColQtyW, r.height);
        /// <summary>
        /// Right-anchored like the recipe columns. With the 478-wide queue content: clear at 438,
        /// quantity at 386, done at 336.
        /// </summary>
        static Rect QDoneCell(Rect r) => new Rect(r.xMax - QColClearW - QColQtyW - QColDoneW, r.y, QColDoneW, r.height);

        /// <summary>
        /// At most 4 rows × 20 = 80, which is under the 88 floor, so this evaluates to 88 for every
        /// queue size.
        /// </summary>
        float QueueListHeight => Mathf.Max(88f, Mathf.Min(4, Mathf.Max(1, _queue.Count)) * TitleHeight);
        /// <summary>
        /// 4 + 16 + 15 + 14 + 88 + 3 + 15 + 22 + 6 = 183 px.
        /// </summary>
        float QueueHeight => QueueTopPad + QueueTitleH + QueueStatsH + QueueHeadH + QueueListHeight + QueueGap + QueueHaltH + QueueFooterH + QueueBotPad;

        void DrawQueue(Rect area)
        {
            GuiWindows.Fill(new Rect(area.x, area.y, area.width, 2), Divider);

            float x = area.x + 6;
            float y = area.y + QueueTopPad;

            float settingsW = 128f;  // the settings column on the right
            // The queue body gets the width left after the 128 px settings column and padding: 638
            // - 128 - 16 = 494 px.
            float bodyW = area.width - settingsW - 16;

            string title = _queue.Count > 0 ? $"QUEUE - {_queue.Count}" : "QUEUE";
            GUI.Label(GuiWindows.TextFits(new Rect(x, y, 120, QueueHeadH), _head, title), title, _head);

            // the whole batch's material totals; they reset on the next Begin
            if (_statUsed + _statWasted + _statBack > 0)
            {
                // "Used" here counts both kept and wasted material. Example: used 40, wasted 10
                // and recovered 6 read "INGOTS USED 50 (10 WASTED) · 6 RECOVERED".
                var parts = new System.Text.StringBuilder($"INGOTS USED {_statUsed + _statWasted}");
                if (_statWasted > 0)
                {
                    parts.Append($" ({_statWasted} WASTED)");
                }

                if (_statBack > 0)
                {
                    parts.Append($" · {_statBack} RECOVERED");
                }

                var right = new GUIStyle(_head) { alignment = TextAnchor.MiddleRight };
                GUI.Label(GuiWindows.TextFits(new Rect(area.x + 130, y, bodyW - 130, QueueHeadH), right, parts.ToString()), parts.ToString(), right);
            }

            y += QueueTitleH;

            // the settings column starts level with the stats line
            float settingsY = y;
            float listH = QueueListHeight;

            DrawRunStats(new Rect(x, y, bodyW - 6, QueueStatsH));

            y += QueueStatsH;

            if (_queue.Count == 0)
            {
                // An empty queue still advances by the header height, and y later moves down by
                // the list height either way, so the halt line and the footer stay at the same
                // height whether or not rows exist.
                y += QueueHeadH;
                GUI.Label(GuiWindows.TextFits(new Rect(x, y + 2, bodyW - 12, 16), _small, "Nothing queued - press + beside any recipe."), "Nothing queued - press + beside any recipe.", _small);
            }
            else
            {
                var headr = new Rect(area.x + 4, y, bodyW - 16, QueueHeadH);
                GUI.Label(GuiWindows.TextFits(new Rect(headr.x + IconSize, headr.y, 120, headr.height), _head, "ITEM"), "ITEM", _head);

                var right = new GUIStyle(_head) { alignment = TextAnchor.MiddleRight };
                var centred = new GUIStyle(_head) { alignment = TextAnchor.MiddleCenter };
                GUI.Label(GuiWindows.TextFits(QDoneCell(headr), right, "DONE"), "DONE", right);
                GUI.Label(GuiWindows.TextFits(QQtyCell(headr), centred, "QTY"), "QTY", centred);
                GUI.Label(GuiWindows.TextFits(QClearCell(headr), centred, "CLEAR"), "CLEAR", centred);

                // head divider (the rows below carry their own bottom line)
                GuiWindows.Fill(new Rect(headr.x, headr.yMax - 1, headr.width, 1), Rule);

                Vector2 mouse = Event.current.mousePosition;
                if (QClearCell(headr).Contains(mouse)) _hoverTip = "Remove the row from the queue.";
                else if (QQtyCell(headr).Contains(mouse)) _hoverTip = "How many to make - type up to four digits.";
                else if (QDoneCell(headr).Contains(mouse)) _hoverTip = "Finished so far, out of the number asked for.";
                else if (headr.Contains(mouse)) _hoverTip = "What the queue will make, top to bottom.";

                y += QueueHeadH;

                var listArea = new Rect(area.x + 4, y, bodyW, listH);
                // Queue rows are 20 px tall, and the content leaves 16 px for the scrollbar.
                var content = new Rect(0, 0, listArea.width - 16, _queue.Count * TitleHeight);

                _queueScroll = GUI.BeginScrollView(listArea, _queueScroll, content);

                for (int i = 0; i < _queue.Count; i++)
                {
                    DrawQueueRow(new Rect(0, i * TitleHeight, content.width, TitleHeight), i);
                }

                var columnProbe = new Rect(0, 0, content.width, 0);
                float vdividerH = Mathf.Max(content.height, listArea.height);
                foreach (float dx in new[] { QDoneCell(columnProbe).x, QQtyCell(columnProbe).x, QClearCell(columnProbe).x })
                {
                    GuiWindows.Fill(new Rect(dx, 0, 1, vdividerH), Rule);
                }

                GUI.EndScrollView();
            }

            // the settings, right of the list
            DrawSettings(new Rect(area.xMax - settingsW - 6, settingsY, settingsW, SettingsHeight));

            // halt line, right above the footer buttons
            y += listH + QueueGap;
            // The halt line sits in its own 15 px band, shown only while a reason is set.
            if (!string.IsNullOrEmpty(_halt))
            {
                var halt = new GUIStyle(_small);
                halt.normal.textColor = UISettings.TextColor(No);
                UISettings.NoHover(halt);
                GUI.Label(GuiWindows.TextFits(new Rect(area.x + 6, y, area.width - 12, QueueHeadH), halt, _halt), _halt, halt);
            }

            y += QueueHaltH;
            DrawQueueFooter(new Rect(area.x, y, area.width, QueueFooterH));
        }

        /// <summary>The batch's tally on one line: exceptionals, successes, materials used,
        /// failures, materials wasted, and materials recovered when there are any.</summary>
        void DrawRunStats(Rect r)
        {
            // The cells are laid out left to right, each call returning where the next one starts;
            // RECOVERED is added only when something came back.
            float x = r.x;
            x = StatCell(x, r.y, "EXC", _statExc, _statExc > 0 ? Gold : Dim);
            x = StatCell(x, r.y, "DONE", _statDone, _statDone > 0 ? Ink : Dim);
            x = StatCell(x, r.y, "USED", _statUsed, _statUsed > 0 ? Ink : Dim);
            x = StatCell(x, r.y, "FAIL", _statFail, _statFail > 0 ? No : Dim);
            x = StatCell(x, r.y, "WASTED", _statWasted, _statWasted > 0 ? No : Dim);

            if (_statBack > 0)
            {
                StatCell(x, r.y, "RECOVERED", _statBack, Deposit);
            }
        }

        float StatCell(float x, float y, string key, int value, Color colour)
        {
            GUI.Label(GuiWindows.TextFits(new Rect(x, y, 80, QueueStatsH), _head, key), key, _head);
            float kw = _head.CalcSize(new GUIContent(key)).x;

            var val = new GUIStyle(_small);
            val.normal.textColor = UISettings.TextColor(colour);
            UISettings.NoHover(val);
            string text = value.ToString();
            GUI.Label(GuiWindows.TextFits(new Rect(x + kw + 3, y, 80, QueueStatsH), val, text), text, val);

            // The next cell starts after the key, 3 px, the value and 12 px. Example: a 30 px key
            // and a 10 px value advance x by 55.
            return x + kw + 3 + val.CalcSize(new GUIContent(text)).x + 12;
        }

        // the settings panel: every button states its own current value
        const int QueueStopSound = 81;  // played when a running batch stops

        void DrawSettings(Rect area)
        {
            float y = area.y;

            // Enabled only when something differs from its default: rows queued, Loop on,
            // AutoRetry off, AutoSkip on, or a container set.
            if (SettingButton(new Rect(area.x, y, area.width, 17f), "Clear All", false, _queue.Count > 0 || _loop || !_autoRetry || _autoSkip || _resource.Set || _deposit.Set, No, "Empty the queue and put every setting here back to its default."))
            {
                _queue.Clear();
                _at = 0;
                _loop = false;
                _autoRetry = true;
                _autoSkip = false;
                // StopQueue plays the stop sound if a batch was running, and clears any halt
                // message.
                StopQueue("");
                if (_resource.Set)
                {
                    // Only a clear request is sent; the local slot copies change when the server
                    // answers with a CraftContainerMsg.
                    SendSlotClear(CraftSlot.Resource);
                }

                if (_deposit.Set)
                {
                    SendSlotClear(CraftSlot.Deposit);
                }
            }

            y += TitleHeight;

            DrawSlotButton(new Rect(area.x, y, area.width, 17f), _resource, CraftSlot.Resource, "Source", "Where materials come from. By default your backpack AND every bag inside it, so ingots spread across a dozen bags all count. Pick a container - a bag in your pack, or a chest within two tiles - to draw from that one alone.");

            y += TitleHeight;

            DrawSlotButton(new Rect(area.x, y, area.width, 17f), _deposit, CraftSlot.Deposit, "Deposit", "Where finished work goes. Your backpack by default; pick a bag or a nearby chest to send it straight there instead. Anything out of reach quietly falls back to your pack.");

            y += TitleHeight;

            if (SettingButton(new Rect(area.x, y, area.width, 17f), "Loop", _loop, true, Gold, "Repeat the whole queue endlessly: it starts again from the top every time it reaches the end. One of each armour piece plus Loop is \"keep making full suits\"."))
            {
                // SettingButton returns true only on the clicking frame, so each toggle flips
                // exactly once per click.
                _loop = !_loop;
            }

            y += TitleHeight;

            if (SettingButton(new Rect(area.x, y, area.width, 17f), "AutoRetry", _autoRetry, true, Gold, "Retry a failed attempt until it succeeds - a quantity means FINISHED items. Unchecked, every paid attempt counts, hit or miss, and the queue moves on."))
            {
                _autoRetry = !_autoRetry;
            }

            y += TitleHeight;

            if (SettingButton(new Rect(area.x, y, area.width, 17f), "AutoSkip", _autoSkip, true, Gold, "Skip a queue row you cannot make right now (skill or materials). Unchecked, the queue PAUSES on that row so you can fix it and Resume in place."))
            {
                _autoSkip = !_autoSkip;
            }
        }

        // A toggle row: small mark + label. Returns true on the frame it's clicked (caller flips).
        bool SettingButton(Rect r, string label, bool on, bool enabled, Color lit, string tip)
        {
            GuiWindows.Fill(r, new Color(0.16f, 0.15f, 0.12f));
            GuiWindows.Panel(r, Color.clear, Rule, 1f);

            Rect mark = new Rect(r.x + 4, r.y + 3, 11f, 11f);
            GuiWindows.Fill(mark, new Color(0.1f, 0.09f, 0.08f));
            // A disabled button still shows its on or off mark; only its label is greyed and
            // clicks are ignored.
            GuiWindows.Panel(mark, Color.clear, on ? lit : new Color(0.3f, 0.27f, 0.22f), 1f);

            var markStyle = new GUIStyle(_small) { alignment = TextAnchor.MiddleCenter, fontSize = 11, normal = { textColor = UISettings.TextColor(on ? lit : new Color(0.34f, 0.31f, 0.26f)) } };
            UISettings.NoHover(markStyle);
            string markText = on ? "✓" : "×";
            GUI.Label(GuiWindows.TextFits(mark, markStyle, markText), markText, markStyle);

            var labelStyle = new GUIStyle(_small);
            labelStyle.normal.textColor = UISettings.TextColor(!enabled ? new Color(0.38f, 0.36f, 0.31f) : Ink);
            UISettings.NoHover(labelStyle);
            GUI.Label(GuiWindows.TextFits(new Rect(mark.xMax + 5, r.y, r.width - IconSize, r.height), labelStyle, label), label, labelStyle);

            Event e = Event.current;
            bool hover = r.Contains(e.mousePosition);
            if (hover && !string.IsNullOrEmpty(tip))
            {
                _hoverTip = tip;
            }

            // A click counts only when it is a left mouse-down inside an enabled button; the event
            // is then used so nothing beneath reacts.
            if (!hover || !enabled || e.type != EventType.MouseDown || e.button != 0)
            {
                return false;
            }

            e.Use();
            return true;
        }

        void DrawSlotButton(Rect r, Slot slot, CraftSlot which, string label, string tip)
        {
            // The tooltip ends with the current setting: the server's name, "a container" when
            // none was sent, or "backpack" when unset.
            string now = slot.Set ? (string.IsNullOrEmpty(slot.Name) ? "a container" : slot.Name) : "backpack";

            slot.Hover = r.Contains(Event.current.mousePosition);
            if (slot.Hover && slot.Set && ContainerWindows.Instance != null)
            {
                // Hovering a set slot asks the open container windows to mark that container, in
                // addition to the world ring that Update requests.
                ContainerWindows.Instance.MarkContainer(slot.Serial);
            }

            if (SettingButton(r, label, slot.Set, true, Deposit, tip + "\n\nNow: " + now))
            {
                if (slot.Set)
                {
                    SendSlotClear(which);
                }
                else
                {
                    // An unset slot asks the server to start picking a container; the result comes
                    // back as a CraftContainerMsg and fills the slot.
                    NetworkClient.Send(new CraftContainerPickMsg { toolSerial = _menu.toolSerial, slot = (byte)which, clear = false });
                }
            }
        }

        void SendSlotClear(CraftSlot which)
        {
            NetworkClient.Send(new CraftContainerPickMsg { toolSerial = _menu.toolSerial, slot = (byte)which, clear = true });
        }

        void DrawQueueRow(Rect r, int i)
        {
            var row = _queue[i];

            // The head row is highlighted, and its name turned gold, while a batch is running,
            // paused included.
            if (_running && i == _at)
            {
                GuiWindows.Fill(r, new Color(0.22f, 0.19f, 0.13f));
            }

            GuiWindows.Fill(new Rect(r.x, r.yMax - 1, r.width, 1), Rule);

            DrawIcon(new Rect(r.x + 2, r.y + 1, 18, 18), row.Output, false, 1.5f);

            var nameStyle = !_running || i != _at ? _row : new GUIStyle(_row) { normal = { textColor = UISettings.TextColor(Gold) } };
            string label = row.Recycle ? "smelt " + row.Name : row.Name;
            GUI.Label(GuiWindows.TextFits(new Rect(r.x + IconSize, r.y, QDoneCell(r).x - r.x - IconSize - 4, r.height), nameStyle, label), label, nameStyle);

            var doneStyle = new GUIStyle(_small) { alignment = TextAnchor.MiddleRight, normal = { textColor = UISettings.TextColor(Gold) } };
            UISettings.NoHover(doneStyle);
            // Shows progress such as "2/5" once the row has a success in this pass; otherwise the
            // cell is blank.
            string done = row.Done > 0 ? $"{row.Done}/{row.Want}" : "";
            GUI.Label(GuiWindows.TextFits(QDoneCell(r), doneStyle, done), done, doneStyle);

            // the row's quantity, a number box
            Rect q = QQtyCell(r);
            Rect stackRect = new Rect(q.x + (q.width - 44) / 2f, r.y + 1, 44, TitleHeight - 3);
            GUI.SetNextControlName("craftRowQty" + i);
            string typed = GUI.TextField(stackRect, row.QtyText, 4, _field);
            if (typed != row.QtyText)
            {
                row.QtyText = typed;
                // The box holds 4 characters. "0" and "-5" give Want 1; text that does not parse,
                // such as "" or "-", keeps the previous Want while the box shows what was typed.
                row.Want = int.TryParse(typed, out int w) ? Mathf.Clamp(w, 1, QueueMax) : row.Want;
            }

            // a remove button per row
            Rect resetRect = QClearCell(r);
            // A 17x17 button centred in the 40-wide clear column.
            Rect xr = new Rect(resetRect.x + (resetRect.width - 17f) / 2f, r.y + 1, 17f, 17f);
            bool over = xr.Contains(Event.current.mousePosition);
            GuiWindows.Fill(xr, over ? new Color(0.22f, 0.15f, 0.13f) : new Color(0.13f, 0.12f, 0.10f));
            GuiWindows.Panel(xr, Color.clear, over ? new Color(0.85f, 0.72f, 0.42f) : Rule, 1f);
            var xStyle = new GUIStyle(_row) { alignment = TextAnchor.MiddleCenter, normal = { textColor = UISettings.TextColor(No) } };
            UISettings.NoHover(xStyle);
            GUI.Label(GuiWindows.TextFits(xr, xStyle, "x"), "x", xStyle);

            Event ev = Event.current;
            if (ev.type != EventType.MouseDown || ev.button != 0 || !xr.Contains(ev.mousePosition))
            {
                return;
            }

            // Removes the row from inside DrawQueue's drawing loop; the loop goes on over the
            // shortened list in the same pass.
            _queue.RemoveAt(i);
            // Same rule as removing from the recipe list: the head keeps pointing at the same row,
            // and the count itself is the end of a pass.
            if (i < _at)
            {
                _at--;
            }

            ev.Use();
        }

        void DrawQueueFooter(Rect area)
        {
            // the template name box, the saved-templates menu behind its caret, Save and Load;
            // Begin/Resume and Pause/Stop on the right
            Rect tplName = new Rect(area.x + 6, area.y, 150, 18f);
            GUI.SetNextControlName("craftTemplate");
            // The template name is limited to 24 characters; it only names templates, and saving
            // or loading happens through the buttons.
            string typed = GUI.TextField(tplName, _tplName, 24, _field);
            if (typed != _tplName)
            {
                _tplName = typed;
            }

            Rect caret = TemplateCaretRect();
            if (GuiWindows.Button(caret, "v", _small))
            {
                _tplOpen = !_tplOpen;
            }

            // Save needs a non-blank name and at least one queued row; an existing template with
            // the same name is overwritten.
            bool canSave = _tplName.Trim().Length > 0 && _queue.Count > 0;
            if (GuiWindows.Button(new Rect(caret.xMax + 4, area.y, 42f, 18f), "Save", canSave ? _row : _rowDim) && canSave)
            {
                SaveTemplate();
            }

            // Load lights up only when the typed name matches a saved template, ignoring case and
            // surrounding spaces.
            Template match = FindTemplate(_tplName);
            if (GuiWindows.Button(new Rect(caret.xMax + QColDoneW, area.y, 42f, 18f), "Load", match != null ? _row : _rowDim) && match != null)
            {
                LoadTemplate(match);
            }

            // Begin is enabled with rows queued and either no batch running or a paused one.
            bool canBegin = _queue.Count > 0 && (!_running || _paused);
            Rect craft = new Rect(area.xMax - 168, area.y, 100, 18f);
            GuiWindows.Fill(craft, canBegin ? Go : new Color(0.2f, 0.19f, 0.16f));

            string label = _paused ? "Resume" : _running ? "Crafting..." : "Begin Crafting";
            var craftStyle = new GUIStyle(_row) { alignment = TextAnchor.MiddleCenter, normal = { textColor = UISettings.TextColor(canBegin ? new Color(0.95f, 0.97f, 0.93f) : Dim) } };
            UISettings.NoHover(craftStyle);
            GUI.Label(GuiWindows.TextFits(craft, craftStyle, label), label, craftStyle);

            Event ev = Event.current;
            if (ev.type == EventType.MouseDown && ev.button == 0 && craft.Contains(ev.mousePosition))
            {
                if (canBegin)
                {
                    // Resume keeps _at, the row counts and the totals, clears the halt message and
                    // makes the next Update send at once.
                    if (_paused)
                    {
                        _paused = false;
                        _halt = "";
                        _nextTick = 0f;
                    }
                    else
                    {
                        StartQueue();
                    }
                }

                ev.Use();
            }

            // Pause keeps the queue and its progress (Begin resumes); Stop, on a paused batch, ends it.
            if (GuiWindows.Button(new Rect(area.xMax - 62, area.y, 56f, 18f), _paused ? "Stop" : "Pause", _running ? _row : _rowDim) && _running)
            {
                // A paused batch is ended with Stop; a running one is only paused, which leaves
                // _running set so the head row and counts remain.
                if (_paused)
                {
                    StopQueue("");
                }
                else
                {
                    _paused = true;
                }
            }
        }

        // Saved templates, listed by name with their row count and a remove button; a click on a
        // row puts its name in the template box.
        void DrawTemplateMenu()
        {
            Rect popup = TemplateMenuRect();
            // Claims the popup's area through GuiWindows before drawing it.
            GuiWindows.ClaimPopup(popup);
            GuiWindows.Panel(popup, new Color(0.11f, 0.1f, 0.08f), PanelEdge, 1f);

            if (Saved.Count == 0)
            {
                GUI.Label(GuiWindows.TextFits(new Rect(popup.x + 6, popup.y + 4, popup.width - 12, HeadHeight), _small, "No saved queues yet."), "No saved queues yet.", _small);
                return;
            }

            float y = popup.y + 4;
            for (int i = 0; i < Saved.Count; i++)
            {
                var row = new Rect(popup.x + 2, y, popup.width - 4, 18f);
                if (row.Contains(Event.current.mousePosition))
                {
                    GuiWindows.Fill(row, Strip);
                }

                // the name, the row count, and a remove button at the far edge
                GUI.Label(GuiWindows.TextFits(new Rect(row.x + 5, row.y, row.width - 60f, row.height), _row, Saved[i].Name), Saved[i].Name, _row);

                string count = Saved[i].Rows.Count.ToString();
                var countStyle = new GUIStyle(_head) { alignment = TextAnchor.MiddleRight };
                GUI.Label(GuiWindows.TextFits(new Rect(row.xMax - 40f, row.y, TitleHeight, row.height), countStyle, count), count, countStyle);

                if (GuiWindows.Button(new Rect(row.xMax - 18f, row.y, 16f, 18f), "x", _rowDim))
                {
                    // The file is rewritten at once, and the loop returns because the list has
                    // just changed under it.
                    Saved.RemoveAt(i);
                    SaveTemplates();
                    return;
                }

                Event e = Event.current;
                if (e.type == EventType.MouseDown && e.button == 0 && row.Contains(e.mousePosition))
                {
                    // Picking a row only puts the name in the box; Load still has to be pressed to
                    // replace the queue.
                    _tplName = Saved[i].Name;
                    _tplOpen = false;
                    e.Use();
                    return;
                }

                y += 18f;
            }
        }

        static Template FindTemplate(string name)
        {
            // Blank names never match, which keeps Load disabled and makes Save add a new
            // template.
            string key = name.Trim();
            if (key.Length == 0)
            {
                return null;
            }

            foreach (var t in Saved)
            {
                if (string.Equals(t.Name, key, System.StringComparison.OrdinalIgnoreCase))
                {
                    return t;
                }
            }

            return null;
        }

        // Overwrite-by-name, no confirmation
        void SaveTemplate()
        {
            var rows = new System.Collections.Generic.List<(string name, int want, bool recycle)>();
            foreach (var r in _queue)
            {
                // Rows keep name, quantity and kind rather than entry indices; LoadTemplate maps
                // them back to this tool's entries by name.
                rows.Add((r.Name, r.Want, r.Recycle));
            }

            var match = FindTemplate(_tplName);
            if (match != null)
            {
                // Only the rows are replaced; the matched template keeps its stored name, even
                // when the typed name differs in case.
                match.Rows = rows;
            }
            else
            {
                Saved.Add(new Template { Name = _tplName.Trim(), Rows = rows });
            }

            SaveTemplates();
            _tplOpen = false;
        }

        // The queue is REPLACED, not appended to. Rows are matched back by name and kind; anything
        // this tool can't make is reported instead of queued.
        void LoadTemplate(Template t)
        {
            _queue.Clear();
            _at = 0;
            // StopQueue clears the halt message first, so the missing-recipe message set further
            // down is what remains on screen.
            StopQueue("");

            var missing = new System.Text.StringBuilder();
            foreach (var (name, want, rec) in t.Rows)
            {
                int index = -1;
                for (int i = 0; i < _menu.entries.Length; i++)
                {
                    // The first entry with the same name and the same recycle flag wins, so a
                    // craft row never maps to a smelt entry of the same name.
                    if (_menu.entries[i].name == name && _menu.entries[i].recycle == rec)
                    {
                        index = i;
                        break;
                    }
                }

                if (index < 0)
                {
                    if (missing.Length > 0)
                    {
                        missing.Append(", ");
                    }

                    missing.Append(name);
                    continue;
                }

                // The stored quantity is used as read, without the 1 to 9999 clamp that the
                // quantity box applies, and the box shows it as text.
                _queue.Add(new QueueRow { Index = index, Name = name, Output = _menu.entries[index].output, Want = want, QtyText = want.ToString(), Recycle = rec });
            }

            if (missing.Length > 0)
            {
                // Example: a template holding "Plate Helm" and "Gorget" on a tool without a Gorget
                // queues the helm and reads "This tool cannot make: Gorget".
                _halt = $"This tool cannot make: {missing}";
            }

            _tplOpen = false;
        }
    }
}
