using System.Collections.Generic;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Content;
using UnityEngine;

namespace TheGreatGame.Client.View;

/// <summary>
/// Where a town's things stand, in terrain-relative metres: the keep on the crown, the market a
/// few walks from it, the camp beside it. Places live inside the <see cref="TownPlan"/> the city
/// drew, and this keeps only the detail the simulation has no business knowing: which model
/// stands on which bit of it.
/// </summary>
public sealed class TownLayout
{
    public readonly Settlement Settlement;
    public readonly Vector3 Center;

    /// <summary>The keep stands where everything else is measured from.</summary>
    public Vector3 Keep => Center;
    public Vector3 Market => At(TownPlan.Market);
    public Vector3 Camp => At(TownPlan.Camp);
    public TownPlan Plan => Settlement.Plan;

    // Buildings the plan has no plot for take a spot on a ring outside the town once, and keep
    // it until they are forgotten.
    private readonly List<Vector3> _free = new();
    private readonly Dictionary<object, Vector3> _taken = new();

    public TownLayout(Settlement settlement, Vector3 center)
    {
        Settlement = settlement; Center = center;
        // Spare spots form a 36 m grid kept where 295 ≤ r ≤ 355 about the keep. For example, (329,
        // 5) sits at r ≈ 329.
        const float ring = 295;
        for (float x = -ring - 60; x <= ring + 60; x += 36)
            for (float z = -ring - 60; z <= ring + 60; z += 36)
            {
                float r = Mathf.Sqrt(x * x + z * z);
                if (r >= ring && r <= ring + 60)
                    _free.Add(center + new Vector3(x, 0, z));
            }
        // Handed out in order round the ring, by azimuth about the keep.
        _free.Sort((a, b) => Mathf.Atan2(a.z - center.z, a.x - center.x)
                  .CompareTo(Mathf.Atan2(b.z - center.z, b.x - center.x)));
    }

    public Vector3 At(Spot p) => Center + new Vector3(p.X, 0, p.Z);
    public Spot SpotOf(Vector3 world) => new(world.x - Center.x, world.z - Center.z);

    public Vector3 PlotOf(object building, BuildingDef def)
    {
        // A plan plot wins. A ring spot the building already took stays held until Forget.
        var plot = Plan.PlotOf(building);
        if (plot != null) return At(plot.At);
        // Keyed by the building object itself, so a building gets back the spot it took.
        if (_taken.TryGetValue(building, out var spot)) return spot;
        // Once the ring is used up, every further building shares one spot 310 m along +z.
        spot = _free.Count > 0 ? _free[0] : Center + new Vector3(0, 0, 310);
        if (_free.Count > 0) _free.RemoveAt(0);
        _taken[building] = spot;
        return spot;
    }

    /// <summary>A building's orientation: its plot's facing, or a quarter turn picked by its seed.</summary>
    public Quaternion TurnOf(object building, int seed)
    {
        var plot = Plan.PlotOf(building);
        // Seed 3 gives 159 % 4 = 3, so 270°. A negative seed gives a negative remainder and turns
        // the other way.
        if (plot == null) return Quaternion.Euler(0, seed * 53 % 4 * 90, 0);
        return Facing(plot);
    }

    /// <summary>
    /// A building faces the way its plot was laid, which is what makes a row of houses read as
    /// a street at all.
    /// </summary>
    public static Quaternion Facing(Plot plot)
        => Quaternion.LookRotation(new Vector3(plot.Facing.X, 0, plot.Facing.Z));

    /// <summary>
    /// Where a walker stands to use this building: the gate of its plot, or the building's own
    /// spot when it has no plot.
    /// </summary>
    public Vector3 GateOf(object building, BuildingDef def)
    {
        var plot = Plan.PlotOf(building);
        // This may hand out a ring spot as a side effect.
        if (plot == null) return PlotOf(building, def);
        return At(plot.Gate);
    }

    /// <summary>Spots of buildings that are gone go back to the pool.</summary>
    public void Forget(HashSet<object> alive)
    {
        // Keys are collected first because the dictionary can't change while it is being
        // enumerated.
        var gone = new List<object>();
        foreach (var kv in _taken)
            if (!alive.Contains(kv.Key)) gone.Add(kv.Key);
        // Freed spots go to the front, so they are reused before the rest of the ring.
        foreach (var key in gone) { _free.Insert(0, _taken[key]); _taken.Remove(key); }
    }
}
