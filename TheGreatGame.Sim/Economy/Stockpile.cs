/*
 * Keeps a float amount for each resource, indexed by enum value. Take clamps withdrawals to what
 * is present. Spend removes a whole cost list without any check, so callers test Has first. Spoil
 * applies each resource's daily spoilage rate to its stock.
 */
using System;

namespace TheGreatGame.Sim.Economy;

/// <summary>
/// Запасы по каждому товару.
/// </summary>
public sealed class Stockpile
{
    readonly float[] _amounts = new float[ResourceInfo.Count];

    public float this[Resource resource]
    {
        get => _amounts[(int)resource];
        set => _amounts[(int)resource] = value;
    }

    /// <summary>
    /// Adds only grain, fish and bread, so meat and fruit are left out even though IsFood counts
    /// them.
    /// </summary>
    public float Food => this[Resource.Grain] + this[Resource.Fish] + this[Resource.Bread];

    public void Add(Resource resource, float amount)
    {
        _amounts[(int)resource] += amount;
    }

    /// <summary>
    /// Забирает не больше, чем есть, и возвращает взятое.
    /// </summary>
    public float Take(Resource resource, float amount)
    {
        // Never takes more than the stock holds. Example: asking for 30 when 20 is held takes 20
        // and leaves 0.
        float taken = Math.Min(amount, _amounts[(int)resource]);
        _amounts[(int)resource] -= taken;
        return taken;
    }

    /// <summary>
    /// Returns true for an empty cost. Checks each entry on its own, so a resource listed twice is
    /// compared against its full stock each time.
    /// </summary>
    public bool Has(ResourceAmount[] cost)
    {
        foreach (var entry in cost)
            if (this[entry.Resource] < entry.Amount) return false;
        return true;
    }

    /// <summary>
    /// Subtracts without clamping, so a stock goes negative unless Has was confirmed first.
    /// </summary>
    public void Spend(ResourceAmount[] cost)
    {
        foreach (var entry in cost) _amounts[(int)entry.Resource] -= entry.Amount;
    }

    public static float SpoilageRate(Resource resource)
        => ResourceInfo.Def(resource).Spoilage;

    /// <summary>Дневная порча запасов.</summary>
    public void Spoil()
    {
        // Example: 100 fish with a spoilage of 0.04 become 96 after one call. Stone has zero
        // spoilage and is left unchanged.
        foreach (var resource in ResourceInfo.All)
            _amounts[(int)resource] *= 1f - SpoilageRate(resource);
    }
}
