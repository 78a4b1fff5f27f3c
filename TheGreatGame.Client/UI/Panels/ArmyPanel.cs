/*
 * Shows the settlement's troops and lets the player raid other settlements. Build creates the stat
 * labels and two tables once and stores them in fields, so it must run before Refresh. Refresh
 * fills the stats from Military and the settlement, then syncs the neighbour table (all other
 * settlements) and the soldier table (retinue plus levy). Each table is given a create callback
 * and an update callback for its rows. Only neighbour rows get a control of their own, the raid
 * button, and clicking it runs the raid and then redraws the whole panel.
 */
using System.Linq;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;
using static TheGreatGame.Client.UI.UiKit;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI.Panels
{
    /// <summary>
    /// Retinue, levied militia, the arms in service, and the other settlements.
    /// </summary>
    public sealed class ArmyPanel : Panel
    {
        private Label _retinue;
        private Label _levy;
        private Label _strength;
        private Label _arms;
        private Label _armory;
        private Table<Person> _soldiers;
        private Table<Settlement> _neighbours;

        public override string Title => "Войско";

        protected override void Build()
        {
            Root.Add(Text("Войско", "panel-title"));

            var stats = Box("stats");
            stats.Add(Stat("дружина", out _retinue, "soldier"));
            stats.Add(Stat("ополчение", out _levy, "levy"));
            stats.Add(Stat("сила", out _strength, "shield"));
            stats.Add(Stat("с оружием / в доспехах", out _arms, "weapons"));
            stats.Add(Stat("в оружейной", out _armory, "armor"));
            Root.Add(stats);

            Root.Add(Card("Соседи", out var neighbours));
            // The headers and widths arrays pair up by position. Each row is keyed by the
            // settlement object itself, and the fourth column carries either the attack verdict or
            // the reason an attack is refused.
            _neighbours = new Table<Settlement>(
                new[] { "Город", "Эпоха", "Сила", "Можно напасть?", "#" },
                new[] { 200f, 140f, 100f, 420f, 170f },
                x => x,
                CreateNeighbour,
                UpdateNeighbour,
                "Соседей нет");
            neighbours.Add(_neighbours.Root);
            neighbours.Add(Text(
                "Защитники дерутся на своей земле: чтобы победить, нужно заметно больше силы. " +
                "Победители уносят пятую часть казны и запасов; оружие павших достаётся победителю.",
                "hint"));

            Root.Add(Card("Воины", out var soldiers));
            _soldiers = new Table<Person>(
                new[] { "Имя", "Служба", "Сила", "Ловкость", "Здоровье", "Нрав", "Выучка",
                        "Снаряжение", "Состояние" },
                new[] { 140f, 130f, 70f, 90f, 90f, 130f, 90f, 160f, 150f },
                p => p,
                (c, p) => { },
                UpdateSoldier,
                "Войска нет: наймите дружину или введите ополчение на вкладке «Законы»");
            soldiers.Add(_soldiers.Root);
        }

        private void CreateNeighbour(Table<Settlement>.Cells c, Settlement other)
        {
            // After Warfare.Raid the whole panel is refreshed, so the stats, strengths and soldier
            // list show whatever the raid changed.
            c.Slots[4].Add(Button("Набег", () =>
            {
                Warfare.Raid(World, Town, other);
                Refresh();
            }, "btn-small", "btn-danger"));
        }

        private void UpdateNeighbour(Table<Settlement>.Cells c, Settlement other)
        {
            c.Labels[0].text = other.Name;
            c.Labels[1].text = Epochs.Name(other.Epoch);
            c.Labels[2].text = Num(Military.Strength(other));
            // This one flag drives three things: the verdict text, the red "bad" style and whether
            // the raid button is enabled.
            bool open = Warfare.CanAttack(World, Town, other);
            c.Labels[3].text = open
                ? (Warfare.HasGrudge(World, Town, other) ? "да — ответный удар" : "да")
                : WhyNot(other);
            c.Labels[3].EnableInClassList("bad", !open);
            // The raid button also needs at least one soldier in the army, even when an attack is
            // otherwise allowed.
            c.Slots[4].SetEnabled(open && Military.Army(Town).Count > 0);
        }

        /// <summary>
        /// Gives the reason an attack is refused. The checks run in order and the first match wins;
        /// "нельзя" covers any refusal these checks don't explain.
        /// </summary>
        private string WhyNot(Settlement other)
        {
            // Cooldown example: if RaidCooldownDays were 10, with Day 105 and LastRaidMade 100, 5
            // days have passed and the text reads "rests another 5 days".
            if (World.Day - Town.LastRaidMade < Warfare.RaidCooldownDays)
                return "войско отдыхает ещё " + (Warfare.RaidCooldownDays - (World.Day - Town.LastRaidMade)) + " дн.";
            if (Town.Epoch > other.Epoch) return "нельзя первым бить отставших";
            if (Town.Epoch == other.Epoch && Town.Epoch == Epochs.Founding) return "основатели не нападают друг на друга";
            return "нельзя";
        }

        private void UpdateSoldier(Table<Person>.Cells c, Person p)
        {
            Traits t = p.Traits;
            c.Labels[0].text = p.Name;
            // Service is decided by reference identity with the town's retinue; anyone else in
            // this table is shown as levy.
            c.Labels[1].text = ReferenceEquals(p.Employer, Town.Retinue) ? "дружина" : "ополчение";
            c.Labels[2].text = t.Strength.ToString();
            c.Labels[3].text = t.Agility.ToString();
            c.Labels[4].text = t.Health.ToString();
            c.Labels[5].text = Temper(t.Temperament);
            c.Labels[6].text = p.Skill.ToString("0.0", Ru);
            // Four combinations are possible. Without a weapon the soldier shows pitchforks and is
            // styled "bad", even when he wears armour.
            c.Labels[7].text = p.Armed
                ? (p.Armored ? "оружие, доспех" : "оружие")
                : (p.Armored ? "доспех" : "вилы");
            c.Labels[7].EnableInClassList("bad", !p.Armed);
            c.Labels[8].text = p.WoundedDays > 0 ? "ранен, " + p.WoundedDays + " дн." : "в строю";
        }

        private static string Temper(Temperament t)
        {
            switch (t)
            {
                case Temperament.Brave: return "храбрый";
                case Temperament.Cowardly: return "трусливый";
                case Temperament.Reckless: return "безрассудный";
                case Temperament.Stubborn: return "упрямый";
                // Any temperament not listed above, including Calm or an unexpected value, is
                // shown as calm.
                default: return "спокойный";
            }
        }

        public override void Refresh()
        {
            Settlement s = Town;
            // Each of the first two stats shows the current count against its target, e.g. "3 /
            // 5".
            _retinue.text = s.Retinue.Workers.Count + " / " + s.Policy.RetinueSize;
            _levy.text = s.Levy.Count + " / " + Military.RequiredLevy(s);
            _strength.text = Num(Military.Strength(s));
            // The two calls differ only in the boolean flag, and the pair matches the "armed /
            // armored" caption.
            _arms.text = Military.ArmsInService(s, false) + " / " + Military.ArmsInService(s, true);
            _armory.text = Num(s.Stock[Resource.Weapons]) + " ор. · " + Num(s.Stock[Resource.Armor]) + " дос.";

            // The player's own town is excluded by reference, not by name.
            _neighbours.Sync(World.Settlements.Where(x => !ReferenceEquals(x, s)));
            // OrderByDescending is a stable sort, so soldiers with equal skill keep the
            // retinue-before-levy order created by Concat.
            _soldiers.Sync(s.Retinue.Workers.Concat(s.Levy)
                .OrderByDescending(p => p.Skill)); // sorted best → worst
        }
    }
}
