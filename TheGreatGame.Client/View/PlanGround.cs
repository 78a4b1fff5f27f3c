using TheGreatGame.Sim;
using UnityEngine;

namespace TheGreatGame.Client.View;

/// <summary>
/// The ground learns the plan: each town's roads, square, camp and plots are painted into one
/// slice of a mask array, which the terrain shader reads as a global texture. One mask per plan,
/// repainted only when that plan changes.
/// </summary>
public sealed class PlanGround : System.IDisposable
{
    /// <summary>512 texels across 640 metres of ground.</summary>
    public const int Size = 512; public const float Span = 640f;
    private static readonly int Masks = Shader.PropertyToID("_PlanMasks");
    private static readonly int SpanId = Shader.PropertyToID("_PlanSpan");

    private readonly Texture2DArray _masks;
    private readonly int[] _painted;
    private readonly byte[] _pixels = new byte[Size * Size * 4];

    public PlanGround(int towns)
    {
        // At least one slice, so the array exists even with no towns.
        _masks = new Texture2DArray(Size, Size, Mathf.Max(1, towns), TextureFormat.RGBA32, false, true)
        {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "Town plans",
        };
        _painted = new int[Mathf.Max(1, towns)];
        // -1 marks a slice as never painted, so the first Update paints every slice whose plan
        // version differs from -1.
        for (int i = 0; i < _painted.Length; i++) _painted[i] = -1;
    }

    public void Dispose() => Object.Destroy(_masks);

    public void Update(System.Collections.Generic.IReadOnlyList<TownLayout> towns)
    {
        bool dirty = false;
        // Towns beyond the number of slices are never painted.
        for (int slice = 0; slice < towns.Count && slice < _painted.Length; slice++)
        {
            if (_painted[slice] == towns[slice].Plan.Version) continue;
            _painted[slice] = towns[slice].Plan.Version;
            Paint(slice, towns[slice]); dirty = true;
        }
        // The mask belongs to the plan, not the terrain, so it is re-uploaded only when the
        // plan actually changed.
        if (dirty) _masks.Apply(false);
        // The globals are bound on every call, not only after a repaint.
        Shader.SetGlobalTexture(Masks, _masks);
        Shader.SetGlobalFloat(SpanId, Span);
    }

    /// <summary>
    /// Red is the roads, the keep and the market, green is the camp and the built plots, blue is
    /// the outline of free plots. Each channel only ever brightens, so overlaying a road does not
    /// erase the ground beneath it.
    /// </summary>
    private void Paint(int slice, TownLayout town)
    {
        // The slice is cleared first, because Put only ever brightens.
        System.Array.Clear(_pixels, 0, _pixels.Length);
        var plan = town.Plan;
        Disc(new Sim.Spot(0, 0), 26, 0);                                               // the keep
        Rect(TownPlan.Market, new Sim.Spot(1, 0), 23, 24, 0, 1.0f, 1.5f);              // the market
        Disc(TownPlan.Camp, 22.4f, 1);                                                 // the camp

        foreach (var road in plan.Roads)
            for (int i = 1; i < road.Points.Count; i++)
                Segment(road.Points[i - 1], road.Points[i], road.Width / 2);

        foreach (var block in plan.Blocks)
            foreach (var plot in block.Plots)
            {
                float half = plot.Size / 2;
                // Free plots get only an outline, inset by 0.6.
                if (plot.IsFree) { Outline(plot.At, block.Along, half - 0.6f); continue; }
                Rect(plot.At, block.Along, half - 1, half - 1,
                    1, plot.Kind == BlockKind.Fields ? 0.55f : 0.8f, 2.0f);
            }

        _masks.SetPixelData(_pixels, 0, slice);
    }

    /// <summary>
    /// The texture is centred on the town origin. Pixel 0 covers -320, pixel 256 starts at 0, and
    /// one texel is 1.25 metres.
    /// </summary>
    private int Pixel(float metres) => Mathf.FloorToInt((metres / Span + 0.5f) * Size);
    /// <summary>
    /// This returns the texel centre. Pixel 0 maps to -319.375.
    /// </summary>
    private float Metres(int pixel) => ((pixel + 0.5f) / Size - 0.5f) * Span;

