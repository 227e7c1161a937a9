using System.Collections.Generic;
using UOClone.Shared;

namespace UOClone.Sim;

/// <summary>
/// An item: lying in the world at Location, inside a container (ParentSerial), or worn
/// (EquippedOn, Layer). Containers, corpses and doors are items too.
/// </summary>
public sealed class SimItem
{
    public readonly uint Serial;
    public ushort Graphic;
    public ushort Amount;
    public string Name;
    public ushort Hue;
    public Point3D Location;
    public uint ParentSerial;
    /// <summary>Position inside the parent container's gump.</summary>
    public ushort ContainerX, ContainerY;
    public uint EquippedOn;
    public Layer Layer;
    public bool Movable = true;
    public bool Blessed, Locked, Exceptional, Temporary;
    public string Crafter;
    /// <summary>Gold a bank check is worth; 0 for anything else.</summary>
    public int CheckWorth;
    public byte PoisonCharges;
    /// <summary>Harvests left in a tool; a new one starts with its full count.</summary>
    public int UsesRemaining;
    /// <summary>The spell a scroll teaches.</summary>
    public SpellId TeachesSpell;
    /// <summary>A spellbook's spells; null for anything that is no spellbook.</summary>
    public List<SpellId> Spells;
    public CorpseData Corpse;
    public DoorData Door;
    /// <summary>When a loose item on the ground rots away; 0 until a sweep stamps it.</summary>
    public double GroundDecayAt;
    /// <summary>The serials inside; null for an item that is no container.</summary>
    public List<uint> Contents { get; private set; }

    public bool IsContainer => Contents != null;
    public bool IsCorpse => Corpse != null;
    public bool IsDoor => Door != null;
    public bool IsSpellbook => Spells != null;
    public bool IsEquipped => EquippedOn != 0;
    public bool OnGround => ParentSerial == 0 && EquippedOn == 0;

    public SimItem(uint serial, ushort graphic, ushort amount)
    {
        Serial = serial;
        Graphic = graphic;
        Amount = amount;
        UsesRemaining = HarvestTiles.ToolUses(graphic);
    }

    /// <summary>Lets the item hold contents; an existing list is kept.</summary>
    public void MakeContainer() => Contents ??= new List<uint>();
}
