using System.Collections.Generic;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;

namespace TheGreatGame.Sim
{
    /// <summary>A village: land and people, with its books and its ruler&apos;s decisions.</summary>
    public sealed class Settlement : IMarketSeller, IMarketBuyer
    {
        public readonly int Id;
        public readonly string Name;
        public readonly Land Land;
        public readonly Retinue Retinue;
        public readonly Marketplace Market;
        public readonly Policy Policy = new Policy();
        public readonly Stockpile Stock = new Stockpile();

        /// <summary>Liquid silver.</summary>
        public float Treasury;

        public readonly SettlementCounters Counters = new SettlementCounters();
        public readonly List<Want> Wants = new List<Want>();
        public readonly List<BuildOrder> BuildQueue = new List<BuildOrder>();
        public readonly List<Household> Households = new List<Household>();
        public readonly List<House> Houses = new List<House>();
        public readonly List<Workplace> Workplaces = new List<Workplace>();
        public readonly List<ConstructionSite> Sites = new List<ConstructionSite>();
        public readonly TownPlan Plan = new TownPlan();

        /// <summary>The levy: able men drawn for war.</summary>
        public readonly List<Person> Levy = new List<Person>();

        public float X;
        public float Y;

        /// <summary>How many households the camp can hold beyond the houses.</summary>
        public int CampCapacity;

        /// <summary>The lord who holds this seat.</summary>
        public ILord Lord;

        public int Epoch = Epochs.Founding;
        /// <summary>
        /// Half of int.MinValue keeps day minus this from overflowing while still reading as long
        /// ago. The same holds for the fields below.
        /// </summary>
        public int LastPlotSale = int.MinValue / 2;
        internal int LastFamineNotice = int.MinValue / 2;
        public int LastRaided = int.MinValue / 2;
        public float Safety = 1f;
        public int LastRaidMade = int.MinValue / 2;

        public Settlement(int id, string name, Land land, Merchants merchants)
        {
            Id = id;
            Name = name;
            Land = land;
            // The settlement's own Stock serves as the armory, so turned-in kit lands there.
            Retinue = new Retinue(Policy, Stock);
            Market = new Marketplace(merchants);
        }

        /// <summary>The staple as the Cost of Living reads it: the cheaper of the two bulk foods.</summary>
        public float StaplePrice =>
            System.Math.Min(Market.Price(Resource.Grain), Market.Price(Resource.Fish));

        /// <summary>Last day's fed ratios, averaged: 1 is a settlement that is fed.</summary>
        public float FoodSecurity
        {
            get
            {
                // An empty settlement counts as fed, so it never raises a famine notice.
                if (Households.Count == 0) return 1f;
                float sum = 0f;
                foreach (Household h in Households) sum += h.FedRatio;
                return sum / Households.Count;
            }
        }

        public void Deliver(Resource resource, float amount, float revenue)
        {
            Stock.Take(resource, amount);
            Treasury += revenue;
            Counters.MarketSales += revenue;
        }

        public void Receive(Resource resource, float amount, float cost)
        {
            Treasury -= cost;
            Stock.Add(resource, amount);
            Counters.MarketPurchases += cost;
        }

        public int Population { get { int n = 0; foreach (Household h in Households) n += h.Members.Count; return n; } }
        public int WorkerCount { get { int n = 0; foreach (Household h in Households) n += h.AvailableWorkers; return n; } }
        public int EmployedCount { get { int n = 0; foreach (Household h in Households) n += h.Employed; return n; } }
        /// <summary>
        /// EmployedCount counts anyone with an employer, whether or not CanWork holds, while
        /// WorkerCount counts only those who can work.
        /// </summary>
        public int UnemployedCount => WorkerCount - EmployedCount;

        /// <summary>Every open position, whoever funds it: the labour market reads one list, and so does a journal line.</summary>
        public System.Collections.Generic.IEnumerable<IEmployer> Employers
        {
            get
            {
                foreach (Workplace w in Workplaces) yield return w;
                foreach (ConstructionSite s in Sites) yield return s;
                // The retinue always comes last, after workplaces and sites.
                yield return Retinue;
            }
        }

        /// <summary>
        /// Negative vacancies, such as a retinue over strength, are clamped so they do not cancel
        /// openings elsewhere.
        /// </summary>
        public int OpenPositions { get { int n = 0; foreach (IEmployer e in Employers) n += System.Math.Max(0, e.Vacancies); return n; } }

        /// <summary>Households that no dwelling holds.</summary>
        public int CampResidents { get { int n = 0; foreach (Household h in Households) if (h.Home == null) n++; return n; } }

        /// <summary>Vacant places in the houses.</summary>
        public int FreeHouseSpace { get { int n = 0; foreach (House h in Houses) n += h.FreeSpace; return n; } }

        /// <summary>Vacant places in the houses, and the room left in the camp (<see cref="CampCapacity"/>).</summary>
        public int FreeHousing => FreeHouseSpace + System.Math.Max(0, CampCapacity - CampResidents);

        public float DailyFoodDemand { get { float d = 0f; foreach (Household h in Households) d += h.FoodNeed; return d; } }

