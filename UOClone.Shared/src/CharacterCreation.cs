using System;
using System.Collections.Generic;

namespace UOClone.Shared
{
    // How a new character is built. One definition keeps the character list, the
    // creation screen and the account database agreeing on what a character is.
    public static class CharacterCreation
    {
        // Three sliders summing to 80, three skill picks summing to 100 capped at 50.
        // A character that does not fit is not created.
        public const int StatTotal = 80;
        public const int StatMin = 10;
        public const int StatMax = 60;
        public const int SkillTotal = 100;
        public const int SkillMax = 50;
        public const int SkillPicks = 3;

        public const int NameMinLength = 3;
        public const int NameMaxLength = 24;

        // The skin tones, contiguous from this hue. A character can only be a colour
        // from this ramp.
        public const int SkinHueFirst = 1002;
        public const int SkinHueCount = 57;

        // Body IDs for a male and a female character.
        public const int BodyMale = 400;
        public const int BodyFemale = 401;

        // The paperdoll body for each sex.
        public const int GumpBodyMale = 12;
        public const int GumpBodyFemale = 13;

        public static readonly CharacterTemplate[] Templates =
        {
            new CharacterTemplate { Name = "Warrior", Blurb = "Steel and stamina. Hits hard, bandages the rest.", Str = 50, Dex = 20, Int = StatMin, Skills = new[] { new SkillPick(SkillName.Swords, 50), new SkillPick(SkillName.Tactics, 30), new SkillPick(SkillName.Healing, 20) } },
            new CharacterTemplate { Name = "Mage", Blurb = "Reagents and reach. Frail up close — keep your distance.", Str = 20, Dex = StatMin, Int = 50, Skills = new[] { new SkillPick(SkillName.Magery, 50), new SkillPick(SkillName.EvalInt, 30), new SkillPick(SkillName.Wrestling, 20) } },
            new CharacterTemplate { Name = "Blacksmith", Blurb = "Digs the ore, works the forge, sells the plate.", Str = 50, Dex = 20, Int = StatMin, Skills = new[] { new SkillPick(SkillName.Blacksmith, 50), new SkillPick(SkillName.Mining, 30), new SkillPick(SkillName.Tinkering, 20) } },
            new CharacterTemplate { Name = "Ranger", Blurb = "Bow at range, and reads a trail nobody else can see.", Str = 30, Dex = 40, Int = StatMin, Skills = new[] { new SkillPick(SkillName.Archery, 50), new SkillPick(SkillName.Tactics, 30), new SkillPick(SkillName.Tracking, 20) } },
            new CharacterTemplate { Name = "Tamer", Blurb = "Fights with borrowed teeth. Keeps them fed and healed.", Str = 20, Dex = 20, Int = 40, Skills = new[] { new SkillPick(SkillName.AnimalTaming, 50), new SkillPick(SkillName.AnimalLore, 30), new SkillPick(SkillName.Veterinary, 20) } },
            new CharacterTemplate { Name = "Thief", Blurb = "Takes what is not nailed down, from pockets you never felt.", Str = 20, Dex = 50, Int = StatMin, Skills = new[] { new SkillPick(SkillName.Stealing, 50), new SkillPick(SkillName.Hiding, 30), new SkillPick(SkillName.Snooping, 20) } },
            new CharacterTemplate { Name = "Bard", Blurb = "Sets monsters on each other and walks away whistling.", Str = 20, Dex = 30, Int = 30, Skills = new[] { new SkillPick(SkillName.Musicianship, 50), new SkillPick(SkillName.Provocation, 30), new SkillPick(SkillName.Peacemaking, 20) } },
        };

        public static bool IsSkinHue(int hue) => hue >= SkinHueFirst && hue < SkinHueFirst + SkinHueCount;

        // Sets values[index] to `want`, taking or giving the difference to or from
        // the others, so the total cannot move. No donor is taken below `min` or
        // pushed above `max`.
        //
        // The donor is always the slot with the most headroom. Equal donors break to
        // the lowest index, so two screens given the same target arrive at the same
        // totals.
        public static void Rebalance(int[] values, int index, int want, int min, int max, bool[] locked = null)
        {
            // An index outside the array, or a locked target, leaves every value untouched; a null
            // array does nothing either.
            if (values == null || (uint)index >= values.Length || IsLocked(locked, index)) return;

            // The target is clamped before the difference is taken, so an out-of-range request
            // moves as far as the bounds allow and no further.
            want = Math.Clamp(want, min, max);
            int delta = want - values[index];
            if (delta == 0) return;
            values[index] = want;

            while (delta != 0)
            {
                int donor = -1;
                for (int i = 0; i < values.Length; i++)
                {
                    if (i == index || IsLocked(locked, i)) continue;
                    // Headroom runs one way or the other: when raising, a donor can give down to
                    // min; when lowering, it can take up to max.
                    var spare = delta > 0 ? values[i] - min : max - values[i];
                    if (spare <= 0) continue;
                    // Strictly greater spare is needed to replace the current donor, which is what
                    // makes ties go to the lower index.
                    if (donor >= 0 && spare <= (delta > 0 ? values[donor] - min : max - values[donor])) continue;
                    donor = i;
                }
                // No slot has headroom left, so the remainder is handed back to the target below.
                if (donor < 0) break;

                // Example with min 10 and max 60: raising slot 0 from 20 to 50 across {20, 30, 30}
                // takes 20 from slot 1, then 10 from slot 2, ending at {50, 10, 20}.
                int step = delta > 0
                    ? Math.Min(delta, values[donor] - min)
                    : Math.Max(delta, values[donor] - max);
                values[donor] -= step;
                delta -= step;
            }

            // Whatever could not be taken back is given back, so a full screen stays
            // full instead of stranding points nothing else will claim.
            values[index] -= delta;
        }

