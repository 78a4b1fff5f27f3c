using System.Collections.Generic;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim
{
    /// <summary>A building going up: it employs builders until its labour is done.</summary>
    public sealed class ConstructionSite : IEmployer, IMarketBuyer
    {
        public const int DefaultMaxWorkers = 4;

        public readonly int Id;
        public readonly BuildingDef Def;
        public List<Person> Workers { get; } = new List<Person>();
        public float Wage { get; set; }
        public int MaxWorkers = DefaultMaxWorkers;

        /// <summary>Materials bought for a privately owned build.</summary>
        public readonly Stockpile Materials = new Stockpile();

        public float LaborDone;
        public int DaysIdle;
        public int DaysWithoutBuilders;

        /// <summary>The house this site rebuilds, if any.</summary>
        public House Replaces;

        /// <summary>The household paying for the build; null for the lord's own.</summary>
        public Household Owner;

        public ConstructionSite(int id, BuildingDef def, float wage)
        {
            Id = id;
            Def = def;
            Wage = wage;
        }

        /// <summary>
        /// A private site offers no places until its materials are in. If MaxWorkers is set below
        /// the crew size, this goes negative.
        /// </summary>
        public int Vacancies => Ready ? MaxWorkers - Workers.Count : 0;
        public string Name => (Replaces != null ? "Перестройка: " : "Стройка: ") + Def.Name;
        /// <summary>
        /// Labour accumulates in LaborDone until it reaches Def.LaborDays. A def with zero
        /// LaborDays is complete at once.
        /// </summary>
        public bool IsComplete => LaborDone >= Def.LaborDays;

        /// <summary>A private build waits until its materials are in.</summary>
        public bool Ready => Owner == null || Materials.Has(Def.Cost);

        public void Receive(Resource resource, float amount, float cost)
        {
            // Each delivery is paid from the owner's savings as it arrives. Once Materials holds
            // Def.Cost, the site becomes Ready.
            Owner.Savings -= cost;
            Materials.Add(resource, amount);
        }
    }
}
