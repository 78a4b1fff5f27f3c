using System;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;

namespace TheGreatGame.Sim.Ai
{
    /// <summary>
    /// A computer lord. He proclaims the town's laws, sets wages, keeps stores and a retinue,
    /// raids weaker neighbours, offers leases and plans construction. Each duty can be
    /// switched off through <see cref="Manages"/>.
    /// </summary>
    public sealed class LordBot : ILord
    {
        /// <summary>
        /// Anchor of the going rate, scaled by the style's wage factor: Generous starts at 6 × 1.25
        /// = 7.5 and may drift between 3 and 11.25.
        /// </summary>
        private const float BaseWage = 6f;
        private const float WoodReserve = 60f;
        private const int MaxSites = 2;

        private const float MaterialReserve = 80f;
        private const int PeoplePerSoldier = 40;

        private const float RichTreasury = 3000f;

        private const float GranaryDays = 5f;               // stores hold five days of bread

        private const int IdleAfterDays = 10;
        private const float ToolDays = 20f;
        private const float RaidAppetite = 0.1f;
        private const float DefenderEdge = 1.3f;
        private const float RaidMargin = 1.2f;
        private const int DemolishAfterDays = 60;           // two months unprofitable → the lord empties and tears it down

        public readonly Mandate Manages = new Mandate();

        public readonly string Style;
        private readonly float _wageFactor;
        private readonly float _taxRate;
        private readonly float _marketFee;
        private readonly float _obrokShare;
        private readonly bool _leaseWorkshops;
        private readonly float _plotPrice;
        private readonly float _landTax;
        private readonly bool _raider;
        private readonly (float, float)[] _profitTax;   // above → rate, e.g. { (0,0.15), (15,0.30) }
        private readonly float _wealthTax;
        private readonly float _luxuryTax;
        private bool _lawsProclaimed;
        /// <summary>
        /// Negative means no rate has been set yet. SetGoingRate seeds it from the anchor on its
        /// first call, before Think reads it.
        /// </summary>
        private float _wage = -1f;

        public LordBot(string style, float wageFactor, float taxRate, float marketFee,
                       float obrokShare, bool leaseWorkshops, float plotPrice, float landTax,
                       bool raider = false, (float, float)[] profitTax = null,
                       float wealthTax = 0f, float luxuryTax = 0f)
        {
            // A null schedule becomes empty, so ProclaimLaws clears the profit tax and adds no
            // brackets.
            _profitTax = profitTax ?? Array.Empty<(float, float)>();
            _wealthTax = wealthTax;
            _luxuryTax = luxuryTax;
            _raider = raider;
            Style = style;
            _wageFactor = wageFactor;
            _taxRate = taxRate;
            _marketFee = marketFee;
            _obrokShare = obrokShare;
            _leaseWorkshops = leaseWorkshops;
            _plotPrice = plotPrice;
            _landTax = landTax;
        }

        public static LordBot Generous() => new LordBot("щедрый",
            wageFactor: 1.25f, taxRate: 0.05f, marketFee: 0.03f,
            obrokShare: 0.15f, leaseWorkshops: false, plotPrice: 120f, landTax: 0.3f,
            profitTax: new[] { (20f, 0.1f) }, luxuryTax: 0.05f);

        public static LordBot Balanced() => new LordBot("рачительный",
            wageFactor: 1.0f, taxRate: 0.12f, marketFee: 0.05f,
            obrokShare: 0.2f, leaseWorkshops: true, plotPrice: 200f, landTax: 0.6f,
            profitTax: new[] { (5f, 0.1f), (20f, 0.2f) }, wealthTax: 0.02f,
            luxuryTax: 0.1f);

        public static LordBot Greedy() => new LordBot("жадный",
            wageFactor: 0.85f, taxRate: 0.25f, marketFee: 0.12f,
            obrokShare: 0f, leaseWorkshops: false, plotPrice: 0f, landTax: 1.0f,
            raider: true, profitTax: new[] { (0f, 0.15f), (15f, 0.3f) }, wealthTax: 0.05f,
            luxuryTax: 0.25f);

