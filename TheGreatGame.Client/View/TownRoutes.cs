using System.Collections.Generic;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Content;
using UnityEngine;

namespace TheGreatGame.Client.View;

/// <summary>
/// The road network, solved rather than hand-routed.
///
/// The roads become nodes and weighted edges, and a route is the shortest stroll through the
/// network between where someone is and where they are going.
///
/// Built once per town from its plan, and rebuilt only when that plan's version changes.
/// </summary>
public sealed class TownRoutes
{
    /// <summary>
    /// The plan's Version as of the last Build; -1 before any Build has run.
    /// </summary>
    public int Version { get; private set; } = -1;

    private readonly List<Spot> _nodes = new();
    private readonly List<List<(int to, float cost)>> _links = new();
    private readonly List<(int a, int b)> _edges = new();
    private float[,] _distance;
    private int[,] _next;

    public void Build(TownPlan plan)
    {
        Version = plan.Version;
        // The three lists are cleared together because the indices held in _links and _edges only
        // mean something against the current _nodes.
        _nodes.Clear(); _links.Clear(); _edges.Clear();

        // Roads first, then paths joining the keep to the market, the camp and the start of
        // every street.
        var polylines = new List<List<Spot>>();
        foreach (var road in plan.Roads) polylines.Add(new List<Spot>(road.Points));
        // The keep sits at the plan origin. These extra legs make the market, the camp and each
        // street's first point reachable from it.
        polylines.Add(new List<Spot> { new(0, 0), TownPlan.Market });
        polylines.Add(new List<Spot> { TownPlan.Camp, new(0, 0) });
        foreach (var road in plan.Roads)
            if (road.Kind == RoadKind.Street) polylines.Add(new List<Spot> { new(0, 0), road.Points[0] });

        // Where other roads meet each leg of a polyline, collected per leg and sorted along it
        // before linking.
        var splits = new List<List<(float along, Spot at)>>[polylines.Count];
        // splits[i][p - 1] collects the cuts on the leg from point p - 1 to point p of polyline i,
        // so a polyline of k points has k - 1 lists.
        for (int i = 0; i < polylines.Count; i++)
        {
            splits[i] = new List<List<(float, Spot)>>();
            for (int p = 1; p < polylines[i].Count; p++) splits[i].Add(new List<(float, Spot)>());
        }

        // Joint every road where another road ends against it, so there are no dead-end stubs.
        for (int i = 0; i < polylines.Count; i++)
        foreach (var end in new[] { polylines[i][0], polylines[i][^1] })
            for (int j = 0; j < polylines.Count; j++)
            {
                // A polyline's own ends never cut its own legs.
                if (i == j) continue;
                for (int p = 1; p < polylines[j].Count; p++)
                    if (end.DistanceToSegment(polylines[j][p - 1], polylines[j][p], out var foot) < CrossTolerance)
                        splits[j][p - 1].Add((foot.DistanceTo(polylines[j][p - 1]), foot));
            }

        for (int i = 0; i < polylines.Count; i++)
        {
            // Node reuses any node within 1.5, so two polylines sharing an end point share the
            // node and connect there.
            int last = Node(polylines[i][0]);
            for (int p = 1; p < polylines[i].Count; p++)
            {
                var cuts = splits[i][p - 1];
                // Cuts must be linked in order along the leg. Unsorted, the chain would run back
                // and forth along it.
                cuts.Sort((x, y) => x.along.CompareTo(y.along));
                foreach (var (_, at) in cuts)
                {
                    // Link returns its second node, so each call continues the chain. A cut that
                    // merged into the current node adds nothing.
                    last = Link(last, Node(at));
                }
                last = Link(last, Node(polylines[i][p]));
            }
        }

        Solve();
    }

    /// <summary>
    /// An end within 2 of a leg cuts it. The foot only merges with that end's own node when it is
    /// also within Node's 1.5.
    /// </summary>
    private const float CrossTolerance = 2f;

    /// <summary>
    /// Returns the first node within 1.5, not the nearest. This is a linear scan, so Build's cost
    /// grows with the square of the node count.
    /// </summary>
    private int Node(Spot p)
    {
        for (int i = 0; i < _nodes.Count; i++)
            if (_nodes[i].DistanceTo(p) < 1.5f) return i;
        _nodes.Add(p); _links.Add(new()); return _nodes.Count - 1;
    }

    private int Link(int a, int b)
    {
        // a equals b when both spots merged into one node. Skipping that case keeps self-loops out
        // of the graph.
        if (a != b)
        {
            float cost = _nodes[a].DistanceTo(_nodes[b]);
            _links[a].Add((b, cost)); _links[b].Add((a, cost));
            _edges.Add((a, b));
        }
        return b;
    }