        /// <summary>Grain, fish and bread as produced yesterday.</summary>
        public float DailyFoodOutput => DailyOutput(Resource.Grain) + DailyOutput(Resource.Fish) + DailyOutput(Resource.Bread);

        /// <summary>One product's output yesterday across the workplaces.</summary>
        public float DailyOutput(Resource resource)
        {
            float sum = 0f;
            foreach (Workplace w in Workplaces) if (w.Def.Output == resource) sum += w.ProducedToday;
            return sum;
        }

        /// <summary>
        /// Demand is floored at 1 so an empty settlement does not divide by zero. 30 food against a
        /// demand of 12 gives 2.5 days.
        /// </summary>
        public float FoodDays => Stock.Food / System.Math.Max(1f, DailyFoodDemand);

        public float AverageSatisfaction
        {
            // An empty settlement reads 0 here, though FoodSecurity reads 1.
            get { if (Households.Count == 0) return 0f; float sum = 0f;
                foreach (Household h in Households) sum += h.Satisfaction;
                return sum / Households.Count; }
        }

        /// <summary>Worker-weighted mean wage each employer pays; feeds the Cost of Living.</summary>
        public float PrevailingWage
        {
            get
            {
                float paid = 0f; int men = 0;
                foreach (IEmployer e in Employers) { paid += e.Wage * e.Workers.Count; men += e.Workers.Count; }
                // Three men at 6 and one at 7 give 25 / 4 = 6.25. With nobody employed, the
                // default wage stands.
                return men > 0 ? paid / men : Policy.DefaultWage;
            }
        }

        public float DailyUpkeep
        {
            get
            {
                float s = 0f;
                // Leased workplaces and owned houses cost the settlement nothing.
                foreach (Workplace w in Workplaces) if (w.Lease == null) s += w.Def.Upkeep;
                foreach (House h in Houses) if (h.Owner == null) s += h.Def.Upkeep;
                return s;
            }
        }

        public float DistanceTo(Settlement other)
        {
            float dx = X - other.X, dy = Y - other.Y;
            return (float)System.Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>The most comfortable house with a free bed.</summary>
        public House BestFreeHouse()
        {
            House best = null;
            foreach (House h in Houses)
            {
                if (h.FreeSpace <= 0) continue;
                // A strict comparison means equal comfort keeps the house found first.
                if (best == null || h.Def.Comfort > best.Def.Comfort) best = h;
            }
            return best;
        }

        /// <summary>How many workplaces of this kind stand or are going up.</summary>
        public int CountWorkplaces(WorkplaceDef def)
        {
            int n = 0;
            foreach (Workplace w in Workplaces) if (w.Def == def) n++;
            foreach (ConstructionSite s in Sites) if (s.Def == def) n++;
            return n;
        }

        /// <summary>How many extraction building slots are taken: a working one or a site have the same standing claim on an Output (<see cref="CanBuild"/>).</summary>
        public int CountExtraction(Resource output)
        {
            int n = 0;
            foreach (Workplace w in Workplaces) if (w.Def.IsExtraction && w.Def.Output == output) n++;
            foreach (ConstructionSite s in Sites)
            {
                if (s.Def is WorkplaceDef wd && wd.IsExtraction && wd.Output == output) n++;
                // A clearing counts against the resource it clears, not the one it makes.
                if (s.Def is ClearingDef cd && cd.From == output) n++; // a clearing takes a slot of what it clears
            }
            return n;
        }

        /// <summary>Slots of <paramref name="r"/> not taken by a workplace, a site or a clearing.</summary>
        public int FreeLand(Resource r) => Land.Slots(r) - CountExtraction(r);

        public bool IsUnlocked(BuildingDef def) => def.Epoch <= Epoch;

        /// <summary>What the epoch and the land allow to be built next.</summary>
        public bool CanBuild(WorkplaceDef def, bool privately = false)
        {
            if (!IsUnlocked(def)) return false;
            // Extraction ignores privately and LordOnly, and is bounded only by free slots.
            if (def.IsExtraction) return Land.Has(def.Output) && CountExtraction(def.Output) < Land.Slots(def.Output);

            // A private build only needs the craft not to be reserved to the lord.
            if (privately) return !def.LordOnly;

            // The lord may hold one of a lord-only craft and two of any other; an owned lease does not count.
            return CountLordWorkshops(def) < (def.LordOnly ? 1 : WorkplaceDef.WorkshopLimit);
        }

        int CountLordWorkshops(WorkplaceDef def)
        {
            int n = 0;
            // A leased workplace counts for the lord unless the lease is owned. A site counts only
            // while it has no owner.
            foreach (Workplace w in Workplaces) if (w.Def == def && (w.Lease == null || !w.Lease.Owned)) n++;
            foreach (ConstructionSite s in Sites) if (s.Def == def && s.Owner == null) n++;
            return n;
        }

        /// <summary>How many houses of this kind stand.</summary>
        public int CountHouses(HouseDef def)
        {
            int n = 0;
            foreach (House h in Houses) if (h.Def == def) n++;
            return n;
        }
    }
}