        /// <summary>
        /// The object initializer sets fields on the existing Mandate, which a readonly field
        /// allows. With Laws off, the tax and plot values passed here never reach the policy. A
        /// zero plot price still lets LeavesLandForSale pass every extraction.
        /// </summary>
        public static LordBot Steward() => new LordBot("наместник",
            wageFactor: 1f, taxRate: 0.1f, marketFee: 0.05f,
            obrokShare: 0.2f, leaseWorkshops: true, plotPrice: 0f, landTax: 0f)
        {
            Manages = { Laws = false, Army = false, Raids = false, Epochs = false },
        };

        public void Think(World world, Settlement s)
        {
            var p = s.Policy;

            if (Manages.Laws) ProclaimLaws(p);

            // Wages come before the army because the soldier wage is derived from DefaultWage.
            if (Manages.Wages)
            {
                SetGoingRate(s);
                p.DefaultWage = _wage;
                p.ConstructionWage = _wage * 1.10f;         // building pays better: workers prefer it
            }

            int soldiers;
            if (Manages.Army)
            {
                // A raider pays at least 1.5 × BaseWage. For Greedy, whose going rate starts at
                // 5.1, that is max(5.1, 6) × 1.5 = 9.
                p.SoldierWage = _raider ? Math.Max(p.DefaultWage, BaseWage) * 1.5f
                                        : p.DefaultWage * 1.2f;
                bool frightened = s.Safety < 1f;
                // Integer division: 100 people give 2 men at one per 40, or 5 at one per 20. A
                // town smaller than the divisor keeps no retinue.
                p.RetinueSize = s.Population / (s.Treasury > RichTreasury || frightened || _raider
                    ? 20 : PeoplePerSoldier);
            }

            // The levy counts as soldiers too: weapons are kept for the retinue and the muster.
            soldiers = p.RetinueSize + Military.RequiredLevy(s);

            // Reserves are set before StockTools and StockWorkshops read them later in this same
            // call.
            if (Manages.Stores) KeepStores(s, soldiers);
            if (Manages.Epochs && s.Treasury > 180f) Epochs.TryAdvance(world, s);
            // Read after the epoch attempt, so it reflects the town as it stands afterwards. It
            // holds back idle-hands workshops and rebuilding.
            bool saving = Manages.Epochs && Epochs.MeetsRequirements(s);  // saving towards the next epoch

            if (Manages.Raids) ConsiderRaid(world, s);
            if (Manages.Wages) AdjustWages(world, s);
            if (Manages.Leases) OfferLeases(s);
            if (Manages.Army) StockArmory(world, s, soldiers);
            if (Manages.Construction)
            {
                StockWorkshops(s);
                StockTools(world, s);
                PlanConstruction(world, s, saving);
            }
        }

        /// <summary>
        /// Tax rate, market fee, plot price and land tax are set on every call; the profit,
        /// wealth and luxury taxes are proclaimed once.
        /// </summary>
        private void ProclaimLaws(Policy p)
        {
            p.TaxRate = _taxRate;
            p.MarketFee = _marketFee;
            p.PlotPrice = _plotPrice;
            p.LandTax = _landTax;
            // Brackets are cleared before being added, so the single proclamation leaves no
            // duplicates. Any later change by others to these three taxes stands.
            if (_lawsProclaimed) return;
            p.ProfitTax.Clear();
            foreach (var (above, rate) in _profitTax) p.ProfitTax.Above(above, rate);
            p.WealthTaxRate = _wealthTax;
            p.WealthTaxFloor = _raider ? 500f : 1000f;
            p.LuxuryTax = _luxuryTax;
            _lawsProclaimed = true;
        }

        private void KeepStores(Settlement s, int soldiers)
        {
            var p = s.Policy;
            p.SetReserve(Resource.Wood, WoodReserve);
            p.SetReserve(Resource.Clay, 30f);
            p.SetReserve(Resource.Stone, 30f);
            p.SetReserve(Resource.Planks, 20f);
            p.SetReserve(Resource.Bricks, 30f);
            p.SetReserve(Resource.Tiles, 10f);
            p.SetReserve(Resource.Mortar, 10f);
            // Weapons cover the retinue and the levy; armour covers the retinue only.
            p.SetReserve(Resource.Weapons, soldiers);
            p.SetReserve(Resource.Armor, p.RetinueSize);
            // Workers × daily wear × 20 days. With 30 workers and a wear of 0.05, the reserve is
            // 30 tools.
            p.SetReserve(Resource.Tools, LordWorkers(s) * Production.ToolWear * ToolDays);
            p.SetReserve(Resource.Grain, s.DailyFoodDemand * GranaryDays);
        }

