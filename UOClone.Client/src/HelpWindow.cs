/*
 * Provides an in-game help window and a single shared yes/no prompt for key conflicts, both drawn
 * through GuiWindows in scaled GUI space. The help window registers a "help" layer and an Escape
 * closer when it awakes. Each draw gates the layer, lazily creates its styles and body text,
 * centres itself on first show, clamps to the screen, then draws the panel, a stuck-request button
 * and the scrolled text. A left press on the title bar starts a WindowDrag that Update keeps
 * feeding until the button is released. The prompt keeps its message, owner and callbacks in
 * static fields; Ask fills them, and Draw settles them by key, click or button.
 */
using System;
using System.Text;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UOClone.Server;
using UOClone.Shared;

namespace UOClone.Client
{
    /// <summary>
    /// An in-game guide to how the world works. Its worked examples are computed with the same
    /// formulas the game uses.
    /// </summary>
    public sealed class HelpWindow : MonoBehaviour
    {
        /// <summary>
        /// Window size in scaled GUI units; Width is also what the first placement centres on.
        /// </summary>
        private const float Width = 560f;
        private const float Height = 470f;
        /// <summary>
        /// Height of the title strip: a left press within this distance of the top edge starts a
        /// drag, and the content is laid out below it.
        /// </summary>
        private const float TitleHeight = 24f;
        /// <summary>
        /// Graphics looked up in WeaponTable to supply the two named weapons in the attack-speed
        /// and damage examples.
        /// </summary>
        private const ushort KatanaGraphic = 5118;
        private const ushort WarHammerGraphic = 5176;

        /// <summary>
        /// The x of -1 is replaced on the first visible draw, which centres the window
        /// horizontally; only y = 60 survives from this initial value.
        /// </summary>
        private Rect _rect = new Rect(-1, 60, Width, Height);
        /// <summary>
        /// False until the first visible draw has centred the window; ResetPosition leaves it true,
        /// so a reset window is not re-centred.
        /// </summary>
        private bool _placed;
        private readonly WindowDrag _drag = new WindowDrag();
        private Vector2 _scroll;
        /// <summary>
        /// Passed by reference to GuiWindows.SkipRepeatedDrag on every draw, which may update it
        /// between calls; starts at -1.
        /// </summary>
        private int _guiDragFrame = -1;
        /// <summary>
        /// Both styles are created on first draw inside DrawLayer rather than here, because
        /// GUI.skin can only be read during GUI calls.
        /// </summary>
        private GUIStyle _title;
        private GUIStyle _body;
        /// <summary>
        /// Built once, on the first visible draw, and reused after that; the key bindings and staff
        /// status read at that moment are what it keeps showing.
        /// </summary>
        private string _text;

        /// <summary>The most recently awoken instance of this script.</summary>
        public static HelpWindow Instance { get; private set; }

        /// <summary>
        /// Set by callers to open the window; the Escape closer, a right-click and a right mouse
        /// press over the window all clear it.
        /// </summary>
        public bool Visible { get; set; }

        private void Awake()
        {
            Instance = this;
            // Skips Unity's layout pass for this behaviour, since every control here is placed
            // with explicit rectangles.
            useGUILayout = false;
            // Registers the hit test and the drawing callback under the "help" key, which
            // OnDestroy removes again.
            GuiWindows.RegisterLayer("help", PointerOverWindow, DrawLayer);
            // IMGUI consumes its own Escape when the pointer is not over it, so GameMenuWindow
            // cannot see one pressed while this is open and the window could be closed only by its
            // own button.
            GuiWindows.SetEscCloser("help", () =>
            {
                // Reports whether this press closed the window; while already hidden it returns
                // false, so the press is not claimed as closing it.
                if (!Visible) return false;
                Visible = false;
                return true;
            });
        }

        private void OnDestroy()
        {
            GuiWindows.UnregisterLayer("help");
            // Clears the static only when it still points here, so destroying an older instance
            // does not wipe out a newer one that awoke later.
            if (Instance == this) Instance = null;
        }

