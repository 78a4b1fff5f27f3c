/*
 * Holds the whole simulation state (settlements, wandering households, caravans, wars, the event
 * chronicle, the Rng, merchants and the money ledger) and advances it by one day per Step call,
 * running each system in a fixed order. It creates settlements, households, people, workplaces and
 * houses, all drawing ids from one counter. It opens, completes and tears down construction sites,
 * keeping each settlement's stock, site list and town plan in step. The shown systems reach these
 * through StartConstruction, StartRebuild, StartPrivateConstruction, Demolish and Log.
 */
using System.Collections.Generic;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Core;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;

namespace TheGreatGame.Sim
{
    public sealed class World
    {
        public readonly WorldConfig Config;
        public readonly Rng Rng;
        /// <summary>
        /// One Merchants instance, handed to every settlement by CreateSettlement.
        /// </summary>
        public readonly Merchants Merchants = new Merchants();
        /// <summary>
        /// Tallies money leaving the economy, such as workplace upkeep and epoch fees.
        /// </summary>
        public readonly MoneyLedger Money = new MoneyLedger();
        public readonly List<Settlement> Settlements = new List<Settlement>();
        public readonly List<Household> Wanderers = new List<Household>();
        public readonly List<Caravan> Caravans = new List<Caravan>();
        public readonly List<War> Wars = new List<War>();
        public readonly List<BattleReport> Battles = new List<BattleReport>();
        public readonly List<GameEvent> Events = new List<GameEvent>();
        internal readonly List<(Settlement, Resource, CaravanLoading)> Loads = new List<(Settlement, Resource, CaravanLoading)>();
        /// <summary>
        /// Cap on Events; Log drops the oldest entries beyond it.
        /// </summary>
        public const int ChronicleLength = 500;

        public int Day { get; private set; }
        public int LeftRegion;
        internal float ArrivalBudget;
        /// <summary>
        /// Pre-incremented, so ids start at 1; settlements, households, people, workplaces, houses
        /// and sites all share this counter.
        /// </summary>
        private int _nextId;

        public World(ulong seed, WorldConfig config = null)
        {
            Rng = new Rng(seed);
            Config = config ?? new WorldConfig();
        }

        public int NextId() { return ++_nextId; }

        public void Log(Settlement s, EventKind kind, string text)
        {
            Events.Add(new GameEvent(Day, s, kind, text));
            // Example: at 501 entries the first is removed, keeping the newest 500.
            if (Events.Count > ChronicleLength)
                Events.RemoveRange(0, Events.Count - ChronicleLength);
        }

        public int Population
        {
            get { int p = 0; foreach (var s in Settlements) p += s.Population; return p; }
        }

        public float MoneySupply()
        {
            // Counts only cash: guild cash, treasuries and the savings of settled and wandering
            // households; goods in stock, leases or caravans are left out.
            float sum = Merchants.GuildCash;
            foreach (var s in Settlements)
            {
                sum += s.Treasury;
                foreach (var h in s.Households) sum += h.Savings;
            }
            foreach (var h in Wanderers) sum += h.Savings;
            return sum;
        }

        // ----- daily cycle -----

        public void Step()
        {
            // Incremented first, so every event logged during this step carries the new day.
            Day++;
            // Settlements without a lord are skipped.
            foreach (var s in Settlements) s.Lord?.Think(this, s);
            // BuildOrders runs before Markets.Run, so wants it posts are already in place when
            // markets run that day.
            BuildOrders.Run(this);
            Trade.BeforeMarket(this);
            Military.Run(this);
            Enterprise.Run(this);
            Taxes.Run(this);
            Estates.Run(this);
            LaborMarket.Run(this);
            foreach (var s in Settlements) Military.Equip(s);
            Production.Run(this);
            Markets.Run(this);
            Trade.AfterMarket(this);
            // Runs after Markets.Run, so the day's purchases are read before they are cleared.
            Consumption.Run(this);
            Wellbeing.Run(this);
            Migration.Run(this);
            // Spoilage comes last, after the day's trade and eating.
            Spoil();
            Merchants.Tick(Population);
        }

        private void Spoil()
        {
            foreach (var s in Settlements)
            {
                s.Stock.Spoil();
                s.Market.Consignment.Spoil();
                foreach (var w in s.Workplaces)
                    w.Lease?.Stock.Spoil();
            }
            // Example: with a spoilage rate of 0.02 a caravan carrying 100 arrives with 98.
            foreach (var c in Caravans) c.Amount *= 1f - Stockpile.SpoilageRate(c.Resource);
        }

