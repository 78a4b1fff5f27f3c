namespace TheGreatGame.Sim
{
    /// <summary>A notable moment in the simulation, for the event log.</summary>
    public sealed class GameEvent
    {
        /// <summary>
        /// The simulation day of the event. All fields are fixed once created.
        /// </summary>
        public readonly int Day;
        public readonly Settlement Settlement;
        public readonly EventKind Kind;
        public readonly string Text;

        public GameEvent(int day, Settlement settlement, EventKind kind, string text)
        {
            Day = day;
            Settlement = settlement;
            Kind = kind;
            Text = text;
        }
    }
}
