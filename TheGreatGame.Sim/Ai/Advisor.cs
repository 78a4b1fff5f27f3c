/*
 * Reads a Settlement and builds two lists for the player. Advisor.For turns current problems
 * (hunger, tent camps, no wood, idle building sites and workplaces, an empty treasury, readiness
 * for the next epoch) into Advice entries tagged with a topic. Goals.For lists conditions the town
 * should meet, each with have and need counts. Neither method changes the settlement. The helpers
 * scan both active Sites and the BuildQueue, so a building that is already ordered or being built
 * stops the advice that would ask for it again.
 */
using System;
using System.Collections.Generic;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;

namespace TheGreatGame.Sim.Ai
{
    /// <summary>
    /// Things the lord should know about right now. One rule per problem; each rule reads what the
    /// player would read anyway and turns it into a sentence.
    /// </summary>
    public static class Advisor
    {
        public const int LastAdvisedEpoch = 2;

        /// <summary>
        /// The checks run in a fixed order, and that order becomes the order of the list. Each
        /// check adds at most one entry. The closing "nothing is being built" entry appears only
        /// when no other advice was added and both Sites and BuildQueue are empty.
        /// </summary>
        public static List<Advice> For(Settlement s)
        {
            var list = new List<Advice>();

            // How well the households are actually fed.
            float fed = 1f;
            // With no households, fed stays 1, so food advice can then come only from output
            // falling below demand. Example: fed ratios 1.0, 0.6 and 0.8 average to 0.8, which is
            // below 0.9 and triggers the advice.
            if (s.Households.Count > 0)
            {
                float sum = 0f;
                foreach (Household h in s.Households) sum += h.FedRatio;
                fed = sum / s.Households.Count;
            }

            // Counts queued orders as well as active sites, so ordering any food building is
            // enough to silence the food advice.
            bool buildingFood = Building(s, Catalog.Farm) || Building(s, Catalog.Fishery) || Building(s, Catalog.HuntingLodge);
            bool vacancyExists = false;
            foreach (Workplace w in s.Workplaces)
                if ((w.Def == Catalog.Farm || w.Def == Catalog.Fishery || w.Def == Catalog.HuntingLodge) && w.Vacancies > 0) vacancyExists = true;

            // Open places at existing food workplaces mean the shortfall can be filled without building.
            if ((fed < 0.9f || s.DailyFoodOutput < s.DailyFoodDemand * 0.8f) && !vacancyExists)
            {
                // The advice picks one of two explanations. If fed is below 0.9 it cites the
                // eating rate. Otherwise it cites the output share: output 6 against demand 10 is
                // below 8 (80% of demand), and the text shows 60%. Math.Max(1, demand) keeps the
                // division away from zero.
                if (!buildingFood)
                {
                    // Is null when no food source is both unlocked and present on the land; the
                    // message then points to the market instead.
                    WorkplaceDef pick = FoodBuilding(s);
                    string why = fed < 0.9f
                        ? $"Людям не хватает еды: едят {fed * 100f:0}% от нужного."
                        : $"Своей еды мало: мы добываем {s.DailyFoodOutput / Math.Max(1f, s.DailyFoodDemand) * 100f:0}% того, что съедаем, остальное покупаем.";
                    list.Add(new Advice(AdviceTopic.Build, pick == null
                        ? why + " На нашей земле пищу взять негде — придётся покупать на рынке."
                        : why + " Закажите «" + pick.Name + "» — на нашей земле это лучший источник пищи." + NeedsPlot(s, pick)));
                }
            }

            // Tent camps are the fastest way to lose citizens.
            int camps = s.CampResidents;
            // Needs three things together: camp residents, no free house space, and no house of
            // any HouseDef type on a site or in the queue.
            if (camps > 0 && s.FreeHouseSpace == 0 && !BuildingAnyHouse(s))
                list.Add(new Advice(AdviceTopic.Build, $"Семей в шатрах: {camps}. Закажите избу — без своего угла люди недовольны и скоро уйдут." + NeedsPlot(s, Catalog.WoodenHouse)));

            // Wood for building, when we have none of our own.
            if (NeedsWood(s) && !Has(s, Catalog.Woodcutter) && !Building(s, Catalog.Woodcutter) && s.Land.Has(Resource.Wood))
                list.Add(new Advice(AdviceTopic.Build, "Для стройки нужно дерево, а своего нет — его везут втридорога. Поставьте хижину лесоруба или нарубите сами: в виде лорда (Tab) подойдите к лесу и нажмите E."));

            // Ready work with nobody on it.
            foreach (ConstructionSite site in s.Sites)
                if (site.Ready && site.Workers.Count == 0 && site.DaysWithoutBuilders >= 2)
                {
                    // Only sites that are ready, unstaffed and idle for at least two days qualify.
                    // The break keeps this to one entry, for the first such site.
                    list.Add(new Advice(AdviceTopic.Build, $"На стройку «{site.Def.Name}» никто не идёт. Поднимите плату строителям: сейчас {site.Wage:0.#} в день. " +
                                                    $"Или помогите сами: Tab — вид лорда, подойдите к стройке и нажмите E."));
                    break;
                }

            // Jobs.
            int jobless = s.UnemployedCount;
            // Fewer than three jobless people give no advice here.
            if (jobless >= 3)
                list.Add(new Advice(AdviceTopic.Build, $"Без работы: {jobless} чел. Им нужны рабочие места — промысел или мастерская, — иначе семьи уйдут к соседям."));

            // Idle workplaces are skipped. An unstaffed workplace is reported only while someone
            // is jobless, and only the first one found is reported.
            foreach (Workplace w in s.Workplaces)
                if (!w.Idle && w.Workers.Count == 0 && jobless > 0)
                {
                    list.Add(new Advice(AdviceTopic.Economy, $"В «{w.Def.Name}» никто не работает, хотя свободные руки есть. Поднимите зарплату в «Хозяйстве»."));
                    break;
                }

            // Fires only when the treasury is below 30 and both the tax rate and the market fee
            // are zero or less.
            if (s.Treasury < 30f && s.Policy.TaxRate <= 0f && s.Policy.MarketFee <= 0f)
                list.Add(new Advice(AdviceTopic.Laws, "Казна почти пуста, а налогов нет. Введите небольшой налог с зарплат или пошлину на рынке."));

            // The one everybody asks: how do I get to the next epoch.
            if (Epochs.MeetsRequirements(s))
                list.Add(new Advice(AdviceTopic.Overview,
                    s.Treasury >= Epochs.Requirement(s.Epoch + 1).Cost
                        ? "Город готов к эпохе «" + Epochs.Name(s.Epoch + 1) + "». Объявите её в «Обзоре»."
                        : $"Для эпохи «{Epochs.Name(s.Epoch + 1)}» всё готово, кроме казны: нужно {Epochs.Requirement(s.Epoch + 1).Cost:0} монет."));

            if (list.Count == 0 && s.Sites.Count == 0 && s.BuildQueue.Count == 0)
                list.Add(new Advice(AdviceTopic.Build, "Ничего не строится. Город растёт, только когда вы даёте людям жильё и работу — загляните в «Стройку»."));

            return list;
        }

