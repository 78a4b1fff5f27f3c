using System;
using System.Collections.Generic;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Systems;

/// <summary>
/// Clears goods between sellers and buyers and lets the merchant community trade with the
/// outside world.
/// </summary>
public static class Markets
{
    /// <summary>How quickly a local price follows excess demand.</summary>
    public const float PriceResponse = 0.1f;

    /// <summary>A bid or ask below this is a rounding artefact and is left out of the book.</summary>
    private const float MinTrade = 0.0001f;

    /// <summary>No sale falls below this share of the base price, even with unsold surplus.</summary>
    private const float FloorShare = 0.1f;

    /// <summary>The local cost of living against the regional one: basket-weighted local prices
    /// over the merchants' base prices.</summary>
    public static float PriceIndex(World world, Settlement s)
    {
        float local = 0f, anchor = 0f;
        foreach (Resource r in ResourceInfo.All)
        {
            float weight = ResourceInfo.Def(r).Basket;
            local += weight * s.Market.Price(r);
            anchor += weight * world.Merchants.BasePrice(r);
        }
        return local / anchor;
    }

    public static void Run(World world)
    {
        // These lists are reused for every resource and settlement, and Clear empties them before
        // each use.
        var asks = new List<(IMarketSeller, float)>();
        var bids = new List<(IMarketBuyer, float)>();
        foreach (Settlement s in world.Settlements)
        {
            // Fine foods clear first, then the cheaper staple before the dearer one, then
            // everything else.
            foreach (Need f in Needs.FineFoods)
            {
                Clear(world, s, f.Resource, asks, bids);
            }
            // On a price tie grain counts as the staple.
            Resource staple = s.Market.Price(Resource.Grain) <= s.Market.Price(Resource.Fish) ? Resource.Grain : Resource.Fish;
            Resource other = staple == Resource.Grain ? Resource.Fish : Resource.Grain;
            Clear(world, s, staple, asks, bids);
            Clear(world, s, other, asks, bids);
            foreach (Resource r in ResourceInfo.All)
            {
                if (!ResourceInfo.IsStaple(r) && !Needs.IsFineFood(r))
                {
                    Clear(world, s, r, asks, bids);
                }
            }
            // Wants and extra bids last one day. They are cleared only after every resource in
            // this settlement has been cleared.
            s.Wants.Clear();
            s.Market.ExtraBids.Clear();
        }
    }

