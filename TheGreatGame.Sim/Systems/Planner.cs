using System;
using System.Collections.Generic;
using TheGreatGame.Sim.Content;

namespace TheGreatGame.Sim.Systems;

/// <summary>
/// The town planner. He surveys the settlement, lays out blocks with their streets and lanes,
/// hands out plots to buildings and lays the lord's own roads. Streets, lanes and roads are paid
/// from the treasury and booked as upkeep.
/// </summary>
public static class Planner
{
    /// <summary>
    /// Streets, lanes and the lord's roads all cost this per metre of their points.
    /// </summary>
    public const float RoadCostPerMetre = 0.1f;

    private const float Gap = 0.5f;

    /// <summary>The settlement is surveyed: a main road is staked towards every other settlement.</summary>
    public static void Found(World world, Settlement s)
    {
        var plan = s.Plan;
        plan.Surveyed = true;

        // The great road: one road towards each other settlement.
        foreach (var other in world.Settlements)
        {
            if (other == s)
                continue;

            Spot direction = new(other.X - s.X, other.Y - s.Y);
            // A settlement at the same spot gets no road, which also avoids dividing by zero.
            if (direction.Length < 0.001f)
                continue;
            direction *= 1f / direction.Length;

            // The highway runs from the edge of the seat out to 330 metres along the unit
            // direction.
            plan.Roads.Add(new Road(plan.NextId++, RoadKind.Highway,
                new List<Spot> { direction * TownPlan.SeatRadius, direction * 330f }, null));
        }

        plan.Changed();
    }

    /// <summary>Checks a block without laying it out.</summary>
    public static BlockSurvey Survey(Settlement s, BlockKind kind, Spot at, float angle, int length)
    {
        var block = new Block(0, kind, at, angle, length);
        var survey = new BlockSurvey { Cost = block.Cost };

        survey.InTown = Within(block);
        survey.Clear = IsClear(s.Plan, block, out string? problem);

        survey.Link = FindLink(s.Plan, block);
        survey.Linked = survey.Link != null;
        survey.LinkLength = survey.Link != null ? PathLength(survey.Link) : 0f;
        survey.Cost += survey.LinkLength * RoadCostPerMetre;

        survey.Affordable = s.Treasury >= survey.Cost;
        survey.ToMarket = Math.Min(block.StreetStart.DistanceTo(TownPlan.Market), block.StreetEnd.DistanceTo(TownPlan.Market));

        // Only the first failed check is reported, in this order.
        survey.Problem = !survey.InTown ? "Квартал выходит за пределы города."
            : !survey.Clear ? problem
            : !survey.Linked ? "От улицы квартала не пройти к дорогам: путь перекрыт другим кварталом."
            : !survey.Affordable ? $"Не хватает казны: нужно {survey.Cost:0} монет."
            : null;
        return survey;
    }

    /// <summary>
    /// Lays out the block with its street and, where one is needed, the lane that links it to the
    /// roads. Null when the survey refuses it; <paramref name="free"/> skips the treasury check and
    /// the payment.
    /// </summary>
    public static Block LayOut(World world, Settlement s, BlockKind kind, Spot at, float angle, int length,
        bool free = false)
    {
        var survey = Survey(s, kind, at, angle, length);
        // The && binds tighter than ||, so free waives only the affordability check.
        if (!survey.InTown || !survey.Clear || !survey.Linked || !free && !survey.Affordable)
            return null;

        var plan = s.Plan;
        var block = new Block(plan.NextId++, kind, at, angle, length);
        plan.Blocks.Add(block);

        plan.Roads.Add(new Road(plan.NextId++, RoadKind.Street,
            new List<Spot> { block.StreetStart, block.StreetEnd }, block));

        // A link shorter than a metre lays no lane, though its length is still in the survey cost.
        if (survey.LinkLength >= 1f)
            plan.Roads.Add(new Road(plan.NextId++, RoadKind.Lane, survey.Link!, block));

        if (!free)
            Pay(world, s, survey.Cost);
        plan.Changed();
        return block;
    }

