using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UOClone.Client;
using UOClone.Shared;
using UOClone.Tests.UOData;
using UOClone.UOData;
using UOClone.UOData.Unity;
using Xunit;

namespace UOClone.Tests.Client;

/// <summary>What an item's label says, and which worn pieces the doll and the body leave out.</summary>
public class ItemLabelTests
{
    [Fact]
    public void AnUnnamedItemTakesItsArtsNameForItsAmount()
    {
        if (FreshStart.Phase == null)
        {
            using var dir = new TempDir();
            FreshStart.Run(this, nameof(AnUnnamedItemTakesItsArtsNameForItsAmount), "labels", dir.Path);
            return;
        }
        ClientFiles.Write(Path.GetFullPath("data"), (0x103B, TileFlag.None, 0, "loa%ves/f%"), (0xEED, TileFlag.Generic, 0, "gold coin%s%"));
        new GameObject("Map").AddComponent<MapRenderer>();
        Assert.Equal("loaf", ItemLabels.Compose("", 0x103B, 1, false, ""));
        Assert.Equal("loaves (4)", ItemLabels.Compose(null, 0x103B, 4, false, ""));
        Assert.Equal("gold coins (250)", ItemLabels.Compose("", 0xEED, 250, false, ""));
        // No name in the tile data either: the graphic in hex.
        Assert.Equal("item 0eee", ItemLabels.Compose("", 0xEEE, 1, false, ""));
        Assert.Equal("Axe (2)\nExceptional\n(blessed)\nCrafted by Bo\n(locked down)", ItemLabels.Compose("Axe", 0xF49, 2, true, "Bo", true, true));
    }

    [Fact]
    public void WornPiecesHideWhatTheyCover()
    {
        const ushort Robe = 0x1F03, HoodedRobe = 8270, Kilt = 0x1537, Shoes = 0x170F, Skirt = 0x1516, Leggings = 0x13BE, Tunic = 0x1FA1;
        var anims = new Dictionary<ushort, int> { [Robe] = 1284, [HoodedRobe] = 1300, [Kilt] = 491, [Skirt] = 455, [Leggings] = 500, [Tunic] = 1258 };
        bool Hidden(Layer layer, params (Layer, ushort)[] worn)
        {
            var on = new Dictionary<Layer, ushort>();
            foreach (var (l, g) in worn) on[l] = g;
            return EquipmentLayers.IsCovered(on, layer, g => anims[g]);
        }
        // A full robe hides the shoes and whatever the torso and arms wear; a hood hides the helm.
        Assert.True(Hidden(Layer.Shoes, (Layer.Shoes, Shoes), (Layer.OuterTorso, Robe)));
        Assert.True(Hidden(Layer.Arms, (Layer.OuterTorso, Tunic)));
        Assert.True(Hidden(Layer.Helm, (Layer.OuterTorso, HoodedRobe)));
        Assert.False(Hidden(Layer.Helm, (Layer.OuterTorso, Robe)));
        Assert.False(Hidden(Layer.Shoes, (Layer.Shoes, Shoes)));
        // Short legwear goes under leg armour but not under a skirt, and under a long robe but
        // not a short one.
        Assert.True(Hidden(Layer.Pants, (Layer.Pants, Kilt), (Layer.OuterLegs, Leggings)));
        Assert.False(Hidden(Layer.Pants, (Layer.Pants, Kilt), (Layer.OuterLegs, Skirt)));
        Assert.True(Hidden(Layer.Pants, (Layer.Pants, Kilt), (Layer.OuterTorso, HoodedRobe)));
        Assert.False(Hidden(Layer.Pants, (Layer.Pants, Kilt), (Layer.OuterTorso, Tunic)));
    }
}