    private void Put(int x, int y, int channel, float value)
    {
        int i = (y * Size + x) * 4 + channel;
        byte v = (byte)Mathf.Clamp(Mathf.RoundToInt(value * 255), 0, 255);
        if (v > _pixels[i]) _pixels[i] = v;  // bright always wins, so shading cannot darken a road
    }

    private void Bounds(Sim.Spot min, Sim.Spot max, System.Action<int, int, Sim.Spot> each)
    {
        // The box is clamped to the texture, so shapes past its edge are clipped.
        int x0 = Mathf.Max(0, Pixel(min.X)), x1 = Mathf.Min(Size - 1, Pixel(max.X));
        int z0 = Mathf.Max(0, Pixel(min.Z)), z1 = Mathf.Min(Size - 1, Pixel(max.Z));
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
                each(x, z, new Sim.Spot(Metres(x), Metres(z)));
    }

    private void Segment(Sim.Spot a, Sim.Spot b, float half)
    {
        // Reaching 2 past half leaves room for the 0.8 soft edge.
        float reach = half + 2;
        Bounds(new Sim.Spot(Mathf.Min(a.X, b.X) - reach, Mathf.Min(a.Z, b.Z) - reach),
               new Sim.Spot(Mathf.Max(a.X, b.X) + reach, Mathf.Max(a.Z, b.Z) + reach),
               (x, y, p) =>
               {
                   float d = p.DistanceToSegment(a, b, out _);
                   // Full strength within half - 0.8, nothing beyond half + 0.8.
                   Put(x, y, 0, 1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(half - 0.8f, half + 0.8f, d)));
               });
    }

    private void Disc(Sim.Spot c, float r, int channel)
    {
        // The margin of 3 matches the soft edge of 3 on either side of r.
        Bounds(new Sim.Spot(c.X - r - 3, c.Z - r - 3), new Sim.Spot(c.X + r + 3, c.Z + r + 3),
            (x, y, p) => Put(x, y, channel, 1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(r - 3, r + 3, p.DistanceTo(c)))));
    }

    private void Rect(Sim.Spot c, Sim.Spot along, float halfLength, float halfWidth, int channel, float value, float soft)
    {
        var across = new Sim.Spot(-along.Z, along.X);
        // The half-diagonal plus the softness covers the rectangle at any rotation of along.
        float reach = Mathf.Sqrt(halfLength * halfLength + halfWidth * halfWidth) + soft;
        Bounds(new Sim.Spot(c.X - reach, c.Z - reach), new Sim.Spot(c.X + reach, c.Z + reach),
            (x, y, p) =>
            {
                var d = p - c;
                float u = Mathf.Abs(d.Dot(along)) - halfLength;
                float v = Mathf.Abs(d.Dot(across)) - halfWidth;
                float edge = Mathf.Max(u, v);  // square corners, not rounded
                Put(x, y, channel, value * (1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-soft, soft, edge))));
            });
    }

    private void Outline(Sim.Spot c, Sim.Spot along, float half)
    {
        var across = new Sim.Spot(-along.Z, along.X);
        // 1.5 times half covers the square's diagonal, about 1.41 times half, plus the fading
        // line.
        float reach = half * 1.5f + 2;
        Bounds(new Sim.Spot(c.X - reach, c.Z - reach), new Sim.Spot(c.X + reach, c.Z + reach),
            (x, y, p) =>
            {
                var d = p - c;
                float edge = Mathf.Max(Mathf.Abs(d.Dot(along)), Mathf.Abs(d.Dot(across)));
                // The line is full within 0.3 of the square's edge and fades out by 1.0.
                Put(x, y, 2, 1 - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 1f, Mathf.Abs(edge - half))));
            });
    }
}