        /// <summary>
        /// Drifts the base wage down while many are out of work and up while many positions
        /// stand open, within 40% to 150% of the style's base wage.
        /// </summary>
        private void SetGoingRate(Settlement s)
        {
            float anchor = BaseWage * _wageFactor;
            if (_wage < 0f) _wage = anchor;
            // At least one, so a town without workers does not divide by zero.
            int workers = Math.Max(1, s.WorkerCount);
            float unemployed = (float)s.UnemployedCount / workers;
            float open = (float)s.OpenPositions / workers;
            // Unemployment is tested first, so when both thresholds are crossed the rate falls.
            // Each call moves the rate by 0.5% at most.
            if (unemployed > 0.08f) _wage *= 0.995f;
            else if (open > 0.05f) _wage *= 1.005f;
            // Clamped to 40–150% of the anchor: 2.4 to 9 for an anchor of 6.
            _wage = Math.Max(anchor * 0.4f, Math.Min(anchor * 1.5f, _wage));
        }

        private void ConsiderRaid(World world, Settlement s)
        {
            float mine = Military.Strength(s);
            // A lord with no strength never raids. Otherwise he considers it on one call in ten.
            if (mine <= 0f || !world.Rng.Chance(RaidAppetite)) return;

            Settlement target = null;
            float easiest = float.MaxValue;
            foreach (var other in world.Settlements)
            {
                if (!Warfare.CanAttack(world, s, other)) continue;
                // Only raiders attack without a grudge.
                if (!_raider && !Warfare.HasGrudge(world, s, other)) continue;
                float theirs = Military.Strength(other) * DefenderEdge;
                // An attack needs mine > theirs × 1.3 × 1.2. A defender of strength 10 counts as
                // 13, so it takes more than 15.6. Of those that qualify, the weakest is kept.
                if (mine <= theirs * RaidMargin || theirs >= easiest) continue;
                target = other;
                easiest = theirs;
            }
            if (target != null) Warfare.Raid(world, s, target);
        }

        private void AdjustWages(World world, Settlement s)
        {
            // Below 70% of the going rate a workplace counts as unprofitable for the day.
            float floor = s.Policy.DefaultWage * 0.7f;

            // Iterated from the end because Demolish may remove workplaces from this list.
            for (int i = s.Workplaces.Count - 1; i >= 0; i--)
            {
                var w = s.Workplaces[i];
                // Leased workplaces are the tenant's business.
                if (w.Lease != null) continue;
                float margin = MarginalValue(world, s, w.Def);
                // Any profitable day resets the count. It keeps running while idle, so the 60 days
                // include the 10 before idling.
                w.DaysUnprofitable = margin < floor ? w.DaysUnprofitable + 1 : 0;

                if (w.Idle)
                {
                    // Reopened once it pays again, torn down after long enough unprofitable.
                    if (margin > s.Policy.DefaultWage) w.Idle = false;
                    else if (w.DaysUnprofitable >= DemolishAfterDays) world.Demolish(s, w);
                    continue;
                }

                if (w.DaysUnprofitable >= IdleAfterDays)
                {
                    w.Idle = true;
                    // From the end, so workers leaving the list during Quit are not skipped.
                    for (int j = w.Workers.Count - 1; j >= 0; j--) LaborMarket.Quit(w.Workers[j]);
                    continue;
                }

                w.DaysUnderstaffed = w.Vacancies > 0 ? w.DaysUnderstaffed + 1 : 0;
                // The raise is capped between the going rate and 1.6 × it, limited by the margin.
                // At a going rate of 6, a margin of 4 gives a cap of 6, and a margin of 12 gives
                // 9.6. A wage already above the cap is cut to it once three understaffed days
                // pass.
                float ceiling = Math.Min(s.Policy.DefaultWage * 1.6f, Math.Max(s.Policy.DefaultWage, margin));
                if (w.DaysUnderstaffed >= 3) w.Wage = Math.Min(ceiling, w.Wage * 1.03f);
                else if (w.Vacancies == 0 && s.UnemployedCount > 0) w.Wage = Math.Max(floor, w.Wage * 0.99f);
            }

            // A site nobody works on raises its pay, up to twice the construction wage.
            float top = s.Policy.ConstructionWage * 2f;
            foreach (var site in s.Sites)
            {
                site.DaysIdle = site.Workers.Count == 0 ? site.DaysIdle + 1 : 0;
                // After two idle days the site pays 5% more on each call.
                if (site.DaysIdle >= 2) site.Wage = Math.Min(top, site.Wage * 1.05f);
            }
        }

