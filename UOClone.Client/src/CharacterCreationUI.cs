/*
 * Awake hooks the panel to the network manager's need-character and rejection events and loads the
 * first profession, so the panel already has a full set of choices when it opens. Open raises the
 * flags that OnGUI reads on each GUI pass; while the panel is open, OnGUI draws every control and
 * writes the player's edits straight into the shared fields. Create checks those fields and sends
 * them, then sets _sent so no second message goes out until a rejection clears it. Update closes
 * the panel, and the static _instance lets Capturing answer without a reference to the component.
 */
using Mirror;
using UnityEngine;
using UOClone.Server;
using UOClone.Shared;

namespace UOClone.Client
{
    /// <summary>
    /// The create panel, shown when the server answers a login with no character
    /// (<see cref="UONetworkManager.NeedCharacter"/>): name, sex, a profession to start from,
    /// the three stats and three skills (moved by <see cref="CharacterCreation.Rebalance"/>, so
    /// their totals hold) and a skin tone. Create checks the choice by the same rules the server
    /// uses and sends <see cref="CreateCharacterMsg"/>; a rejection keeps the panel up with the
    /// server's reason. It closes once the player spawns or the connection goes.
    /// </summary>
    public sealed class CharacterCreationUI : MonoBehaviour
    {
        private static readonly Color Backdrop = new(0.055f, 0.05f, 0.045f);
        private static readonly Color PlateBody = new(0.14f, 0.13f, 0.11f);
        private static readonly Color PlateEdge = new(0.48f, 0.42f, 0.28f);
        private static readonly Color Ink = new(0.92f, 0.9f, 0.8f);

        private const float Width = 420f, Height = 470f, Row = 26f;
        /// <summary>
        /// The amount one press of a stepper button asks for, for stats and skill values alike.
        /// </summary>
        private const int Step = 5;
        private static readonly string[] StatLabels = { "Strength", "Dexterity", "Intelligence" };

        /// <summary>
        /// The instance that woke last; OnDestroy clears it only if it still points here, so a
        /// newer panel stays registered.
        /// </summary>
        private static CharacterCreationUI _instance;
        /// <summary>
        /// _sent runs from a send until a rejection or a reopen; _focusPending asks for focus on
        /// the name field once per opening.
        /// </summary>
        private bool _open, _sent, _focusPending;
        private string _name = "", _error;
        private bool _female;
        private int _hue = CharacterCreation.SkinHueFirst;
        /// <summary>
        /// Both arrays follow the order of StatLabels and _skills: index 0 is Strength or the first
        /// skill.
        /// </summary>
        private readonly int[] _stats = new int[3], _values = new int[3];
        private readonly SkillName[] _skills = new SkillName[3];
        private GUIStyle _label, _title, _field, _errorStyle, _button;

        /// <summary>True while the panel is up: its name field takes the keys.</summary>
        public static bool Capturing => _instance != null && _instance._open;

        private void Awake()
        {
            _instance = this;
            // Everything is drawn with explicit rects, so Unity's layout pass is switched off.
            useGUILayout = false;
            // The events are static and would keep this component alive, so OnDestroy takes both
            // handlers off again.
            UONetworkManager.NeedCharacter += Open;
            UONetworkManager.CharacterRejected += OnRejected;
            ApplyTemplate(CharacterCreation.Templates[0]);
        }

        private void OnDestroy()
        {
            UONetworkManager.NeedCharacter -= Open;
            UONetworkManager.CharacterRejected -= OnRejected;
            if (_instance == this) _instance = null;
        }

        private void Open()
        {
            // Reopening clears the state of the last attempt but keeps the name, stats and skills
            // the player chose before.
            _open = true;
            _sent = false;
            _error = null;
            _focusPending = true;
        }

        private void OnRejected(string reason)
        {
            _error = reason;
            // Clearing _sent brings the CREATE button back so the player can try again after
            // reading the reason.
            _sent = false;
        }

