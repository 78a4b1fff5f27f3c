namespace TheGreatGame.Sim
{
    /// <summary>World-level tuning: the knobs, in one place.</summary>
    public sealed class WorldConfig
    {
        /// <summary>How many wanderers arrive a day.</summary>
        public float WandererArrivalsPerDay = 0.8f;

        /// <summary>How many days a wanderer keeps looking before giving up.</summary>
        public int WandererPatienceDays = 30;
    }
}
