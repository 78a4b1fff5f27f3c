/*
 * Turns each settlement's queued build orders into construction sites, walking the queue in order
 * on every call. An order the settlement stock can't pay for stays queued and, if BuyMaterials is
 * set, posts market wants for what is missing. A payable order goes to World.StartRebuild when it
 * replaces a house, otherwise to World.StartConstruction, and leaves the queue only when a site
 * comes back.
 */
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Systems
{
    public sealed class BuildOrder
    {
        public readonly BuildingDef Def;
        public readonly House Replaces;            // если здание — перестройка жилья
        public Plot Plot;                          // под что заложил; null — любая пригодная земля
        public bool BuyMaterials = true;

        public BuildOrder(BuildingDef def, House replaces = null, Plot plot = null)
        {
            Def = def;
            Replaces = replaces;
            Plot = plot;
        }
    }

    // Заказы на стройку: не хватает материалов — их заказывают на рынке (Wants); хватает — начинают стройку.
    public static class BuildOrders
    {
        public static void Run(World world)
        {
            foreach (var s in world.Settlements)
            {
                for (int i = 0; i < s.BuildQueue.Count; i++)
                {
                    BuildOrder order = s.BuildQueue[i];
                    if (!s.Stock.Has(order.Def.Cost))
                    {
                        if (order.BuyMaterials)
                            foreach (ResourceAmount c in order.Def.Cost)
                            {
                                // Only the shortfall is wanted: a cost of 10 wood with 4 in stock
                                // posts a want for 6, bid at 5% over the import price.
                                float need = c.Amount - s.Stock[c.Resource];
                                if (need > 0f)
                                    s.Wants.Add(new Want(c.Resource, need, world.Merchants.ImportPrice(c.Resource) * 1.05f));
                            }
                        continue;
                    }

                    // When Replaces is set, Def must be a HouseDef or the cast throws.
                    ConstructionSite site = order.Replaces != null
                        ? world.StartRebuild(s, order.Replaces, (HouseDef)order.Def, s.Policy.ConstructionWage)
                        : world.StartConstruction(s, order.Def, s.Policy.ConstructionWage, order.Plot);
                    // RemoveAt(i--) keeps the index on the order that slides into the freed slot;
                    // a null site leaves the order queued to retry on the next call.
                    if (site != null) s.BuildQueue.RemoveAt(i--);
                }
            }
        }
    }
}