        private void Update()
        {
            // The panel closes on either outcome: the client is no longer active, or the local
            // player has spawned.
            if (_open && (!NetworkClient.active || NetworkClient.localPlayer != null)) _open = false;
        }

        private void ApplyTemplate(CharacterTemplate t)
        {
            _stats[0] = t.Str; _stats[1] = t.Dex; _stats[2] = t.Int;
            // Reads only the template's first three skill entries, one for each pick.
            for (int i = 0; i < 3; i++) { _skills[i] = t.Skills[i].Skill; _values[i] = t.Skills[i].Value; }
        }

        /// <summary>The next skill, either way round the list, that no other pick holds.</summary>
        private void CycleSkill(int pick, int by)
        {
            var all = SkillNames.All;
            // IndexOf gives -1 for a skill not in the list; with by = 1 the loop then starts at
            // index 0.
            int at = System.Array.IndexOf(all, _skills[pick]);
            // Adding all.Length keeps the index non-negative, because C#'s % keeps the sign: with
            // at = 0 and by = -1, (0 - 1 + N) % N = N - 1. Every skill held by a pick is skipped,
            // the current one included.
            do at = (at + by + all.Length) % all.Length;
            while (System.Array.IndexOf(_skills, all[at]) >= 0);
            _skills[pick] = all[at];
        }

        private void Create()
        {
            var picks = new SkillPick[3];
            for (int i = 0; i < 3; i++) picks[i] = new SkillPick(_skills[i], _values[i]);
            // Validate reports any failure through _error, which the label above the button shows,
            // and nothing is sent.
            if (!CharacterCreation.Validate(_name, _stats[0], _stats[1], _stats[2], picks, _hue, out _error)) return;
            _sent = true;
            NetworkClient.Send(new CreateCharacterMsg
            {
                name = _name, female = _female, str = _stats[0], dex = _stats[1], intel = _stats[2],
                skill1 = (byte)_skills[0], skill2 = (byte)_skills[1], skill3 = (byte)_skills[2],
                value1 = _values[0], value2 = _values[1], value3 = _values[2], hue = _hue,
            });
        }

        private void EnsureStyles()
        {
            // The styles are built lazily on the first pass, because GUI.skin can only be read
            // inside OnGUI.
            if (_label != null) return;
            _label = UISettings.NoHover(new GUIStyle(GUI.skin.label) { fontSize = 12, normal = { textColor = UISettings.TextColor(Ink) } });
            _title = UISettings.NoHover(new GUIStyle(_label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter });
            _field = new GUIStyle(GUI.skin.textField) { fontSize = 14, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(6, 6, 0, 0) };
            _errorStyle = UISettings.NoHover(new GUIStyle(_label) { wordWrap = true, alignment = TextAnchor.UpperCenter, normal = { textColor = UISettings.TextColor(new Color(1f, 0.45f, 0.4f)) } });
            _button = new GUIStyle(GUI.skin.button) { fontSize = 12 };
        }

