using System.Collections.Generic;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim
{
    /// <summary>A settlement's held men-at-arms, employed like an employer of soldiers.</summary>
    public sealed class Retinue : IEmployer
    {
        public readonly Stockpile Armory;
        readonly Policy _policy;
        public List<Person> Workers { get; } = new List<Person>();

        public string Name => "Дружина";
        /// <summary>
        /// The wage is read from the policy on every call, so a change applies to the whole retinue
        /// at once.
        /// </summary>
        public float Wage => _policy.SoldierWage;
        /// <summary>
        /// This goes negative when RetinueSize is cut below the men held. Settlement.OpenPositions
        /// clamps it at zero.
        /// </summary>
        public int Vacancies => _policy.RetinueSize - Workers.Count;

        public Retinue(Policy policy, Stockpile armory)
        {
            _policy = policy;
            Armory = armory;
        }

        /// <summary>A soldier's kit goes back into the stores when he leaves the payroll, if he had any.</summary>
        public static void TurnIn(Stockpile armory, Person p)
        {
            // Each flag returns exactly one item. The flags are then cleared, so a second TurnIn
            // adds nothing.
            if (p.Armed) armory.Add(Resource.Weapons, 1);
            if (p.Armored) armory.Add(Resource.Armor, 1);
            p.Armed = false;
            p.Armored = false;
        }
    }
}