        /// <summary>
        /// Returns an empty string when Planner finds a plot for def. Otherwise it returns a suffix
        /// naming the block to lay out, chosen by TownPlan.KindFor. Any kind other than Crafts or
        /// Homes gets the message about land for extraction.
        /// </summary>
        static string NeedsPlot(Settlement s, BuildingDef def)
        {
            if (Planner.HasPlotFor(s, def)) return "";
            switch (TownPlan.KindFor(def))
            {
                case BlockKind.Crafts: return " Сначала разметьте ремесленный квартал: свободных участков нет.";
                case BlockKind.Homes: return " Сначала разметьте жилой квартал: свободных участков нет.";
                default: return " Сначала разметьте угодья: свободной земли под промысел нет.";
            }
        }

        /// <summary>
        /// Looks only at finished workplaces, not at sites or orders.
        /// </summary>
        static bool Has(Settlement s, WorkplaceDef def)
        {
            foreach (Workplace w in s.Workplaces)
                if (w.Def == def) return true;
            return false;
        }

        /// <summary>
        /// Compares the definition by equality against every active site and then every queued
        /// order.
        /// </summary>
        static bool Building(Settlement s, BuildingDef def)
        {
            foreach (ConstructionSite site in s.Sites)
                if (site.Def == def) return true;
            foreach (BuildOrder order in s.BuildQueue)
                if (order.Def == def) return true;
            return false;
        }

        static bool BuildingAnyHouse(Settlement s)
        {
            foreach (ConstructionSite site in s.Sites)
                if (site.Def is HouseDef) return true;
            foreach (BuildOrder order in s.BuildQueue)
                if (order.Def is HouseDef) return true;
            return false;
        }

        /// <summary>
        /// True as soon as any site's or order's cost lists wood, whatever the stock on hand.
        /// </summary>
        static bool NeedsWood(Settlement s)
        {
            foreach (ConstructionSite site in s.Sites)
                foreach (ResourceAmount a in site.Def.Cost)
                    if (a.Resource == Resource.Wood) return true;
            foreach (BuildOrder order in s.BuildQueue)
                foreach (ResourceAmount a in order.Def.Cost)
                    if (a.Resource == Resource.Wood) return true;
            return false;
        }

