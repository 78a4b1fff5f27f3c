namespace TheGreatGame.Sim
{
    /// <summary>What a settlement did today. Day counters only.</summary>
    public sealed class SettlementCounters
    {
        public int Arrived;
        public int Left;
        public float WagesPaid;
        public float TaxesCollected;
        public float MarketFees;
        public float MarketSales;
        public float MarketPurchases;
        public float Upkeep;
        /// <summary>The lord's take of tenanted yields, at its market price.</summary>
        public float ObrokValue;

        /// <summary>Money taken in plot sales.</summary>
        public float PlotSales;

        public float LandTax;
        public float ProfitTax;
        public float WealthTax;
        public float LuxuryTax;
        public float Minted;

        /// <summary>Raids made from here, and raids suffered here.</summary>
        public int RaidsMade;

        public int RaidsSuffered;

        public int Killed;

        /// <summary>What raids from here brought home.</summary>
        public float LootTaken;

        /// <summary>What raiders took from here.</summary>
        public float LootLost;

        /// <summary>
        /// Every field is a number, so the shallow clone shares nothing with the original.
        /// </summary>
        public SettlementCounters Copy() => (SettlementCounters)MemberwiseClone();
    }
}
