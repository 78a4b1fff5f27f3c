/*
 * Defines the epoch ladder up to Max and the gates between its steps. Requirement gives the
 * population, good-house, workshop and fee thresholds for entering an epoch, MeetsRequirements
 * counts a settlement against them, and TryAdvance takes the fee from the treasury and raises the
 * epoch. It also holds the epoch rules for trading and for striking first.
 */
using TheGreatGame.Sim.Content;

namespace TheGreatGame.Sim.Systems
{
    // Условия перехода в следующую эпоху: люди, хорошие дома, мастерские и плата из казны.
    public sealed class EpochRequirement
    {
        public int Population, GoodHouses;
        public float GoodHouseComfort;
        public int Workshops;
        public float Cost;
    }

    public static class Epochs
    {
        public const int Max = 4;
        public const int Founding = 1;

        public static string Name(int epoch)
        {
            switch (epoch)
            {
                case 1: return "Основание";
                case 2: return "Деревня";
                case 3: return "Городок";
                case 4: return "Город";
                default: return "Эпоха " + epoch;
            }
        }

        // Что нужно, чтобы из эпохи N перейти в N+1.
        public static EpochRequirement Requirement(int epoch)
        {
            // The argument is the epoch being entered, since callers pass s.Epoch + 1: case 2
            // covers the step from epoch 1 to 2, and anything past Max returns null.
            switch (epoch)
            {
                case 2: return new EpochRequirement { Population = 60, GoodHouses = 10, GoodHouseComfort = 0.4f, Cost = 300 };
                case 3: return new EpochRequirement { Population = 150, GoodHouses = 15, GoodHouseComfort = 0.65f, Workshops = 2, Cost = 1000 };
                case 4: return new EpochRequirement { Population = 300, GoodHouses = 30, GoodHouseComfort = 0.75f, Workshops = 6, Cost = 3000 };
                default: return null;
            }
        }

        /// <summary>
        /// Short-circuit matters: MeetsRequirements is false when Requirement is null, so Cost is
        /// never read at the last epoch.
        /// </summary>
        public static bool CanAdvance(Settlement s) { return MeetsRequirements(s) && s.Treasury >= Requirement(s.Epoch + 1).Cost; }

        public static bool MeetsRequirements(Settlement s)
        {
            EpochRequirement req = Requirement(s.Epoch + 1);
            if (req == null) return false;
            int good = 0;
            // A house is good when its comfort reaches the threshold; every non-extraction
            // workplace counts as a workshop.
            foreach (House h in s.Houses) if (h.Def.Comfort >= req.GoodHouseComfort) good++;
            int workshops = 0;
            foreach (Workplace w in s.Workplaces) if (!w.Def.IsExtraction) workshops++;
            return s.Population >= req.Population && good >= req.GoodHouses && workshops >= req.Workshops;
        }

        public static bool TryAdvance(World world, Settlement s)
        {
            if (!CanAdvance(s)) return false;
            // Read before Epoch++ so the fee is that of the epoch being entered.
            float cost = Requirement(s.Epoch + 1).Cost;
            s.Treasury -= cost;
            world.Money.EpochCosts += cost;
            // Logged before the increment so Name(s.Epoch + 1) is the new epoch.
            world.Log(s, EventKind.Epoch, s.Name + " вступает в эпоху «" + Name(s.Epoch + 1) + "»");
            s.Epoch++;
            return true;
        }

        // Торгуют только поселения одной эпохи. Первыми нападают на более развитых, а на равных —
        // только после эпохи основания.
        public static bool CanTrade(Settlement a, Settlement b) { return a.Epoch == b.Epoch; }
        public static bool CanAttackFirst(Settlement attacker, Settlement defender)
        {
            // Examples: epoch 1 against 3 is true, 1 against 1 false, 2 against 2 true, 3 against
            // 2 false.
            return attacker.Epoch < defender.Epoch || (attacker.Epoch == defender.Epoch && attacker.Epoch > Founding);
        }

        // Союз может напасть первым, только если может каждый его участник.
        public static bool CanCoalitionAttackFirst(System.Collections.Generic.IEnumerable<Settlement> attackers, Settlement defender)
        {
            bool any = false;
            foreach (Settlement a in attackers)
            {
                if (!CanAttackFirst(a, defender)) return false;
                any = true;
            }
            // An empty coalition cannot attack first.
            return any;
        }
    }
}