        /// The food building that would help, considering only real, unlocked sources.
        static WorkplaceDef FoodBuilding(Settlement s)
        {
            // Each candidate is skipped if it is locked or the land lacks its output. Its score is
            // output per worker × max workers × land richness. Example: 2×4×0.5 = 4 beats
            // 1.5×6×0.3 = 2.7. Because the comparison is strictly greater, ties keep the earlier
            // entry (the order is Farm, Fishery, HuntingLodge). If every score is 0, the result is
            // null.
            WorkplaceDef best = null;
            float bestYield = 0f;
            foreach (WorkplaceDef d in new[] { Catalog.Farm, Catalog.Fishery, Catalog.HuntingLodge })
            {
                if (!s.IsUnlocked(d) || !s.Land.Has(d.Output)) continue;
                float projected = d.OutputPerWorker * d.MaxWorkers * s.Land.Richness(d.Output);
                if (projected > bestYield) { best = d; bestYield = projected; }
            }
            return best;
        }
    }

    /// <summary>
    /// Where the town stands against one condition it should meet, with how far along it is.
    /// </summary>
    public sealed class Goal
    {
        public readonly string Text;
        public readonly bool Done;
        public readonly int Have;
        public readonly int Need;

        /// <summary>
        /// Leaving need at its default of 0 marks a goal with no count, so Progress depends only on
        /// Done. Example: have 3, need 4 gives 0.75; have 5, need 4 is capped at 1.
        /// </summary>
        public Goal(string text, bool done, int have = 0, int need = 0)
        { Text = text; Done = done; Have = have; Need = need; }

        /// <summary>0..1, for the little bar. Without a count it is full only when done.</summary>
        public float Progress => Need <= 0 ? (Done ? 1f : 0f) : Math.Min(1f, (float)Have / Need);
    }

    public static class Goals
    {
        /// <summary>
        /// The basic goals come first: the homes block (listed only once the plan is surveyed),
        /// housing, food and jobs. The epoch goals follow only when a next requirement exists.
        /// </summary>
        public static List<Goal> For(Settlement s)
        {
            var list = new List<Goal>();

            bool homes = false;
            foreach (Block b in s.Plan.Blocks)
                if (b.Kind == BlockKind.Homes) homes = true;
            if (s.Plan.Surveyed) list.Add(new Goal("Разметить жилой квартал", homes));

            int families = s.Households.Count;
            // Have counts families not living in camps. With no families the goal is not done.
            list.Add(new Goal("Поселить семьи в дома", families > 0 && s.CampResidents == 0, families - s.CampResidents, families));
            // FoodSecurity is scaled to a percentage out of 100 and truncated toward zero by the
            // int cast.
            list.Add(new Goal("Накормить людей", s.FoodSecurity >= 0.9f, (int)(s.FoodSecurity * 100f), 100));
            list.Add(new Goal("Дать работу всем, кто ищет", s.UnemployedCount == 0, s.EmployedCount, s.EmployedCount + s.UnemployedCount));

            EpochRequirement next = Epochs.Requirement(s.Epoch + 1);
            if (next == null) return list; // the frontier

            string epoch = Epochs.Name(s.Epoch + 1);
            list.Add(new Goal("Жителей для эпохи «" + epoch + "»", s.Population >= next.Population, s.Population, next.Population));

            int good = 0;
            // A house counts as good when its definition's comfort reaches the requirement's
            // threshold.
            foreach (var h in s.Houses)
                if (h.Def.Comfort >= next.GoodHouseComfort) good++;
            list.Add(new Goal("Хороших домов", good >= next.GoodHouses, good, next.GoodHouses));

            // Added only when the requirement asks for workshops. Every workplace whose definition
            // is not extraction counts as one.
            if (next.Workshops > 0)
            {
                int shops = 0;
                foreach (Workplace w in s.Workplaces)
                    if (!w.Def.IsExtraction) shops++;
                list.Add(new Goal("Мастерских", shops >= next.Workshops, shops, next.Workshops));
            }

            // Done compares the float values, while the bar uses truncated ints, so the two can
            // disagree by a fraction.
            list.Add(new Goal("Казна на новую эпоху", s.Treasury >= next.Cost, (int)s.Treasury, (int)next.Cost));
            // Is never done and has no count, so its bar stays empty.
            list.Add(new Goal("Объявить эпоху «" + epoch + "» в «Обзоре»", false, 0));
            return list;
        }
    }
}