        private void OfferLeases(Settlement s)
        {
            // A zero obrok share, as Greedy has, means no leases at all.
            if (_obrokShare <= 0f) return;
            bool treasuryLow = s.Treasury < 300f;
            // When workshops are not leased, at most one workplace is offered at a time: any open
            // offer blocks a new one.
            bool offerRipest = treasuryLow;
            Workplace ripest = null;
            foreach (var w in s.Workplaces)
            {
                if (w.Lease != null || w.Def.LordOnly) continue;
                // Every unleased workshop is offered on each call. Extraction falls through to the
                // single-offer path.
                if (_leaseWorkshops && !w.Def.IsExtraction) Offer(w);
                else if (w.OfferedForLease)
                {
                    // An open offer is withdrawn once the treasury has recovered.
                    if (!treasuryLow) w.OfferedForLease = false;
                    offerRipest = false;
                }
                else if (ripest == null || w.Workers.Count * w.Wage > ripest.Workers.Count * ripest.Wage) ripest = w;
            }
            if (offerRipest && ripest != null) Offer(ripest);
        }

        private void Offer(Workplace w)
        {
            w.OfferedForLease = true;
            w.OfferedObrokShare = _obrokShare;
        }

        /// <summary>The most the lord pays for an import: a little over the merchants' price.</summary>
        private static float ImportCap(World world, Resource r) => world.Merchants.ImportPrice(r) * 1.05f;

        /// <summary>Workers in the lord's own, unleased workplaces — the tool stock is held against them.</summary>
        private static int LordWorkers(Settlement s)
        {
            int n = 0;
            foreach (var wp in s.Workplaces) if (wp.Lease == null) n += wp.Workers.Count;
            return n;
        }

        /// <summary>
        /// Orders weapons for every soldier and armour for the retinue that are neither in
        /// service nor in stock, as long as the treasury can bear it.
        /// </summary>
        private static void StockArmory(World world, Settlement s, int soldiers)
        {
            if (s.Treasury < 240f) return;
            // Weapons already in service or in stock count against the shortfall.
            float shortfall = soldiers - Military.ArmsInService(s, false) - s.Stock[Resource.Weapons];
            if (shortfall >= 1f) s.Wants.Add(new Want(Resource.Weapons, shortfall, ImportCap(world, Resource.Weapons)));
            var unarmored = s.Policy.RetinueSize - Military.ArmsInService(s, true) - s.Stock[Resource.Armor];
            if (unarmored >= 1f) s.Wants.Add(new Want(Resource.Armor, unarmored, ImportCap(world, Resource.Armor)));
        }

        private static void StockTools(World world, Settlement s)
        {
            // The tools reserve is set in KeepStores. With Stores off, it is whatever the policy
            // held.
            float shortfall = s.Policy.Reserve(Resource.Tools) - s.Stock[Resource.Tools];
            if (shortfall > 0f && s.Treasury > 180f) s.Wants.Add(new Want(Resource.Tools, shortfall, ImportCap(world, Resource.Tools)));
        }

        private static void StockWorkshops(Settlement s)
        {
            foreach (var r in ResourceInfo.All)
            {
                // Whatever the lord's workshops need beyond the reserve and nobody here makes is ordered.
                float shortfall = Markets.LordWorkshopNeed(s, r) - Math.Max(0f, s.Stock[r] - s.Policy.Reserve(r));
                if (shortfall > 0f && s.DailyOutput(r) <= 0f) s.Wants.Add(new Want(r, shortfall, s.Market.Price(r) * 1.2f));
            }
        }

