using System.Collections.Generic;
using TheGreatGame.Sim.Content;
using SysMath = System.Math;

namespace TheGreatGame.Sim
{
    /// <summary>One stretch of road: a polyline of waypoints.</summary>
    public sealed class Road
    {
        public readonly int Id;
        public readonly RoadKind Kind;
        public readonly List<Spot> Points;
        public readonly Block Block; // a street runs beside one, whose strip sets its width

        public Road(int id, RoadKind kind, List<Spot> points, Block block = null)
        {
            Id = id;
            Kind = kind;
            Points = points;
            Block = block;
        }

        /// <summary>
        /// A highway is 7 wide. A street takes its block's street width, or 6 without a block, and
        /// every other kind is 5.
        /// </summary>
        public float Width => Kind == RoadKind.Highway ? 7f
            : Kind == RoadKind.Street ? (Block != null ? Block.StreetWidth : 6f)
            : 5f;

        public float Length
        {
            // This sums the segments, so a road of fewer than two points has length 0.
            get { float len = 0f; for (int i = 1; i < Points.Count; i++) len += Points[i].DistanceTo(Points[i - 1]);
                return len; }
        }

        /// <summary>The distance from a point to the road and the nearest spot on it.</summary>
        public float DistanceTo(Spot p, out Spot nearest)
        {
            float best = float.MaxValue;
            // With no points at all, nearest is p itself and the result stays float.MaxValue.
            nearest = Points.Count > 0 ? Points[0] : p;
            for (int i = 1; i < Points.Count; i++)
            {
                float d = p.DistanceToSegment(Points[i - 1], Points[i], out Spot near);
                if (d < best) { best = d; nearest = near; }
            }
            // With one point the loop never runs, so the distance is taken to that point directly.
            return Points.Count == 1 ? p.DistanceTo(Points[0]) : best;
        }
    }

    /// <summary>
    /// The town's ground: its blocks and roads, and which building stands on which
    /// plot. <see cref="Version"/> is bumped whenever a site changes hands, so readers know to
    /// read the plan again.
    /// </summary>
    public sealed class TownPlan
    {
        /// <summary>The seat's own middle — the manor and the village it keeps.</summary>
        public const float SeatRadius = 22f;

        public const float MarketHalfLength = 21f;
        public const float MarketHalfWidth = 22f;

        /// <summary>The radius of the camp.</summary>
        public const float CampRadius = 28f;

        /// <summary>How far from the middle a town may reach.</summary>
        public const float MaxRadius = 270f;

        /// <summary>Whether the land has been measured out: no building is laid until the steward has said where it goes.</summary>
        public bool Surveyed { get; internal set; }

        /// <summary>Bumped whenever any site changes hands, so a reader's map of who stands where is told to read again.</summary>
        public int Version { get; private set; }

        /// <summary>Bumped when the roads change.</summary>
        public int RoadsVersion { get; private set; }

        public Plot PlotOf(object building)
        {
            // A null building is answered before the lookup, since a Dictionary key may not be
            // null.
            return building != null && _plots.TryGetValue(building, out Plot plot) ? plot : null;
        }

        /// <summary>Puts a building onto a plot, displacing whatever stood there.</summary>
        internal void Occupy(Plot plot, object building)
        {
            // The old occupant's entry is dropped first, so it no longer resolves to this plot.
            // Passing a null building empties the plot.
            if (plot.Occupant != null) _plots.Remove(plot.Occupant);
            plot.Occupant = building;
            if (building != null) _plots[building] = plot;
            // Version is bumped on every call, even when the same building is put back.
            Version++;
        }

        internal void Vacate(object building)
        {
            Plot plot = PlotOf(building);
            // An unknown building changes nothing and does not bump Version.
            if (plot == null) return;
            _plots.Remove(building);
            plot.Occupant = null;
            Version++;
        }

        internal void Hand(object from, object to)
        {
            Plot plot = PlotOf(from);
            // If from holds no plot, to is not placed anywhere.
            if (plot != null) Occupy(plot, to);
        }

        /// <summary>A change that is not a sale: everything is relaid.</summary>
        internal void Changed()
        {
            Version++;
            RoadsVersion++;
        }

        /// <summary>The kind of block a building of this kind stands on.</summary>
        public static BlockKind? KindFor(BuildingDef def)
        {
            // The manor is checked before the type tests, so it always gets a Crafts block.
            if (def == Catalog.Manor) return BlockKind.Crafts;
            if (def is HouseDef) return BlockKind.Homes;
            if (def is WorkplaceDef wp) return wp.IsExtraction ? BlockKind.Fields : BlockKind.Crafts;
            return null;
        }

        /// <summary>The open plot of a kind nearest the middle; <paramref name="skip"/> keeps plots out of consideration.</summary>
        public Plot FreePlot(BlockKind kind, System.Func<Plot, bool> skip = null)
        {
            Plot best = null;
            float distance = float.MaxValue;
            foreach (Block block in Blocks)
            {
                if (block.Kind != kind) continue;
                foreach (Plot plot in block.Plots)
                {
                    if (!plot.IsFree || (skip != null && skip(plot))) continue;
                    // This is the distance from the town's middle at the origin.
                    float d = plot.At.Length;
                    // A later plot must be nearer by more than 0.01 to win, so near-ties go to the
                    // first found. For example, 40.005 loses to 40.
                    if (d < distance - 0.01f) { best = plot; distance = d; }
                }
            }
            return best;
        }

        public int FreePlots(BlockKind kind)
        {
            int n = 0; foreach (Block block in Blocks) if (block.Kind == kind) n += block.FreePlots;
            return n;
        }

        /// <summary>The plot a point falls on, if it is on one.</summary>
        public Plot PlotAt(Spot p)
        {
            foreach (Block block in Blocks)
                foreach (Plot plot in block.Plots)
                {
                    Spot d = p - plot.At;
                    float along = SysMath.Abs(d.Dot(block.Along));
                    float across = SysMath.Abs(d.Dot(block.Across));
                    // The plot is a square of side Size, aligned with the block's axes, and its
                    // edges count as on it. The first match in Blocks order wins.
                    if (along <= plot.Size / 2f && across <= plot.Size / 2f) return plot;
                }
            return null;
        }

        public readonly List<Block> Blocks = new List<Block>();
        public readonly List<Road> Roads = new List<Road>();

        internal int NextId = 1;

        // One plot per building.
        readonly Dictionary<object, Plot> _plots = new Dictionary<object, Plot>();
        internal readonly Dictionary<int, (int day, int version)> Full = new Dictionary<int, (int day, int version)>();

        /// <summary>Where the market stands.</summary>
        public static readonly Spot Market = new Spot(32f, 0f);

        /// <summary>The spot the tents stand on.</summary>
        public static readonly Spot Camp = new Spot(0f, -75f);
    }
}
