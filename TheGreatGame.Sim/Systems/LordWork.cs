using System;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Systems;

/// <summary>
/// Work the lord does himself: gathering raw resources and building.
/// </summary>
public static class LordWork
{
    /// <summary>Labour days produced per day of the lord's own work.</summary>
    public const float Hands = 2f;

    /// <summary>Gathers one raw resource: wood, or fish. The land's richness caps it. Returns
    /// what was gathered.</summary>
    public static float Gather(Settlement s, Resource resource, float days)
    {
        if (days <= 0f)
        {
            return 0f;
        }
        WorkplaceDef? def = resource switch
        {
            Resource.Wood => Catalog.Woodcutter,
            Resource.Fish => Catalog.Fishery,
            _ => null,
        };
        if (def == null)
        {
            return 0f;
        }
        // Land that lacks the resource still yields at 0.6 richness. One day with output 3 per
        // worker gives 1 * 2 * 3 * 0.6 = 3.6.
        float richness = s.Land.Has(resource) ? s.Land.Richness(resource) : 0.6f;
        float yield = days * Hands * def.OutputPerWorker * richness;
        s.Stock.Add(resource, yield);
        return yield;
    }

    /// <summary>Puts days of labour into a ready construction site and completes it when the
    /// work is done. Returns the labour applied.</summary>
    public static float Build(World world, Settlement s, ConstructionSite site, float days)
    {
        // A site from another settlement, or one not yet ready, takes no labour.
        if (days <= 0f || !site.Ready || !s.Sites.Contains(site))
        {
            return 0f;
        }
        // Labour is capped at what remains: 3 days give 6 labour, but with 4 left only 4 is
        // applied. The floor at zero keeps an overshot site from getting negative labour.
        float worked = Math.Min(days * Hands, Math.Max(0f, site.Def.LaborDays - site.LaborDone));
        site.LaborDone += worked;
        if (site.IsComplete)
        {
            world.CompleteConstruction(s, site);
        }
        return worked;
    }

    public static void Record(World world, Settlement s, string what, float amount)
    {
        // Amounts under half a unit produce no log entry.
        if (amount >= 0.5f)
        {
            world.Log(s, EventKind.Economy, $"Лорд сам {what}: {amount:0.#}");
        }
    }
}