        private void OnGUI()
        {
            if (!_open) return;
            UISettings.BeginScaledGui();
            EnsureStyles();
            var screen = UISettings.ScaledScreen;
            GuiWindows.Fill(new Rect(0, 0, screen.x, screen.y), Backdrop);
            var plate = new Rect(screen.x / 2 - Width / 2, screen.y / 2 - Height / 2, Width, Height);
            GuiWindows.Panel(plate, PlateBody, PlateEdge);
            float x = plate.x + 20f, w = Width - 40f, y = plate.y + 12f;
            GUI.Label(new Rect(x, y, w, 24f), "CREATE YOUR CHARACTER", _title);

            y += 34f;
            GUI.Label(new Rect(x, y, 90f, 24f), "Name", _label);
            GUI.SetNextControlName("createName");
            // The length cap stops typing at CharacterCreation.NameMaxLength characters.
            _name = GUI.TextField(new Rect(x + 90f, y, w - 90f, 24f), _name, CharacterCreation.NameMaxLength, _field);
            // Focus is given on Repaint, once the field is registered this pass.
            if (_focusPending && Event.current.type == EventType.Repaint) { GUI.FocusControl("createName"); _focusPending = false; }

            y += Row + 4f;
            GUI.Label(new Rect(x, y, 90f, 22f), "Body", _label);
            if (GuiWindows.Button(new Rect(x + 90f, y, 80f, 22f), _female ? "male" : "[male]", _button)) _female = false;
            if (GuiWindows.Button(new Rect(x + 176f, y, 80f, 22f), _female ? "[female]" : "female", _button)) _female = true;

            // Professions fill stats and skills; the player may then move them.
            y += Row + 4f;
            var templates = CharacterCreation.Templates;
            for (int i = 0; i < templates.Length; i++)
                if (GuiWindows.Button(new Rect(x + (i % 4) * (w / 4), y + (i / 4) * Row, w / 4 - 4f, 22f), templates[i].Name, _button))
                    ApplyTemplate(templates[i]);

            y += 2 * Row + 8f;
            for (int i = 0; i < 3; i++, y += Row)
            {
                GUI.Label(new Rect(x, y, 150f, 22f), StatLabels[i], _label);
                Stepper(new Rect(x + w - 110f, y, 110f, 22f), _stats, i, CharacterCreation.StatMin, CharacterCreation.StatMax);
            }

            y += 8f;
            for (int i = 0; i < 3; i++, y += Row)
            {
                if (GuiWindows.Button(new Rect(x, y, 24f, 22f), "<", _button)) CycleSkill(i, -1);
                GUI.Label(new Rect(x + 30f, y, 150f, 22f), SkillNames.Display(_skills[i]), _label);
                if (GuiWindows.Button(new Rect(x + 184f, y, 24f, 22f), ">", _button)) CycleSkill(i, 1);
                Stepper(new Rect(x + w - 110f, y, 110f, 22f), _values, i, 0, CharacterCreation.SkillMax);
            }

            y += 8f;
            GUI.Label(new Rect(x, y, 90f, 22f), "Skin tone", _label);
            // tone is zero-based. With count 5 and tone 0, "<" gives (0 + 5 - 1) % 5 = 4, the last
            // tone, and ">" from 4 gives 0. The label shows tone + 1.
            int tone = _hue - CharacterCreation.SkinHueFirst, count = CharacterCreation.SkinHueCount;
            if (GuiWindows.Button(new Rect(x + 90f, y, 24f, 22f), "<", _button)) _hue = CharacterCreation.SkinHueFirst + (tone + count - 1) % count;
            GUI.Label(new Rect(x + 120f, y, 80f, 22f), $"{tone + 1} of {count}", _label);
            if (GuiWindows.Button(new Rect(x + 200f, y, 24f, 22f), ">", _button)) _hue = CharacterCreation.SkinHueFirst + (tone + 1) % count;

            y += Row + 6f;
            if (!string.IsNullOrEmpty(_error)) GUI.Label(new Rect(x, y, w, 34f), _error, _errorStyle);
            y += 38f;
            // The button is drawn first and the && is tested after, so it still shows "..." while
            // a send is pending, but a click does nothing.
            if (GuiWindows.Button(new Rect(x, y, w, 28f), _sent ? "..." : "CREATE", _button) && !_sent) Create();
        }

        /// <summary>[-] value [+]: a step of five, the others giving or taking the difference.</summary>
        private void Stepper(Rect r, int[] values, int index, int min, int max)
        {
            if (GuiWindows.Button(new Rect(r.x, r.y, 28f, r.height), "-", _button))
                CharacterCreation.Rebalance(values, index, values[index] - Step, min, max);
            GUI.Label(new Rect(r.x + 40f, r.y, 30f, r.height), values[index].ToString(), _label);
            if (GuiWindows.Button(new Rect(r.xMax - 28f, r.y, 28f, r.height), "+", _button))
                CharacterCreation.Rebalance(values, index, values[index] + Step, min, max);
        }
    }
}
