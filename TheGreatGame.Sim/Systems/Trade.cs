using System;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Systems;

/// <summary>
/// Caravans running between the towns. The merchants buy where a good is cheap and
/// ship it where, after the market fee and the freight, it fetches more than a
/// margin over its price.
///
/// Each day is run in two halves around the market clearing:
/// <list type="bullet">
/// <item><description><see cref="BeforeMarket"/> delivers the caravans that arrived
/// and places the merchants' bids for the clearing.</description></item>
/// <item><description><see cref="AfterMarket"/> sends out what was bought.</description></item>
/// </list>
/// </summary>
public static class Trade
{
    /// <summary>Miles a day.</summary>
    public const float CaravanSpeed = 15f;

    /// <summary>Freight per mile, counted against a run's profit.</summary>
    public const float FreightRate = 0.01f;

    /// <summary>How much the destination must pay over the price of the goods and the freight,
    /// as a share of the price, for a run to be worth taking.</summary>
    public const float MinMargin = 0.15f;

    /// <summary>What is bid for one road is capped at this share of the guild's cash.</summary>
    private const float MaxStake = 0.05f;

    /// <summary>How many days of the destination's demand a road may fill, less what is
    /// already on sale there and on its way.</summary>
    private const float AppetiteDays = 3f;

    /// <summary>A lot that is not worth taking out, measured in goods.</summary>
    private const float MinLot = 1f;

    /// <summary>
    /// E.g. 100 miles: 1 coin.
    /// </summary>
    public static float Freight(Settlement a, Settlement b)
        => FreightRate * a.DistanceTo(b);

    /// <summary>
    /// Never under a day; 20 miles at 15 a day takes 2.
    /// </summary>
    public static int TravelDays(Settlement a, Settlement b)
        => Math.Max(1, (int)Math.Ceiling(a.DistanceTo(b) / CaravanSpeed));

    // ----- the day: morning ----------------------------------------------

    public static void BeforeMarket(World world)
    {
        // Delivered first, so arrivals count as consignment and no longer as in transit.
        Deliver(world);
        PlanLoads(world);
    }

    // ----- the day: evening ----------------------------------------------

    public static void AfterMarket(World world)
    {
        // Loads that bought nothing send no caravan; all are dropped every evening.
        foreach ((Settlement from, Resource resource, CaravanLoading loaded) in world.Loads)
        {
            if (loaded.Loaded > 0f)
                world.Caravans.Add(new Caravan(from, loaded.To, resource, loaded.Loaded, TravelDays(from, loaded.To)));
        }
        world.Loads.Clear();
    }

    /// <summary>What reached its town is put on sale there.</summary>
    private static void Deliver(World world)
    {
        for (int i = world.Caravans.Count - 1; i >= 0; i--)
        {
            Caravan van = world.Caravans[i];
            // Counted down before the check: a caravan with one day left delivers this morning.
            if (--van.DaysLeft > 0)
                continue;

            van.To.Market.Consignment.Add(van.Resource, van.Amount);
            world.Caravans.RemoveAt(i);
        }
    }

    /// <summary>The guild's own bids for the clearing: for every town and good, the most
    /// profitable destination, and a bid for as much as it lacks.</summary>
    private static void PlanLoads(World world)
    {
        foreach (Settlement from in world.Settlements)
        {
            foreach (Resource resource in ResourceInfo.All)
            {
                float at = from.Market.Price(resource);

                Settlement best = null;
                // Only a road beating the minimum margin is taken; each better one raises the bar,
                // so the most profitable wins and ties keep the first.
                float margin = at * MinMargin;

                foreach (Settlement to in world.Settlements)
                {
                    if (to == from || !Epochs.CanTrade(from, to))
                        continue;

                    // The price at a town includes a fee it takes of the sales it clears.
                    float profit = to.Market.Price(resource) * (1f - to.Policy.MarketFee) - at - Freight(from, to);
                    if (profit > margin)
                    {
                        best = to;
                        margin = profit;
                    }
                }

                if (best == null)
                    continue;

                // May come out negative when the town is already stocked; the lot check then skips
                // the road.
                float shortOfAppetite = best.Market.Demand(resource) * AppetiteDays
                    - best.Market.Consignment[resource]
                    - InTransit(world, best, resource);

                // Never more on a road than the stake allows (MaxStake).
                float wanted = Math.Min(shortOfAppetite, world.Merchants.GuildCash * MaxStake / at);
                // E.g. guild cash 1000, price 5: at most 10 goods.
                if (wanted < MinLot)
                    continue;

                var loading = new CaravanLoading(world.Merchants, best);
                from.Market.ExtraBids.Add(new ExtraBid(loading, resource, wanted));
                world.Loads.Add((from, resource, loading));
            }
        }
    }

    /// <summary>What is already on its way to a town.</summary>
    private static float InTransit(World world, Settlement to, Resource resource)
    {
        float amount = 0f;
        foreach (Caravan c in world.Caravans)
        {
            if (c.To == to && c.Resource == resource)
                amount += c.Amount;
        }
        return amount;
    }
}
