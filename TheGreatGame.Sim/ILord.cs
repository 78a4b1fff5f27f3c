namespace TheGreatGame.Sim;

/// <summary>
/// A ruler, deciding for a settlement.
/// </summary>
public interface ILord
{
    /// <summary>
    /// Makes the lord's choices for one settlement, with the whole world given.
    /// </summary>
    void Think(World world, Settlement settlement);
}
