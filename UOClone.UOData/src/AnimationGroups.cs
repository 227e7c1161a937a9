/*
 * Numbers the 35 action groups of the people's animation set, 0 through 34. AnimFile.GroupFor
 * returns these for human bodies, and MountedSwing maps between them. IsTwoHandedStance answers
 * with a range check followed by a scan of a fixed id table. PeaceEquivalent folds armed and
 * war-mode groups onto their unarmed forms. Nothing here changes at run time: the methods only
 * read constants and that table.
 */
namespace UOClone.UOData
{
    /// <summary>
    /// The action group numbers of the people's animation set.
    /// </summary>
    public static class AnimationGroups
    {
        public const int WalkUnarmed        = 0;
        public const int WalkArmed          = 1;
        public const int RunUnarmed         = 2;
        public const int RunArmed           = 3;
        public const int Stand              = 4;
        public const int Fidget1            = 5;
        public const int Fidget2            = 6;
        public const int StandOneHandedAttack = 7;
        public const int StandTwoHandedAttack = 8;

        public const int AttackOneHanded    = 9;
        public const int AttackUnarmed1     = 10;
        public const int AttackUnarmed2     = 11;

        public const int AttackTwoHandedDown = 12;
        public const int AttackTwoHandedWide = 13;
        public const int AttackTwoHandedJab  = 14;

        public const int WalkWarMode        = 15;
        public const int CastDirected       = 16;
        public const int CastArea           = 17;
        public const int AttackBow          = 18;
        public const int AttackCrossbow     = 19;
        public const int GetHit             = 20;
        public const int Die1               = 21;
        public const int Die2               = 22;

        /// <summary>
        /// Mounted groups. MountedSwing sends AttackBow (18) to 27, AttackCrossbow (19) to 28, and
        /// any other on-foot group to 26.
        /// </summary>
        public const int OnMountRideSlow    = 23;
        public const int OnMountRideFast    = 24;
        public const int OnMountStand       = 25;
        public const int OnMountAttack      = 26;
        public const int OnMountAttackBow   = 27;
        public const int OnMountAttackCrossbow = 28;
        public const int OnMountSlapHorse   = 29;

        public const int Turn               = 30;
        public const int AttackUnarmedAndWalk = 31;
        public const int EmoteBow           = 32;
        public const int EmoteSalute        = 33;
        public const int Fidget3            = 34;

        /// <summary>
        /// One past the highest group, Fidget3 (34), so people groups run from 0 to 34.
        /// </summary>
        public const int PeopleGroupCount   = 35;

        // ---- two-handed stance ----------------------------------------------------
        // The animation ids, between 611 and 651, whose stance is two-handed.

        private static readonly ushort[] HandsBaseAnimIds =
        {
            0x0263, 0x0264, 0x0265, 0x0266, 0x0267, 0x0268, 0x0269, 0x026D, 0x0270,
            0x0272, 0x0274, 0x027A, 0x027C, 0x027F, 0x0281, 0x0286, 0x0288, 0x0289,
            0x028B,
        };

        public static bool IsTwoHandedStance(int animId)
        {
            // Cheap bounds test first, so an id such as 700 returns false without scanning the
            // table.
            if (animId is < 611 or > 651)
                return false;

            // Linear scan of the nineteen entries; a match anywhere means a two-handed stance.
            foreach (var id in HandsBaseAnimIds)
                if (animId == id)
                    return true;

            // Ids inside the range but absent from the table, such as 612 if it is not listed, end
            // here.
            return false;
        }

        /// <summary>
        /// The peaceful equivalent of a group: armed and war-mode walking, armed running
        /// and the attack stances become their unarmed forms; any other group is
        /// returned unchanged.
        /// </summary>
        public static int PeaceEquivalent(int group) => group switch
        {
            WalkArmed or WalkWarMode              => WalkUnarmed,
            RunArmed                              => RunUnarmed,
            StandOneHandedAttack or StandTwoHandedAttack => Stand,
            _                                     => group,
        };
    }
}