        // ----- world setup -----

        public Settlement CreateSettlement(string name, Land land, float treasury, int campCapacity)
        {
            // Each settlement gets the world's shared Merchants.
            var s = new Settlement(NextId(), name, land, Merchants)
            {
                Treasury = treasury, CampCapacity = campCapacity,
            };
            Settlements.Add(s);
            return s;
        }

        public Household CreateHousehold(int workers, int dependents, float savings)
        {
            var h = new Household(NextId()) { Savings = savings };
            // The first `workers` members are flagged as workers; the rest are dependents.
            for (int n = 0; n < workers + dependents; n++)
                h.Members.Add(new Person(NextId(), Names[Rng.NextInt(Names.Length)], h, n < workers, RollTraits()));
            return h;
        }

        public Household CreateRandomHousehold()
        {
            int workers = Rng.Range(1, 2);
            int dependents = Rng.Range(0, 3);
            // One household in ten starts with the larger savings range.
            float savings = Rng.Chance(0.10f) ? Rng.Range(150, 400) : Rng.Range(10, 40);
            return CreateHousehold(workers, dependents, savings);
        }

        // Каждая способность — сумма трёх костей.
        private Traits RollTraits()
        {
            return new Traits
            {
                Strength  = RollAbility(),
                Agility   = RollAbility(),
                Health    = RollAbility(),
                Temperament = (Temperament)Rng.NextInt(5),
            };
        }

        private byte RollAbility() { return (byte)(1 + Rng.Range(0, 3) + Rng.Range(0, 3) + Rng.Range(0, 3)); }

        public Workplace AddWorkplace(Settlement s, WorkplaceDef def, float wage)
        {
            var w = new Workplace(NextId(), def, wage);
            s.Workplaces.Add(w);
            return w;
        }

        public House AddHouse(Settlement s, HouseDef def)
        {
            var h = new House(NextId(), def);
            s.Houses.Add(h);
            return h;
        }

        public ConstructionSite StartConstruction(Settlement s, BuildingDef def, float wage, Plot plot = null)
        {
            // Ordinary construction always asks for a plot when the town plan requires one.
            return Open(s, def, wage, plot, onPlot: true);
        }

        private ConstructionSite Open(Settlement s, BuildingDef def, float wage, Plot plot, bool onPlot)
        {
            // Every refusal comes before Spend, so a rejected build costs nothing.
            if (!s.IsUnlocked(def)) return null;
            if (!s.Stock.Has(def.Cost)) return null;
            if (def is WorkplaceDef wp && !s.CanBuild(wp, false)) return null;
            if (def is ClearingDef clr && s.FreeLand(clr.From) <= 0) return null;

            // Rebuilds pass onPlot false: the new house goes up in place of the old one, so no
            // plot is claimed.
            Plot reserved = onPlot ? PlotFor(s, def, plot) : null;
            if (reserved == null && onPlot && NeedsPlot(s, def)) return null;

            s.Stock.Spend(def.Cost);
            var site = new ConstructionSite(NextId(), def, wage);
            s.Sites.Add(site);
            if (reserved != null) s.Plan.Occupy(reserved, site);
            return site;
        }

        // Дома, лавки и мастерские строят на размеченном участке. Землю под новое не раздают до
        // разметки — иначе проект, который ещё не закончен, успел бы её занять. Для заказа есть свой путь.
        private static bool NeedsPlot(Settlement s, BuildingDef def)
        {
            // Before the plan is surveyed, or for defs with no plot kind, buildings go up without
            // a plot.
            return s.Plan.Surveyed && TownPlan.KindFor(def) != null;
        }

        private static Plot PlotFor(Settlement s, BuildingDef def, Plot wanted)
        {
            // Delegates the claim to Planner, passing the requested plot; null when no plot is
            // needed.
            return NeedsPlot(s, def) ? Planner.Claim(s, def, wanted) : null;
        }

        /// <summary>
        /// Workers are released and the lease ended, with the tenant's stock moving into settlement
        /// stock, before the workplace leaves the list and its plot is vacated.
        /// </summary>
        public void Demolish(Settlement s, Workplace w)
        {
            Log(s, EventKind.Building, "Снесено: " + w.Def.Name);
            for (int i = w.Workers.Count - 1; i >= 0; i--) LaborMarket.Quit(w.Workers[i]);
            if (w.Lease != null) Enterprise.EndLease(s, w);
            s.Workplaces.Remove(w);
            s.Plan.Vacate(w);
        }