        /// <summary>Whether a GUI-space point lies over the window, so the world behind it knows not
        /// to take the click.</summary>
        public bool PointerOverWindow(Vector2 guiPoint)
        {
            // A hidden window covers nothing, so clicks pass to the world even where the stale
            // rectangle sits.
            return Visible && _rect.Contains(guiPoint);
        }

        /// <summary>Finish or continue a drag of the title bar. GuiWindows.ClampToScreen keeps the
        /// window fully visible every frame, so it cannot be lost off a smaller window.</summary>
        private void Update()
        {
            Mouse m = Mouse.current;
            // Nothing to do unless a title-bar drag is in progress and a mouse device exists.
            if (!_drag.Active || m == null) return;
            // The drag ends as soon as the left button is seen up, checked every frame rather than
            // waiting for a GUI event to arrive.
            if (!m.leftButton.isPressed) { _drag.End(); return; }

            // Clamping belongs in OnGUI, where the screen the drag is measured against is the same
            // one doing the measuring — see WindowDrag.Apply.
            _drag.Apply(0, ref _rect, UISettings.ToGui(m.position.ReadValue()));
        }

        /// <summary>Put the window back at its starting place.</summary>
        public void ResetPosition()
        {
            // Sets an absolute x of 60 instead of the centred x used on first placement.
            _rect = new Rect(60, 60, Width, Height);
        }

        /// <summary>Draws the window for the "help" layer.</summary>
        public void DrawLayer()
        {
            // Returns before the GUI is scaled, so nothing is drawn or hit-tested on a skipped
            // call.
            if (GuiWindows.SkipRepeatedDrag(ref _guiDragFrame))
                return;

            // Scaling starts before any rectangle is used, so the position, the clamping and every
            // hit test below are in scaled units.
            UISettings.BeginScaledGui();

            // The gate runs before the visibility check, so it sees the current event on every
            // draw, whether the window is shown or not.
            GuiWindows.LayerGate("help", Event.current, false);
            if (!Visible) return;

            if (_title == null)
                _title = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter };
            if (_body == null)
                _body = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, richText = false };

            // The text is only built once the window is actually shown; see the _text field for
            // what that freezes.
            if (_text == null) _text = BuildText();

            // First placement centres horizontally with a 4-unit minimum margin: a scaled width of
            // 1280 gives (1280 - 560) / 2 = 360, while 500 gives -30, which becomes 4.
            if (!_placed)
            {
                _placed = true;
                _rect.x = Mathf.Max(4, (UISettings.ScaledScreen.x - Width) / 2f);
            }
            // When GuiWindows.DraggedHome reports true, x goes back to the centred value and y
            // stays as it is.
            if (GuiWindows.DraggedHome(_rect))
                _rect.x = Mathf.Max(4, (UISettings.ScaledScreen.x - Width) / 2f);

            // Clamping comes after every position change and before any drawing or hit test, so
            // the panel, the buttons and the click checks all use the same rectangle.
            GuiWindows.ClampToScreen(ref _rect);

            // A right-click over the window closes it and returns before anything is drawn this
            // pass.
            if (GuiWindows.ConsumeRightClick(_rect))
            {
                Visible = false;
                return;
            }

            GuiWindows.Panel(_rect, new Color(0.13f, 0.12f, 0.10f), new Color(0.55f, 0.48f, 0.32f), 2);

            // Inset by 2 on each side to sit inside the panel's 2-unit border.
            GuiWindows.Fill(new Rect(_rect.x + 2, _rect.y + 2, _rect.width - 4, TitleHeight),
                new Color(0.26f, 0.22f, 0.16f));
            GUI.Label(new Rect(_rect.x, _rect.y + 3, _rect.width, TitleHeight),
                "How the world works  —  right-click or Esc to close", _title);

            // Asks the server to move a stuck character to safe ground.
            if (NetworkClient.active && GuiWindows.Button(
                    new Rect(_rect.x + 8, _rect.y + TitleHeight + 6, 240, 22),
                    "I'm stuck — move me to safe ground", GUI.skin.button))
            {
                NetworkClient.Send(new StuckRequestMsg());
            }

