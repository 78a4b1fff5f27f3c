using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheGreatGame.Client.View
{
    /// <summary>
    /// The whole land, sampled.
    ///
    /// One height field, sampled from a few octaves of noise, with every town
    /// set on a terrace, mountains rising in a ring around the settled land,
    /// a lake dug beside a lakeside town and a river running to it. One
    /// surface for rendering, collision and the pick ray.
    /// </summary>
    public sealed class Land3D
    {
        /// <summary>Sim units to world units.</summary>
        public const float Scale = 20f;

        public const float WaterLevel = 0f;

        // Towns sit on a terrace a few units above the surrounding plain, so
        // the land reads as ground a town was put on rather than a house
        // dropped into a valley.
        const float TownRadius = 230f;
        const float TownBlend = 120f;
        const float TownGround = 3f;

        // The river's course, from a spring beside a river town to the lake
        // of a lakeside town.
        public IReadOnlyList<Vector2> River => _river;
        readonly List<Vector2> _river = new List<Vector2>();

        const float Margin = 1800f;
        const float Cell = 12f;

        readonly List<(Vector3 centre, bool river, bool lake)> _towns = new List<(Vector3, bool, bool)>();

        readonly Vector2 _middle;
        readonly float _ringRadius;
        public readonly Vector3 Min, Max;
        readonly int _nx, _nz;
        readonly float[] _heights;

        public Land3D(Sim.World world)
        {
            // The bounds start inverted, so the first town sets both corners and every later town
            // widens them.
            var lo = new Vector3(float.MaxValue, 0, float.MaxValue);
            var hi = new Vector3(float.MinValue, 0, float.MinValue);
            foreach (var s in world.Settlements)
            {
                var c = Center(s);
                _towns.Add((c, s.Land.Has(Sim.Economy.Resource.Fish), s.Land.Has(Sim.Economy.Resource.Fish)));
                lo = Vector3.Min(lo, c);
                hi = Vector3.Max(hi, c);
            }

            // The ring is centred on the towns' bounding box and reaches 750 past half its wider
            // side. Towns spanning 3000 by 2000 give a radius of 2250.
            _middle = new Vector2((lo.x + hi.x) / 2, (lo.z + hi.z) / 2);
            _ringRadius = Mathf.Max(hi.x - lo.x, hi.z - lo.z) / 2 + 750;

            // The band of mountains reaches full height 700 past the ring, which is 1450 past the
            // box on its wider side. That still lies inside the 1800 margin.
            Min = lo - new Vector3(Margin, 0, Margin);
            Max = hi + new Vector3(Margin, 0, Margin);

            // The river must be planned before the grid is sampled, because Compute reads _river
            // to cut the channel.
            PlanRiver();

            // The +1 makes the last sample land on or past Max. A span of 6000 gives 501 samples,
            // 12 apart.
            _nx = Mathf.CeilToInt((Max.x - Min.x) / Cell) + 1;
            _nz = Mathf.CeilToInt((Max.z - Min.z) / Cell) + 1;
            _heights = new float[_nx * _nz];

            for (int z = 0; z < _nz; z++)
                for (int x = 0; x < _nx; x++)
                    _heights[z * _nx + x] = Compute(Min.x + x * Cell, Min.z + z * Cell);
        }

        public static Vector3 Center(Sim.Settlement s) => new Vector3(s.X * Scale, 0, s.Y * Scale);

        /// <summary>
        /// This one offset places both the river's end and the dug basin, so the two always meet.
        /// </summary>
        public static Vector3 LakeOf(Vector3 town) => town + new Vector3(-380, 0, -300);

        void PlanRiver()
        {
            // One course from a spring beside the river town to the lake of
            // the lakeside town. Without both there is no river.
            Vector3? a = null, b = null;
            foreach (var (center, river, lake) in _towns)
            {
                // If several towns qualify, the last one in settlement order sets each end.
                if (river) a = center + new Vector3(420, 0, -520);
                if (lake) b = LakeOf(center);
            }
            if (a == null || b == null) return;

            var from = new Vector2(a.Value.x, a.Value.z);
            var to = new Vector2(b.Value.x, b.Value.z);
            var perp = Vector2.Perpendicular((to - from).normalized);
            const int segments = 64;

            for (int i = 0; i <= segments; i++)
            {
                float u = i / (float)segments;
                // A band, not a straight line: two sines keep it meandering,
                // and the sway fades to nothing at both ends.
                float sway = Mathf.Sin(u * 9f) * 70f + Mathf.Sin(u * 23f + 1.3f) * 25f;
                _river.Add(Vector2.Lerp(from, to, u) + perp * sway * Mathf.Sin(u * Mathf.PI));
            }

            // Push the course clear of every town, then smooth it, and repeat.
            // The last pass ends on a push, so smoothing cannot lay the river
            // back through a town.
            for (int pass = 0; pass < 12; pass++)
            {
                // The end points 0 and segments are never moved, so the course still starts at the
                // spring and ends in the lake.
                for (int i = 1; i < segments; i++)
                {
                    foreach (var (center, _, _) in _towns)
                    {
                        var c = new Vector2(center.x, center.z);
                        var off = _river[i] - c;
                        if (off.magnitude >= RiverClearance) continue;
                        // A point sitting almost on a town centre has no direction of its own, so
                        // it is pushed along the course's perpendicular instead.
                        _river[i] = c + (off.sqrMagnitude > 1f ? off.normalized : perp) * RiverClearance;
                    }
                }
                if (pass == 11) break;
                // Each inner point moves halfway to the mean of its neighbours. The update is in
                // place, so each point sees its already smoothed predecessor.
                for (int i = 1; i < segments; i++)
                    _river[i] = Vector2.Lerp(_river[i], (_river[i - 1] + _river[i + 1]) / 2f, 0.5f);
            }
        }

        const float LakeRadius = 210f;
        const float RiverClearance = 400f;

        /// <summary>Ridged fbm: the dark branching shape mountain ranges have.</summary>
        static float Ridged(float x, float z)
        {
            // Amplitudes 0.55, 0.275, 0.1375 and 0.06875 keep the sum near 0 to 1.03. The
            // per-octave offsets keep the octaves from lining up.
            float sum = 0f, amp = 0.55f, freq = 0.0028f;
            for (int o = 0; o < 4; o++)
            {
                float n = 1f - Mathf.Abs(Mathf.PerlinNoise(x * freq + 11.3f * o, z * freq + 7.1f * o) * 2f - 1f);
                sum += n * n * amp;
                amp *= 0.5f;
                freq *= 2.1f;
            }
            return sum;
        }

        float Compute(float x, float z)
        {
            var p = new Vector2(x, z);

            // This is the base plain: three octaves on a floor of 2, reaching about 16.2 at most.
            float h = 9f * Mathf.PerlinNoise(x * 0.0022f + 13.1f, z * 0.0022f + 7.7f)
                    + 4f * Mathf.PerlinNoise(x * 0.009f + 3.3f, z * 0.009f + 1.9f)
                    + 1.2f * Mathf.PerlinNoise(x * 0.04f, z * 0.04f)
                    + 2f;

            // Mountains rise in a ring around the settled land, clear of every
            // town, their height varied by a slow noise.
            float d = (p - _middle).magnitude;
            // The band is 0 inside ringRadius - 350 and at full height from ringRadius + 700.
            float band = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(_ringRadius - 350f, _ringRadius + 700f, d));
            float mass = 0.3f + Mathf.PerlinNoise(x * 0.0011f + 40.2f, z * 0.0011f + 9.6f);
            h += band * (30f + 340f * mass * Ridged(x, z));

            float terrace = 0f;

            foreach (var (center, river, lake) in _towns)
            {
                var town = new Vector2(center.x, center.z);
                float d2 = (p - town).magnitude;

                // A ridge rises behind a river town and a lake is dug beside a
                // lakeside town; the terrace laid afterwards flattens the
                // town's own ground over both.
                if (river)
                {
                    var ridgeC = town + new Vector2(380, -380);
                    float ridge = Mathf.Clamp01(1f - (p - ridgeC).magnitude / 520f);
                    h += ridge * ridge * (60f + 200f * Ridged(x + 500f, z));
                }
                if (lake)
                {
                    var lc = LakeOf(center);
                    float lt = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(1.25f -
                        (p - new Vector2(lc.x, lc.z)).magnitude / LakeRadius));
                    // The lake floor is 16 below water. It is flat within 52.5 of the lake centre
                    // (0.25 of LakeRadius) and untouched beyond 262.5.
                    h = Mathf.Lerp(h, WaterLevel - 16f, lt);
                }

                // The terrace is 1 within 230 of a town and fades to 0 at 350. Taking the maximum
                // keeps overlapping towns from adding up.
                terrace = Mathf.Max(terrace, Mathf.Clamp01(1f - (d2 - TownRadius) / TownBlend));
            }

            // The terrace is laid after the ring, ridges and lakes but before the river, so only
            // the river is cut into a town's ground.
            h = Mathf.Lerp(h, TownGround, terrace);

            if (_river.Count > 1)
            {
                float dist = float.MaxValue;
                for (int s = 1; s < _river.Count; s++)
                    dist = Mathf.Min(dist, SegmentDistance(p, _river[s - 1], _river[s]));

                float basin = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(8f, 34f, dist));
                float bank = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(30f, 90f, dist));
                // The bank only ever lowers ground, to at most 2.5 above water and by at most 80%.
                // The basin then pulls toward 3 below water within 8 of the course, fading out by
                // 34.
                h = Mathf.Lerp(h, Mathf.Min(h, WaterLevel + 2.5f), bank * 0.8f);
                h = Mathf.Lerp(h, WaterLevel - 3f, basin);
            }

            return h;
        }

        static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // The floor on the squared length keeps a zero-length segment from dividing by zero.
            float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 0.001f));
            return (p - a - ab * u).magnitude;
        }

        /// <summary>Anywhere on the polity, bilinear between the sampled grid.</summary>
        public float Height(float x, float z)
        {
            // The clamp to n - 1.001 keeps u0 + 1 a valid column. Points off the grid take the
            // height of its edge.
            float u = Mathf.Clamp((x - Min.x) / Cell, 0, _nx - 1.001f);
            float v = Mathf.Clamp((z - Min.z) / Cell, 0, _nz - 1.001f);
            int u0 = (int)u, v0 = (int)v;
            float tu = u - u0, tv = v - v0;
            float a = _heights[v0 * _nx + u0], b = _heights[v0 * _nx + u0 + 1];
            float c = _heights[(v0 + 1) * _nx + u0], d = _heights[(v0 + 1) * _nx + u0 + 1];
            return Mathf.Lerp(Mathf.Lerp(a, b, tu), Mathf.Lerp(c, d, tu), tv);
        }

        public Vector3 OnGround(Vector3 p) => new Vector3(p.x, Height(p.x, p.z), p.z);

        /// <summary>
        /// March the ray through the height field, then walk into the crossing.
        /// </summary>
        public bool Raycast(Ray ray, out Vector3 hit, float reach = 8000)
        {
            hit = default;
            const float step = 3f;
            for (float t = step; t <= reach; t += step)
            {
                var p = ray.GetPoint(t);
                if (p.y > Height(p.x, p.z)) continue;

                float lo = t - step, hi = t;
                // Twelve halvings narrow the 3-unit bracket to about 0.0007.
                for (int i = 0; i < 12; i++)
                {
                    float m = (lo + hi) / 2;
                    var q = ray.GetPoint(m);
                    if (q.y <= Height(q.x, q.z)) hi = m; else lo = m;
                }
                // The hit is snapped onto the height surface, so it lies exactly on the ground.
                hit = OnGround(ray.GetPoint(hi));
                return true;
            }
            return false;
        }

        public GameObject Build(Transform parent)
        {
            var verts = new Vector3[_nx * _nz];
            for (int z = 0; z < _nz; z++)
                for (int x = 0; x < _nx; x++)
                    verts[z * _nx + x] = new Vector3(Min.x + x * Cell, _heights[z * _nx + x], Min.z + z * Cell);

            var tris = new int[(_nx - 1) * (_nz - 1) * 6];
            int t = 0;
            for (int z = 0; z < _nz - 1; z++)
                for (int x = 0; x < _nx - 1; x++)
                {
                    int i = z * _nx + x;
                    // There are two triangles per cell, wound clockwise seen from above, so with
                    // Unity's front faces they face up.
                    tris[t++] = i; tris[t++] = i + _nx; tris[t++] = i + 1;
                    tris[t++] = i + 1; tris[t++] = i + _nx; tris[t++] = i + _nx + 1;
                }

            // 32-bit indices: the grid holds far more than 65k vertices.
            var mesh = new Mesh { name = "Region", indexFormat = IndexFormat.UInt32, vertices = verts, triangles = tris };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var ground = new GameObject("Ground");
            ground.transform.SetParent(parent, false);
            ground.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mat = new Material(Resources.Load<Shader>("Shaders/Terrain"));
            var art = ArtSet.Current;
            if (art != null && art.Grass != null)
            {
                mat.SetTexture("_GrassTex", art.Grass);
                mat.SetTexture("_EarthTex", art.Earth != null ? art.Earth : art.Grass);
                mat.SetTexture("_CliffTex", art.Cliff != null ? art.Cliff : art.Earth != null ? art.Earth : art.Grass);
                mat.SetFloat("_Textured", 1f);
            }
            ground.AddComponent<MeshRenderer>().sharedMaterial = mat;
            ground.AddComponent<MeshCollider>().sharedMesh = mesh;

            var sea = GameObject.CreatePrimitive(PrimitiveType.Plane);
            sea.name = "Water";
            // The water has no collider, so the ground mesh is the only surface here that
            // collides.
            Object.Destroy(sea.GetComponent<Collider>());
            sea.transform.SetParent(parent, false);
            sea.transform.position = new Vector3((Min.x + Max.x) / 2, WaterLevel, (Min.z + Max.z) / 2);
            // Unity's plane primitive is 10 units across, so dividing by 10 makes it cover the
            // whole grid.
            sea.transform.localScale = new Vector3((Max.x - Min.x) / 10f, 1f, (Max.z - Min.z) / 10f);
            var wmr = sea.GetComponent<MeshRenderer>();
            wmr.sharedMaterial = new Material(Resources.Load<Shader>("Shaders/Water"));
            wmr.shadowCastingMode = ShadowCastingMode.Off;
            Shader.SetGlobalFloat("_WaterLevel", WaterLevel);

            return ground;
        }
    }
}