        /// <summary>
        /// Unlike Open, it neither checks nor spends settlement stock; the site carries Owner,
        /// which CompleteConstruction uses to hand over the finished building.
        /// </summary>
        public ConstructionSite StartPrivateConstruction(Settlement s, Household owner, BuildingDef def, float wage)
        {
            if (!s.IsUnlocked(def)) return null;
            if (def is WorkplaceDef wp && !s.CanBuild(wp, privately: true)) return null;
            Plot plot = PlotFor(s, def, null);
            if (plot == null && NeedsPlot(s, def)) return null;
            var site = new ConstructionSite(NextId(), def, wage) { Owner = owner };
            s.Sites.Add(site);
            if (plot != null) s.Plan.Occupy(plot, site);
            return site;
        }

        // Перестройка: новый дом строят, пока в старом продолжают жить.
        public ConstructionSite StartRebuild(Settlement s, House house, HouseDef def, float wage)
        {
            // Rejects a house already being rebuilt, a def whose comfort is not strictly higher,
            // or one too small for its current residents: capacity 4 with 5 residents fails.
            if (house.BeingRebuilt || def.Comfort <= house.Def.Comfort || def.Capacity < house.Residents.Count) return null;
            var site = Open(s, def, wage, null, onPlot: false);
            if (site == null) return null;
            site.Replaces = house;
            // Blocks a second rebuild of the same house until CompleteConstruction clears the
            // flag.
            house.BeingRebuilt = true;
            return site;
        }

        internal void CompleteConstruction(Settlement s, ConstructionSite site)
        {
            // Workers are released before the site is removed, walking backwards from the end of
            // the list.
            for (int i = site.Workers.Count - 1; i >= 0; i--) LaborMarket.Quit(site.Workers[i]);
            s.Sites.Remove(site);
            Log(s, EventKind.Building,
                site.Owner != null ? site.Owner.HeadName + " с семьёй построили: " + site.Def.Name
                : (site.Replaces != null ? "Перестроено: " : "Построено: ") + site.Def.Name);

            // A rebuild upgrades the existing house in place and returns: residents stay, and no
            // new house is added and no plot is handed over.
            if (site.Replaces != null)
            {
                site.Replaces.Def = (HouseDef)site.Def;
                site.Replaces.BeingRebuilt = false;
                return;
            }

            if (site.Def is HouseDef hd)
            {
                House home = AddHouse(s, hd);
                s.Plan.Hand(site, home);
                // A private owner moves straight into the finished manor.
                if (site.Owner != null) MoveIntoManor(site.Owner, home);
            }
            else if (site.Def is ClearingDef clr)
            {
                // A clearing changes land from one kind to another and adds its yield to
                // settlement stock.
                s.Land.Convert(clr.From, clr.To, clr.NewRichness);
                s.Stock.Add(clr.Yield.Resource, clr.Yield.Amount);
            }
            else if (site.Def is WorkplaceDef wp)
            {
                // New workplaces start at the policy's default wage.
                Workplace w = AddWorkplace(s, wp, s.Policy.DefaultWage);
                s.Plan.Hand(site, w);
                if (site.Owner != null)
                {
                    // An owned workshop gets a zero-obrok lease marked Owned; Enterprise gives
                    // such leases a 60-day loss limit, and EndLease takes the plot back from the
                    // owner.
                    w.Lease = new Lease(site.Owner, 0f, true);
                    site.Owner.Businesses.Add(w);
                }
            }
        }

        private static void MoveIntoManor(Household owner, House manor)
        {
            manor.Owner = owner;
            // Leaves the old home first so the household is not listed in both houses.
            owner.Home?.Residents.Remove(owner);
            owner.Home = manor;
            manor.Residents.Add(owner);
        }

        /// <summary>
        /// Name pool for new people, picked by a random index in CreateHousehold.
        /// </summary>
        private static readonly string[] Names = {
            "Ратибор", "Добрыня", "Всеслав", "Мстислав", "Ярополк", "Будимир", "Горазд", "Милош",
            "Ждан", "Любомир", "Святополк", "Твердислав", "Вышата", "Путята", "Остромир", "Радим",
            "Тихомир", "Боян", "Велимир", "Неждан", "Милава", "Забава", "Любава", "Ярослава",
            "Голуба", "Веселина", "Злата", "Млада", "Предслава", "Рогнеда",
        };
    }
}
