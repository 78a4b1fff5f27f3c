/*
 * Shows the town market as a table with one row per good: today's price, the deviation from the
 * world base price, yesterday's supply and demand, trade with outside merchants, stock, and an
 * editable lord's reserve. Build creates the table, and the table calls Create once per new row
 * and Update to fill it in. Refresh rewrites the summary line, syncs the rows to the filtered
 * goods and redraws the price chart. Clicking a row stores the good in _picked, which both Update
 * (row highlight) and RefreshChart read.
 */
using System.Linq;
using TheGreatGame.Sim.Economy;
using UnityEngine;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI.Panels
{
    public sealed class MarketPanel : Panel
    {
        public override string Title => "Рынок";

        UiKit.Table<Resource> _table;
        Label _summary;
        Label _chartTitle;
        LineChart _chart;
        /// <summary>
        /// When false, the table hides goods that have no trade and no meaningful stock.
        /// </summary>
        bool _showAll;
        /// <summary>
        /// Holds its default Resource value until a row is clicked, so the chart starts on that
        /// good.
        /// </summary>
        Resource _picked;

        protected override void Build()
        {
            Root.Add(UiKit.Text("Рынок", "panel-title"));
            _summary = UiKit.Text("", "muted");
            Root.Add(_summary);

            Root.Add(UiKit.Row(UiKit.Switch("Показывать все товары", _showAll, v => { _showAll = v; Refresh(); })));

            // The arguments are the column headers, the column widths, the row key (the resource
            // itself), the row create/update callbacks, the empty-table text, and then hint
            // strings.
            _table = new UiKit.Table<Resource>(
                new[] { "Товар", "Цена", "К базовой", "Предложение", "Спрос", "Продано", "Ввоз", "Вывоз", "На складе", "#Резерв лорда" },
                new[] { 140f, 80f, 100f, 130f, 80f, 90f, 70f, 70f, 100f, 230f },
                r => r,
                Create, Update,
                "Торговли пока нет",
                "Нажмите на строку — ниже появится график цены.",
                "Сегодняшняя цена на вашем рынке.",
                "Насколько цена выше или ниже обычной мировой.",
                "Сколько вчера выставили на продажу: вы, мастера, купцы.",
                "Сколько вчера хотели купить: семьи, мастерские, вы.",
                "Сколько продано своим.",
                "Привезли внешние купцы — цена дошла до их цены ввоза.",
                "Забрали внешние купцы — цена опустилась до их цены вывоза.",
                "Лежит на ваших складах.",
                "Сколько вы не продаёте и не отдаёте в свои мастерские.");
            Root.Add(_table.Root);

            // График цены: цена — сплошной линией, полосы ввоза и вывоза — пунктиром.
            Root.Add(UiKit.Card("", out var chart));
            _chartTitle = UiKit.Text("", "card-title");
            chart.Add(_chartTitle);
            _chart = new LineChart();
            chart.Add(_chart);
            var legend = UiKit.Box("legend");
            legend.Add(UiKit.Text("━ цена", "chart-price"));
            legend.Add(UiKit.Text("╌ ввоз: выше не поднимется, пока купцы везут", "chart-import"));
            legend.Add(UiKit.Text("╌ вывоз: ниже не упадёт, пока у купцов есть деньги", "chart-export"));
            chart.Add(legend);

            Root.Add(UiKit.Text(
                "Цена растёт, когда спрос больше предложения, и падает при избытке. "
                + "Внешние купцы забирают излишек, когда цена опускается до их цены вывоза, и завозят недостающее по цене ввоза. "
                + "Резерв лорд не продаёт и не отдаёт в свои мастерские; амбар с зерном открывается сам в нехватку.", "hint"));
        }

        /// <summary>
        /// Wires the row click to pick the good, and places the reserve stepper in the last column.
        /// </summary>
        void Create(UiKit.Table<Resource>.Cells cells, Resource r)
        {
            cells.Row.AddToClassList("clickable");
            cells.Row.RegisterCallback<ClickEvent>(_ => { _picked = r; Refresh(); });

            var policy = Town.Policy;
            // Cheap goods move in steps of 10 and dear ones in steps of 1. A base price of 20
            // gives step 1, and 5 gives step 10.
            var step = ResourceInfo.Def(r).BasePrice >= 15 ? 1 : 10;
            cells.Slots[9].Add(new UiKit.Stepper("", () => policy.Reserve(r), v => policy.SetReserve(r, v),
                step, 0, 5000, UiKit.Num).Root);
        }

        void Update(UiKit.Table<Resource>.Cells c, Resource r)
        {
            var market = Town.Market;
            var merch = World.Merchants;
            var price = market.Price(r);

            c.Row.EnableInClassList("picked", r == _picked);
            c.Labels[0].text = ResourceInfo.DisplayName(r);
            c.Labels[1].text = price.ToString("0.00", UiKit.Ru);
            // Relative deviation from the merchants' base price. A price of 12 against a base of
            // 10 gives +20% and is marked "bad". A price of 8 gives −20% and is marked "good".
            // Anything within ±15% carries neither class.
            var rel = price / merch.BasePrice(r) - 1f;
            c.Labels[2].text = (rel >= 0 ? "+" : "−") + UiKit.Pct(System.Math.Abs(rel));
            c.Labels[2].EnableInClassList("good", rel < -0.15f);
            c.Labels[2].EnableInClassList("bad", rel > 0.15f);
            c.Labels[3].text = UiKit.Num(market.Supply(r));
            c.Labels[4].text = UiKit.Num(market.Demand(r));
            c.Labels[5].text = UiKit.Num(market.Sold(r));
            // Amounts at or below 0.05 leave the cell blank instead of showing near-zero noise.
            c.Labels[6].text = market.Imported(r) > 0.05f ? UiKit.Num(market.Imported(r)) : "";
            c.Labels[7].text = market.Exported(r) > 0.05f ? UiKit.Num(market.Exported(r)) : "";
            c.Labels[8].text = UiKit.Num(Town.Stock[r]);

            // The reserve stepper is created once in Create and is never refreshed otherwise, so
            // its value label is rewritten here from the policy.
            foreach (var label in c.Slots[9].Query<Label>(className: "stepper-value").ToList())
                label.text = UiKit.Num(Town.Policy.Reserve(r));
        }

        public override void Refresh()
        {
            var market = Town.Market;
            var merch = World.Merchants;
            _summary.text = "Индекс цен " + Sim.Systems.Markets.PriceIndex(World, Town).ToString("0.00", UiKit.Ru)
                + " · кошелёк внешних купцов " + UiKit.Coins(merch.Purse)
                + " · касса купеческой гильдии " + UiKit.Coins(merch.GuildCash)
                + " · денег в регионе " + UiKit.Coins(World.MoneySupply());

            // A good is listed when _showAll is on, when it has supply or demand above 0.01, or
            // when the town holds more than 0.5 of it in stock.
            _table.Sync(ResourceInfo.All.Where(r =>
                    _showAll || market.Supply(r) + market.Demand(r) > 0.01f || Town.Stock[r] > 0.5f));
            RefreshChart();
        }

        void RefreshChart()
        {
            var history = Game.PriceHistory;
            _chartTitle.text = $"{ResourceInfo.DisplayName(_picked)}: цена за {history.Count} дн.";
            var merch = World.Merchants;
            // Each history entry is a per-day array indexed by the resource's integer value. The
            // import and export prices are drawn as flat reference lines in red and green.
            _chart.SetData(history.Select(day => day[(int)_picked]), (merch.ImportPrice(_picked), new Color(0.85f, 0.4f, 0.32f)), (merch.ExportPrice(_picked), new Color(0.5f, 0.75f, 0.42f)));
        }
    }
}
