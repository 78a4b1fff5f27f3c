/*
 * Collects a settlement's troubles as Problem records, each holding its subject, a kind, a Russian
 * message and a seriousness flag. The first Of walks every workplace, construction site and house,
 * then checks for families living in tents. The second Of switches on the runtime type of one
 * subject and reuses the same private Add overloads. Each Add appends to the caller's list, so the
 * full list runs workplaces, then sites, then houses, then the settlement.
 */
using System.Collections.Generic;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim.Ai
{
    public sealed class Problem
    {
        public readonly object Subject;
        public readonly ProblemKind Kind;
        public readonly string Text;
        /// <summary>
        /// Set for missing workers, inputs or builders, hunger and unhappiness; the tent problem is
        /// serious only when no house space is free.
        /// </summary>
        public readonly bool Serious;

        public Problem(object subject, ProblemKind kind, string text, bool serious)
        {
            Subject = subject;
            Kind = kind;
            Text = text;
            Serious = serious;
        }
    }

    public static class Problems
    {
        public static List<Problem> Of(Settlement s)
        {
            var found = new List<Problem>();
            foreach (var w in s.Workplaces) Add(found, s, w);
            foreach (var site in s.Sites) Add(found, s, site);
            foreach (var h in s.Houses) Add(found, s, h);
            if (s.CampResidents > 0)
                found.Add(new Problem(s, ProblemKind.Homeless,
                    $"В шатрах живут семей: {s.CampResidents}. Им нужны дома — без своего угла они скоро уйдут.",
                    s.FreeHouseSpace == 0));
            return found;
        }

        /// <summary>
        /// The problems of a single subject: a workplace, a construction site, a house or the
        /// settlement itself.
        /// </summary>
        public static List<Problem> Of(Settlement s, object subject)
        {
            var found = new List<Problem>();
            switch (subject)
            {
                case Workplace w: Add(found, s, w); break;
                case ConstructionSite site: Add(found, s, site); break;
                case House h: Add(found, s, h); break;
                // A settlement subject yields only the tent problem, with a shorter message; a
                // subject of any other type yields an empty list.
                case Settlement _:
                    if (s.CampResidents > 0)
                        found.Add(new Problem(s, ProblemKind.Homeless,
                            $"В шатрах живут семей: {s.CampResidents}.", s.FreeHouseSpace == 0));
                    break;
            }
            return found;
        }

        private static void Add(List<Problem> found, Settlement s, Workplace w)
        {
            // An idle workplace reports only its idleness; the staffing and input checks are
            // skipped.
            if (w.Idle)
            {
                found.Add(new Problem(w, ProblemKind.Idle, "Простаивает: вы закрыли работу.", false));
                return;
            }
            // Waiting two empty days keeps a workplace that has only just lost its staff from
            // being flagged. The message then turns on unemployment: with idle hands it suggests a
            // higher wage, and without them, more residents.
            if (w.Workers.Count == 0 && w.DaysEmpty >= 2)
            {
                found.Add(new Problem(w, ProblemKind.NoWorkers,
                    s.UnemployedCount > 0
                        ? $"Никто не работает, хотя без работы {s.UnemployedCount} чел. Поднимите ставку: сейчас {w.Wage:0.#} в день."
                        : "Никто не работает: свободных рук в городе нет. Нужны новые жители — дома и еда их привлекут.",
                    true));
            }
            else if (w.Workers.Count > 0 && w.Vacancies > 0 && s.UnemployedCount > 0)
            {
                // Understaffing is reported only while someone is unemployed, which is why the low
                // wage is given as the cause.
                found.Add(new Problem(w, ProblemKind.FewWorkers,
                    $"Работников {w.Workers.Count} из {w.Def.MaxWorkers}: ставка {w.Wage:0.#} мала.", false));
            }
            if (w.ShortOfInputs)
            {
                var lacking = new List<string>();
                // Every input is named, because ShortOfInputs does not say which one is lacking.
                foreach (var i in w.Def.InputsPerWorker)
                    lacking.Add(ResourceInfo.DisplayName(i.Resource).ToLowerInvariant());
                found.Add(new Problem(w, ProblemKind.NoInputs,
                    "Не хватает сырья: " + string.Join(", ", lacking) + ". Его надо добывать или покупать.",
                    true));
            }
        }

        private static void Add(List<Problem> found, Settlement s, ConstructionSite site)
        {
            // Until the site is Ready, only the wait for materials is reported; builder checks
            // come after.
            if (!site.Ready)
            {
                found.Add(new Problem(site, ProblemKind.NoMaterials,
                    "Ждёт материалы: семья покупает их на рынке.", false));
                return;
            }
            if (site.Workers.Count == 0 && site.DaysWithoutBuilders >= 2)
            {
                found.Add(new Problem(site, ProblemKind.NoBuilders,
                    s.UnemployedCount > 0
                        ? $"Никто не идёт строить. Поднимите плату: сейчас {site.Wage:0.#} в день."
                        : "Никто не идёт строить: все заняты. Поднимите плату — переманите работников.",
                    true));
            }
        }

        private static void Add(List<Problem> found, Settlement s, House h)
        {
            if (h.Residents.Count == 0)
            {
                // An empty house being rebuilt is not reported as empty.
                if (!h.BeingRebuilt) found.Add(new Problem(h, ProblemKind.Empty, "Пустует: здесь никто не живёт.", false));
                return;
            }
            // Averages are taken per household. For example, FedRatio values of 1.0 and 0.4
            // average to 0.7, which is under 0.75, so the house is reported as hungry.
            float fed = 0f, mood = 0f;
            foreach (var household in h.Residents)
            {
                fed += household.FedRatio;
                mood += household.Satisfaction;
            }
            fed /= h.Residents.Count;
            mood /= h.Residents.Count;
            if (fed < 0.75f)
            {
                found.Add(new Problem(h, ProblemKind.Hungry,
                    $"Голодают: едят {(fed * 100f):0}% от нужного.", true));
                // Hunger takes precedence, so a hungry house is never also reported as unhappy.
                return;
            }
            if (mood < 0.4f)
                found.Add(new Problem(h, ProblemKind.Unhappy,
                    $"Недовольны: настроение {(mood * 100f):0}%. Могут уйти.", true));
        }
    }
}