    /// <summary>
    /// Looks for a spot for a block of the given kind and length and lays it out there: beams from
    /// the centre are walked outwards step by step until a block fits. A search that finds nothing
    /// is remembered for thirty days, as long as the plan has not changed since. With
    /// <paramref name="free"/> the treasury is not charged.
    /// </summary>
    public static Block LayOutSomewhere(World world, Settlement s, BlockKind kind, int length, bool free = false)
    {
        // The distance from the centre where the search starts, for each kind of block.
        float start = kind switch
        {
            BlockKind.Crafts => 70f,
            BlockKind.Homes => 38f,
            _ => 110f,
        };

        // The preview at the origin serves only for the cost and the half length. A treasury short
        // of the bare block cost skips the search.
        var preview = new Block(0, kind, new Spot(0f, 0f), 0f, length);
        if (!free && s.Treasury < preview.Cost)
            return null;

        // Lengths of seven and above share one key. Example: kind 2 with length 3 gives 2 × 8 + 3
        // = 19.
        int key = (int)kind * 8 + Math.Min(length, 7);
        // A remembered failure holds only while the plan is unchanged and for fewer than 30 days.
        if (s.Plan.Full.TryGetValue(key, out (int day, int version) remembered)
            && remembered.version == s.Plan.Version && world.Day - remembered.day < 30)
            return null;

        // The beams: along each main road, and sixteen fixed directions between them.
        var directions = new List<float>();
        foreach (Road road in s.Plan.Roads)
        {
            if (road.Kind != RoadKind.Highway)
                continue;
            Spot pointing = road.Points[^1];
            // The angle in degrees of the highway's far end, taken with Atan2(Z, X).
            directions.Add((float)(Math.Atan2(pointing.Z, pointing.X) * 180.0 / Math.PI));
        }
        for (int i = 0; i < 16; i++)
            directions.Add(i * 22.5f + 11.25f);

        // The beam travels outwards two metres at a time, until the block would leave the town.
        const float MaxRange = 270f;
        bool found = false;
        // distance is the block's centre, so the block starts at the start radius and its far end
        // never passes MaxRange.
        for (float distance = start + preview.HalfLength; distance + preview.HalfLength <= MaxRange; distance += 2f)
        {
            foreach (float direction in directions)
            {
                double radians = direction * Math.PI / 180.0;
                Spot at = new Spot((float)Math.Cos(radians), (float)Math.Sin(radians)) * distance;
                var candidate = new Block(0, kind, at, direction, length);
                if (!Within(candidate) || !IsClear(s.Plan, candidate, out _) || FindLink(s.Plan, candidate) == null)
                    continue;
                if (LayOut(world, s, kind, at, direction, length, free) is Block made)
                    return made;
                // A clear spot that LayOut refused is not remembered as full, so a later call with
                // more money retries.
                found = true;                   // a clear spot, but the treasury falls short
            }
        }

        if (!found)
            s.Plan.Full[key] = (world.Day, s.Plan.Version);
        return null;
    }

    /// <summary>Removes a block whose plots are all free, together with its street and lane.</summary>
    public static bool Remove(Settlement s, Block block)
    {
        foreach (var plot in block.Plots)
        {
            if (!plot.IsFree)
                return false;
        }

        s.Plan.Blocks.Remove(block);
        // Roads tied to the block are its street and its lane.
        s.Plan.Roads.RemoveAll(r => r.Block == block);
        s.Plan.Changed();
        return true;
    }

    /// <summary>A plot for a building of <paramref name="def"/>: <paramref name="wanted"/> if it is free,
    /// of the right kind and still in the plan, or else a free plot of that kind from the plan. Null when
    /// the building needs no plot or there is no free plot of the required kind.</summary>
    public static Plot Claim(Settlement s, BuildingDef def, Plot wanted = null)
    {
        BlockKind? kind = TownPlan.KindFor(def);
        if (kind == null)
            return null;

        // The wanted plot is reused only if its block is still in the plan.
        if (wanted != null && wanted.IsFree && wanted.Kind == kind.Value && s.Plan.Blocks.Contains(wanted.Block))
            return wanted;

        return s.Plan.FreePlot(kind.Value, p => p != wanted && IsSpoken(s, p));
    }

    /// <summary>Whether the construction queue already has an order going to this plot.</summary>
    public static bool IsSpoken(Settlement s, Plot plot)
    {
        foreach (BuildOrder order in s.BuildQueue)
        {
            if (order.Plot == plot)
                return true;
        }

        return false;
    }

    /// <summary>There is a free plot here for the kind of building. A town the lord did not survey
    /// does not plan anything, and a building that needs no plot always has one.</summary>
    public static bool HasPlotFor(Settlement s, BuildingDef def)
    {
        // Without a survey every building counts as having a plot.
        if (!s.Plan.Surveyed)
            return true;

        BlockKind? kind = TownPlan.KindFor(def);
        return kind == null || Claim(s, def) != null;
    }

