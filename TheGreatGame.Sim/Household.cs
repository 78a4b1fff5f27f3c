using System.Collections.Generic;
using TheGreatGame.Sim.Content;
using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim
{
    /// <summary>The household as a unit: dwelling, pooled savings, a palate, and income the whole may live on.</summary>
    public sealed class Household : IMarketBuyer
    {
        /// <summary>
        /// A day's food is counted in the same units as ResourceInfo.Def(...).Food. A worker needs
        /// 1 and a dependent 0.6, so 2 workers and 3 dependents need 3.8.
        /// </summary>
        public const float FoodPerWorker = 1f;
        public const float FoodPerDependent = 0.6f;

        public readonly int Id;
        public readonly List<Person> Members = new List<Person>();
        public Settlement Settlement;
        public House Home;
        public float Savings;

        /// <summary>
        /// This is the share of needs met beyond the staple, 0 to 1. Consumption.ComfortMet writes
        /// it once a day.
        /// </summary>
        public float Comfort;

        /// <summary>This day's takings, for the books.</summary>
        public float IncomeToday;

        /// <summary>Last day completed, for the pay line.</summary>
        public float IncomeYesterday;

        /// <summary>
        /// This holds food value, not units bought. Consumption.Run reads it into FedRatio and then
        /// zeroes it.
        /// </summary>
        public float EatenToday;
        public float LuxurySpentToday;

        /// <summary>What came in from the family's own workshops this day.</summary>
        public float BusinessIncome;

        /// <summary>0–1.</summary>
        public float Satisfaction = 0.5f;

        /// <summary>
        /// It starts at 1, so a new household counts as fed until its first day has been closed.
        /// </summary>
        public float FedRatio = 1f;

        /// <summary>Days with no work to be got.</summary>
        public int DaysJobless;

        /// <summary>Days spent on the road with nowhere to stop.</summary>
        public int DaysWandering;

        /// <summary>Plots on their holding.</summary>
        public int Plots;

        /// <summary>What was bought this day, by resource.</summary>
        public readonly float[] BoughtToday = new float[ResourceInfo.Count];

        /// <summary>The workshops the family runs itself.</summary>
        public readonly List<Workplace> Businesses = new List<Workplace>();

        public Household(int id)
        {
            Id = id;
        }

        public int Workers
        {
            get { int n = 0; foreach (Person p in Members) if (p.IsWorker) n++; return n; }
        }

        public int AvailableWorkers
        {
            get { int n = 0; foreach (Person p in Members) if (p.CanWork) n++; return n; }
        }

        public int Employed
        {
            get { int n = 0; foreach (Person p in Members) if (p.Employer != null) n++; return n; }
        }

        /// <summary>Members who are not workers.</summary>
        public int Dependents => Members.Count - Workers;

        /// <summary>The name the household goes by: its first member's.</summary>
        public string HeadName => Members.Count > 0 ? Members[0].Name : "—";

        public void Receive(Resource resource, float amount, float cost)
        {
            Savings -= cost;
            // A non-food resource adds nothing here, because its Food value scales the amount.
            EatenToday += amount * ResourceInfo.Def(resource).Food;
            BoughtToday[(int)resource] += amount;
            // The cost is logged before any tax split, so this is what the household paid.
            if (Needs.IsLuxury(resource)) LuxurySpentToday += cost;
        }

        /// <summary>
        /// Workers counts IsWorker members whether or not they can work today, so wounded or
        /// drafted men still eat as workers.
        /// </summary>
        public float FoodNeed => Workers * FoodPerWorker + Dependents * FoodPerDependent;
    }
}