            // Content starts below the button row, and its height removes the title, 14 units of
            // padding and that row: 470 - 24 - 14 - 26 = 406.
            Rect content = new Rect(_rect.x + 8, _rect.y + TitleHeight + 6 + 26,
                _rect.width - 16, _rect.height - TitleHeight - 14 - 26);
            // Text height is measured at the content width minus 20, leaving room for the
            // scrollbar; the view rectangle and the label use that same width, so the scroll range
            // matches the wrapped text.
            float h = _body.CalcHeight(new GUIContent(_text), content.width - 20);
            _scroll = GUI.BeginScrollView(content, _scroll,
                new Rect(0, 0, content.width - 20, h));
            GUI.Label(new Rect(0, 0, content.width - 20, h), _text, _body);
            GUI.EndScrollView();

            // Claim clicks on the window so they do not fall through to the world behind it.
            Event e = Event.current;
            // Checked after the content is drawn, so the controls drawn above get the event first;
            // any press that reaches here over the window is used so it does not reach the world.
            if (e.type == EventType.MouseDown && _rect.Contains(e.mousePosition))
            {
                if (e.button == 1)
                {
                    Visible = false;
                    e.Use();
                }
                else if (e.button == 0 && e.mousePosition.y - _rect.y <= TitleHeight)
                {
                    // Records the press point and the window position under index 0; Update then
                    // hands later pointer positions to Apply.
                    _drag.Begin(0, e.mousePosition, _rect.position);
                    e.Use();
                }
            }
        }

        /// <summary>
        /// Wraps the current binding in brackets, e.g. "[" + display + "]".
        /// </summary>
        private static string Key(GameAction action)
        {
            return "[" + KeyBindings.Display(action) + "]";
        }

        /// <summary>
        /// Joins the guide's sections into one string, using CombatMath, GameRules, WeaponTable,
        /// SpellTable and KeyBindings for the worked figures and keys; every other number in it is
        /// fixed text.
        /// </summary>
        private static string BuildText()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("COMBAT");
            sb.AppendLine();
            sb.AppendLine("You only swing in war mode. Press " + Key(GameAction.ToggleWarMode)
                + ", then double-click a target");
            sb.AppendLine("(or double-click its health bar). You keep swinging while it is within "
                + "1 tile.");
            sb.AppendLine(Key(GameAction.ClearTarget) + " drops the target and stops the fight.");
            sb.AppendLine();

            sb.AppendLine("Attack speed");
            // Worked example of the printed formula: Stamina 55 and speed 40 give 155 x 40 = 6200,
            // 40000 / 6200 = 6.45, floor 6, times 0.5 = 3.0 s.
            sb.AppendLine("  seconds between swings = floor(40000 / "
                + "((Stamina + 100) x speed)) x 0.5");
            sb.AppendLine("  Swings land on half-second steps, so a little more stamina often changes");
            sb.AppendLine("  nothing and then suddenly changes a lot.");
            sb.AppendLine($"  Fresh legs and faster weapons both shorten it. At Stamina 55:");
            WeaponStats katana = WeaponTable.For(KatanaGraphic), hammer = WeaponTable.For(WarHammerGraphic);
            foreach (WeaponStats w in new[] { WeaponTable.Fists, katana, hammer })
            {
                // Name left-aligned in 12 columns, speed right-aligned in 3, and the delay from
                // CombatMath.SwingDelaySeconds to two decimals.
                sb.AppendLine($"    {w.Name,-12} speed {w.Speed,3} -> "
                    + $"{CombatMath.SwingDelaySeconds(55, w.Speed):0.00} s per swing");
            }
            sb.AppendLine();

            sb.AppendLine("Chance to hit");
            sb.AppendLine("  chance = (your weapon skill + 50) / "
                + "((their weapon skill + 50) x 2)");
            sb.AppendLine("  Equal skill is a coin flip. There is no floor: badly enough outmatched and");
            sb.AppendLine("  you simply do not land blows.");
            // The first pair's 50.0 literals type the whole array as (double, double); by the
            // printed formula, 50 vs 80 gives 100 / 260 = 38.5%.
            foreach ((double a, double b) in new[] { (50.0, 50.0), (50, 80), (80, 50), (100, 30) })
                sb.AppendLine($"    skill {a,3} vs {b,3} -> {CombatMath.HitChance(a, b) * 100:0.0}%");
            sb.AppendLine();

            sb.AppendLine("Damage");
            sb.AppendLine("  A hit rolls the weapon's damage range. TACTICS scales that roll first —");
            sb.AppendLine("  half again as much at grandmaster, half as much at nothing. Strength and");
            sb.AppendLine("  Anatomy then multiply what Tactics left: a percent for every five points");
            sb.AppendLine("  of each, and a further tenth once Anatomy reaches its cap. They COMPOUND");
            sb.AppendLine("  rather than adding up, so high Tactics makes the others worth more.");
            sb.AppendLine("  An axe adds Lumberjacking the same way. A hit never falls below one.");
            // The same ScaleDamage settings are applied to the weapon's minimum and maximum, so
            // the line shows the scaled range end to end.
            sb.AppendLine($"    {katana.Name} ({katana.MinDamage}-{katana.MaxDamage}) at Tactics 50, "
                + "Str 60: "
                + $"{CombatMath.ScaleDamage(katana.MinDamage, 50, 60, 0, 0)}-"
                + $"{CombatMath.ScaleDamage(katana.MaxDamage, 50, 60, 0, 0)}");
            sb.AppendLine("    the same at Tactics 100, Str 100, "
                + "Anatomy 100: "
                + $"{CombatMath.ScaleDamage(katana.MinDamage, 100, 100, 100, 0)}-"
                + $"{CombatMath.ScaleDamage(katana.MaxDamage, 100, 100, 100, 0)}");
            sb.AppendLine();
            sb.AppendLine("  Your equipped weapon decides the damage range, the speed AND which skill");
            sb.AppendLine("  applies. With empty hands you use Wrestling and deal "
                + $"{WeaponTable.Fists.MinDamage}-{WeaponTable.Fists.MaxDamage}.");
            sb.AppendLine("  A shield may be worn with a one-handed weapon; a two-handed weapon may not.");
            sb.AppendLine("  Armour turns blows aside. Where a hit lands decides how much of your");
            sb.AppendLine("  armour applies — the chest is well covered, the neck barely at all — and");
            sb.AppendLine("  no amount of plate makes you untouchable.");
            sb.AppendLine();
            sb.AppendLine("  A creature does not notice you the instant you come into range: it takes");
            sb.AppendLine("  it 0.75-1.75 "
                + "s to register that somebody is there, and each one");
            sb.AppendLine("  takes its own moment about it. Walk the edge of a spawn and you can be");
            sb.AppendLine("  out again before anything commits. HIT one, though, and it answers at");
            sb.AppendLine("  once — a bow does not buy you the same grace.");
            sb.AppendLine();

            sb.AppendLine("CHARACTER");
            sb.AppendLine();
            // By the printed formula, Str 60 gives 50 + 30 = 80; the figure itself comes from
            // GameRules.HitsMax.
            sb.AppendLine("  Hit points  = 50 + Strength/2"
                + $"   (Str 60 -> {GameRules.HitsMax(60)} hits)");
            sb.AppendLine("  Stamina     = Dexterity");
            sb.AppendLine("  Mana        = Intelligence");
            // By the printed formula, 40 + 3.5 x 60 = 250; the figure itself comes from
            // GameRules.MaxWeight.
            sb.AppendLine("  Carry limit = 40 + 3.5 x "
                + $"Strength   (Str 60 -> {GameRules.MaxWeight(60)} stones)");
            sb.AppendLine("  Worn armour and weapons count toward what you are carrying.");
            sb.AppendLine();

            sb.AppendLine("SKILLS");
            sb.AppendLine();
            sb.AppendLine("  Skills rise BY USE — there is no training screen. Every swing, cast, bandage");
            sb.AppendLine("  and craft rolls for a gain, and the harder the task for your current skill,");
            sb.AppendLine("  the better the chance.");
            sb.AppendLine("  No single skill passes 100, and everything you know together cannot");
            sb.AppendLine("  pass 700. At the total cap something must give: set a skill's arrow");
            sb.AppendLine("  DOWN in the skills window and it will be traded away to pay for the ones");
            sb.AppendLine("  still rising. An arrow set to LOCK never moves in either direction.");
            sb.AppendLine("  Stats climb the same way, to 100 each and 225 between them.");
            sb.AppendLine();

            sb.AppendLine("STAYING ALIVE");
            sb.AppendLine();
            sb.AppendLine("  Bandages are the working answer, not magic. Double-click one in your pack,");
            sb.AppendLine("  then click who it is for — yourself included.");
            // Bandage time comes from GameRules.BandageSeconds at Dexterity 55 and is shown to one
            // decimal.
            sb.AppendLine($"    the wrap takes {GameRules.BandageSeconds(55):0.0} s at Dexterity 55; "
                + "quicker hands finish sooner");
            sb.AppendLine("    Healing decides whether it takes at all, and Anatomy how much it mends");
            sb.AppendLine("  You cannot start a second bandage while one is being applied.");
            sb.AppendLine("  Rest also works on its own: health, stamina and mana all creep back while");
            sb.AppendLine("  you are simply not being hit.");
            sb.AppendLine();

            sb.AppendLine("TOWNS, SHOPS AND THE BANK");
            sb.AppendLine();
            sb.AppendLine("  Every town is staffed by the trades the original had, standing where the");
            sb.AppendLine("  original put them — the smith at the forge, the banker in the bank.");
            sb.AppendLine("  Double-click a shopkeeper to trade, from within 6 tiles. The BUY tab is");
            sb.AppendLine("  their shelves; the SELL tab is your pack, and they only want what they deal");
            sb.AppendLine("  in. Shelves are shared by everyone and refill on a timer, so a shop CAN be");
            sb.AppendLine("  bought out.");
            sb.AppendLine("  Say \"bank\" beside a banker to open your bank box. What is in it is safe:");
            sb.AppendLine("  it is not carried, so death cannot drop it.");
            sb.AppendLine("  Town law is three rules, and they are not the same rule:");
            sb.AppendLine("    Violence against a person — or their animal — inside the walls brings a");
            sb.AppendLine("      guard with no call at all, and guards do not miss. A murderer merely");
            sb.AppendLine("      stepping into town is answered the same way.");
            sb.AppendLine("    THEFT brings nobody. Looting a corpse that is not yours, a failed steal,");
            sb.AppendLine("      a snoop: you turn gray and that is the whole of it — until somebody");
            sb.AppendLine("      standing nearby says \"guards\" out loud while the flag is still up.");
            sb.AppendLine("    Saying \"guards\" also brings them down on a CREATURE that is attacking");
            sb.AppendLine("      somebody inside the walls. Nothing comes for that one on its own, so");
            sb.AppendLine("      if a monster follows you into town, the word is what settles it.");
            sb.AppendLine();

            sb.AppendLine("ANIMALS");
            sb.AppendLine();
            sb.AppendLine("  Animal Taming wins you a follower; the wilder the beast the higher the skill.");
            sb.AppendLine("  You may lead 3 at once, and a stablemaster sells some already tame.");
            sb.AppendLine("  Pets take spoken orders — say them out loud in chat. An order is WHO,");
            sb.AppendLine("  then WHAT: \"all\" for the whole pack, or one animal's name for one of them.");
            sb.AppendLine("    follow    heel, and nothing else: it will not even fight back");
            sb.AppendLine("    guard     stay with you AND join your fights");
            sb.AppendLine("    kill      raises a cursor: click what they are to attack");
            sb.AppendLine("    patrol    raises a cursor: click ground for them to hold");
            sb.AppendLine("    stay      pinned where they stand");
            sb.AppendLine("    release   wild again, and yours no longer");
            sb.AppendLine("  So \"all follow\" turns the whole pack, and \"bob follow\" turns only Bob.");
            sb.AppendLine("  A named animal answers by its reply, which is how you know it heard you;");
            sb.AppendLine("  a name that matches nothing of yours is simply talk.");
            sb.AppendLine("  Double-click a tame horse to ride it, and again to dismount. The animal");
            sb.AppendLine("  you are RIDING takes no orders — step down first.");
            sb.AppendLine();

            sb.AppendLine("MAKING AND GATHERING");
            sb.AppendLine();
            sb.AppendLine("  Double-click a TOOL to see what its craft can make from what you carry —");
            sb.AppendLine("  a smith's hammer, a sewing kit, a saw, tinker's tools, a mortar and pestle.");
            sb.AppendLine("  Smithing wants a forge and anvil; every town square has both.");
            sb.AppendLine("  Double-click a pickaxe, an axe or a fishing pole and the cursor asks WHERE:");
            sb.AppendLine("  click a mountainside, a tree or open water.");
            sb.AppendLine();

            sb.AppendLine("DYING AND LOOTING");
            sb.AppendLine();
            sb.AppendLine("  Death puts everything you carried and wore into a corpse where you fell.");
            sb.AppendLine("  You stay as a ghost: you can walk, but not fight, be fought, or pick things up.");
            sb.AppendLine("  Whoever landed the kill has 2 minutes of exclusive");
            sb.AppendLine("  looting rights, and your FOLLOWER'S kill is your kill — what your animal");
            sb.AppendLine("  brings down is yours to loot. Your own corpse is always yours, whatever");
            sb.AppendLine("  killed you.");
            sb.AppendLine("  Taking from a corpse you have no rights to is allowed, but marks you a criminal");
            sb.AppendLine("  for 2 minutes — your name turns gray and others may");
            sb.AppendLine("  attack you freely. Being gray IS the whole penalty: no guard comes for");
            sb.AppendLine("  robbery on its own, even in town. What a thief has to fear is somebody in");
            sb.AppendLine("  earshot saying \"guards\" before the flag runs out.");
            sb.AppendLine("  Corpses rot after 7 minutes, or just "
                + "30 seconds once emptied.");
            sb.AppendLine("  These timers only run while the server is up.");
            sb.AppendLine();

            sb.AppendLine("MAGIC");
            sb.AppendLine();
            sb.AppendLine("  You need a spellbook in your pack. Open it with " + Key(GameAction.ToggleSpellbook)
                + " or by");
            sb.AppendLine("  double-clicking the book, then click a spell to cast it.");
            sb.AppendLine("  A spell that needs a target raises a TARGET CURSOR once the words are said,");
            sb.AppendLine("  and what it wants is one of two things — the list below says which:");
            sb.AppendLine("    a PERSON   click the mobile you mean, yourself included");
            sb.AppendLine("    a PLACE    click a piece of ground. The fields and the wall of stone will");
            sb.AppendLine("               also take a body, meaning the ground under it; Teleport will");
            sb.AppendLine("               NOT, because you cannot stand where somebody already is.");
            sb.AppendLine("  Esc puts the cursor aside. RIGHT-HOLD STILL WALKS while it is up, so you");
            sb.AppendLine("  can hold a spell and run with it before you choose what it lands on.");
            sb.AppendLine("  A cast takes time and WALKING BREAKS IT — the WORDS, that is, not the");
            sb.AppendLine("  cursor that follows them. Higher circles fizzle more often");
            sb.AppendLine("  at low Magery — but a fizzle costs you only the time. Nothing is spent");
            sb.AppendLine("  until the spell holds together, so a fizzle, a cancelled cursor and a");
            sb.AppendLine("  click on nothing all leave your mana and your reagents where they were.");
            sb.AppendLine("  Spell damage ignores armour — it is not a blow to be turned aside.");
            sb.AppendLine("  A FIELD is a short wall laid across the ground, and it stands there for a");
            sb.AppendLine("  while: stone simply blocks the way, and the others burn, poison or hold");
            sb.AppendLine("  whoever is standing in them. The better your Magery the longer they last.");
            sb.AppendLine("  No field may be laid inside a guarded town — the cast is refused before");
            sb.AppendLine("  anything is spent, so trying costs you nothing but the words.");
            sb.AppendLine("  Scrolls are how you LEARN: buy one from a mage and double-click it to");
            sb.AppendLine("  write that spell into your book.");
            foreach (SpellInfo s in SpellTable.All)
            {
                // Mobile targets read "person" and Ground targets "place"; any other target kind
                // reads "self".
                string target = s.Target == SpellTarget.Mobile ? "person"
                    : s.Target == SpellTarget.Ground ? "place" : "self";
                sb.AppendLine($"    {s.Name,-13} circle {s.Circle}  {s.Mana,2} mana  "
                    + $"{target,-6}  {(s.Heals ? "heals" : "damage")} "
                    + $"{s.MinEffect}-{s.MaxEffect}");
            }
            sb.AppendLine("  Each spell consumes its reagents from your pack — no reagents, no spell.");
            sb.AppendLine();

            sb.AppendLine("NAMES AND NOTORIETY");
            sb.AppendLine();
            sb.AppendLine("  Blue  innocent — attacking one makes you a criminal");
            sb.AppendLine("  Gray  a monster, or a criminal: free to attack");
            sb.AppendLine("  Red   a murderer (5+ innocents killed)");
            sb.AppendLine();

            sb.AppendLine("HANDLING THINGS");
            sb.AppendLine();
            sb.AppendLine("  You can reach anything within 2 tiles.");
            sb.AppendLine("  Drag items anywhere: inside a bag, between bags, or out onto a tile.");
            sb.AppendLine("  Something too heavy to carry can still be dragged along the ground, a tile");
            sb.AppendLine("  at a time.");
            sb.AppendLine("  Hold " + KeyBindings.Display(GameAction.SplitStackModifier)
                + " while picking up a stack to split it.");
            sb.AppendLine("  Double-click an item to use it; drag it onto your paperdoll to wear it.");
            sb.AppendLine("  Double-click in a corpse loots.");
            sb.AppendLine("  " + Macros.DisplayChord(Macros.BuiltInUseLast) + " uses the last item you used, again — the same stack, or the");
            sb.AppendLine("  next of its kind. " + Macros.DisplayChord(Macros.BuiltInLastTarget) + " answers a target cursor with your last target.");
            sb.AppendLine("  Closing a bag closes the bags that came out of it, so shutting your pack");
            sb.AppendLine("  clears away the pouches with it. A chest or a corpse on the ground came");
            sb.AppendLine("  out of nothing, and stays open.");
            sb.AppendLine("  Hold " + KeyBindings.Display(GameAction.ShowItemNames)
                + " to name everything on the ground at once.");
            sb.AppendLine();

            sb.AppendLine("KEYS");
            sb.AppendLine();
            sb.AppendLine("  Every key below can be changed in the bindings window (" + Key(GameAction.ToggleKeyBindings) + ").");
            // The key type is written out in full because inside this class the bare name Key
            // refers to the Key method, not the Input System type.
            foreach ((GameAction action, UnityEngine.InputSystem.Key _, string description)
                in KeyBindings.Actions)
            {
                // Staff-only actions are listed only when the local player was staff at the time
                // the text was built.
                if (KeyBindings.IsStaffOnly(action) && !PaperdollWindow.LocalIsStaff) continue;
                string key = KeyBindings.Display(action);
                // Actions with no key are left out entirely rather than listed as unbound.
                if (key == "(unbound)") continue;
                sb.AppendLine($"    {key,-14} {description}");
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// The small "this key is already taken — reassign it?" box. One instance, shared by every caller,
    /// because two separate pop-ups could both be open and each would answer the keyboard.
    ///
    /// It owns the keyboard while it is on screen (Capturing), and Covers tells callers whether a
    /// point lies over it.
    /// </summary>
    public static class HotkeyConflictPrompt
    {
        /// <summary>
        /// Text shown in the body of the box; cleared when the prompt is answered.
        /// </summary>
        private static string _message;
        /// <summary>
        /// The layer that raised the prompt, compared by CancelIfOwner.
        /// </summary>
        private static string _owner;
        /// <summary>
        /// A non-null _onYes is what marks the prompt as open.
        /// </summary>
        private static Action _onYes, _onNo;
        /// <summary>
        /// Screen placement fixed when Ask is called; used both to draw the box and to test whether
        /// a point lies over it.
        /// </summary>
        private static Rect _rect;

        public static bool Capturing => _onYes != null;
        public static bool Covers(Vector2 guiPoint) => Capturing && _rect.Contains(guiPoint);

        public static void Ask(string message, string ownerLayer, Action onYes, Action onNo)
        {
            // A second request while one is open is ignored, so the first prompt and its callbacks
            // stay intact.
            if (Capturing) return;
            ModalLayer.EnsureRegistered();
            _message = message;
            _owner = ownerLayer;
            _onYes = onYes;
            _onNo = onNo;

            Vector2 view = UISettings.ScaledScreen;
            // A 340 x 104 box centred in the scaled view: at 1280 x 720 it sits at (470, 300).
            _rect = new Rect(view.x / 2f - 170, view.y / 2f - 60, 340, 104);
        }

        /// <summary>Called when a window closes, so a prompt it raised does not outlive it as
        /// keyboard-capture with nothing on screen. Answers No, which also unwinds the in-progress
        /// rebind rather than silently applying it.</summary>
        public static void CancelIfOwner(string ownerLayer)
        {
            // Only the layer that raised the prompt can cancel it, and cancelling runs its No
            // callback.
            if (Capturing && _owner == ownerLayer) Answer(false);
        }

        private static void Answer(bool yes)
        {
            // Every field is cleared before the callback runs, so inside it Capturing is already
            // false and the callback may call Ask again.
            Action a = yes ? _onYes : _onNo;
            _onYes = null;
            _onNo = null;
            _message = null;
            _owner = null;
            a?.Invoke();
        }

        public static void Draw(Event e)
        {
            // Draw does nothing while no prompt is open, so it is harmless to call on every GUI
            // pass.
            if (!Capturing) return;

            // Keys are handled before anything is drawn, and a handled key returns at once.
            if (e.type == EventType.KeyDown)
            {
                // Either Enter key accepts; Escape declines.
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    Answer(true);
                    e.Use();
                    return;
                }
                if (e.keyCode == KeyCode.Escape)
                {
                    // Escape is marked consumed through GuiWindows before answering No.
                    GuiWindows.MarkEscapeConsumed();
                    Answer(false);
                    e.Use();
                    return;
                }
            }

            // A click outside the prompt answers No.
            if (e.type == EventType.MouseDown && !_rect.Contains(e.mousePosition))
            {
                Answer(false);
                e.Use();
                return;
            }

            // Drawing happens only when no key or outside click has settled the prompt on this
            // pass.
            Rect r = _rect;
            GuiWindows.Panel(r, new Color(0.13f, 0.12f, 0.10f), new Color(0.48f, 0.42f, 0.28f), 2);
            GuiWindows.Fill(new Rect(r.x + 2, r.y + 2, r.width - 4, 22), new Color(0.26f, 0.22f, 0.16f));
            GUI.Label(new Rect(r.x + 10, r.y + 5, r.width - 20, 18), "Key in use");
            GUI.Label(new Rect(r.x + 12, r.y + 30, r.width - 24, 40), _message);

            // Buttons are 110 wide, sit 32 above the bottom and are inset 44 from each side: Yes
            // spans x+44 to x+154, and No spans x+186 to x+296.
            if (GuiWindows.Button(new Rect(r.x + 44, r.yMax - 32, 110, 24), "Yes (Enter)", GUI.skin.button))
                Answer(true);
            if (GuiWindows.Button(new Rect(r.xMax - 154, r.yMax - 32, 110, 24), "No (Esc)", GUI.skin.button))
                Answer(false);
        }
    }
}