        /// <summary>
        /// What a man's day produces, valued at what the town pays for it: output, minus
        /// every input, plus any coin the work pays outright.
        /// </summary>
        private static float MarginalValue(World world, Settlement s, WorkplaceDef def)
        {
            // Only extraction depends on the land's richness.
            float richness = def.IsExtraction ? s.Land.Richness(def.Output) : 1f;
            float proceeds = def.OutputPerWorker * richness * Worth(world, s, def.Output) + def.CoinsPerWorker;
            foreach (var i in def.InputsPerWorker) proceeds -= i.Amount * s.Market.Price(i.Resource);
            return proceeds;
        }

        /// <summary>
        /// A material held below the reserve is worth its import price; anything else is
        /// worth the local market price.
        /// </summary>
        private static float Worth(World world, Settlement s, Resource r)
        {
            bool material = !ResourceInfo.IsFood(r) && Needs.Comfort(r) == null;
            // A material held below 80 units is valued at its import price, which makes making it
            // at home look more profitable.
            return material && s.Stock[r] < MaterialReserve ? world.Merchants.ImportPrice(r) : s.Market.Price(r);
        }

        private void PlanConstruction(World world, Settlement s, bool saving)
        {
            // A rebuild site counts only as replacing, never as a house.
            bool houseUnderway = false, replacing = false, workshopUnderway = false;
            foreach (var site in s.Sites)
            {
                if (site.Replaces != null) replacing = true;
                else if (site.Def is HouseDef) houseUnderway = true;
                else workshopUnderway = true;
            }

            // A house when the town is short of room or people live in camps,
            // but not while many more are out of work than there are places.
            bool pressing = s.FreeHouseSpace < 2 || s.CampResidents > 0;
            // Jobless means more than two unemployed beyond the open places: 5 out of work against
            // 2 places.
            bool jobless = s.UnemployedCount > s.OpenPositions + 2;

            if (!houseUnderway && s.Sites.Count < MaxSites && pressing && !jobless
                && ChooseHouse(s) is HouseDef house
                && Planner.Prepare(world, s, house) && EnsureMaterials(world, s, house))
            {
                world.StartConstruction(s, house, s.Policy.ConstructionWage);
            }

            // Another workshop when the town is hungry, or when hands are idle and nothing is being saved for.
            bool idle = s.UnemployedCount >= 2 || s.OpenPositions < 2;
            bool hungryToday = s.FoodSecurity < 0.95f;
            // Hunger overrides saving. Without it, a workshop needs idle hands and nothing saved
            // for.
            if (!workshopUnderway && s.Sites.Count < MaxSites && (hungryToday || (idle && !saving)) && s.Treasury > 120f)
            {
                if (ChooseWorkplace(world, s, hungryToday) is WorkplaceDef workplace
                    && Planner.Prepare(world, s, workplace) && EnsureMaterials(world, s, workplace))
                    world.StartConstruction(s, workplace, s.Policy.ConstructionWage);
                else if (hungryToday && !FoodLandLeft(s) && s.FreeLand(Resource.Wood) > 0)
                    world.StartConstruction(s, Catalog.ClearForest, s.Policy.ConstructionWage);
            }

            // The workshop the town's own arms and tools are missing, unless one is already being built.
            if (s.Sites.Count < MaxSites && s.Treasury > 180f && !BuildingSupplyChain(s))
            {
                var missing = MissingLink(world, s);
                if (missing != null && Planner.Prepare(world, s, missing) && EnsureMaterials(world, s, missing))
                    world.StartConstruction(s, missing, s.Policy.ConstructionWage);
            }

            // Rebuilding comes last: only when nothing is pressing and nothing is being saved for.
            if (!replacing && !pressing && !saving && s.Sites.Count < MaxSites && s.Treasury > 480f)
                PlanRebuild(world, s);
        }

        /// <summary>True while a workshop that is neither food nor extraction is being built.</summary>
        private static bool BuildingSupplyChain(Settlement s)
        {
            foreach (var site in s.Sites)
                if (site.Def is WorkplaceDef d && !ResourceInfo.IsFood(d.Output) && !d.IsExtraction) return true;
            return false;
        }

