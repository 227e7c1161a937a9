using Mirror;
using UnityEngine;
using UOClone.Client;
using UOClone.Tests.Client;
using Xunit;
using static UOClone.Tests.Loopback.JoinTests;
using static UOClone.Tests.Start.StartTests;

namespace UOClone.Tests.Loopback;

/// <summary>A host and a second process, as in <see cref="JoinTests"/>: one player starts a trade
/// with the other from the click menu.</summary>
public class TradeTests
{
    [Fact]
    public void TheClickMenusTradeRowOpensTheTradeWindowOnBothSides()
    {
        if (FreshStart.Phase == null)
        {
            HostAndJoin(this, nameof(TheClickMenusTradeRowOpensTheTradeWindowOnBothSides));
            return;
        }
        Enter();
        if (FreshStart.Phase == "join")
        {
            // Bob waits for the trade Alice offers.
            Until(() => TradeWindow.Active, "the trade window");
            return;
        }
        // Alice clicks Bob's name plate, then the menu's Trade row.
        Rect plate = default;
        Until(() => (plate = PlateOf("Bob")).width > 0, "Bob's plate");
        ClickGui(plate.center);
        // The menu opens right of and above the click; Trade is its second row.
        ClickGui(plate.center + new Vector2(4f + 64f, -6f + 2f + 20f + 10f));
        Until(() => TradeWindow.Active, "the trade window");
        Until(() => NetworkServer.connections.Count == 1, "Bob to leave");
    }
}
