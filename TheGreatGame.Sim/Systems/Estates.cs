/*
 * Sells plots on a timer: when a plot price is set, the manor is unlocked and DaysBetweenSales
 * days have passed, the richest household with no plots and enough savings buys up to MaxPlots. A
 * plot is paid for only if a private construction site for the most profitable eligible workshop
 * actually opens, and a manor site follows if the buyer owns no house. Forfeit reverses this: it
 * releases the manor, dismisses workers on the household's sites, returns their materials to
 * settlement stock and frees their plots.
 */
using System;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Systems
{
    // Продажа участков. Раз в несколько дней поселение продаёт участки самой богатой семье без
    // своей земли: под самые выгодные мастерские и под усадьбу, если её ещё нет.
    public static class Estates
    {
        public const int MaxPlots = 3;
        public const float BuildingFund = 400f;     // сверх цены участка — на постройку
        public const int DaysBetweenSales = 10;

        public static void Run(World world)
        {
            foreach (var s in world.Settlements)
                if (s.Policy.PlotPrice > 0f && s.IsUnlocked(Catalog.Manor) && world.Day - s.LastPlotSale >= DaysBetweenSales)
                    TrySell(world, s);
        }

        private static void TrySell(World world, Settlement s)
        {
            float price = s.Policy.PlotPrice;
            Household buyer = null;
            foreach (Household h in s.Households)
            {
                // Savings of at least price plus the building fund guarantee that howMany below is
                // at least 1.
                if (h.Plots != 0 || h.Savings < price + BuildingFund) continue;
                if (buyer == null || h.Savings > buyer.Savings) buyer = h;
            }
            if (buyer == null) return;

            // Example: savings 1000, fund 400, price 250 gives 600 / 250 = 2.4, truncated to 2
            // plots.
            int howMany = Math.Min(MaxPlots, (int)((buyer.Savings - BuildingFund) / price));
            int bought = 0;
            // BestWorkplace is re-evaluated each round; only other owners' sites are excluded, so
            // the buyer may get the same workshop more than once.
            for (int k = 0; k < howMany; k++)
            {
                WorkplaceDef def = BestWorkplace(s, buyer);
                if (def == null) break;
                if (world.StartPrivateConstruction(s, buyer, def, s.Policy.ConstructionWage) == null) break;
                bought++;
            }
            // If no site opened, nothing is charged and LastPlotSale stays unchanged, so the next
            // Run tries again.
            if (bought == 0) return;

            // Payment comes after the sites open, so the buyer pays only for plots that were
            // actually used.
            buyer.Savings -= bought * price;
            buyer.Plots += bought;
            s.Treasury += bought * price;
            s.Counters.PlotSales += bought * price;
            s.LastPlotSale = world.Day;
            world.Log(s, EventKind.Economy, string.Format("{0} с семьёй купили участков: {1}", buyer.HeadName, bought));

            // The manor site is not counted among the bought plots or charged for here.
            if (Manor(s, buyer) == null)
                world.StartPrivateConstruction(s, buyer, Catalog.Manor, s.Policy.ConstructionWage);
        }

        // Самая доходная мастерская, которую можно поставить на участке, если сырьё для неё продаётся.
        private static WorkplaceDef BestWorkplace(Settlement s, Household buyer)
        {
            WorkplaceDef best = null;
            // Starting at the prevailing wage means a workshop must beat working for hire to be
            // chosen.
            float bestMargin = s.PrevailingWage;     // выгоднее, чем работать по найму
            foreach (WorkplaceDef def in Catalog.Workplaces)
            {
                if (!s.CanBuild(def, privately: true) || !InputsTraded(s, def) || BeingBuiltByOthers(s, def, buyer)) continue;
                // Obrok share 0, since World.CompleteConstruction gives owned workshops a lease
                // with zero obrok.
                float margin = Enterprise.MarginPerWorker(s, def, 0f);
                if (margin > bestMargin) { best = def; bestMargin = margin; }
            }
            return best;
        }

        // Такую же мастерскую уже строит другая семья.
        private static bool BeingBuiltByOthers(Settlement s, WorkplaceDef def, Household buyer)
        {
            foreach (ConstructionSite site in s.Sites)
                if (site.Owner != null && site.Owner != buyer && site.Def == def) return true;
            return false;
        }

        // Всё сырьё для мастерской можно купить на рынке.
        private static bool InputsTraded(Settlement s, WorkplaceDef def)
        {
            foreach (ResourceAmount c in def.InputsPerWorker)
                if (s.Market.Sold(c.Resource) + s.Market.Imported(c.Resource) <= 0f) return false;
            return true;
        }

        public static House Manor(Settlement s, Household h)
        {
            // Returns the first house owned by the household, or null.
            foreach (House house in s.Houses) if (house.Owner == h) return house;
            return null;
        }

        // Семья теряет усадьбу и недостроенное: материалы возвращаются поселению.
        public static void Forfeit(Settlement s, Household h)
        {
            House manor = Manor(s, h);
            if (manor != null) manor.Owner = null;
            // Walks from the end because RemoveAt(i) drops the current site.
            for (int i = s.Sites.Count - 1; i >= 0; i--)
            {
                ConstructionSite site = s.Sites[i];
                if (site.Owner != h) continue;
                for (int j = site.Workers.Count - 1; j >= 0; j--) LaborMarket.Quit(site.Workers[j]);
                foreach (Resource r in ResourceInfo.All) s.Stock.Add(r, site.Materials[r]);
                s.Sites.RemoveAt(i);
                s.Plan.Vacate(site);
            }
            // Resetting Plots to 0 makes the household eligible to buy again in TrySell.
            h.Plots = 0;
        }
    }
}
