using TheGreatGame.Sim.Economy;

namespace TheGreatGame.Sim
{
    /// <summary>The ruler's settlement-level decisions for one settlement.</summary>
    public sealed class Policy
    {
        /// <summary>Markup the ruler collects on luxury goods, over and above the market's own fee.</summary>
        public float LuxuryTax;

        public float WealthTaxRate;
        public float PlotPrice;
        public float LandTax;

        /// <summary>How many men-at-arms the retinue keeps.</summary>
        public int RetinueSize;

        /// <summary>
        /// The rates here are fractions: 0.10 is a tenth.
        /// </summary>
        public float TaxRate = 0.10f;

        public float MarketFee = 0.05f;
        public readonly TaxSchedule ProfitTax = new TaxSchedule();

        /// <summary>Lowest amount the wealth tax reaches.</summary>
        public float WealthTaxFloor = 1000f;

        public float DefaultWage = 6f;
        public float ConstructionWage = 6.5f;

        public float LevyRate = 1f / 30f;

        public bool OpenGranaryInShortage = true;

        /// <summary>What a retainer is paid a day.</summary>
        public float SoldierWage = 7f;

        /// <summary>
        /// There is one entry per resource, indexed by its enum value, and all start at zero.
        /// </summary>
        readonly float[] _reserves = new float[ResourceInfo.Count];

        public float Reserve(Resource resource) => _reserves[(int)resource];
        public void SetReserve(Resource resource, float amount) => _reserves[(int)resource] = amount;
    }
}
