/*
 * Builds a fixed set of flocks once and then, each frame, places every bird on a circle around its
 * drifting flock centre and sends all of them to one instanced batch. The constructor adds one
 * flock per town, three flocks scattered around the middle of the land, and two larger, higher
 * flocks on a 900-unit ring around that middle. Draw clears the batch before its night check, so
 * no birds from the previous frame are left in it after dark.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatGame.Client.View;

/// <summary>A handful of flocks circling the towns and, taller, over the whole map.</summary>
public sealed class Birds
{
    readonly Land3D _land;
    readonly Batch _batch = new(Art.BirdMesh, Art.Bird);
    readonly List<Flock> _flocks = new();

    public Birds(Land3D land, IEnumerable<Vector3> towns)
    {
        _land = land;
        // A fixed seed gives the same flocks on every run.
        var rng = new System.Random(11);

        float Range(float from, float to) => Mathf.Lerp(from, to, (float)rng.NextDouble());

        foreach (var town in towns)
        {
            _flocks.Add(new Flock
            {
                Home = town + new Vector3(Range(-120, 120), 0, Range(-120, 120)),
                Radius = Range(50, 90), Wander = 160, Speed = Range(11, 14),
                Height = Range(35, 60), Phase = Range(0, 100),
                Scale = 1.3f, Size = 7 + rng.Next(6),
            });
        }
        // The midpoint of the land's bounds anchors the map-wide and high flocks.
        var centre = (land.Min + land.Max) / 2;
        for (int i = 0; i < 3; ++i)
            _flocks.Add(new Flock
            {
                Home = centre + new Vector3(Range(-700, 700), 0, Range(-600, 600)),
                Radius = Range(60, 110), Wander = 300, Speed = Range(12, 15),
                Height = Range(40, 80), Phase = Range(0, 100),
                Scale = 1.3f, Size = 5 + rng.Next(8),
            });
        // A few tall flocks high above.
        for (int i = 0; i < 2; ++i)
        {
            float angle = Range(0, Mathf.PI * 2);
            _flocks.Add(new Flock
            {
                Home = centre + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 900f,
                Radius = Range(120, 180), Wander = 200, Speed = Range(9, 11),
                Height = Range(110, 160), Phase = Range(0, 100),
                Scale = 2.2f, Size = 2,
            });
        }
    }

    public void Draw(float time)
    {
        _batch.Matrices.Clear();
        // Birds have gone to roost by night.
        if (Atmosphere.Lamps > 0.6f) return;

        foreach (var f in _flocks)
        {
            // The centre wanders up to Wander from Home on each axis, with different slow
            // frequencies so the path does not retrace a simple loop.
            var centre = f.Home + new Vector3(Mathf.Sin(time * 0.013f + f.Phase) * f.Wander, 0,
                                              Mathf.Cos(time * 0.011f + f.Phase * 1.7f) * f.Wander);
            // Ground is sampled once per flock at Home, and the per-bird check below lifts birds
            // over higher terrain.
            float ground = _land.Height(f.Home.x, f.Home.z);

            for (int i = 0; i < f.Size; ++i)
            {
                // i % 4 spreads birds over four rings at 0.75, 0.83, 0.91 and 0.99 of Radius.
                float radius = f.Radius * (0.75f + 0.08f * (i % 4));
                // Dividing by radius keeps linear speed at Speed on every ring; with Speed 12 and
                // radius 60 a bird turns 0.2 radians per second, and each bird trails the previous
                // one by 0.22 radians.
                float angle = time * f.Speed / radius + f.Phase + i * 0.22f;

                var offset = new Vector3(Mathf.Cos(angle) * radius,
                    f.Height + Mathf.Sin(time * 0.7f + i) * 3f + (i % 3) * 2.5f,
                    Mathf.Sin(angle) * radius);

                var position = centre + offset;
                // Keep well clear of any hill under the flight path.
                position.y = Mathf.Max(ground + offset.y, _land.Height(position.x, position.z) + 20f);

                // The tangent of the circle, in the direction the angle increases, so birds face
                // where they fly.
                var heading = new Vector3(-Mathf.Sin(angle), 0, Mathf.Cos(angle));
                // A 14-degree roll banks the bird into the turn.
                var rotation = Quaternion.LookRotation(heading, Vector3.up) * Quaternion.Euler(0, 0, 14);

                // Multiples of 0.618034 spread each bird's wing value across 0..1, stretching its
                // height scale between 1 and 2 times.
                float wing = (i * 0.618034f + f.Phase) % 1f;
                _batch.Add(position, rotation, new Vector3(f.Scale, f.Scale * (1f + wing), f.Scale));
            }
        }
        _batch.Draw(Camera.main);
    }

    /// <summary>
    /// One flock's settings, fixed after construction.
    /// </summary>
    sealed class Flock
    {
        public Vector3 Home;
        public float Radius, Wander, Speed, Height, Phase, Scale;
        public int Size;
    }
}