        /// <summary>
        /// The workshop the town most needs for its own fight and work: weapons, then armour,
        /// then tools — or none if nothing is short or nothing can be built for it.
        /// </summary>
        private WorkplaceDef MissingLink(World world, Settlement s)
        {
            // The same counts as StockArmory: weapons for retinue and levy, armour for the retinue
            // alone.
            bool needWeapons = s.Policy.RetinueSize + Military.RequiredLevy(s)
                               > Military.ArmsInService(s, false) + s.Stock[Resource.Weapons];
            bool needArmor = s.Policy.RetinueSize > Military.ArmsInService(s, true) + s.Stock[Resource.Armor];
            bool needTools = s.Stock[Resource.Tools] < s.Policy.Reserve(Resource.Tools);
            // The priority is weapons, then armour, then tools. A lower need is tried only when
            // the one before yields no workshop.
            var step = needWeapons ? Supply(world, s, Resource.Weapons, 0) : null;
            if (step == null) step = needArmor ? Supply(world, s, Resource.Armor, 0) : null;
            if (step == null && needTools) step = Supply(world, s, Resource.Tools, 0);
            return step;
        }

        /// <summary>
        /// A buildable workshop that makes <paramref name="good"/>; where one of its inputs cannot
        /// be obtained, the workshop for that input instead, up to a few steps upstream.
        /// </summary>
        private static WorkplaceDef Supply(World world, Settlement s, Resource good, int depth)
        {
            // At most five levels deep, 0 to 4. A good already made here asks for no new workshop.
            if (depth > 4 || MadeHere(s, good)) return null;
            foreach (var def in Catalog.Workplaces)
            {
                // Workshops paying coin are never taken as suppliers. The first match in catalog
                // order wins.
                if (def.Output != good || def.CoinsPerWorker > 0f || !s.CanBuild(def, false)) continue;
                foreach (var input in def.InputsPerWorker)
                {
                    // The first input that cannot be obtained decides the result, even when that
                    // result is null; no later definition is tried.
                    if (!Obtainable(world, s, input.Resource)) return Supply(world, s, input.Resource, depth + 1);
                }
                return def;
            }
            return null;   // no workshop of this kind can be built here
        }

        /// <summary>Made by a workshop here, or by one under construction.</summary>
        private static bool MadeHere(Settlement s, Resource r)
        {
            foreach (var wp in s.Workplaces)
                if (wp.Def.Output == r && wp.Def.CoinsPerWorker <= 0f) return true;
            foreach (var site in s.Sites)
                if (site.Def is WorkplaceDef d && d.Output == r) return true;
            return false;
        }

        /// <summary>Already reachable at this settlement: made here, sold on its market, held in store,
        /// or offered by a trading partner.</summary>
        private static bool Obtainable(World world, Settlement s, Resource r)
            => MadeHere(s, r) || s.Market.Sold(r) > 0f || s.Stock[r] >= 50f
               || OfferedNearby(world, s, r);

        /// <summary>
        /// Replaces the least comfortable house with a better one, if one can be chosen.
        /// </summary>
        private void PlanRebuild(World world, Settlement s)
        {
            House shabbiest = null;
            foreach (var h in s.Houses)
            {
                // Houses under rebuild are skipped. On equal comfort the first one found is kept.
                if (!h.BeingRebuilt && (shabbiest == null || h.Def.Comfort < shabbiest.Def.Comfort)) shabbiest = h;
            }
            var best = ChooseHouse(s);
            // Only a strictly more comfortable house replaces the old one.
            if (shabbiest == null || best == null || best.Comfort <= shabbiest.Def.Comfort) return;
            if (EnsureMaterials(world, s, best))
                world.StartRebuild(s, shabbiest, best, s.Policy.ConstructionWage);
        }

        /// <summary>
        /// The first unlocked house the stock pays for; failing that, one whose materials the
        /// town's land or workshops supply; failing that, the one with the least left to buy.
        /// </summary>
        private static HouseDef ChooseHouse(Settlement s)
        {
            // Catalog order decides between houses that all qualify.
            foreach (var def in Catalog.Houses)
                if (s.IsUnlocked(def) && s.Stock.Has(def.Cost)) return def;

            foreach (var def in Catalog.Houses)
                if (s.IsUnlocked(def) && CanSupplyLocally(s, def)) return def;

            HouseDef cheapest = null;
            float fewest = float.MaxValue;
            foreach (var def in Catalog.Houses)
            {
                if (!s.IsUnlocked(def)) continue;
                float shortfall = 0f;
                // The shortfall is valued at market prices. The lowest total wins.
                foreach (var c in def.Cost) shortfall += Math.Max(0f, c.Amount - s.Stock[c.Resource]) * s.Market.Price(c.Resource);
                if (shortfall < fewest) { cheapest = def; fewest = shortfall; }
            }
            return cheapest;
        }

