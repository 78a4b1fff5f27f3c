using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatGame.Client.View;

/// <summary>
/// Grass clumps carpeting the country around the camera. Placement is a deterministic hash of a
/// fixed world grid, not random, so the turf is always the same and reveals itself as the camera moves.
/// </summary>
public sealed class Grass
{
    const float Radius = 120, Step = 1.9f, MaxCameraHeight = 150;

    readonly Land3D _land;
    readonly Func<float, float, bool> _occupied;
    readonly BatchSet _batch = new(shadows: false);
    readonly List<Model> _clumps;
    /// <summary>
    /// Starting at MaxValue makes the first distance test fail, so the first Draw always fills.
    /// </summary>
    Vector3 _filledAround = new(float.MaxValue, 0, float.MaxValue);

    public Grass(Land3D land, List<Model> clumps, Func<float, float, bool> occupied)
    {
        _land = land;
        _clumps = clumps;
        _occupied = occupied;
    }

    public void Draw(Camera camera)
    {
        if (camera == null || _clumps.Count == 0) return;
        var p = camera.transform.position;

        float ground = _land.Height(p.x, p.z);
        // More than 150 units above the ground, no grass is drawn.
        if (p.y - ground > MaxCameraHeight) return;

        var f = camera.transform.forward;
        // Grass centres half a radius ahead of where the camera looks; looking straight down, the
        // flat vector is zero and the focus is the camera.
        var focus = p + new Vector3(f.x, 0, f.z).normalized * Radius * 0.5f;

        // Refill only after the focus moves 15 units (15² = 225), not every frame.
        if ((focus - _filledAround).sqrMagnitude > 225)
            Fill(focus);

        _batch.Draw(camera);
    }

    void Fill(Vector3 focus)
    {
        _filledAround = focus;
        _batch.Clear();

        // About 127 × 127 cells, roughly 16,000, are tested per refill.
        int x0 = Mathf.FloorToInt((focus.x - Radius) / Step), x1 = Mathf.CeilToInt((focus.x + Radius) / Step);
        int z0 = Mathf.FloorToInt((focus.z - Radius) / Step), z1 = Mathf.CeilToInt((focus.z + Radius) / Step);

        for (int cx = x0; cx <= x1; cx++)
        for (int cz = z0; cz <= z1; cz++)
        {
            // Bits 0–7 decide presence, 8–23 give position jitter, 4–11 scale, 12–19 turn, and
            // 24–31 choose the model.
            uint h = Hash(cx, cz);
            // About three grid cells in four get a clump.
            if ((h & 255) < 60) continue;

            // Jitter moves the clump up to one full Step inside its cell, hiding the grid.
            float x = (cx + Unit(h >> 8)) * Step, z = (cz + Unit(h >> 16)) * Step;
            float dx = x - focus.x, dz = z - focus.z, d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d > Radius) continue;

            // Dry land only: not under the sea, not high on a crag, not where something else stands.
            float y = _land.Height(x, z);
            if (y < 1.5f || y > 60 || _occupied(x, z)) continue;
            // A level patch only, so a clump does not draw up through one side of a slope.
            if (Mathf.Abs(_land.Height(x + 2, z) - y) + Mathf.Abs(_land.Height(x, z + 2) - y) > 1.6f) continue;

            // Thinner towards the 120-unit edge, so the turf meets the bare wash rather than ending in a wall of bushes.
            float scale = (0.9f + 0.7f * Unit(h >> 4)) * Mathf.SmoothStep(0, 1, (Radius - d) / 25);
            // Scale reaches zero at the edge; anything under 0.05 is skipped rather than drawn.
            if (scale < 0.05f) continue;

            var clump = _clumps[(int)(h >> 24) % _clumps.Count];
            // Sunk slightly, so no gap shows under the clump.
            _batch.Add(clump, Matrix4x4.TRS(new Vector3(x, y - 0.05f, z),
                Quaternion.Euler(0, Unit(h >> 12) * 360, 0), Vector3.one * scale));
        }
    }

    /// <summary>The grid cell's hash, so a clump's place is fixed rather than re-rolled per draw.</summary>
    static uint Hash(int x, int z)
    {
        // Relies on wrapping int multiplication, so it must not run in a checked context; >>>
        // shifts in zeros.
        int h = x * 374761393 + z * 668265263;
        h = (h ^ (h >>> 13)) * 1274126177;
        return (uint)(h ^ (h >>> 16));
    }

    /// <summary>A byte of the hash as a 0..1 fraction, for jitter and scale and orientation.</summary>
    static float Unit(uint bits) => (bits & 255) / 255f;
}
