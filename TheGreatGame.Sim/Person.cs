namespace TheGreatGame.Sim
{
    /// <summary>The substance a person is made of: determined once, at birth.</summary>
    public struct Traits
    {
        public byte Strength;
        public byte Agility;
        public byte Health;
        public Temperament Temperament;

        /// <summary>One figure for how good at arms a man is.</summary>
        public float Prowess => (Strength + Agility + Health) / 3f;
    }

    /// <summary>One member of a household.</summary>
    public sealed class Person
    {
        public readonly int Id;
        public readonly string Name;
        public readonly Household Household;
        /// <summary>
        /// This is fixed for life. Household.Workers counts it as it stands, while AvailableWorkers
        /// also needs CanWork.
        /// </summary>
        public readonly bool IsWorker;
        public readonly Traits Traits;

        public IEmployer Employer;
        public int UnpaidDays;
        public Duty Duty;
        public int DutyDays;
        public float Skill;
        public int WoundedDays;
        public bool Dead;
        public bool Armed;
        public bool Armored;

        public Person(int id, string name, Household household, bool isWorker, Traits traits)
        {
            Id = id;
            Name = name;
            Household = household;
            IsWorker = isWorker;
            Traits = traits;
        }

        /// <summary>A worker free of any duty, unwounded and alive.</summary>
        public bool CanWork => IsWorker && Duty == Duty.None && WoundedDays == 0 && !Dead;
    }
}