        // A locked slot is a point the player already has: the profession preset.
        public static bool IsLocked(bool[] locked, int index) =>
            locked != null && (uint)index < locked.Length && locked[index];

        // A slot can only be raised if some other one is open. A preset can lock
        // them all, and then the buttons have to know.
        public static bool HasDonor(bool[] locked, int index, int count)
        {
            // With a null lock array any other index counts, so the result is false only when
            // count is at most 1.
            for (int i = 0; i < count; i++)
                if (i != index && !IsLocked(locked, i)) return true;
            return false;
        }

        // A single spelling of the rule, so the prompt, the create screen and the
        // character-list box all reject the same names for the same reasons. Nothing
        // here reaches the account store to decide whether the name is free — that is
        // the caller's job.
        //
        // Letters, digits, spaces, apostrophes and hyphens; two separators never in a
        // row ("Lord of  the rings" type things get refused). Surrounding space is
        // refused rather than trimmed, so the box never shows one string and files an
        // account under another.
        public static bool ValidateName(string name, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(name)) { error = "Your character needs a name."; return false; }
            // Any leading or trailing whitespace fails here, not just spaces, because Trim strips
            // all of it.
            if (name != name.Trim()) { error = "A name cannot begin or end with a space."; return false; }
            if (name.Length is < NameMinLength or > NameMaxLength)
            { error = $"A name is {NameMinLength} to {NameMaxLength} characters."; return false; }
            // Checking the first character also stops a name from opening with a digit or
            // separator; the loop below could not catch that.
            if (!char.IsLetter(name[0])) { error = "A name must begin with a letter."; return false; }

            bool separator = false;
            foreach (var c in name)
            {
                // Only these three characters count as separators; any other punctuation fails the
                // clean check.
                bool punct = c is ' ' or '\'' or '-';
                bool clean = char.IsLetterOrDigit(c) || punct;
                if (!clean) { error = "A name may use letters, numbers, spaces, apostrophes and hyphens only."; return false; }
                // The flag resets on every non-separator, so "O'Neil-Ray" passes while "O''Neil"
                // does not.
                if (punct && separator) { error = "A name cannot use two separators in a row."; return false; }
                separator = punct;
            }
            return true;
        }

        public static bool Validate(string name, int str, int dex, int intel,
            IReadOnlyList<SkillPick> skills, int hue, out string error)
        {
            if (!ValidateName(name, out error)) return false;

            // The range check runs before the total, so a stat of 70 reports the range error even
            // if the three add to 80.
            if (str is < StatMin or > StatMax || dex is < StatMin or > StatMax || intel is < StatMin or > StatMax)
            { error = $"Each stat must be {StatMin} to {StatMax}."; return false; }
            if (str + dex + intel != StatTotal)
            { error = $"Stats must total exactly {StatTotal}."; return false; }

            if (skills == null || skills.Count != SkillPicks)
            { error = $"Choose exactly {SkillPicks} skills."; return false; }
            int sum = 0;
            for (int i = 0; i < skills.Count; i++)
            {
                var pick = skills[i];
                // A cast integer that names no enum member is refused here, before it can reach
                // the name lookup for the duplicate message.
                if (!Enum.IsDefined(typeof(SkillName), pick.Skill)) { error = "That is not a skill."; return false; }
                if (pick.Value is < 0 or > SkillMax) { error = $"A starting skill cannot pass {SkillMax}."; return false; }
                // This compares each pick only against earlier ones, so the first repeated pick is
                // the one named.
                for (int j = 0; j < i; j++)
                    if (skills[j].Skill == pick.Skill) { error = $"{SkillNames.Display(pick.Skill)} is chosen twice."; return false; }
                sum += pick.Value;
            }
            if (sum != SkillTotal) { error = $"Skills must total exactly {SkillTotal}."; return false; }

            // The hue bound is exclusive at SkinHueFirst + SkinHueCount, so 1002 through 1058 are
            // accepted.
            if (!IsSkinHue(hue)) { error = "That is not a skin tone."; return false; }
            return true;
        }
    }
}
