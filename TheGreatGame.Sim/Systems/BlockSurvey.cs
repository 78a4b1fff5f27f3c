using System.Collections.Generic;

namespace TheGreatGame.Sim.Systems;

/// <summary>The result of surveying a block for building.</summary>
public sealed class BlockSurvey
{
    /// <summary>Inside the lord's own walls.</summary>
    public bool InTown;
    public bool Clear;
    public bool Linked;
    public bool Affordable;
    public float Cost;
    /// <summary>The length of the lane that links the block to the roads.</summary>
    public float LinkLength;
    public List<Spot>? Link;
    /// <summary>How far the nearer end of the block's street is from the market.</summary>
    public float ToMarket;
    public string? Problem;

    /// <summary>
    /// Cost, Link and Problem do not enter into this. Only the four flags decide.
    /// </summary>
    public bool Ok => InTown && Clear && Linked && Affordable;
}