    private static void Clear(World world, Settlement s, Resource r, List<(IMarketSeller, float)> asks, List<(IMarketBuyer, float)> bids)
    {
        Marketplace market = s.Market;
        float price = market.Price(r);

        asks.Clear();
        bids.Clear();
        CollectAsks(world, s, r, asks);
        CollectBids(s, r, price, bids);

        float supply = 0f, demand = 0f;
        foreach ((IMarketSeller, float) a in asks)
        {
            supply += a.Item2;
        }
        foreach ((IMarketBuyer, float) b in bids)
        {
            demand += b.Item2;
        }

        // In a staple shortage the lord may open the granary to cover the shortfall.
        if (demand > supply && ResourceInfo.IsStaple(r) && s.Policy.OpenGranaryInShortage)
        {
            // The released amount is also merged into the lord's ask, so the granary's sellers are
            // paid like any others.
            supply += OpenGranary(s, r, demand - supply, asks);
        }

        // The merchant community is an actor with a purse and routes, not a settlement stock.
        Merchants mc = world.Merchants;
        float exportPrice = mc.ExportPrice(r);
        float importPrice = mc.ImportPrice(r);

        float traded = Math.Min(supply, demand);
        // The share of every ask that sells and the share of every bid that is filled. Example:
        // supply 10, demand 4 gives buyFactor 0.4 and sellFactor 1.
        float buyFactor = supply > 0f ? traded / supply : 0f;
        float sellFactor = demand > 0f ? traded / demand : 0f;

        float rawImport = 0f, rawExport = 0f;
        bool thin = false;
        // At or above the import price imports fill the gap. Every seller then sells in full,
        // since traded equals supply.
        if (demand > supply && price >= importPrice)
        {
            // Sold at the import price, so the whole of net excess demand is answered.
            rawImport = demand - supply;
            sellFactor = 1f;
        }
        else if (supply > demand && price <= exportPrice)
        {
            // Exports are limited by the merchants' purse, and a negative purse exports nothing.
            // Example: supply 10, demand 4, purse 12, price 2 gives an export of min(6, 6) = 6,
            // and buyFactor (4 + 6) / 10 = 1.
            rawExport = Math.Min(supply - demand, Math.Max(0f, mc.Purse) / price);
            buyFactor = (demand + rawExport) / supply;
            // Thin means surplus is still unsold after exporting. The price may then fall below
            // the export price, down to a tenth of the base price.
            thin = supply - demand - rawExport > MinTrade;
        }
        // Merchants are paid for what they import and pay for what they export.
        mc.Purse += (rawImport - rawExport) * price;
        world.Money.Imports += rawImport * price;
        world.Money.Exports += rawExport * price;

        // Sellers are paid the clearing price less the market fee.
        float fee = s.Policy.MarketFee;
        foreach ((IMarketSeller seller, float offered) in asks)
        {
            float qty = offered * buyFactor;
            if (qty < MinTrade)
            {
                continue;
            }
            // A lord does not tax his own hearth; his stock is already accounted for.
            float cut = ReferenceEquals(seller, s) ? 0f : qty * price * fee;
            seller.Deliver(r, qty, qty * price - cut);
            s.Treasury += cut;
            s.Counters.MarketFees += cut;
        }
        float luxury = Needs.IsLuxury(r) ? s.Policy.LuxuryTax : 0f;
        foreach ((IMarketBuyer buyer, float bid) in bids)
        {
            float qty = bid * sellFactor;
            if (qty < MinTrade)
            {
                continue;
            }
            // Only households pay the luxury tax, and it is added on top of the price.
            float cut = buyer is Household ? qty * price * luxury : 0f;
            // Sellers get the pre-tax price; the lord's cut comes out of what the buyer paid.
            buyer.Receive(r, qty, qty * price + cut);
            s.Treasury += cut;
            s.Counters.LuxuryTax += cut;
        }

        mc.RegisterImport(r, rawImport);
        mc.RegisterExport(r, rawExport);
        market.Record(r, supply, demand, traded, rawImport, rawExport);

        // Price tracks local net excess demand, counting imports as supply and exports as
        // demand.
        float effSupply = supply + rawImport;
        float effDemand = demand + rawExport;
        // The 0.01 keeps the division finite when nothing is offered or wanted. Example: effective
        // supply 10 and demand 15 give an imbalance of 5 / 15 ≈ 0.33, so the target is price ×
        // 1.033.
        float imbalance = (effDemand - effSupply) / Math.Max(0.01f, Math.Max(effSupply, effDemand));
        float target = price * (1f + PriceResponse * imbalance);
        float floor = thin ? mc.BasePrice(r) * FloorShare : exportPrice;
        // The price never rises above the import price. It never drops below the export price
        // unless the market is thin.
        market.SetPrice(r, Math.Max(floor, Math.Min(importPrice, target)));
    }

    private static float OpenGranary(Settlement s, Resource r, float shortfall, List<(IMarketSeller, float)> asks)
    {
        float offered = 0f;
        int i = -1;
        // The index of the lord's own ask, which CollectAsks adds at most once.
        for (int j = 0; j < asks.Count; j++)
        {
            if (ReferenceEquals(asks[j].Item1, s))
            {
                i = j;
                offered = asks[j].Item2;
            }
        }
        // Unlike CollectAsks this does not hold back the policy reserve, which is what opening the
        // granary releases. Inputs for the lord's workshops and what he already offers are still
        // kept out.
        float released = Math.Min(shortfall, s.Stock[r] - LordWorkshopNeed(s, r) - offered);
        if (released <= MinTrade)
        {
            return 0f;
        }
        if (i >= 0)
        {
            asks[i] = (s, offered + released);
        }
        else
        {
            asks.Add((s, released));
        }
        return released;
    }

