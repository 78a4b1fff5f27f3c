/*
 * Builds and refreshes the population screen: headline counts, the share of savings held by the
 * richest, a donut of who does what, satisfaction bands with the commonest complaints, migration
 * over the recorded window, and a table of the wealthiest households. Build lays out the cards and
 * the table once. Refresh sorts households by savings and uses that one ordering for both the
 * wealth stats and the table rows. RefreshCards then clears and refills the legend, mood and
 * migration cards. WorstWorry, which is public and static, reduces one household's shortfalls to a
 * single complaint label.
 */
using System;
using System.Linq;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Systems;
using UnityEngine;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI.Panels
{
    /// <summary>
    /// Every family in the state: what they do, what they earn, and whether
    /// they are happy — and why not.
    /// </summary>
    public sealed class PeoplePanel : Panel
    {
        public override string Title => "Люди";

        private Label _people, _workers, _jobless, _wounded, _topShare, _median;
        private UiKit.Table<Household> _table;

        // The social breakdown: who is in the state and how everyone is doing.
        private Donut _donut;
        private VisualElement _legend, _mood, _migration;

        /// <summary>
        /// The order must match the counts array in RefreshCards. Each colour is used for both the
        /// donut slice and the legend swatch.
        /// </summary>
        private static readonly (string, Color)[] Groups = {
            ("Работают", new Color(0.84f, 0.69f, 0.38f)),
            ("Без работы", new Color(0.86f, 0.40f, 0.30f)),
            ("В войске", new Color(0.62f, 0.28f, 0.26f)),
            ("Дети и старики", new Color(0.40f, 0.58f, 0.74f)),
        };

        /// <summary>
        /// Only the wealthiest families are drawn as rows.
        /// </summary>
        private const int MaxRows = 150;

        protected override void Build()
        {
            Root.Add(UiKit.Text("Люди", "panel-title"));

            var stats = UiKit.Box("stats");
            stats.Add(UiKit.Stat("жителей", out _people, "people"));
            stats.Add(UiKit.Stat("работников", out _workers, "worker"));
            stats.Add(UiKit.Stat("без работы", out _jobless, "jobless"));
            stats.Add(UiKit.Stat("раненых", out _wounded, "heart"));
            stats.Add(UiKit.Stat("сбережений у верхних 10%", out _topShare, "coins"));
            stats.Add(UiKit.Stat("сбережения средней семьи", out _median, "family"));
            Root.Add(stats);

            var columns = UiKit.Box("columns");
            Root.Add(columns);

            // Who is in the state: workers, the idle, the recruits, the young and old.
            columns.Add(UiKit.Card("Состав населения", out var composition, "column"));
            var donutRow = UiKit.Box("donut-row");
            _donut = new Donut();
            donutRow.Add(_donut);
            _legend = UiKit.Box("donut-legend");
            donutRow.Add(_legend);
            composition.Add(donutRow);

            columns.Add(UiKit.Card("Удовлетворённость семей", out _mood, "column"));
            columns.Add(UiKit.Card("Миграция за 30 дней", out _migration, "column"));

            // There are ten headers and ten widths, and the last callback writes Labels[0..9] in
            // header order. Adding a column means changing all three together.
            _table = new UiKit.Table<Household>(
                new[] { "Семья", "Состав", "Работают", "Сбережения", "Доход вчера", "Сыты", "Настроение", "Жильё", "Дело", "Что мешает" },
                new float[] { 130, 80, 90, 120, 110, 70, 110, 140, 170, 190 },
                h => h,
                (c, h) => { },
                (c, h) =>
                {
                    c.Labels[0].text = h.HeadName;
                    // Shows working-age members plus dependents, for example "3 + 2".
                    c.Labels[1].text = $"{h.Workers} + {h.Dependents}";
                    c.Labels[2].text = $"{h.Employed} из {h.AvailableWorkers}";
                    c.Labels[3].text = UiKit.Coins(h.Savings);
                    c.Labels[4].text = UiKit.Num(h.IncomeYesterday);
                    c.Labels[5].text = UiKit.Pct(h.FedRatio);
                    // A household fed below 80% is marked bad.
                    c.Labels[5].EnableInClassList("bad", h.FedRatio < 0.8f);
                    c.Labels[6].text = UiKit.Pct(h.Satisfaction);
                    // The thresholds here, bad below 0.4 and good from 0.75, are the same ones
                    // RefreshCards uses for its mood bands.
                    c.Labels[6].EnableInClassList("bad", h.Satisfaction < 0.4f);
                    c.Labels[6].EnableInClassList("good", h.Satisfaction >= 0.75f);
                    // A household with no home is shown as living in the camp.
                    c.Labels[7].text = h.Home?.Def.Name ?? "лагерь";
                    // Business names are joined with commas and followed by the plot count. A
                    // household with plots but no business shows only the plots; one with neither
                    // shows an empty cell.
                    c.Labels[8].text = h.Businesses.Count == 0
                        ? (h.Plots > 0 ? $"{h.Plots} уч." : "")
                        : string.Join(", ", h.Businesses.Select(w => w.Def.Name)) + (h.Plots > 0 ? $"; {h.Plots} уч." : "");
                    c.Labels[9].text = WorstWorry(Town, h);
                },
                emptyText: "Жителей нет");
            Root.Add(_table.Root);
            Root.Add(UiKit.Text($"Показаны {MaxRows} самых состоятельных семей.", "hint"));
        }

        /// <summary>What is pulling this family's happiness down the most.</summary>
        public static string WorstWorry(Settlement s, Household h)
        {
            var shortfalls = Wellbeing.Explain(s, h);
            // OrderByDescending is stable, so when two shortfalls tie, the one listed earlier
            // wins.
            var worst = new[]
            {
                (shortfalls.Food, "голод"), (shortfalls.Work, "нет работы"),
                (shortfalls.Home, "плохое жильё"), (shortfalls.Income, "мало денег"),
                (shortfalls.Comfort, "нет нужных товаров"), (shortfalls.Taxes, "налоги"),
            }.OrderByDescending(w => w.Item1).First();
            // If even the worst shortfall is under 0.03, the family counts as content. For
            // example, food 0.02 and work 0.05 give "нет работы", while all values under 0.03 give
            // "всем довольны".
            return worst.Item1 < 0.03f ? "всем довольны" : worst.Item2;
        }

        public override void Refresh()
        {
            var s = Town;
            _people.text = s.Population.ToString();
            _workers.text = s.WorkerCount.ToString();
            _jobless.text = s.UnemployedCount.ToString();
            // Counts members with wounded days left, across all households.
            _wounded.text = s.Households.Sum(h => h.Members.Count(m => m.WoundedDays > 0)).ToString();

            // Sorted richest first. This one list feeds the top-10% share, the median and the
            // table rows.
            var wealth = s.Households.OrderByDescending(h => h.Savings).ToList();
            float total = wealth.Sum(h => Math.Max(0f, h.Savings));
            // The top tenth is count/10 households, but at least one. With 25 households that is
            // 2. Negative savings count as zero in both sums.
            float topTen = wealth.Take(Math.Max(1, wealth.Count / 10)).Sum(h => Math.Max(0f, h.Savings));
            _topShare.text = total > 0 ? UiKit.Pct(topTen / total) : "—";
            // Index count/2 of a descending list is the lower of the two middle families when the
            // count is even.
            _median.text = wealth.Count > 0 ? UiKit.Coins(wealth[wealth.Count / 2].Savings) : "—";

            // Only the first MaxRows households of the savings ordering are drawn.
            _table.Sync(wealth.Take(MaxRows));

            RefreshCards(s);
        }

        private void RefreshCards(Settlement s)
        {
            // Groups are disjoint: recruits are not counted among the employed.
            int recruits = s.Retinue.Workers.Count + s.Levy.Count;
            // Retinue workers are taken out of the employed count so they appear only among
            // recruits, clamped at zero.
            int employed = Math.Max(0, s.EmployedCount - s.Retinue.Workers.Count);
            int[] counts =
            {
                employed, s.UnemployedCount, recruits, Math.Max(0, s.Population - s.WorkerCount - s.Levy.Count),
            };
            _donut.SetData(counts.Select((n, i) => ((float)n, Groups[i].Item2)));
            _legend.Clear();
            for (int i = 0; i < Groups.Length; i++)
            {
                var row = UiKit.Box("legend-row");
                var swatch = UiKit.Box("swatch");
                swatch.style.backgroundColor = Groups[i].Item2;
                row.Add(swatch);
                row.Add(UiKit.Text(Groups[i].Item1, "legend-name"));
                // Each share is taken of the total population, and shows 0 when the town is empty.
                row.Add(UiKit.Text($"{counts[i]} ({UiKit.Pct(s.Population > 0 ? (float)counts[i] / s.Population : 0)})", "legend-value"));
                _legend.Add(row);
            }

            _mood.Clear();
            // Clamped to 1 so an empty town gives zero-width bars instead of dividing by zero.
            int households = Math.Max(1, s.Households.Count);
            int content = s.Households.Count(h => h.Satisfaction >= 0.75f);
            int unhappy = s.Households.Count(h => h.Satisfaction < 0.4f);
            (string name, int count, string cls)[] bands =
            {
                ("Довольны", content, "good"),
                ("Терпят", s.Households.Count - content - unhappy, "warn"),
                ("Недовольны", unhappy, "bad"),
            };
            foreach (var (name, count, cls) in bands)
            {
                var line = UiKit.Box("reason");
                line.Add(UiKit.Text(name, "reason-name"));
                UiKit.Bar(out var bar);
                // The bar width is set directly from the band's share. For example, 10 content
                // families out of 40 give 25%.
                bar.style.width = Length.Percent(100f * count / households);
                bar.AddToClassList(cls);
                line.Add(bar);
                line.Add(UiKit.Text(count.ToString(), "reason-value"));
                _mood.Add(line);
            }

            // What the unhappy complain about most.
            var worries = s.Households
                .Where(h => h.Satisfaction < 0.6f)
                .Select(h => WorstWorry(s, h)).GroupBy(w => w)
                .OrderByDescending(g => g.Count()).Take(3).ToList();
            // Complaints come from households below 0.6, a wider net than the 0.4 unhappy band.
            // They are grouped by their WorstWorry text and cut to the three commonest; with none,
            // the subheading is skipped.
            if (worries.Count > 0)
            {
                _mood.Add(UiKit.Text("Что тревожит недовольных", "subhead"));
                foreach (var group in worries)
                    _mood.Add(UiKit.IconText(WorryIcon(group.Key), $"{group.Key}: {group.Count()} сем.", "side-cost"));
            }

            _migration.Clear();
            var before = Game.MonthAgo;
            // With no month-old snapshot nothing is subtracted, so the counters are shown in full.
            int came = s.Counters.Arrived - (before?.Arrived ?? 0);
            int left = s.Counters.Left - (before?.Left ?? 0);
            _migration.Add(UiKit.IconText("migration", $"Пришли семей: {came}", "side-cost"));
            _migration.Add(UiKit.IconText("cross", $"Ушли семей: {left}", "side-cost"));
            // A net of zero prints "+0" and gets neither the good nor the bad style.
            var net = UiKit.Text($"Итого: {(came - left >= 0 ? "+" : "−")}{Math.Abs(came - left)} сем.", "big");
            net.EnableInClassList("good", came > left);
            net.EnableInClassList("bad", came < left);
            _migration.Add(net);
            _migration.Add(UiKit.Text($"Живут в шатрах: {s.CampResidents} сем., свободных мест в домах: {s.FreeHouseSpace}.", "muted"));
        }

        /// <summary>The icon that matches a family's complaint.</summary>
        private static string WorryIcon(string worry) => worry switch
        {
            "голод" => "hunger",
            "нет работы" => "jobless",
            "плохое жильё" => "house",
            "мало денег" => "coins",
            "налоги" => "tax",
            _ => "warning",
        };
    }
}
