namespace TheGreatGame.Sim.Economy;

/// <summary>
/// Учёт движения денег за период.
/// </summary>
public sealed class MoneyLedger
{
    public float Minted;

    public float Exports;

    public float Imports;

    public float Upkeep;

    public float EpochCosts;

    public float Immigrants;

    public float Emigrants;

    /// <summary>Итоговое изменение денег за период.</summary>
    public float NetChange => Minted + Exports - Imports - Upkeep - EpochCosts + Immigrants - Emigrants;
}
