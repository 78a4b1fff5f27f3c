using System.Collections.Generic;
using TheGreatGame.Sim.Content;

namespace TheGreatGame.Sim
{
    /// <summary>A building that houses households: its own cottage, a manor's home ward, or the village hall.</summary>
    public sealed class House
    {
        public readonly int Id;
        public HouseDef Def { get; internal set; }
        public readonly List<Household> Residents = new List<Household>();
        public Household Owner;
        public bool BeingRebuilt;

        public House(int id, HouseDef def)
        {
            Id = id;
            Def = def;
        }

        /// <summary>
        /// Each resident household takes one place, whatever its size. This goes negative if
        /// Residents outgrows Capacity.
        /// </summary>
        public int FreeSpace => Def.Capacity - Residents.Count;
    }
}
