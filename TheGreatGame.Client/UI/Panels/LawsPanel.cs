/*
 * Builds the town's tax and law screen. Each numeric law is a stepper bound to a getter and setter
 * on Town.Policy, and all of them are collected in _steppers so that Refresh can re-read current
 * values. The profit-tax brackets are edited on a local copy of the schedule, and every edit
 * writes the whole copy back through Apply. Refresh also compares the town counters with the
 * Game.MonthAgo snapshot to show how much each tax brought in.
 */
using System.Collections.Generic;
using TheGreatGame.Sim.Economy;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI.Panels
{
    /// <summary>Росписи, цена участка, тягло, сбор. То, что стоит денег или отнимает людей.</summary>
    public sealed class LawsPanel : Panel
    {
        public override string Title => "Законы";

        /// <summary>
        /// Filled by Build through Add and walked by Refresh. Build clears it first, so building
        /// the panel again does not leave stale steppers behind.
        /// </summary>
        readonly List<UiKit.Stepper> _steppers = new();
        Label _collected;
        VisualElement _brackets;

        protected override void Build()
        {
            _steppers.Clear();
            var p = Town.Policy;

            Root.Add(UiKit.Text("Законы и налоги", "panel-title"));
            var cols = UiKit.Box("columns");
            var left = UiKit.Box("column");
            var right = UiKit.Box("column");
            cols.Add(left);
            cols.Add(right);
            Root.Add(cols);

            left.Add(UiKit.Card("Налоги со всех", out var all));
            // Each stepper moves by its step and stays within its min and max. Here a step of 0.01
            // between 0 and 0.6 means whole percentage points up to 60%.
            Add(all, "Налог с зарплат", () => p.TaxRate, v => p.TaxRate = v, 0.01f, 0, 0.6f, UiKit.Pct,
                "Доля каждой зарплаты. Высокий — работа здесь менее выгодна.");
            Add(all, "Рыночная пошлина", () => p.MarketFee, v => p.MarketFee = v, 0.01f, 0, 0.3f, UiKit.Pct,
                "С каждой продажи на рынке, кроме ваших собственных.");

            left.Add(UiKit.Card("Налоги с богатых", out var rich));
            Add(rich, "Налог на роскошь", () => p.LuxuryTax, v => p.LuxuryTax = v, 0.05f, 0, 1f, UiKit.Pct,
                "Платит покупатель сверх цены вина, мебели, украшений, пряностей.");
            // Shows one decimal of a percent, so the step 0.005 displays as "0.5%".
            Add(rich, "Тягло, в год", () => p.WealthTaxRate, v => p.WealthTaxRate = v, 0.005f, 0, 0.2f, v => (v * 100).ToString("0.#", UiKit.Ru) + "%",
                "С накоплений выше порога, раз в месяц.");
            Add(rich, "Порог тягла", () => p.WealthTaxFloor, v => p.WealthTaxFloor = v, 100, 0, 20000, UiKit.Coins);

            rich.Add(UiKit.Text("Налог с промысла — с дневной прибыли мастеров и помещиков, по ступеням", "subhead"));
            _brackets = UiKit.Box("brackets");
            rich.Add(_brackets);
            BuildBrackets();

            right.Add(UiKit.Card("Земля", out var land));
            Add(land, "Цена участка", () => p.PlotPrice, v => p.PlotPrice = v, 10, 0, 2000, v => v <= 0 ? "не продаём" : UiKit.Coins(v),
                "Богатые семьи покупают участки под усадьбу и своё хозяйство.");
            Add(land, "Земельный налог", () => p.LandTax, v => p.LandTax = v, 0.1f, 0, 10, v => v.ToString("0.0", UiKit.Ru) + " в день",
                "С каждого проданного участка.");

            right.Add(UiKit.Card("Войско", out var army));
            // The step of 1/300 means one click moves the levy by "1 in 300". The format shows
            // 1/v, so v = 0.01 reads "1 из 100". Zero is shown as "нет" before any division
            // happens.
            Add(army, "Доля ополчения", () => p.LevyRate, v => p.LevyRate = v, 1f / 300, 0, 0.1f,
                v => v <= 0 ? "нет" : "1 из " + (1 / v).ToString("0", UiKit.Ru),
                "Каждый n-й житель по жребию служит месяц и не работает.");
            // The (int) cast truncates the stepper value, so fractional values are dropped.
            Add(army, "Дружина, мест", () => p.RetinueSize, v => p.RetinueSize = (int)v, 1, 0, 300, v => v.ToString("0", UiKit.Ru));
            Add(army, "Жалованье дружинника", () => p.SoldierWage, v => p.SoldierWage = v, 0.5f, 0, 50, v => v.ToString("0.0", UiKit.Ru),
                "Ниже, чем платят другие, — в дружину не пойдут.");

            right.Add(UiKit.Card("Работа и стройка", out var work));
            Add(work, "Ставка для новых мест", () => p.DefaultWage, v => p.DefaultWage = v, 0.5f, 0, 50, v => v.ToString("0.0", UiKit.Ru));
            Add(work, "Оплата подряда в день", () => p.ConstructionWage, v => p.ConstructionWage = v, 0.5f, 0, 50, v => v.ToString("0.0", UiKit.Ru));
            work.Add(UiKit.Switch("Открывать амбар в нехватку еды", p.OpenGranaryInShortage, v => p.OpenGranaryInShortage = v));

            Root.Add(UiKit.Card("Собрано за 30 дней", out var col));
            _collected = UiKit.Text("", "muted");
            col.Add(_collected);
        }

        /// <summary>
        /// Creates a stepper and registers it in _steppers, which keeps it refreshable, then mounts
        /// its root under the given card.
        /// </summary>
        void Add(VisualElement parent, string caption, System.Func<float> get, System.Action<float> set, float step, float min, float max,
                 System.Func<float, string> format, string hint = null)
        {
            var s = new UiKit.Stepper(caption, get, set, step, min, max, format, hint);
            _steppers.Add(s);
            parent.Add(s.Root);
        }

        /// <summary>
        /// Rebuilds the bracket rows from a copy of ProfitTax.Brackets. These steppers are not
        /// added to _steppers: they read the local list, and every change to that list goes through
        /// Apply.
        /// </summary>
        void BuildBrackets()
        {
            _brackets.Clear();
            var schedule = Town.Policy.ProfitTax;
            var list = new List<(float Above, float Rate)>(schedule.Brackets);
            for (var i = 0; i < list.Count; i++)
            {
                // C# shares one `for` variable across all iterations. Without this copy, every
                // closure would read list.Count after the loop ends and index past the end of the
                // list.
                var idx = i;
                var row = UiKit.Box("row", "bracket");
                row.Add(UiKit.Text("свыше", "muted"));
                row.Add(new UiKit.Stepper("", () => list[idx].Above,
                    v => { list[idx] = (v, list[idx].Rate); Apply(list); }, 1, 0, 500, v => UiKit.Coins(v) + " в день").Root);
                row.Add(UiKit.Text("—", "muted"));
                row.Add(new UiKit.Stepper("", () => list[idx].Rate,
                    v => { list[idx] = (list[idx].Above, v); Apply(list); }, 0.05f, 0, 0.9f, UiKit.Pct).Root);
                // RemoveAt shifts the entries that follow, so the rows are rebuilt to keep each
                // row's captured idx pointing at its own entry.
                row.Add(UiKit.Button("✕", () => { list.RemoveAt(idx); Apply(list); BuildBrackets(); }, "btn-small", "btn-danger"));
                _brackets.Add(row);
            }
            if (list.Count == 0) _brackets.Add(UiKit.Text("Нет налога с промысла", "muted"));
            _brackets.Add(UiKit.Button("Добавить ступень", () =>
            {
                // A new bracket starts 10 above the last threshold with a rate 0.1 higher, capped
                // at 0.9. For example, after (50, 0.3) comes (60, 0.4), and after a rate of 0.85
                // the new rate is min(0.9, 0.95) = 0.9. An empty list starts at (0, 0.1).
                var above = list.Count > 0 ? list[list.Count - 1].Above + 10 : 0;
                var rate = list.Count > 0 ? list[list.Count - 1].Rate + 0.1f : 0.1f;
                list.Add((above, System.Math.Min(0.9f, rate)));
                Apply(list); BuildBrackets();
            }));
        }

        /// <summary>
        /// Replaces the live schedule with the list: it clears it, then adds each bracket in list
        /// order. No sorting happens here.
        /// </summary>
        void Apply(List<(float Above, float Rate)> list)
        {
            var t = Town.Policy.ProfitTax;
            t.Clear();
            foreach (var (above, rate) in list) t.Above(above, rate);
        }

        public override void Refresh()
        {
            foreach (var s in _steppers) s.Refresh();

            // A null snapshot means there is no earlier state to compare against, so the totals
            // cannot be computed yet.
            var was = Game.MonthAgo;
            var now = Town.Counters;
            if (was == null)
            {
                _collected.text = "Пока нет данных";
                return;
            }
            // Every figure is current counter minus snapshot. The land figure adds plot-sale
            // income to land tax.
            _collected.text = "с зарплат " + UiKit.Coins(now.TaxesCollected - was.TaxesCollected)
                + " · пошлины " + UiKit.Coins(now.MarketFees - was.MarketFees)
                + " · роскошь " + UiKit.Coins(now.LuxuryTax - was.LuxuryTax)
                + " · промысел " + UiKit.Coins(now.ProfitTax - was.ProfitTax)
                + " · тягло " + UiKit.Coins(now.WealthTax - was.WealthTax)
                + " · земля " + UiKit.Coins(now.LandTax - was.LandTax + now.PlotSales - was.PlotSales);
        }
    }
}
