using System.Collections.Generic;

namespace UOClone.Sim;

/// <summary>
/// An open trade window: the two offers and two ACCEPT flags, between two players.
/// </summary>
public sealed class TradeSession
{
    public uint A;
    public uint B;
    public readonly List<uint> OfferA = new();
    public readonly List<uint> OfferB = new();
    public bool AcceptA;
    public bool AcceptB;

    /// <summary>
    /// Any id that is not A counts as B, so callers have to pass one of the two parties.
    /// </summary>
    public List<uint> OfferOf(uint who) => who == A ? OfferA : OfferB;

    public uint PartnerOf(uint who) => who == A ? B : A;

    public bool AcceptOf(uint who) => who == A ? AcceptA : AcceptB;
}
