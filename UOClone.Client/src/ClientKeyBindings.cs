/*
 * Defines two plain enumerations, game actions and macro step kinds, with no logic of their own.
 */
using UOClone.Server;
using UOClone.Shared;
using UOClone.UOData;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UOClone.Client
{
    /// <summary>
    /// Values run from zero in declaration order, so reordering or inserting members renumbers
    /// every later one.
    /// </summary>
    public enum GameAction
    {
        MoveUp, MoveRight, MoveDown, MoveLeft,
        ToggleWarMode, ClearTarget,
        ToggleBackpack, TogglePaperdoll, ToggleSpellbook,
        Resurrect, ToggleKeyBindings, ToggleHelp, ToggleOptions, ToggleMinimap,
        ToggleAdminPanel,
        SplitStackModifier, ZoomModifier, UseLast, LastTarget, WalkModifier,
        NearbyHostileBars, ToggleBarAnchors, ShowItemNames
    }

    /// <summary>
    /// Stored as a byte: UseLastItem is 0 and Say is 3.
    /// </summary>
    public enum MacroStepKind : byte { UseLastItem, LastTarget, UseSkill, Say }
}