        /// <summary>
        /// The buildable workshop of highest marginal value whose inputs can be had. When food
        /// is needed only food workshops count, and failing one, any workshop.
        /// </summary>
        private WorkplaceDef ChooseWorkplace(World world, Settlement s, bool needFood)
        {
            WorkplaceDef best = null;
            // Starting at zero means only a positive marginal value can be chosen.
            float bestValue = 0f;
            foreach (var def in Catalog.Workplaces)
            {
                if (!s.CanBuild(def, false)) continue;
                if (!LeavesLandForSale(s, def)) continue;
                if (needFood && !ResourceInfo.IsFood(def.Output)) continue;
                if (!InputsAvailable(world, s, def)) continue;
                float value = MarginalValue(world, s, def);
                if (value > bestValue) { best = def; bestValue = value; }
            }
            // The retry passes false, so it recurses at most once.
            if (best == null && needFood) return ChooseWorkplace(world, s, false);
            return best;
        }

        private static bool FoodLandLeft(Settlement s)
        {
            foreach (var def in Catalog.Workplaces)
                if (def.IsExtraction && ResourceInfo.IsFood(def.Output) && s.CanBuild(def, false)) return true;
            return false;
        }

        private bool LeavesLandForSale(Settlement s, WorkplaceDef def)
        {
            if (!def.IsExtraction || _plotPrice <= 0f) return true;
            // When plots are for sale, a third of the slots is left for buyers. From 6 slots the
            // lord takes at most 4; from 2 he may take both.
            int spare = s.Land.Slots(def.Output) / 3;
            return s.CountExtraction(def.Output) < s.Land.Slots(def.Output) - spare;
        }

        /// <summary>
        /// Every input is made here, sold on the market, held in store, or offered by a
        /// trading partner.
        /// </summary>
        private static bool InputsAvailable(World world, Settlement s, WorkplaceDef def)
        {
            foreach (var i in def.InputsPerWorker)
            {
                // The same test as Obtainable, except it counts current output rather than
                // workshops or sites.
                if (s.DailyOutput(i.Resource) <= 0f && s.Market.Sold(i.Resource) <= 0f
                    && s.Stock[i.Resource] < 50f && !OfferedNearby(world, s, i.Resource)) return false;
            }
            return true;
        }

        /// <summary>
        /// Whether another settlement this one can trade with has the good on its market.
        /// </summary>
        private static bool OfferedNearby(World world, Settlement s, Resource r)
        {
            foreach (var other in world.Settlements)
            {
                if (other == s || !Epochs.CanTrade(s, other)) continue;
                if (other.Market.Supply(r) > 0f) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the stock covers the whole cost; otherwise orders whatever is short and
        /// not made here.
        /// </summary>
        private static bool EnsureMaterials(World world, Settlement s, BuildingDef def)
        {
            // After ordering it still returns false, so construction waits for a later call.
            if (s.Stock.Has(def.Cost)) return true;
            foreach (var c in def.Cost)
            {
                float still = c.Amount - s.Stock[c.Resource];
                // Materials made here are not imported.
                if (still > 0f && s.DailyOutput(c.Resource) <= 0f)
                    s.Wants.Add(new Want(c.Resource, still, ImportCap(world, c.Resource)));
            }
            return false;
        }

        /// <summary>
        /// A plan counts as self-supplied only when every material comes off the town's land
        /// or out of its workshops.
        /// </summary>
        private static bool CanSupplyLocally(Settlement s, BuildingDef def)
        {
            foreach (var c in def.Cost)
            {
                // Land holding the resource counts as supply even without a workshop working it.
                if (!s.Land.Has(c.Resource) && s.DailyOutput(c.Resource) <= 0f) return false;
            }
            return true;
        }

        public sealed class Mandate
        {
            public bool Laws = true;
            public bool Wages = true;
            public bool Army = true;
            public bool Raids = true;
            public bool Epochs = true;
            public bool Stores = true;
            public bool Leases = true;
            public bool Construction = true;
        }
    }
}
