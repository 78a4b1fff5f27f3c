using System.Collections.Generic;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim
{
    /// <summary>A placed production building (farm/mine/mill/workshop).</summary>
    public sealed class Workplace : IEmployer
    {
        public readonly int Id;
        public readonly WorkplaceDef Def;
        public List<Person> Workers { get; } = new List<Person>();

        public float Wage { get; set; }
        public Lease Lease;
        public bool OfferedForLease;
        public float OfferedObrokShare;
        public bool Idle;

        /// <summary>Goods produced yesterday. Real output, not a label's ceiling — see <see cref="ShortOfInputs"/>.</summary>
        public float ProducedToday;

        public int DaysUnderstaffed;
        public int DaysUnprofitable;

        /// <summary>Days without a single worker on it.</summary>
        public int DaysEmpty;

        /// <summary>Its inputs ran out this day, so its output fell.</summary>
        public bool ShortOfInputs;

        /// <summary>
        /// An idle workplace offers no vacancies however few workers it has.
        /// </summary>
        public int Vacancies => Idle ? 0 : Def.MaxWorkers - Workers.Count;
        public string Name => Def.Name;

        /// <summary>
        /// Lease stays null and Idle false until other code sets them.
        /// </summary>
        public Workplace(int id, WorkplaceDef def, float wage)
        {
            Id = id;
            Def = def;
            Wage = wage;
        }
    }
}
