namespace TheGreatGame.Sim
{
    /// <summary>One buildable site on a block's grid. Occupied exactly as long as it houses something.</summary>
    public sealed class Plot
    {
        public readonly Block Block;
        public readonly int Index;
        public readonly Spot At;
        public readonly Spot Facing;
        /// <summary>
        /// TownPlan.Occupy and Vacate set this together with the plan's own building-to-plot map.
        /// Setting it elsewhere would leave the two out of step.
        /// </summary>
        public object Occupant { get; internal set; }

        internal Plot(Block block, int index, Spot at, Spot facing)
        {
            Block = block;
            Index = index;
            At = at;
            Facing = facing;
        }

        public BlockKind Kind => Block.Kind;
        public float Size => Block.PlotSize;
        public bool IsFree => Occupant == null;

        /// <summary>The point on the street the building's drive leads from.</summary>
        public Spot Gate => At + Facing * (Size / 2f + Block.StreetWidth / 4f);
    }
}