    /// <summary>Makes sure a plot waits for the building: where none is free, a block of its kind
    /// is laid out somewhere.</summary>
    public static bool Prepare(World world, Settlement s, BuildingDef def)
    {
        if (HasPlotFor(s, def))
            return true;

        BlockKind kind = TownPlan.KindFor(def)!.Value;
        // The lengths of the block laid out for a missing plot: crafts 2, homes 3, any other kind
        // 1.
        int length = kind == BlockKind.Crafts ? 2 : kind == BlockKind.Homes ? 3 : 1;
        return LayOutSomewhere(world, s, kind, length) != null;
    }

    /// <summary>Finds a plot for the <paramref name="building"/> and occupies it; where there is none,
    /// a small block is laid out free of charge first. Null in a town that was not surveyed, for a
    /// building that needs no plot, or when no plot can be found.</summary>
    public static Plot Settle(World world, Settlement s, object building, BuildingDef def)
    {
        if (!s.Plan.Surveyed || TownPlan.KindFor(def) == null)
            return null;

        Plot plot = Claim(s, def);
        if (plot == null)
        {
            BlockKind kind = TownPlan.KindFor(def)!.Value;

            // Fields get a block of length 1 and other kinds length 2, laid without charge.
            if (LayOutSomewhere(world, s, kind, kind == BlockKind.Fields ? 1 : 2, free: true) == null)
                return null;
            plot = Claim(s, def);
        }

        // Claim may still fail after the new block, and then nothing is occupied.
        if (plot != null)
            s.Plan.Occupy(plot, building);
        return plot;
    }

    public static float RoadCost(IReadOnlyList<Spot> points)
    {
        float length = 0f;
        for (int i = 1; i < points.Count; i++)
            length += points[i].DistanceTo(points[i - 1]);
        return length * RoadCostPerMetre;
    }

    /// <summary>Why a road along these points cannot be laid, or null.</summary>
    public static string RoadProblem(Settlement s, IReadOnlyList<Spot> points)
    {
        if (points.Count < 2)
            return "Отметьте хотя бы две точки.";

        foreach (Spot p in points)
        {
            // Roads may reach 300 metres from the centre, a limit separate from the blocks'
            // MaxRadius.
            if (p.Length > 300f)
                return "Дорога уходит за пределы города.";
        }

        // A road may not cross a block.
        foreach (Block block in s.Plan.Blocks)
        {
            for (int i = 1; i < points.Count; i++)
            {
                // A one-metre margin lets a road touch a block's edge but not pass through it.
                if (SegmentHitsBlock(points[i - 1], points[i], block, 1f))
                    return "Дорога проходит сквозь участки.";
            }
        }

        if (s.Treasury < RoadCost(points))
            return $"Не хватает казны: нужно {RoadCost(points):0} монет.";

        return null;
    }

    public static Road LayRoad(World world, Settlement s, IReadOnlyList<Spot> points)
    {
        if (RoadProblem(s, points) != null)
            return null;

        float cost = RoadCost(points);
        var road = new Road(s.Plan.NextId++, RoadKind.Road, new List<Spot>(points), null);
        s.Plan.Roads.Add(road);
        Pay(world, s, cost);
        s.Plan.Changed();
        return road;
    }

    private static void Pay(World world, Settlement s, float cost)
    {
        s.Treasury -= cost;
        s.Counters.Upkeep += cost;
        world.Money.Upkeep += cost;
    }

    // ----- placement ----------------------------------------------------

    /// <summary>Removes a road the lord laid himself; streets, lanes and main roads stay.</summary>
    public static bool RemoveRoad(Settlement s, Road road)
    {
        // Only roads of kind Road can be removed, and only if they are in this plan.
        if (road.Kind != RoadKind.Road || !s.Plan.Roads.Remove(road))
            return false;
        s.Plan.Changed();
        return true;
    }

    private static bool Within(Block block)
    {
        foreach (Spot corner in block.Corners())
        {
            if (corner.Length > TownPlan.MaxRadius)
                return false;
        }
        return true;
    }

    /// <summary>A block may touch a road but may not cross it, and may not overlap the lord's
    /// residence, the market, the settlers' camp or another block.</summary>
    private static bool IsClear(TownPlan plan, Block block, out string problem)
    {
        problem = null;
        // The lord's seat is at the origin.
        if (CircleHitsBlock(new Spot(0f, 0f), TownPlan.SeatRadius, block))
            problem = "Слишком близко к резиденции лорда.";
        else if (RectHitsBlock(TownPlan.Market, new Spot(1f, 0f), TownPlan.MarketHalfLength, TownPlan.MarketHalfWidth, block))
            problem = "Квартал залезает на рыночную площадь.";
        else if (CircleHitsBlock(TownPlan.Camp, TownPlan.CampRadius, block))
            problem = "Здесь стоит лагерь переселенцев.";
        if (problem != null)
            return false;

        foreach (Block other in plan.Blocks)
        {
            if (RectHitsBlock(other.At, other.Along, other.HalfLength, other.HalfWidth, block))
            {
                problem = "Квартал задевает другой квартал.";
                return false;
            }
        }

        foreach (Road road in plan.Roads)
        {
            for (int i = 1; i < road.Points.Count; i++)
            {
                // A road running down the street line of the block may pass through it.
                if (RunsDownTheStreet(road.Points[i - 1], road.Points[i], block))
                    continue;

                // A road's half width is the margin, so a wide road claims more ground.
                if (SegmentHitsBlock(road.Points[i - 1], road.Points[i], block, road.Width / 2f))
                {
                    problem = road.Kind == RoadKind.Highway ? "Квартал перекрывает большую дорогу." : "Квартал перекрывает дорогу.";
                    return false;
                }
            }
        }

        return true;
    }

