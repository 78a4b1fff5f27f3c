/*
 * Builds and refills a side panel describing whatever map object was selected in a town, and adds
 * controls when that town is the player's. Show stores the town and subject, switches the panel's
 * visibility and calls Refresh. Refresh clears the body and rebuilds it by matching on the
 * subject's runtime type, and each Show* method starts with Head and then adds Troubles, Section
 * and Line rows. Button callbacks change simulation state and then call Refresh or Close, so the
 * panel follows the change at once. Town must be set whenever Subject is non-null, because Refresh
 * and Head read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TheGreatGame.Client.UI.Panels;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Ai;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;
using UnityEngine;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI {
    /// <summary>
    /// Боковая панель: то, что кликнули на карте. Показывает сам объект,
    /// что с ним не так (берётся из Problems.Of), и даёт управление, когда
    /// город ваш.
    /// </summary>
    public sealed class Inspector {
        /// <summary>
        /// Outer element attached to the root; its display style is the only thing that shows or
        /// hides the inspector.
        /// </summary>
        private readonly VisualElement _panel;
        /// <summary>
        /// Sits inside the scroll view; Refresh clears it and fills it again.
        /// </summary>
        private readonly VisualElement _body;
        /// <summary>
        /// Opens a tab by index; the seat, market and camp views pass 0, 1, 6, 2 and 4.
        /// </summary>
        private readonly Action<int> _openTab;
        /// <summary>
        /// Receives short notices after the lease and demolish actions.
        /// </summary>
        private readonly Action<string> _say;

        /// <summary>
        /// A null Subject means the inspector is closed.
        /// </summary>
        public object Subject { get; private set; }
        public Settlement Town { get; private set; }
        public bool Open => Subject != null;

        private static GameSession Game => GameSession.Instance;
        /// <summary>
        /// Compares by reference with the session's player settlement; when false, Head adds a
        /// foreign-lord note and most controls are skipped.
        /// </summary>
        private bool Mine => ReferenceEquals(Town, Game.Player);

        public Inspector(VisualElement root, Action<int> openTab, Action<string> say) {
            _openTab = openTab;
            _say = say;
            _panel = UiKit.Box("side-panel", "inspector");
            var close = UiKit.Button("✕", Close, "btn-close", "inspector-close");
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("side-scroll");
            _body = UiKit.Box("side-body");
            scroll.Add(_body);
            _panel.Add(scroll);
            // Added after the scroll view so that, as a later child, the close button is drawn on
            // top of the scrolled content.
            _panel.Add(close);
            root.Add(_panel);
            // Starts hidden until the first Show with a subject.
            _panel.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// A null subject hides the panel, and Refresh then only clears the body.
        /// </summary>
        public void Show(Settlement town, object subject) {
            Town = town;
            Subject = subject;
            _panel.style.display = subject == null ? DisplayStyle.None : DisplayStyle.Flex;
            Refresh();
        }

        /// <summary>
        /// Town also becomes null here; Refresh returns before reading it because Subject is null.
        /// </summary>
        public void Close() => Show(null, null);

        /// <summary>
        /// Hides the panel without dropping the selection; passing false shows it again only if
        /// Subject is still set.
        /// </summary>
        public void Hide(bool hidden) => _panel.style.display =
            hidden || Subject == null ? DisplayStyle.None : DisplayStyle.Flex;

        /// <summary>
        /// Runs on every Show and after each button action, so controls always reflect the current
        /// state.
        /// </summary>
        public void Refresh() {
            _body.Clear();
            if (Subject == null) return;
            switch (Subject) {
                // The containment guards catch objects the simulation removed after selection,
                // such as a demolished workplace or a finished site; those fall to the default
                // branch.
                case Workplace w when Town.Workplaces.Contains(w): ShowWorkplace(w); break;
                case ConstructionSite s when Town.Sites.Contains(s): ShowSite(s); break;
                case House h when Town.Houses.Contains(h): ShowHouse(h); break;
                // A dead person, or one whose household is no longer in Town, also falls to the
                // default branch.
                case Person p when !p.Dead && Town.Households.Contains(p.Household): ShowPerson(p); break;
                // Landmark.Seat and Landmark.Market are matched as constant values of Subject, not
                // as types.
                case Landmark.Seat: ShowSeat(); break;
                case Landmark.Market: ShowMarket(); break;
                case Settlement: ShowCamp(); break;
                default: Head("cross", "Больше нет",
                    "Этого здесь уже нет: снесли, достроили или человек ушёл."); break;
            }
        }

        /// <summary>
        /// The subtitle is optional. The foreign-town note goes under the heading of every view,
        /// including the default one.
        /// </summary>
        private void Head(string icon, string title, string subtitle) {
            var head = UiKit.Box("side-head");
            head.Add(UiKit.Icon(icon, "side-icon"));
            head.Add(UiKit.Text(title, "side-title"));
            _body.Add(head);
            if (!string.IsNullOrEmpty(subtitle))
                _body.Add(UiKit.Text(subtitle, "side-text"));
            if (!Mine) _body.Add(UiKit.Text(
                "Город «" + Town.Name + "»: здесь правит другой лорд.", "side-note"));
        }

        private void Section(string title) => _body.Add(UiKit.Text(title, "side-section"));

        private void Line(string icon, string text, string cls = null) {
            var row = UiKit.IconText(icon, text, "side-cost");
            if (cls != null) row.AddToClassList(cls);
            _body.Add(row);
        }

        /// <summary>
        /// Adds nothing when Problems.Of returns an empty list. Each row gets the class "serious"
        /// or "minor" from p.Serious.
        /// </summary>
        private void Troubles(object subject) {
            List<Problem> problems = Problems.Of(Town, subject);
            if (problems.Count == 0) return;
            Section("Что не так");
            foreach (Problem p in problems) {
                VisualElement row = UiKit.Box("trouble", p.Serious ? "serious" : "minor");
                row.Add(UiKit.Icon(ProblemIcon(p.Kind)));
                row.Add(UiKit.Text(p.Text));
                _body.Add(row);
            }
        }

        /// <summary>
        /// Kinds not listed fall back to "warning", which NoWorkers and Unhappy also use.
        /// </summary>
        public static string ProblemIcon(ProblemKind kind) => kind switch {
            ProblemKind.NoWorkers => "warning",
            ProblemKind.NoInputs => "clock",
            ProblemKind.NoMaterials => "planks",
            ProblemKind.NoBuilders => "build",
            ProblemKind.Hungry => "hunger",
            ProblemKind.Unhappy => "warning",
            ProblemKind.Homeless => "tent",
            _ => "warning"
        };

        /// <summary>
        /// Returns an empty string when the plan has no plot for the building. Plot.Index counts
        /// from zero, so index 0 shows as plot 1.
        /// </summary>
        private static string Where(Settlement s, object building) {
            Plot plot = s.Plan.PlotOf(building);
            return plot == null ? "" : Block.NameOf(plot.Kind).ToLowerInvariant() + ", участок " + (plot.Index + 1);
        }

        /// <summary>
        /// Three outcomes: a leased workplace shows its owner and stops; a foreign one shows only
        /// the section heading; the player's own gets the wage stepper, buttons and location.
        /// </summary>
        private void ShowWorkplace(Workplace w) {
            WorkplaceDef def = w.Def;
            Head(UiKit.IconOf(def.Output), def.Name, BuildMode.Describe(def));
            Troubles(w);

            Section("Работа");
            Line("worker", "Работников " + w.Workers.Count + " из " + def.MaxWorkers);
            // Lists at most 8 names; with 11 workers it shows 8 and appends "…".
            if (w.Workers.Count > 0)
                _body.Add(UiKit.Text(string.Join(", ", w.Workers.Take(8).Select(x => x.Name)) + (w.Workers.Count > 8 ? "…" : ""), "side-note"));
            // The output line appears only when def.CoinsPerWorker is zero or negative.
            if (def.CoinsPerWorker <= 0f)
                Line(UiKit.IconOf(def.Output), "Сделано вчера: " +
                    ResourceInfo.DisplayName(def.Output).ToLowerInvariant() + " " + UiKit.Num(w.ProducedToday));
            Line("coins", "Рыночная цена: " + UiKit.Num(Town.Market.Price(def.Output)) + " за единицу");

            // The early return means a leased workplace shows neither the lord's controls nor its
            // plot.
            if (w.Lease != null) {
                Section("Хозяин");
                Line("lease", w.Lease.Owned
                    ? "Своё дело семьи " + w.Lease.Master.HeadName
                    : "Арендует " + w.Lease.Master.HeadName + ", оброк " + UiKit.Pct(w.Lease.ObrokShare) + " вам");
                Line("coins", "Прибыль вчера: " + UiKit.Num(w.Lease.ProfitYesterday));
                return;
            }

            Section("Хозяйство лорда");
            if (!Mine) return;
            // The stepper reads and writes w.Wage through the delegates, stepping by 0.25 within
            // 0–60 and showing two decimals.
            _body.Add(new UiKit.Stepper("Ставка в день", () => w.Wage, v => w.Wage = v, 0.25f, 0f, 60f,
                v => v.ToString("0.00", UiKit.Ru), "Средняя в городе: " + UiKit.Num(Town.Policy.DefaultWage) +
                ". Выше — придут работники от других.").Root);
            var actions = UiKit.Box("row", "inspector-actions");
            // Setting Idle makes each current worker quit. Iterating from the end keeps the
            // indices valid if Quit removes the worker from w.Workers.
            actions.Add(UiKit.Button(w.Idle ? "Открыть" : "Закрыть (простой)", () => {
                w.Idle = !w.Idle;
                if (w.Idle)
                    for (int i = w.Workers.Count - 1; i >= 0; i--) LaborMarket.Quit(w.Workers[i]);
                Refresh();
            }, "btn-small"));
            // The share is reset to 0.2 on every toggle, withdrawal included, which matches the
            // 20% in the message.
            actions.Add(UiKit.Button(w.OfferedForLease ? "Отозвать аренду" : "Сдать в аренду", () => {
                w.OfferedForLease = !w.OfferedForLease;
                w.OfferedObrokShare = 0.2f;
                _say(w.OfferedForLease ? "Ищем мастера: оброк 20% продукции." : "Аренда отозвана.");
                Refresh();
            }, "btn-small"));
            // Close follows Demolish because a Refresh would only find the workplace gone and show
            // the default heading.
            actions.Add(UiKit.Button("Снести", () => {
                Game.World.Demolish(Town, w);
                _say("Снесено: " + def.Name + ". Участок свободен.");
                Close();
            }, "btn-small", "btn-danger"));
            _body.Add(actions);
            string where = Where(Town, w);
            if (where != "") _body.Add(UiKit.Text(where, "side-note"));
        }

        /// <summary>
        /// A null Owner marks a lord's contract, and only then does the player get the wage
        /// stepper.
        /// </summary>
        private void ShowSite(ConstructionSite site) {
            Head("build", site.Name, site.Owner != null
                ? "Строит семья " + site.Owner.HeadName + " на своём участке."
                : "Подряд лорда.");
            Troubles(site);
            Section("Ход работ");
            _body.Add(UiKit.Bar(out var bar));
            // Progress is the fraction LaborDone / LaborDays; 12 of 40 person-days fills 0.3 of
            // the bar.
            UiKit.SetBar(bar, site.LaborDone / site.Def.LaborDays, true);
            Line("clock", "Сделано " + UiKit.Num(site.LaborDone) + " из " + site.Def.LaborDays + " человеко-дней");
            // Until the site is Ready, the builder count is replaced by a waiting-for-materials
            // line.
            Line("worker", site.Ready
                ? "Строителей " + site.Workers.Count + " из " + site.MaxWorkers
                : "Ждут материалы");
            if (site.Workers.Count > 0) {
                // The estimate divides the remaining days by the current builder count and rounds
                // up: 40 − 12 = 28 with 3 builders gives ceil(9.33) = 10 days.
                float left = site.Def.LaborDays - site.LaborDone;
                Line("calendar", $"Закончат примерно через {Math.Ceiling(left / Math.Max(1, site.Workers.Count)):0} дн.");
            }
            if (Mine && site.Owner == null)
                _body.Add(new UiKit.Stepper("Плата в день", () => site.Wage, v => site.Wage = v, 0.5f, 0f, 60f,
                    v => v.ToString("0.0", UiKit.Ru),
                    "Строители идут туда, где платят больше, чем на их работе.").Root);
        }

        /// <summary>
        /// A capacity of 1 takes the singular "семью" and any other value "семьи".
        /// </summary>
        private void ShowHouse(House h) {
            Head("house", h.Def.Name, "Дом на " + h.Def.Capacity + " " +
                (h.Def.Capacity == 1 ? "семью" : "семьи") + ", уют " + UiKit.Pct(h.Def.Comfort) + ".");
            Troubles(h);
            Section("Кто живёт");
            if (h.Residents.Count == 0) _body.Add(UiKit.Text("Никто.", "muted"));
            foreach (Household r in h.Residents) {
                VisualElement card = UiKit.Box("work-card");
                VisualElement head = UiKit.Box("row");
                head.Add(UiKit.Icon("family"));
                head.Add(UiKit.Text("Семья " + r.HeadName + ": " + r.Members.Count + " чел.", "work-title"));
                card.Add(head);
                card.Add(UiKit.Text("Сыты " + UiKit.Pct(r.FedRatio) + " · настроение " + UiKit.Pct(r.Satisfaction) +
                    " · сбережения " + UiKit.Coins(r.Savings), "work-text"));
                // Each household card shows the worst worry as computed by PeoplePanel, the same
                // helper ShowPerson uses.
                string worry = PeoplePanel.WorstWorry(Town, r);
                card.Add(UiKit.Text("Что мешает: " + worry, "work-text"));
                _body.Add(card);
            }
            if (h.BeingRebuilt) Line("build", "Перестраивается, семьи живут здесь же.");
        }

        private void ShowPerson(Person p) {
            Household home = p.Household;
            // The role is picked in order: non-worker, levy duty, employed by Town.Retinue (by
            // reference), otherwise a plain worker.
            string role = !p.IsWorker ? "ребёнок или старик" :
                p.Duty == Duty.Levy ? "в ополчении" :
                ReferenceEquals(p.Employer, Town.Retinue) ? "дружинник" : "работник";
            Head(p.IsWorker ? "worker" : "child", p.Name, Capital(role) + ", семья " + home.HeadName + ".");

            Section("Жизнь");
            Line("house", home.Home != null ? "Живёт: " + home.Home.Def.Name : "Живёт в шатре, в лагере");
            // Only the first status that applies is shown: wounded, then levy, then employed, then
            // jobless.
            if (p.IsWorker) {
                if (p.WoundedDays > 0) Line("heart", "Ранен, ещё " + p.WoundedDays + " дн.", "bad");
                else if (p.Duty == Duty.Levy) Line("levy", "Служит в ополчении ещё " + p.DutyDays + " дн.");
                else if (p.Employer != null)
                    Line("worker", "Работает: " + p.Employer.Name + ", " + UiKit.Num(p.Employer.Wage) + " в день");
                else Line("jobless", "Ищет работу", "bad");
            }
            // Food, mood, savings and income come from the household, not from the person.
            Line("food", "Семья сыта на " + UiKit.Pct(home.FedRatio));
            Line("mood", "Настроение семьи " + UiKit.Pct(home.Satisfaction));
            Line("coins", "Сбережения семьи " + UiKit.Coins(home.Savings) +
                ", доход вчера " + UiKit.Num(home.IncomeYesterday));

            Section("Что мешает");
            _body.Add(UiKit.Text(Capital(PeoplePanel.WorstWorry(Town, home)) + ".", "side-text"));

            Section("Характер");
            Line("shield", "Сила " + p.Traits.Strength + ", ловкость " + p.Traits.Agility +
                ", здоровье " + p.Traits.Health + "; " + Temper(p.Traits.Temperament));
        }

        private void ShowSeat() {
            // The icon follows the epoch: Epochs.Max gives a castle, 3 or more a keep, anything
            // lower a tent.
            Head(Town.Epoch >= Epochs.Max ? "castle" : Town.Epoch >= 3 ? "keep" : "tent",
                Mine ? "Ваша резиденция" : "Резиденция лорда",
                "Эпоха «" + Epochs.Name(Town.Epoch) + "». Шатёр, усадьба, башня и замок сменяют друг друга с эпохами.");
            Line("coins", "Казна: " + UiKit.Coins(Town.Treasury));
            Line("people", "Жителей: " + Town.Population + ", семей " + Town.Households.Count);
            Line("army", "Дружина: " + Town.Retinue.Workers.Count + ", ополчение: " + Town.Levy.Count);
            if (Mine) {
                var actions = UiKit.Box("row", "inspector-actions");
                actions.Add(UiKit.Button("Обзор", () => _openTab(0), "btn-small"));
                actions.Add(UiKit.Button("Законы", () => _openTab(1), "btn-small"));
                actions.Add(UiKit.Button("Войско", () => _openTab(6), "btn-small"));
                _body.Add(actions);
            }
        }

        private void ShowMarket() {
            Head("market", "Рынок", "Цены складываются из спроса и предложения: купцы вывозят излишки и завозят нехватку.");
            Section("Почём сегодня");
            Marketplace m = Town.Market;
            // Skips resources whose supply plus demand is 0.5 or less, sorts the rest by demand
            // with the highest first, and keeps at most 8.
            foreach (Resource r in ResourceInfo.All.Where(r => m.Supply(r) + m.Demand(r) > 0.5f)
                         .OrderByDescending(r => m.Demand(r)).Take(8)) {
                // Imports above 0.5 take priority; exports are mentioned only when nothing was
                // imported.
                string extra = m.Imported(r) > 0.5f ? ", ввезли " + UiKit.Num(m.Imported(r)) :
                    m.Exported(r) > 0.5f ? ", вывезли " + UiKit.Num(m.Exported(r)) : "";
                Line(UiKit.IconOf(r), ResourceInfo.DisplayName(r) + ": " + UiKit.Num(m.Price(r)) + extra);
            }
            if (Mine) _body.Add(UiKit.Button("Все цены и графики", () => _openTab(2), "btn-small"));
        }

        private void ShowCamp() {
            Head("tent", "Лагерь переселенцев", "Здесь живут семьи, которым пока нет дома.");
            // The settlement itself is the subject here, so Problems.Of gets the town for both
            // arguments.
            Troubles(Town);
            Line("family", "Семей в шатрах: " + Town.CampResidents);
            Line("house", "Свободных мест в домах: " + Town.FreeHouseSpace);
            Line("homes-block", "Свободных жилых участков: " + Town.Plan.FreePlots(BlockKind.Homes));
            if (Mine) _body.Add(UiKit.Button("Строить дома", () => _openTab(4), "btn-primary"));
        }

        /// <summary>
        /// Null or empty input is returned unchanged; otherwise the first character is uppercased
        /// and the rest kept.
        /// </summary>
        private static string Capital(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..];

        /// <summary>
        /// Any temperament not listed reads as balanced.
        /// </summary>
        private static string Temper(Temperament t) => t switch {
            Temperament.Brave => "храбрый",
            Temperament.Cowardly => "робкий",
            Temperament.Reckless => "безрассудный",
            Temperament.Stubborn => "упрямый",
            _ => "уравновешенный"
        };
    }
}
