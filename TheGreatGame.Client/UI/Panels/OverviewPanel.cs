/*
 * Builds and refreshes the town summary screen: headline stats, average mood loss by cause,
 * treasury flows over the recorded window, epoch progress and the advisor's tips. Build creates
 * the fixed layout once and keeps the labels, cards and reason bars in fields. Refresh rewrites
 * the stat labels and then passes the town to four helpers. Each helper clears its own card and
 * fills it again, so repeated refreshes do not pile up rows. Money figures are differences between
 * the town's current counters and the snapshot held in Game.MonthAgo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Ai;
using TheGreatGame.Sim.Systems;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI.Panels
{
    /// <summary>
    /// The first thing the player sees: everything important on one screen, in
    /// plain words.
    /// </summary>
    public sealed class OverviewPanel : Panel
    {
        public override string Title => "Обзор";

        private Label _population, _families, _jobless, _levy, _treasury, _income;
        private VisualElement _money, _epochBody, _advice;
        /// <summary>
        /// One entry per cause. Its order must match the names array in Build and the total and cap
        /// arrays in RefreshReasons, because RefreshReasons pairs them by index.
        /// </summary>
        private readonly List<(string name, VisualElement bar, Label value)> _reasons = new();

        protected override void Build()
        {
            Root.Add(UiKit.Text(Town.Name, "panel-title"));

            var stats = UiKit.Box("stats");
            stats.Add(UiKit.Stat("жителей", out _population, "people"));
            stats.Add(UiKit.Stat("семей", out _families, "family"));
            stats.Add(UiKit.Stat("без работы", out _jobless, "jobless"));
            stats.Add(UiKit.Stat("в войске", out _levy, "army"));
            stats.Add(UiKit.Stat("в казне", out _treasury, "coins"));
            stats.Add(UiKit.Stat("казна за 30 дней", out _income, "economy"));
            Root.Add(stats);

            var columns = UiKit.Box("columns");
            var left = UiKit.Box("column");
            var right = UiKit.Box("column");
            columns.Add(left);
            columns.Add(right);
            Root.Add(columns);

            // Why families are unhappy — the "why NOT QoL 50%?" question answered.
            left.Add(UiKit.Card("Что портит людям настроение", out var reasons));
            reasons.Add(UiKit.Text("Сколько настроения теряют семьи в среднем, по причинам", "muted"));
            // Cleared so that a repeated Build does not append a second set of six entries after
            // the first.
            _reasons.Clear();
            // The order is Food, Work, Home, Income, Comfort, Taxes, the same order in which
            // RefreshReasons fills total[0..5].
            string[] names = { "Голод", "Нет работы", "Плохое жильё", "Мало денег", "Нет нужных товаров", "Налоги (у богатых)" };
            foreach (var reason in names)
            {
                VisualElement bar; Label value;
                var line = UiKit.Box("reason");
                line.Add(UiKit.Text(reason, "reason-name"));
                line.Add(UiKit.Bar(out bar));
                line.Add(value = UiKit.Text("", "reason-value"));
                reasons.Add(line);
                _reasons.Add((reason, bar, value));
            }

            left.Add(UiKit.Card("Казна за последние 30 дней", out _money));
            right.Add(UiKit.Card("Эпоха", out _epochBody));
            right.Add(UiKit.Card("Наместник советует", out _advice));
        }

        /// <summary>
        /// Rebuilds the advice card from scratch on each call. The muted disclaimer always comes
        /// first, followed by either the all-clear line or one bullet per tip from Advisor.For.
        /// </summary>
        private void RefreshAdvice(Settlement s)
        {
            _advice.Clear();
            _advice.Add(UiKit.Text("Наместник ничего не решает за вас — только подсказывает.", "muted"));
            var advice = Advisor.For(s);
            if (advice.Count == 0)
                _advice.Add(UiKit.Text("Сейчас всё в порядке.", "card-body"));
            foreach (var tip in advice)
                _advice.Add(UiKit.Text("• " + tip.Text, "card-body"));
        }

        public override void Refresh()
        {
            var s = Town;
            _population.text = s.Population.ToString();
            _families.text = s.Households.Count.ToString();
            _jobless.text = s.UnemployedCount.ToString();
            // The army figure counts retinue workers plus the levy, the same sum PeoplePanel shows
            // as recruits.
            _levy.text = (s.Retinue.Workers.Count + s.Levy.Count).ToString();
            _treasury.text = UiKit.Coins(s.Treasury);

            RefreshReasons(s);
            RefreshMoney(s);
            RefreshEpoch(s);
            RefreshAdvice(s);
        }

        /// <summary>
        /// Sums every household's shortfall per cause and divides by the household count to get the
        /// average mood loss per family.
        /// </summary>
        private void RefreshReasons(Settlement s)
        {
            var total = new float[6];
            foreach (var h in s.Households)
            {
                var shortfalls = Wellbeing.Explain(s, h);
                total[0] += shortfalls.Food;
                total[1] += shortfalls.Work;
                total[2] += shortfalls.Home;
                total[3] += shortfalls.Income;
                total[4] += shortfalls.Comfort;
                total[5] += shortfalls.Taxes;
            }

            // Scale bars to the worst possible loss of a single family.
            float[] cap = { 0.30f, 0.20f, 0.20f, 0.20f, 0.10f, 0.30f };
            // Clamped to 1 so that a town with no households divides by 1 instead of 0; the totals
            // are then all zero, so every bar is empty and reads −0.
            int n = Math.Max(1, s.Households.Count);
            for (int i = 0; i < _reasons.Count; i++)
            {
                // Example: food shortfalls summing to 3.0 across 20 households give an average of
                // 0.15. Against the 0.30 cap that fills half the bar, and the text reads "−15".
                float average = total[i] / n;
                UiKit.SetBar(_reasons[i].bar, average / cap[i], false);
                _reasons[i].value.text = "−" + (average * 100f).ToString("0", UiKit.Ru);
            }
        }

        private void RefreshMoney(Settlement s)
        {
            // The card is cleared first because every branch below only appends.
            _money.Clear();
            var then = Game.MonthAgo;
            var now = s.Counters;
            // With no month-old snapshot there is nothing to subtract, so both the card and the
            // income stat show placeholders.
            if (then == null)
            {
                _money.Add(UiKit.Text("Пока нет данных", "muted"));
                _income.text = "—";
                return;
            }
            int days = Game.HistoryLength;
            _money.Add(UiKit.Text($"За {days} дн.", "muted"));
            // Each row is the growth of one cumulative counter since the snapshot. Expense rows
            // get a minus sign and the outgoing style.
            Row("Продажи на рынке", now.MarketSales - then.MarketSales);
            Row("Налог с зарплат", now.TaxesCollected - then.TaxesCollected);
            Row("Рыночная пошлина", now.MarketFees - then.MarketFees);
            Row("Налог на роскошь", now.LuxuryTax - then.LuxuryTax);
            Row("Налог с промысла", now.ProfitTax - then.ProfitTax);
            Row("Тягло", now.WealthTax - then.WealthTax);
            // Plot sales and land tax are summed into a single row.
            Row("Земля: продажа и налог", (now.PlotSales - then.PlotSales) + (now.LandTax - then.LandTax));
            Row("Чеканка", now.Minted - then.Minted);
            Row("Добыча в набегах", now.LootTaken - then.LootTaken);
            Row("Зарплаты", now.WagesPaid - then.WagesPaid, expense: true);
            Row("Покупки на рынке", now.MarketPurchases - then.MarketPurchases, expense: true);
            Row("Содержание зданий", now.Upkeep - then.Upkeep, expense: true);
            Row("Потеряно в набегах", now.LootLost - then.LootLost, expense: true);
            // Goods paid as obrok are shown as a note rather than a row, and only when they are
            // worth more than half a coin.
            float obrok = now.ObrokValue - then.ObrokValue;
            if (obrok > 0.5f)
                _money.Add(UiKit.Text("Оброк товарами: на " + UiKit.Coins(obrok) + " монет", "muted"));

            // The income stat is the change in the treasury itself, not the sum of the rows above,
            // so flows without a row still show up in it.
            float change = s.Treasury - Game.TreasuryMonthAgo;
            _income.text = UiKit.Signed(change);
            _income.EnableInClassList("bad", change < 0);
        }

        private void Row(string name, float value, bool expense = false)
        {
            // Rows under half a coin in either direction are skipped, so a quiet interval shows
            // only the day-count line.
            if (Math.Abs(value) < 0.5f) return;
            var row = UiKit.Box("money-row");
            row.Add(UiKit.Text(name, "money-name"));
            row.Add(UiKit.Text((expense ? "−" : "+") + UiKit.Coins(value), expense ? "money-out" : "money-in"));
            _money.Add(row);
        }

        private Button _proclaim;

        /// <summary>
        /// Rebuilt on every refresh, including the proclaim button. Epochs.Requirement returning
        /// null for the next epoch is taken to mean the current epoch is the last one.
        /// </summary>
        private void RefreshEpoch(Settlement s)
        {
            _epochBody.Clear();
            _epochBody.Add(UiKit.Text("Сейчас: «" + Epochs.Name(s.Epoch) + "»", "big"));
            var next = Epochs.Requirement(s.Epoch + 1);
            if (next == null)
            {
                _epochBody.Add(UiKit.Text("Высшая эпоха достигнута", "muted"));
                return;
            }

            _epochBody.Add(UiKit.Text("Следующая: «" + Epochs.Name(s.Epoch + 1) + "»", "muted"));

            // Progress towards it — this is the game's next goal, so show it.
            int goodHouses = s.Houses.Count(h => h.Def.Comfort >= next.GoodHouseComfort);
            int workshops = s.Workplaces.Count(w => !w.Def.IsExtraction);
            // Each bar shows the ratio of current to required. For example, 120 residents against
            // 200 required gives 0.6.
            Requirement($"Жителей {s.Population} из {next.Population}", (float)s.Population / next.Population);
            Requirement($"Хороших домов {goodHouses} из {next.GoodHouses}", (float)goodHouses / next.GoodHouses);
            // The workshop line is shown only when the next epoch asks for workshops.
            if (next.Workshops > 0)
                Requirement($"Мастерских {workshops} из {next.Workshops}", (float)workshops / next.Workshops);
            Requirement($"Казна {UiKit.Coins(s.Treasury)} из {UiKit.Coins(next.Cost)}", s.Treasury / next.Cost);

            var note = UiKit.Text(
                "Новая эпоха открывает постройки и запросы людей, но закрывает торговлю с теми, кто отстал, и первый удар по ним.", "hint");
            _epochBody.Add(note);

            // The click tries to advance and then calls Refresh, which rebuilds this card and
            // every other section with the new state.
            _proclaim = UiKit.Button("Провозгласить эпоху", () =>
            {
                Epochs.TryAdvance(World, Town);
                Refresh();
            }, "btn-primary");
            // The button's enabled state follows Epochs.CanAdvance, independently of the progress
            // bars drawn above.
            _proclaim.SetEnabled(Epochs.CanAdvance(s));
            _epochBody.Add(_proclaim);
        }

        /// <summary>
        /// Appends one labelled progress bar for an epoch requirement to the epoch card.
        /// </summary>
        private void Requirement(string text, float progress)
        {
            var line = UiKit.Box("reason");
            line.Add(UiKit.Text(text, "reason-name", "wide"));
            line.Add(UiKit.Bar(out var bar));
            UiKit.SetBar(bar, progress, true);
            _epochBody.Add(line);
        }
    }
}