    // ----- going wherever the block is wanted -----------------------------

    /// <summary>How far a lane first runs straight on beyond an end of the block's street before it
    /// turns to its target. Every candidate lane is checked with LaneIsClear, shortest first.</summary>
    private static readonly float[] Runs = { 0f, 8f, 18f, 32f };

    private static List<Spot> FindLink(TownPlan plan, Block block)
    {
        var candidates = new List<(float length, List<Spot> points)>();
        var ends = new[]
        {
            (block.StreetStart, block.Along * -1f),
            (block.StreetEnd, block.Along),
        };

        foreach (var (end, outwards) in ends)
        {
            foreach (float run in Runs)
            {
                Spot outside = end + outwards * run;
                foreach (Spot target in Targets(plan, block, outside))
                {
                    List<Spot> lane;
                    // A street end within a metre of a target needs no lane. The one-point link
                    // has length 0, so LayOut lays none.
                    if (run == 0f && end.DistanceTo(target) < 1f)
                        return new List<Spot> { end };
                    else if (run > 0f)
                        lane = new List<Spot> { end, outside, target };
                    else
                        lane = new List<Spot> { end, target };

                    candidates.Add((PathLength(lane), lane));
                }
            }
        }

        // The shortest lanes are tried first, and the first clear one wins.
        candidates.Sort((a, b) => a.length.CompareTo(b.length));

        foreach (var (_, lane) in candidates)
        {
            if (LaneIsClear(plan, block, lane))
                return lane;
        }

        return null;
    }

    /// <summary>Where a lane may end: the nearest point of the way from the centre to the market,
    /// and the nearest point of every road that does not belong to this block. The nearest three
    /// are returned.</summary>
    private static List<Spot> Targets(TownPlan plan, Block block, Spot from)
    {
        var spots = new List<(float length, Spot point)>();

        // The way from the centre to the market is always a target, so the first block can link
        // before any road exists.
        from.DistanceToSegment(new Spot(0f, 0f), TownPlan.Market, out Spot onTheMarket);
        spots.Add((from.DistanceTo(onTheMarket), onTheMarket));

        foreach (Road road in plan.Roads)
        {
            // A block's own street and lane are no target for its own link.
            if (road.Block == block)
                continue;
            spots.Add((road.DistanceTo(from, out Spot onThis), onThis));
        }

        spots.Sort((a, b) => a.length.CompareTo(b.length));
        var nearest = new List<Spot>();
        for (int i = 0; i < spots.Count && i < 3; i++)
            nearest.Add(spots[i].point);

        return nearest;
    }

    private static float PathLength(List<Spot> points)
    {
        float length = 0f;
        for (int i = 1; i < points.Count; i++)
            length += points[i].DistanceTo(points[i - 1]);
        return length;
    }

    /// <summary>A lane, away from its ends, may not enter the block it serves nor come within a
    /// margin of any block of the plan.</summary>
    private static bool LaneIsClear(TownPlan plan, Block block, List<Spot> lane)
    {
        float length = PathLength(lane);
        if (length < 1f)
            return true;

        // The lane is sampled at most every 1.5 metres, with at least two steps.
        int steps = Math.Max(2, (int)Math.Ceiling(length / 1.5f));
        for (int i = 0; i <= steps; i++)
        {
            float distance = length * i / steps;
            // The first 1.5 and last 2.5 metres are skipped, where the lane leaves its street and
            // joins its target.
            if (distance < 1.5f || distance > length - 2.5f)
                continue; // the ends

            Spot p = PointAlong(lane, distance);
            // The negative margin lets a lane run along the edge of its own block. Other blocks
            // are kept a metre away.
            if (Inside(p, block, -1f))
                return false;

            foreach (Block other in plan.Blocks)
            {
                if (Inside(p, other, 1f))
                    return false;
            }
        }

        return true;
    }

