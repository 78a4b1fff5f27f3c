using System.Collections.Generic;

namespace TheGreatGame.Sim.Systems;

/// <summary>The result of surveying a lot for building.</summary>
public sealed class BlockSurvey
{
    /// <summary>Inside the lord's own walls.</summary>
    public bool InTown;
    public bool Clear;
    public bool Linked;
    public bool Affordable;
    public float Cost;
    /// <summary>The walk to an existing house.</summary>
    public float LinkLength;
    public List<Spot>? Link;
    /// <summary>How far along the street network the place is from the market.</summary>
    public float ToMarket;
    public string? Problem;

    public bool Ok => InTown && Clear && Linked && Affordable;
}
