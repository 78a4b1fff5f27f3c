/*
 * Lists every workplace of the town so the player can set wages, lease a workplace out, idle it or
 * demolish it. Create builds each row's wage stepper and three action buttons once. Update
 * rewrites the row's texts and enables or disables those controls according to who holds the
 * workplace. Every button handler changes the model and then calls Refresh, which recounts the
 * ownership summary and re-syncs the table. _obrok is one panel-wide share, and each lease offer
 * records its value at the moment of the click.
 */
using System.Linq;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;
using static TheGreatGame.Client.UI.UiKit;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI.Panels
{
    /// <summary>
    /// Every workplace of the settlement: who holds it, how many are at work,
    /// the wage being paid, today's output — and the buttons to
    /// lease it out, idle it, or tear it down.
    /// </summary>
    public sealed class EconomyPanel : Panel
    {
        private Label _summary;
        private Table<Workplace> _table;
        private Stepper _obrokStepper;
        /// <summary>
        /// The default share is 20%. The panel stepper moves it by 0.05 between 0 and 0.9 and
        /// formats it as a percentage.
        /// </summary>
        private float _obrok = 0.20f;

        public override string Title => "Хозяйство";

        protected override void Build()
        {
            Root.Add(Text("Хозяйство", "panel-title"));
            _summary = Text("", "muted");
            Root.Add(_summary);

            _obrokStepper = new Stepper("Оброк при сдаче в аренду", () => _obrok, v => _obrok = v,
                0.05f, 0f, 0.9f, Pct, "Доля продукции, которую мастер отдаёт вам.");
            Root.Add(_obrokStepper.Root);

            _table = new Table<Workplace>(
                new[] { "Предприятие", "Кто ведёт", "Работники", "#Ставка", "Выпуск в день", "#Действия" },
                new[] { 210f, 230f, 100f, 190f, 160f, 380f },
                w => w,
                Create,
                Update,
                "Предприятий пока нет");
            Root.Add(_table.Root);
        }

        private void Create(Table<Workplace>.Cells c, Workplace w)
        {
            // The wage stepper: set what this building pays per worker per day.
            var wage = new Stepper("", () => w.Wage, v => w.Wage = v, 0.25f, 0f, 60f,
                v => v.ToString("0.00", Ru), null);
            c.Slots[3].Add(wage.Root);

            var actions = c.Slots[5];
            actions.AddToClassList("row");

            actions.Add(Button("Сдать в аренду", () =>
            {
                // The same button both offers and withdraws, and OfferedObrokShare is overwritten
                // with the current _obrok in either case.
                w.OfferedForLease = !w.OfferedForLease;
                w.OfferedObrokShare = _obrok;
                Refresh();
            }, "btn-small", "act-lease"));

            actions.Add(Button("Простой", () => { ToggleIdle(w); Refresh(); }, "btn-small", "act-idle"));

            actions.Add(Button("Снести", () =>
            {
                World.Demolish(Town, w);
                Refresh();
            }, "btn-small", "btn-danger"));
        }

        /// <summary>Idling puts everyone working there onto the labour market at once.</summary>
        private static void ToggleIdle(Workplace w)
        {
            w.Idle = !w.Idle;
            if (w.Idle)
                for (int i = w.Workers.Count - 1; i >= 0; i--) LaborMarket.Quit(w.Workers[i]);
        }

        private void Update(Table<Workplace>.Cells c, Workplace w)
        {
            c.Labels[0].text = w.Def.Name;

            // Who holds it: the lord, or a leaseholder, and on what terms.
            if (w.Lease == null)
                c.Labels[1].text = w.Idle ? "лорд · простой" : (w.OfferedForLease
                    ? "лорд · ищет арендатора (" + Pct(w.OfferedObrokShare) + ")"
                    : "лорд");
            else
                c.Labels[1].text = w.Lease.Owned
                    ? w.Lease.Master.HeadName + " · своя земля"
                    : w.Lease.Master.HeadName + " · аренда, оброк " + Pct(w.Lease.ObrokShare);
            c.Labels[1].EnableInClassList("muted", w.Idle);

            c.Labels[2].text = w.Workers.Count + " из " + w.Def.MaxWorkers;

            // Workplaces that pay coins show the coins; the rest show today's output.
            c.Labels[4].text = w.Def.CoinsPerWorker > 0
                ? Coins(w.Workers.Count * w.Def.CoinsPerWorker) + " монет"
                : Num(w.ProducedToday) + " " + ResourceInfo.DisplayName(w.Def.Output).ToLowerInvariant();

            // Only workplaces the lord holds himself take his wage and his orders.
            bool lordWage = w.Lease == null;
            // Once a workplace is leased or privately owned, its wage stepper is greyed out.
            c.Slots[3].SetEnabled(lordWage);
            foreach (var b in c.Slots[5].Children().OfType<Button>())
            {
                if (b.ClassListContains("act-lease"))
                {
                    b.text = w.OfferedForLease ? "Отозвать" : "Сдать в аренду";
                    // Workplaces whose definition is LordOnly can never be offered for lease.
                    b.SetEnabled(lordWage && !w.Def.LordOnly);
                }
                else if (b.ClassListContains("act-idle"))
                {
                    b.text = w.Idle ? "Запустить" : "Простой";
                    b.SetEnabled(lordWage);
                }
                else
                {
                    // The only other button here is demolish, which is allowed only on lord-held
                    // workplaces.
                    b.SetEnabled(lordWage);
                }
            }
            // The stepper's readout is rewritten from w.Wage on every update, so the shown value
            // follows the model even when the wage changes elsewhere.
            foreach (var readout in c.Slots[3].Query<Label>(className: "stepper-value").ToList())
                readout.text = w.Wage.ToString("0.00", Ru);
        }

        public override void Refresh()
        {
            Settlement s = Town;
            // The three counts split all workplaces: held by the lord, leased, and privately owned
            // on sold land.
            int lord = s.Workplaces.Count(w => w.Lease == null);
            int leased = s.Workplaces.Count(w => w.Lease != null && !w.Lease.Owned);
            int owned = s.Workplaces.Count(w => w.Lease != null && w.Lease.Owned);
            _summary.text = "Ваших предприятий " + lord + ", в аренде " + leased +
                            ", частных на проданной земле " + owned + ". " +
                            "Работают " + s.EmployedCount + " из " + s.WorkerCount +
                            ", средняя оплата " + s.PrevailingWage.ToString("0.0") + ".";
            // Sort key 0 means lord-held, 1 leased and 2 owned; ties are broken by definition
            // name.
            _table.Sync(s.Workplaces.OrderBy(w => w.Lease == null ? 0 : w.Lease.Owned ? 2 : 1)
                                    .ThenBy(w => w.Def.Name));
        }
    }
}
