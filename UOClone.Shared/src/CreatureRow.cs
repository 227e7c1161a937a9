/*
 * Defines an immutable record of a creature's stats, skills, damage and gold ranges, and taming
 * threshold. A creature is tamable whenever its taming skill is above the Wild sentinel.
 */
namespace UOClone.Shared
{
    public readonly struct CreatureRow
    {
        /// <summary>
        /// Sentinel taming skill; a row whose TameSkill is exactly this value reports Tamable as
        /// false.
        /// </summary>
        public const double Wild = -1000.0;

        public readonly string Key;
        public readonly string Name;
        public readonly int Body;
        public readonly int Sound;
        public readonly int Str, Dex, Int, Hits;
        public readonly int Wrestling, Tactics, Resist, Armor;
        public readonly int DamageMin, DamageMax;
        public readonly int GoldMin, GoldMax;
        public readonly double TameSkill;
        public readonly bool Passive;

        public CreatureRow(string key, string name, int body, int sound,
            int str, int dex, int intel, int hits,
            int wrestling, int tactics, int resist, int armor,
            int damageMin, int damageMax,
            int goldMin, int goldMax,
            double tameSkill, bool passive)
        {
            Key = key; Name = name; Body = body; Sound = sound;
            Str = str; Dex = dex; Int = intel; Hits = hits;
            Wrestling = wrestling; Tactics = tactics; Resist = resist; Armor = armor;
            DamageMin = damageMin; DamageMax = damageMax;
            GoldMin = goldMin; GoldMax = goldMax;
            TameSkill = tameSkill; Passive = passive;
        }

        /// <summary>
        /// The comparison is strict, so -1000.0 gives false while -999.0 or 0.0 gives true.
        /// </summary>
        public bool Tamable => TameSkill > Wild;
    }
}
