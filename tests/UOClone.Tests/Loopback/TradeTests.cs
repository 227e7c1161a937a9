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
            // Bob hails Alice once in the world, then waits for the trade she offers.
            EngineLoop.TypeText("\nhail\n");
            Until(() => TradeWindow.Active, "the trade window");
            return;
        }
        // Hailed, Alice clicks Bob's name plate, then the menu's Trade row.
        Until(() => Heard("Bob: hail"), "Bob's hail");
        Rect plate = PlateOf("Bob");
        ClickGui(plate.center);
        ClickGui(MenuRow(plate.center, 1));   // Trade
        Until(() => TradeWindow.Active, "the trade window");
        Until(() => NetworkServer.connections.Count == 1, "Bob to leave");
    }
}