    private static void CollectAsks(World world, Settlement s, Resource r, List<(IMarketSeller, float)> asks)
    {
        // The lord offers only stock above his reserve and above the inputs his own workshops
        // need.
        float home = s.Stock[r] - s.Policy.Reserve(r) - LordWorkshopNeed(s, r);
        if (home > MinTrade)
        {
            asks.Add((s, home));
        }
        foreach (Workplace w in s.Workplaces)
        {
            if (w.Lease != null && w.Def.Output == r && w.Lease.Stock[r] > MinTrade)
            {
                asks.Add((w.Lease, w.Lease.Stock[r]));
            }
        }
        // Goods consigned to the merchants in this town are offered as well.
        float consigned = s.Market.Consignment[r];
        if (consigned > MinTrade)
        {
            // Wraps the town's consignment table so it can be paid through the same seller
            // interface.
            var consignment = new Consignment(world.Merchants, s.Market.Consignment);
            asks.Add((consignment, consigned));
        }
    }

    private static void CollectBids(Settlement s, Resource r, float price, List<(IMarketBuyer, float)> bids)
    {
        foreach (Household h in s.Households)
        {
            float qty = Consumption.Bid(s, h, r, price);
            if (qty > MinTrade)
            {
                bids.Add((h, qty));
            }
        }
        foreach (Workplace w in s.Workplaces)
        {
            // Leased workplaces buy their inputs out of the master's savings.
            if (w.Lease == null)
            {
                continue;
            }
            float qty = MasterInputBid(w, r, price);
            if (qty > MinTrade)
            {
                bids.Add((w.Lease, qty));
            }
        }
        // Unfinished work buys its own materials, from the same stock as households do.
        foreach (ConstructionSite site in s.Sites)
        {
            if (site.Owner == null || site.Ready)
            {
                continue;
            }
            foreach (ResourceAmount req in site.Def.Cost)
            {
                if (req.Resource != r)
                {
                    continue;
                }
                // A site bids for the material still missing, capped by what its owner's savings
                // buy at this price.
                float qty = Math.Min(req.Amount - site.Materials[r], Math.Max(0f, site.Owner.Savings) / price);
                if (qty > MinTrade)
                {
                    bids.Add((site, qty));
                }
            }
        }
        float government = 0f;
        foreach (Want w in s.Wants)
        {
            if (w.Resource == r && w.MaxPrice >= price)
            {
                government += w.Amount;
            }
        }
        // The lord's market bids are cash, so they are capped by the treasury: a lord
        // with no money stops buying.
        government = Math.Min(government, Math.Max(0f, s.Treasury) / price);
        if (government > MinTrade)
        {
            bids.Add((s, government));
        }
        foreach (ExtraBid bid in s.Market.ExtraBids)
        {
            if (bid.Resource == r)
            {
                // Extra bids enter the book without a price limit or a MinTrade check.
                bids.Add((bid.Buyer, bid.Amount));
            }
        }
    }

    /// <summary>Inputs set aside for the lord's own working workshops.</summary>
    public static float LordWorkshopNeed(Settlement s, Resource r)
    {
        float total = 0f;
        foreach (Workplace w in s.Workplaces)
        {
            if (w.Lease != null || w.Idle)
            {
                continue;
            }
            foreach (ResourceAmount input in w.Def.InputsPerWorker)
            {
                if (input.Resource == r)
                {
                    // A full crew's inputs are set aside, whatever the number of workers now.
                    total += input.Amount * w.Def.MaxWorkers;
                }
            }
        }
        return total;
    }

    /// <summary>What a leased workplace bids for one of its inputs, within what its master has
    /// left after paying wages.</summary>
    private static float MasterInputBid(Workplace w, Resource r, float price)
    {
        // The budget is savings after one round of wages for the current crew, and never negative.
        float budget = Math.Max(0f, w.Lease!.Master.Savings - (w.Workers.Count * w.Wage));
        // Replacing worn-out tools is part of the operating budget.
        if (r == Resource.Tools)
        {
            // The tool target is max(1, workers) × ToolWear × 10, so an empty workshop counts as
            // one worker. With stock above the target the bid is negative and the MinTrade check
            // drops it.
            float taken = Math.Max(1, w.Workers.Count) * Production.ToolWear * 10f;
            return Math.Min(taken - w.Lease!.Stock[r], budget / price);
        }
        foreach (ResourceAmount input in w.Def.InputsPerWorker)
        {
            if (input.Resource == r)
            {
                // Aims at two rounds of inputs for the current crew, less what is in stock.
                return Math.Min(input.Amount * Math.Max(1, w.Workers.Count) * 2f - w.Lease!.Stock[r], budget / price);
            }
        }
        return 0f;
    }
}
