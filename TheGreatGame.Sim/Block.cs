using System.Collections.Generic;
using SysMath = System.Math;

namespace TheGreatGame.Sim
{
    /// <summary>
    /// A strip of plots laid out along a street: two sides of plots face the street
    /// between them, and the town builds into them.
    /// </summary>
    public sealed class Block
    {
        public readonly int Id;
        public readonly BlockKind Kind;

        /// <summary>Where the middle of the strip lies on the ground.</summary>
        public readonly Spot At;

        /// <summary>The street the plots stand along, as a unit direction. The two sides face it.</summary>
        public readonly Spot Along;

        /// <summary>How many plots a side holds.</summary>
        public readonly int Length;

        public readonly List<Plot> Plots = new List<Plot>();

        public Block(int id, BlockKind kind, Spot at, float angleDegrees, int length)
        {
            Id = id;
            Kind = kind;
            At = at;
            // Degrees to radians. 0° gives Along = (1, 0), 90° gives (0, 1).
            double radians = angleDegrees * System.Math.PI / 180.0;
            Along = new Spot((float)System.Math.Cos(radians), (float)System.Math.Sin(radians));
            // At least one plot per side.
            Length = SysMath.Max(1, length);
            Spot across = Across;
            // A plot's centre stands half a plot plus half the street from the middle line: 14/2 +
            // 7/2 = 10.5 for homes.
            float setback = PlotSize / 2f + StreetWidth / 2f;
            for (int side = 0; side < 2; side++)
            {
                for (int i = 0; i < Length; i++)
                {
                    // Centred on At. With Length 3 and a plot size of 14, the offsets are −14, 0
                    // and 14.
                    float along = (i - (Length - 1) / 2f) * PlotSize;
                    float sign = side == 0 ? 1f : -1f;
                    // Side 0 takes indices 0..Length−1 on +Across, side 1 the rest on −Across.
                    // Each plot faces back toward the street, giving 2 × Length plots.
                    Plots.Add(new Plot(this, Plots.Count, at + Along * along + across * (setback * sign),
                                       across * -sign));
                }
            }
        }

        /// <summary>How large a plot of this kind is.</summary>
        public static float PlotSizeOf(BlockKind kind)
        {
            switch (kind)
            {
                case BlockKind.Crafts: return 18f;
                case BlockKind.Homes: return 14f;
                // Fields, and any kind not listed.
                default: return 36f; // a field holds its whole holding
            }
        }

        /// <summary>The road between its sides; narrower through the fields.</summary>
        public static float StreetWidthOf(BlockKind kind) => kind == BlockKind.Fields ? 5f : 7f;

        /// <summary>The lengths a block of this kind may be laid out at.</summary>
        public static int[] LengthsOf(BlockKind kind)
        {
            switch (kind)
            {
                case BlockKind.Crafts: return new[] { 1, 2, 3 };
                case BlockKind.Homes: return new[] { 2, 3, 4 };
                default: return new[] { 1, 2 };
            }
        }

        /// <summary>What one plot of this kind costs to lay out.</summary>
        public static float CostPerPlot(BlockKind kind)
        {
            switch (kind)
            {
                case BlockKind.Crafts: return 6f;
                case BlockKind.Homes: return 4f;
                default: return 5f;
            }
        }

        public static string NameOf(BlockKind kind)
        {
            switch (kind)
            {
                case BlockKind.Crafts: return "Ремесленный квартал";
                case BlockKind.Homes: return "Жилой квартал";
                default: return "Угодья";
            }
        }

        public float PlotSize => PlotSizeOf(Kind);
        public float StreetWidth => StreetWidthOf(Kind);
        /// <summary>
        /// Along turned a quarter turn: (X, Z) becomes (−Z, X).
        /// </summary>
        public Spot Across => new Spot(-Along.Z, Along.X);
        public float HalfLength => Length * PlotSize / 2f;
        /// <summary>
        /// One plot's depth plus half the street: 14 + 3.5 = 17.5 for homes.
        /// </summary>
        public float HalfWidth => PlotSize + StreetWidth / 2f;
        /// <summary>
        /// Charged per plot on both sides: a homes block of length 3 holds 6 plots and costs 24.
        /// </summary>
        public float Cost => CostPerPlot(Kind) * Plots.Count;
        public Spot StreetStart => At - Along * HalfLength;
        public Spot StreetEnd => At + Along * HalfLength;

        public int FreePlots
        {
            get { int n = 0; foreach (Plot p in Plots) if (p.IsFree) n++; return n; }
        }

        /// <summary>The four corners of the block on the ground — its yards with their streets, the surveyor's drawing of it.</summary>
        public Spot[] Corners()
        {
            Spot along = Along * HalfLength, across = Across * HalfWidth;
            // The corners run round the block in order, so consecutive points are its edges.
            return new[] { At - along - across, At + along - across, At + along + across, At - along + across };
        }
    }
}