    private static Spot PointAlong(List<Spot> points, float distance)
    {
        for (int i = 1; i < points.Count; i++)
        {
            float part = points[i].DistanceTo(points[i - 1]);
            // A distance past the end lands on the last point, and a zero-length part returns its
            // start.
            if (distance <= part || i == points.Count - 1)
                return points[i - 1] + (points[i] - points[i - 1]) * (part > 0.0001f ? Math.Min(1f, distance / part) : 0f);
            distance -= part;
        }
        return points[^1];
    }

    /// <summary>Whether a point lies within the block widened by <paramref name="margin"/>.</summary>
    private static bool Inside(Spot p, Block block, float margin)
    {
        Spot relative = p - block.At;
        // The 0.5 tolerance keeps a point on the edge from counting as inside.
        return Math.Abs(relative.Dot(block.Along)) < block.HalfLength + margin - 0.5f
            && Math.Abs(relative.Dot(block.Across)) < block.HalfWidth + margin - 0.5f;
    }

    /// <summary>A lane exactly in the street of the block (runs along its length, through the row
    /// of plots) may cross it; at an angle it may not.</summary>
    private static bool RunsDownTheStreet(Spot a, Spot b, Block block)
    {
        Spot delta = b - a;
        float length = delta.Length;
        if (length < 0.001f)
            return false;
        Spot dir = delta * (1f / length);
        // 0.02 allows about 1.1° off the block's length.
        if (Math.Abs(dir.Dot(block.Across)) > 0.02f)
            return false;
        // The segment must also lie within a metre of the block's centre line.
        return Math.Abs((block.At - a).Dot(block.Across)) < 1f;
    }

    private static bool CircleHitsBlock(Spot c, float r, Block block)
    {
        Spot relative = c - block.At;
        float outX = Math.Max(0f, Math.Abs(relative.Dot(block.Along)) - block.HalfLength);
        float outZ = Math.Max(0f, Math.Abs(relative.Dot(block.Across)) - block.HalfWidth);
        // The squared distance from the circle's centre to the rectangle, compared strictly, so a
        // circle that only touches does not hit.
        return outX * outX + outZ * outZ < r * r;
    }

    /// <summary>Separating-axes test of a rectangle given by its centre, its unit axis
    /// <paramref name="along"/> and its half sizes against the block.</summary>
    private static bool RectHitsBlock(Spot c, Spot along, float halfLength, float halfWidth, Block block)
    {
        // Bounding circles rule out far-apart rectangles before the axis tests.
        float boundA = (float)Math.Sqrt(halfLength * halfLength + halfWidth * halfWidth);
        float boundB = (float)Math.Sqrt(block.HalfLength * block.HalfLength + block.HalfWidth * block.HalfWidth);
        if (c.DistanceTo(block.At) > boundA + boundB)
            return false;

        Spot across = new(-along.Z, along.X);
        Spot relative = c - block.At;
        Spot[] axes = { along, across, block.Along, block.Across };

        foreach (Spot axis in axes)
        {
            float projected = halfLength * Math.Abs(along.Dot(axis))
                            + halfWidth * Math.Abs(across.Dot(axis));
            float projectedBlock = block.HalfLength * Math.Abs(block.Along.Dot(axis))
                                 + block.HalfWidth * Math.Abs(block.Across.Dot(axis));
            // One separating axis is enough for no hit. The 0.5 tolerance lets rectangles touch or
            // overlap slightly.
            if (Math.Abs(relative.Dot(axis)) >= projected + projectedBlock - 0.5f)
                return false;
        }
        return true;
    }

    /// <summary>Segment against rectangle with a half-width margin (a road is drawn with one).</summary>
    private static bool SegmentHitsBlock(Spot a, Spot b, Block block, float halfWidth)
    {
        float bound = (float)Math.Sqrt(block.HalfLength * block.HalfLength + block.HalfWidth * block.HalfWidth) + halfWidth;
        if (block.At.DistanceToSegment(a, b, out _) > bound)
            return false;

        float length = a.DistanceTo(b);
        // The segment is sampled at most every 1.5 metres, ends included.
        int steps = Math.Max(1, (int)Math.Ceiling(length / 1.5f));
        for (int i = 0; i <= steps; i++)
        {
            Spot p = a + (b - a) * (i / (float)steps) - block.At;
            if (Math.Abs(p.Dot(block.Along)) < block.HalfLength + halfWidth - 0.5f
                && Math.Abs(p.Dot(block.Across)) < block.HalfWidth + halfWidth - 0.5f)
                return true;
        }
        return false;
    }
}
