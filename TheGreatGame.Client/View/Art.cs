/*
 * Builds and caches the meshes and materials the view draws with, handing back the same instance
 * for repeated requests. Lit materials are keyed by colour, plain foliage by colour and base
 * height, and converted foliage by source material, mesh and tint. The glow, smoke and bird
 * materials and every primitive mesh are made on first access and then kept in static fields.
 * Every shader-based material comes from Effect, which loads a shader from Resources and turns on
 * GPU instancing. Imported foliage is converted by probing several property names on the source.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatGame.Client.View
{
    /// <summary>
    /// Meshes and materials, built once and shared. Materials are instanced, so a whole
    /// village draws in a handful of calls.
    /// </summary>
    public static class Art
    {
        /// <summary>
        /// Keyed by exact Color value, so two colours that differ in the last float digit get
        /// separate materials.
        /// </summary>
        static readonly Dictionary<Color, Material> Materials = new Dictionary<Color, Material>();
        static readonly Dictionary<(Color, float), Material> FoliageMaterials = new Dictionary<(Color, float), Material>();
        /// <summary>
        /// Found on the first Mat call that misses the cache, then reused by every later one.
        /// </summary>
        static Shader _lit;

        public static Material Mat(Color color)
        {
            if (Materials.TryGetValue(color, out var found)) return found;
            // A mostly matte body, so neighbouring parts don't each catch the light alone.
            if (_lit == null) _lit = Shader.Find("Universal Render Pipeline/Lit");
            // Colour is written both through Material.color and as _BaseColor, the property URP
            // Lit reads.
            var material = new Material(_lit) { color = color, enableInstancing = true };
            material.SetColor("_BaseColor", color);
            material.SetFloat("_Smoothness", 0.15f);
            Materials[color] = material;
            return material;
        }

        /// <summary>
        /// Converted foliage materials, one per source material, mesh and tint.
        /// </summary>
        static readonly Dictionary<(Material, Mesh, Color), Material> VendorFoliage =
            new Dictionary<(Material, Mesh, Color), Material>();

        /// <summary>A swaying foliage material made from an imported one: its texture, leaf mask, cutoff, culling and tint, rooted at the mesh's base.</summary>
        public static Material FoliageFrom(Material source, Mesh mesh, Color? tinted = null)
        {
            // A null tint is stored as white, so FoliageFrom(src, mesh) and FoliageFrom(src, mesh,
            // Color.white) share one material; both produce the same tint below.
            var key = (source, mesh, tinted ?? Color.white);
            if (VendorFoliage.TryGetValue(key, out var found)) return found;
            var material = Effect("Shaders/Foliage");
            Texture texture = null;
            // The first listed property that exists and holds a texture wins; once texture is set,
            // later names are skipped. If none match, the foliage shader keeps its own default
            // _BaseMap.
            foreach (var name in new[] { "_BaseMap", "_BaseColorMap", "_MainTex", "_BaseMaps" })
                if (texture == null && source.HasProperty(name)) texture = source.GetTexture(name);
            if (texture != null) material.SetTexture("_BaseMap", texture);
            // Some sources mask their leaves in a map of their own, apart from the diffuse.
            foreach (var mask in new[] { "_OpacityMap", "_OpacitMap" })
                if (source.HasProperty(mask))
                {
                    var map = source.GetTexture(mask);
                    // Only the first non-null mask is copied; _SeparateOpacity is set to 1
                    // alongside it.
                    if (map != null) { material.SetTexture("_OpacityMap", map); material.SetFloat("_SeparateOpacity", 1); break; }
                }
            // The source counts as alpha-tested if any of three conventions says so: the keyword,
            // an _AlphaClip flag, or an _AlphaCutoffEnable flag above 0.5. Each && binds tighter
            // than ||, so each flag is read only when present.
            var cards = source.IsKeywordEnabled("_ALPHATEST_ON")
                || source.HasProperty("_AlphaClip") && source.GetFloat("_AlphaClip") > 0.5f
                || source.HasProperty("_AlphaCutoffEnable") && source.GetFloat("_AlphaCutoffEnable") > 0.5f;
            // Alpha-tested cards keep their cutoff, with a floor.
            if (cards) material.SetFloat("_Cutoff", source.HasProperty("_Cutoff") ? Mathf.Max(0.05f, source.GetFloat("_Cutoff")) : 0.5f);
            // A _Cull of 0 is CullMode.Off.
            var doubleSided = source.HasProperty("_Cull") && source.GetFloat("_Cull") < 0.5f
                || source.HasProperty("_DoubleSidedEnable") && source.GetFloat("_DoubleSidedEnable") > 0.5f;
            // 0 is CullMode.Off and 2 is Back, so alpha-tested cards are always drawn from both
            // sides even if the source culled backs.
            material.SetFloat("_Cull", doubleSided || cards ? 0 : 2);
            var tint = source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor")
                : source.HasProperty("_Color") ? source.color : Color.white;
            // A near-black tint, every channel under 0.05 such as (0.02, 0.03, 0.01), becomes
            // white so the texture is not multiplied to black.
            if (tint.maxColorComponent < 0.05f) tint = Color.white;
            tint.a = 1;
            // The requested tint multiplies per channel: a white source under Meadow's tint gives
            // (0.78, 1, 0.62, 1).
            if (tinted.HasValue) tint *= tinted.Value;
            material.SetColor("_BaseColor", tint);
            // Both values come from the mesh's own bounds: a mesh spanning y 0 to 3 gives _Base 0
            // and _Height 3. A flat mesh gets the 0.01 floor instead of zero height.
            material.SetFloat("_Base", mesh.bounds.min.y);
            material.SetFloat("_Height", Mathf.Max(0.01f, mesh.bounds.size.y));
            VendorFoliage[key] = material;
            return material;
        }

        /// <summary>
        /// Swaying foliage of one colour, rooted at the given height. One material per
        /// (colour, base height).
        /// </summary>
        public static Material Foliage(Color color, float baseY)
        {
            // baseY is matched exactly, so 0.1 and 0.1000001 make two materials. Unlike
            // FoliageFrom, no texture, cutoff, culling or height is set.
            if (FoliageMaterials.TryGetValue((color, baseY), out var found)) return found;
            var material = Effect("Shaders/Foliage");
            material.SetColor("_BaseColor", color);
            material.SetFloat("_Base", baseY);
            FoliageMaterials[(color, baseY)] = material;
            return material;
        }

        /// <summary>A pasture: the source's texture under a green tint.</summary>
        public static Material Meadow(Material source, Mesh mesh)
            => FoliageFrom(source, mesh, new Color(0.78f, 1f, 0.62f));

        /// <summary>A kept shrub or reed stand: no tint of its own.</summary>
        public static Material Swaying(Material source, Mesh mesh) => FoliageFrom(source, mesh);

        /// <summary>
        /// Shared by Window and LitWindows: any source whose name contains "Glass" in any case,
        /// such as "windowglass_02", gets this one material, and any other gets null.
        /// </summary>
        static Material _window;
        /// <summary>The glowing window material for a glass submaterial, else null.</summary>
        public static Material LitWindows(Material source, Mesh mesh)
            => source.name.IndexOf("Glass", System.StringComparison.OrdinalIgnoreCase) < 0 ? null : Window;
        /// <summary>The glowing window material.</summary>
        public static Material Window => _window ??= Effect("Shaders/Glow");

        static Material _lantern;
        /// <summary>
        /// A hall lantern: the same glow shader, warmer and brighter.
        /// </summary>
        public static Material Lantern
        {
            get
            {
                // A separate instance from Window, so the lantern settings below never change the
                // windows.
                if (_lantern != null) return _lantern;
                _lantern = Effect("Shaders/Glow");
                _lantern.SetFloat("_Lantern", 1);
                _lantern.SetFloat("_Intensity", 5);
                _lantern.SetColor("_Light", new Color(1f, 0.55f, 0.22f));
                return _lantern;
            }
        }

        static Material _smoke;
        /// <summary>Chimney smoke.</summary>
        public static Material Smoke => _smoke ??= Effect("Shaders/Smoke");

        static Material _bird;
        /// <summary>Birds in flight.</summary>
        public static Material Bird => _bird ??= Effect("Shaders/Bird");

        /// <summary>
        /// Each call makes a new material, so the static fields and dictionaries above are what
        /// keep materials shared.
        /// </summary>
        static Material Effect(string shader) => new(Resources.Load<Shader>(shader)) { enableInstancing = true };

        /// <summary>
        /// Maps 0–255 channels to 0–1 with alpha 1: Rgb(255, 128, 0) gives (1, 0.502, 0, 1).
        /// </summary>
        public static Color Rgb(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f);

        /// <summary>
        /// Each mesh is one shared instance, so editing it changes every renderer that uses it.
        /// </summary>
        static Mesh _cube, _cylinder, _capsule, _sphere, _cone, _roof, _quad, _birdMesh;
        public static Mesh Cube => _cube ??= Primitive(PrimitiveType.Cube);
        /// <summary>
        /// The cylinder has 10 sides, the sphere one subdivision (80 triangles) and the cone 12
        /// sides.
        /// </summary>
        public static Mesh Cylinder => _cylinder ??= BuildCylinder(10);
        public static Mesh Capsule => _capsule ??= Primitive(PrimitiveType.Capsule);
        public static Mesh Sphere => _sphere ??= BuildIcosphere(1);
        public static Mesh Cone => _cone ??= BuildCone(12);
        public static Mesh Roof => _roof ??= BuildRoof();
        public static Mesh Quad => _quad ??= Primitive(PrimitiveType.Quad);
        public static Mesh BirdMesh => _birdMesh ??= BuildBird();

        static Mesh Primitive(PrimitiveType type)
        {
            // Only the primitive's mesh is wanted; the temporary GameObject is destroyed and the
            // mesh reference kept.
            var go = GameObject.CreatePrimitive(type);
            var mesh = go.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(go);
            return mesh;
        }

        /// <summary>Flat-shaded sides without a base: every face has its own vertices and normal.</summary>
        static Mesh BuildCone(int sides)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2 / sides;
                float a1 = (i + 1) * Mathf.PI * 2 / sides;
                // Base ring of radius 0.5 at y 0, apex at y 1.
                var p0 = new Vector3(Mathf.Cos(a0) * 0.5f, 0, Mathf.Sin(a0) * 0.5f);
                var p1 = new Vector3(Mathf.Cos(a1) * 0.5f, 0, Mathf.Sin(a1) * 0.5f);
                var apex = Vector3.up;
                // For the first face, p0 (0.5, 0, 0) and p1 near (0.48, 0, 0.15) give a normal
                // pointing out along +x and upward.
                var normal = Vector3.Cross(apex - p0, p1 - p0).normalized;
                int k = vertices.Count;
                vertices.AddRange(new[] { p0, apex, p1 });
                normals.AddRange(new[] { normal, normal, normal });
                triangles.AddRange(new[] { k, k + 1, k + 2 });
            }
            var mesh = new Mesh { name = "Cone" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A smooth sphere of radius 0.5, subdivided from an icosahedron.</summary>
        static Mesh BuildIcosphere(int subdivisions)
        {
            // The golden ratio places the twelve icosahedron corners; they are pushed to radius
            // 0.5 only after subdividing.
            float phi = (1f + Mathf.Sqrt(5f)) / 2f;
            var vertices = new List<Vector3>
            {
                new Vector3(-1, phi, 0), new Vector3(1, phi, 0), new Vector3(-1, -phi, 0), new Vector3(1, -phi, 0),
                new Vector3(0, -1, phi), new Vector3(0, 1, phi), new Vector3(0, -1, -phi), new Vector3(0, 1, -phi),
                new Vector3(phi, 0, -1), new Vector3(phi, 0, 1), new Vector3(-phi, 0, -1), new Vector3(-phi, 0, 1),
            };
            var triangles = new List<int>
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
                1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
                4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
            };
            var midpoints = new Dictionary<long, int>();

            int Mid(int a, int b)
            {
                // The smaller index goes in the high 32 bits, so edge (5, 11) and edge (11, 5)
                // share one key and one midpoint; without that, neighbouring triangles would split
                // at the seam.
                long key = a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;
                if (midpoints.TryGetValue(key, out var found)) return found;
                vertices.Add((vertices[a] + vertices[b]) / 2f);
                return midpoints[key] = vertices.Count - 1;
            }

            for (int s = 0; s < subdivisions; s++)
            {
                var next = new List<int>(triangles.Count * 4);
                for (int i = 0; i < triangles.Count; i += 3)
                {
                    int v0 = triangles[i], v1 = triangles[i + 1], v2 = triangles[i + 2];
                    int m01 = Mid(v0, v1), m12 = Mid(v1, v2), m20 = Mid(v2, v0);
                    // Each triangle becomes three corner triangles plus the centre one, so one
                    // pass turns 20 triangles into 80 and adds one vertex per edge, 30 in all, for
                    // 42 vertices.
                    next.AddRange(new[] { v0, m01, m20, v1, m12, m01, v2, m20, m12, m01, m12, m20 });
                }
                triangles = next;
            }
            var normals = new List<Vector3>(vertices.Count);
            for (int i = 0; i < vertices.Count; i++)
            {
                // Normalizing moves each midpoint onto the sphere; scaling by 0.5 sets the radius,
                // and the normal is the same direction.
                normals.Add(vertices[i].normalized);
                vertices[i] = normals[i] * 0.5f;
            }
            var mesh = new Mesh { name = "Icosphere" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Smooth sides with flat caps at both ends.</summary>
        static Mesh BuildCylinder(int sides)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            // sides + 1 columns, the last at 2π repeating the first position, so the side strip
            // closes without wrapping indices.
            for (int i = 0; i <= sides; i++)
            {
                float a = i * Mathf.PI * 2 / sides;
                var radial = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Sides run from y -1 to 1: height 2, radius 0.5.
                vertices.Add(radial * 0.5f + Vector3.down);
                vertices.Add(radial * 0.5f + Vector3.up);
                normals.Add(radial);
                normals.Add(radial);
            }
            for (int i = 0; i < sides; i++)
            {
                // Column i has its bottom vertex at 2i and top at 2i + 1; two triangles join it to
                // column i + 1.
                int k = i * 2;
                triangles.AddRange(new[] { k, k + 1, k + 2, k + 2, k + 1, k + 3 });
            }
            // Both caps.
            foreach (float y in new[] { 1f, -1f })
            {
                // Caps get their own centre and rim vertices with an axial normal, so they shade
                // flat while the sides stay smooth.
                int c = vertices.Count;
                vertices.Add(new Vector3(0, y, 0));
                normals.Add(new Vector3(0, y, 0));
                for (int i = 0; i < sides; i++)
                {
                    float a = i * Mathf.PI * 2 / sides;
                    vertices.Add(new Vector3(Mathf.Cos(a) * 0.5f, y, Mathf.Sin(a) * 0.5f));
                    normals.Add(new Vector3(0, y, 0));
                }
                for (int i = 0; i < sides; i++)
                {
                    // The rim is not duplicated, so the last segment wraps back to the first rim
                    // vertex with % sides.
                    int a = c + 1 + i, b = c + 1 + (i + 1) % sides;
                    // Winding is reversed between the two caps because they face opposite ways.
                    if (y > 0) triangles.AddRange(new[] { c, b, a });
                    else triangles.AddRange(new[] { c, a, b });
                }
            }
            var mesh = new Mesh { name = "Cylinder" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A flat bird glyph.</summary>
        static Mesh BuildBird()
        {
            // A glyph: hull, wings and tail across the heading.
            var v = new[]
            {
                new Vector3(0, 0,  0.55f), // nose
                new Vector3(0.13f, 0,  0.15f),
                new Vector3(0.13f, 0, -0.2f),
                new Vector3(0, 0, -0.6f), // tail
                new Vector3(-0.13f, 0, -0.2f),
                new Vector3(-0.13f, 0,  0.15f),
                new Vector3(1f, 0, -0.25f), // wing tip
                new Vector3(-1f, 0, -0.25f),
            };
            // Six triangles: four fill the hull, and two join the hull sides 1–2 and 5–4 to the
            // wing tips 6 and 7. All vertices lie in y 0, so the recalculated normals all point
            // along the vertical.
            var t = new[] { 0, 1, 5, 1, 2, 4, 1, 4, 5, 2, 3, 4, 1, 6, 2, 5, 4, 7 };
            var mesh = new Mesh { name = "Bird" };
            mesh.vertices = v;
            mesh.triangles = t;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>A pitched roof: two slopes and two gables, each face on its own vertices so it shades flat.</summary>
        static Mesh BuildRoof()
        {
            // A 1 by 1 base at y 0 with the ridge along z at height 1.
            var frontLeft = new Vector3(-0.5f, 0, -0.5f);
            var frontRight = new Vector3(0.5f, 0, -0.5f);
            var backRight = new Vector3(0.5f, 0, 0.5f);
            var backLeft = new Vector3(-0.5f, 0, 0.5f);
            var ridgeFront = new Vector3(0, 1, -0.5f);
            var ridgeBack = new Vector3(0, 1, 0.5f);
            var vertices = new List<Vector3>();
            var triangles = new List<int>();

            void Slope(Vector3 p, Vector3 q, Vector3 r, Vector3 s)
            {
                int b = vertices.Count;
                vertices.AddRange(new[] { p, q, r, s });
                // The quad p, q, r, s becomes triangles (p, r, q) and (p, s, r); the argument
                // order in the calls below sets which way each slope faces.
                triangles.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }

            void Gable(Vector3 p, Vector3 q, Vector3 r)
            {
                int b = vertices.Count;
                vertices.AddRange(new[] { p, q, r });
                triangles.AddRange(new[] { b, b + 2, b + 1 });
            }

            Slope(frontLeft, ridgeFront, ridgeBack, backLeft);
            Slope(backRight, ridgeBack, ridgeFront, frontRight);
            // Gables close the front at z -0.5 and the back at z 0.5.
            Gable(frontRight, ridgeFront, frontLeft);
            Gable(backLeft, ridgeBack, backRight);

            var mesh = new Mesh { name = "Roof" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