    /// <summary>
    /// All-pairs shortest paths, so any walker can be routed with a lookup rather than a search
    /// per frame.
    /// </summary>
    private void Solve()
    {
        // Dijkstra from every node with a linear pick of the closest, so the cost grows with the
        // cube of the node count. It runs once per Build.
        int n = _nodes.Count;
        _distance = new float[n, n]; _next = new int[n, n];
        var done = new bool[n]; var best = new float[n]; var step = new int[n];
        for (int start = 0; start < n; start++)
        {
            for (int i = 0; i < n; i++) { best[i] = float.MaxValue; done[i] = false; step[i] = -1; }
            best[start] = 0; step[start] = start;
            for (int round = 0; round < n; round++)
            {
                int pick = -1;
                for (int i = 0; i < n; i++) if (!done[i] && (pick < 0 || best[i] < best[pick])) pick = i;
                // Whatever is still unvisited cannot be reached from start. It keeps
                // float.MaxValue as its distance and -1 as its next step.
                if (pick < 0 || best[pick] == float.MaxValue) break;
                done[pick] = true;
                foreach (var (to, cost) in _links[pick])
                    if (best[pick] + cost < best[to])
                    {
                        best[to] = best[pick] + cost;
                        // step holds the first hop out of start. A neighbour of start is its own
                        // first hop; anything farther inherits the first hop of the node it was
                        // reached through.
                        step[to] = pick == start ? to : step[pick];
                    }
            }
            for (int i = 0; i < n; i++) { _distance[start, i] = best[i]; _next[start, i] = step[i]; }
        }
    }

    /// <summary>
    /// The nearest point on any road to an arbitrary spot, and the two joints it sits between.
    /// </summary>
    private (Spot foot, int a, int b) Join(Spot p)
    {
        // With no edges this returns p itself and -1 for both joints. Way checks _edges before
        // calling.
        float best = float.MaxValue; var chosen = (foot: p, a: -1, b: -1);
        foreach (var (a, b) in _edges)
        {
            float d = p.DistanceToSegment(_nodes[a], _nodes[b], out var foot);
            if (d < best) { best = d; chosen = (foot, a, b); }
        }
        return chosen;
    }

    /// <summary>
    /// The way from one spot to another: from it, along whichever direction of whichever road
    /// gets them there, and out the other side. This is what a person walks.
    /// </summary>
    public List<Spot> Way(Spot from, Spot to)
    {
        var way = new List<Spot> { from };
        // Under 12 apart, or with no roads at all, the walk is a straight line.
        if (_edges.Count == 0 || from.DistanceTo(to) < 12) { way.Add(to); return way; }  // already close: just go
        // Straight to the nearest road, along it, and off at the nearest point to the target.
        var (rise, riseA, riseB) = Join(from);
        var (fall, fallA, fallB) = Join(to);
        way.Add(rise);
        // When both ends fall on the same edge, in either orientation, the walk goes along it from
        // rise to fall with no joints between.
        bool same = riseA == fallA && riseB == fallB || riseA == fallB && riseB == fallA;
        if (!same)
        {
            // Either joint of the road joined on, to either joint of the road left by: the
            // shortest of the four.
            float best = float.MaxValue;
            int bestFrom = riseA, bestTo = fallA;
            foreach (int on in new[] { riseA, riseB })
                foreach (int off in new[] { fallA, fallB })
                {
                    // For example, 3 to the joint, 40 across the network and 5 from the far joint
                    // give 48. An unreachable pair's sum stays at float.MaxValue and never beats
                    // best.
                    float road = rise.DistanceTo(_nodes[on]) + _distance[on, off] + _nodes[off].DistanceTo(fall);
                    if (road < best) { best = road; bestFrom = on; bestTo = off; }
                }
            // If no pair of joints connects, the walk goes straight from rise to fall.
            if (best < float.MaxValue)
            {
                int node = bestFrom;
                way.Add(_nodes[node]);
                // Follows first hops toward bestTo. The 512 cap bounds the loop whatever _next
                // holds.
                for (int guard = 0; node != bestTo && guard < 512; guard++)
                {
                    node = _next[node, bestTo];
                    // -1 marks a node with no path to bestTo.
                    if (node < 0) break;
                    way.Add(_nodes[node]);
                }
            }
        }
        way.Add(fall); way.Add(to);
        return way;
    }
}

/// <summary>
/// A route flattened into straight legs a walker can walk one distance along at a time.
/// </summary>
public sealed class Walk
{
    public readonly List<Vector3> Points;
    public readonly float Length;
    private readonly float[] _at;

    public Walk(List<Vector3> points)
    {
        // _at[i] is the distance walked from the first point to point i. For points (0,0,0),
        // (3,0,4) and (3,0,10), _at is 0, 5, 11 and Length is 11. At least one point is needed,
        // because Length reads the last entry.
        Points = points; _at = new float[points.Count];
        for (int i = 1; i < points.Count; i++)
            _at[i] = _at[i - 1] + Vector3.Distance(points[i - 1].Flat(), points[i].Flat());
        Length = _at[points.Count - 1];
    }

    /// <summary>The point <paramref name="distance"/> metres along, and the way to face there.</summary>
    public Vector3 PointAt(float distance, out Vector3 heading)
    {
        // A single point faces forward. The heading is not normalised.
        heading = Points.Count > 1 ? (Points[1] - Points[0]).Flat() : Vector3.forward;
        if (Points.Count < 2 || Length < 0.001f) return Points[0];
        distance = Mathf.Clamp(distance, 0, Length);
        int i = 1;
        while (i < Points.Count - 1 && _at[i] < distance) i++;
        float span = _at[i] - _at[i - 1];
        heading = (Points[i] - Points[i - 1]).Flat();
        // A zero-length leg returns its end point rather than dividing by zero.
        if (span <= 0.0001f) return Points[i];
        // With _at 0, 5, 11 and distance 8, the leg is i = 2 and t = (8 - 5) / 6 = 0.5, the middle
        // of the second leg.
        float t = (distance - _at[i - 1]) / span;
        return Vector3.Lerp(Points[i - 1], Points[i], t);
    }
}
