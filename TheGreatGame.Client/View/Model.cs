/*
 * Turns a prefab, or meshes given in code, into a flat list of parts, each a mesh, submesh,
 * material and matrix relative to the prefab root. Each model also carries its overall bounds,
 * wall bounds without roof materials, a triangle count and the chimney top points. Of caches one
 * model per prefab, variant and level of detail. Build skips renderers of other detail levels,
 * disabled or inactive renderers, and decal and particle shaders, optionally swaps materials
 * through remap and turns instancing on. When the requested level yields no parts, the following
 * levels are tried in turn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheGreatGame.Client.View
{
    /// <summary>Готовая модель: список (сетка, подсетка, материал) — можно отправить отрисовщику напрямую или перенести в BatchSet с матрицей владельца.</summary>
    public sealed class Model
    {
        public readonly List<Part> Parts = new();
        public readonly List<Vector3> Chimneys = new();
        /// <summary>
        /// Union of the eight transformed corners of each part's mesh bounds, so rotated parts give
        /// a box that may be larger than the mesh.
        /// </summary>
        public Bounds Bounds;

        /// <summary>Границы стен — без частей с материалами кровли; если таких частей нет — как Bounds.</summary>
        public Bounds Walls;
        private bool _hasWalls;
        /// <summary>
        /// Index count divided by 3, summed over the submeshes that were added.
        /// </summary>
        public int Triangles;

        public readonly struct Part
        {
            public readonly Mesh Mesh;
            public readonly int Submesh;
            public readonly Material Material;
            public readonly Matrix4x4 Local;

            public Part(Mesh mesh, int submesh, Material material, Matrix4x4 local)
            {
                Mesh = mesh;
                Submesh = submesh;
                Material = material;
                Local = local;
            }
        }

        /// <summary>Модель из мешей с локальной матрицей каждого — для моделей, собранных в коде.</summary>
        public static Model Compose(params (Mesh mesh, Material material, Matrix4x4 local)[] parts)
        {
            var m = new Model();
            bool first = true;
            foreach (var (mesh, material, local) in parts)
            {
                m.Parts.Add(new Part(mesh, 0, material, local));
                // Composed parts always use submesh 0, so only that submesh's indices are counted.
                m.Triangles += (int)mesh.GetIndexCount(0) / 3;
                m.Grow(mesh.bounds, local, ref first);
            }
            // Composed models make no roof distinction, so their wall bounds equal the full
            // bounds.
            m.Walls = m.Bounds;
            return m;
        }

        private void Grow(Bounds b, Matrix4x4 local, ref bool first)
        {
            for (int c = 0; c < 8; c++)
            {
                // Bits of c pick each corner: c = 5 (binary 101) gives (1, 0, 1) × 2 − 1 = (1, −1,
                // 1), which is center + extents × (1, −1, 1).
                var p = local.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3(c & 1, c >> 1 & 1, c >> 2 & 1) * 2f - Vector3.one));
                if (first) { Bounds = new Bounds(p, Vector3.zero); first = false; } else Bounds.Encapsulate(p);
            }
        }

        /// <summary>
        /// Keyed by prefab and by variant plus level of detail; every caller with the same key gets
        /// the same Model instance.
        /// </summary>
        private static readonly Dictionary<(GameObject, string), Model> Cache = new();

        /// <summary>Сколько ступеней детализации у префаба.</summary>
        public static int Levels(GameObject prefab)
        {
            // At least 1, otherwise the largest lodCount among all LOD groups in the prefab.
            int levels = 1;
            if (prefab != null)
                foreach (var g in prefab.GetComponentsInChildren<LODGroup>(true))
                    levels = Mathf.Max(levels, g.lodCount);
            return levels;
        }

        /// <summary>Готовая модель префаба — одна на префаб, не на постройку; <paramref name="variant"/> — ключ своей перекраски (<paramref name="remap"/>).</summary>
        public static Model Of(GameObject prefab, System.Func<Material, Mesh, Material> remap = null, string variant = "", int lod = 0)
        {
            if (prefab == null) return null;
            // Level 0 uses the bare variant, so "" at level 2 becomes "#2". Remap is not part of
            // the key, so a later call with the same variant returns the first result whatever
            // remap it passes.
            var key = lod == 0 ? variant : variant + "#" + lod;
            if (Cache.TryGetValue((prefab, key), out var model)) return model;
            model = Build(prefab, remap, lod);
            // Пустая ступень — берётся следующая.
            for (int l = lod + 1; model.Parts.Count == 0 && l < Levels(prefab); l++) model = Build(prefab, remap, l);
            return Cache[(prefab, key)] = model;
        }

        private static Model Build(GameObject prefab, System.Func<Material, Mesh, Material> remap, int lod)
        {
            var m = new Model();
            // Рендереры прочих ступеней детализации пропускаются.
            var hidden = new HashSet<Renderer>();
            foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                var levels = group.GetLODs();
                // A level beyond a group's range clamps to that group's last level.
                int show = Mathf.Min(lod, levels.Length - 1);
                for (int l = 0; l < levels.Length; l++)
                    if (l != show)
                        foreach (var other in levels[l].renderers)
                            if (other != null) hidden.Add(other);
            }

            // Only the root's position is removed, so the root's rotation and scale remain in
            // every part matrix.
            var toLocal = Matrix4x4.Translate(-prefab.transform.position);
            bool first = true;
            foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (hidden.Contains(renderer)) continue;
                if (!renderer.enabled || !ActiveUnder(renderer.transform, prefab.transform)) continue;
                var filter = renderer.GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) continue;
                var matrix = toLocal * renderer.transform.localToWorldMatrix;
                var materials = renderer.sharedMaterials;
                // When there are fewer materials than submeshes, the last material is reused; a
                // renderer with no materials adds no parts, but its mesh still grows Bounds below.
                for (int s = 0; s < mesh.subMeshCount && materials.Length > 0; s++)
                {
                    // Submeshes whose shader name contains Decal or Particles are left out of the
                    // model.
                    var mat = materials[Mathf.Min(s, materials.Length - 1)];
                    if (mat == null || mat.shader == null) continue;
                    if (mat.shader.name.Contains("Decal") || mat.shader.name.Contains("Particles")) continue;
                    // Кровля в границы стен не входит.
                    var materialName = mat.name.ToLowerInvariant();
                    // Roof detection uses substrings of the lower-cased material name, so any
                    // material named with tile also counts as roof.
                    if (!materialName.Contains("roof") && !materialName.Contains("thatch") && !materialName.Contains("tile"))
                        m.GrowWalls(mesh.GetSubMesh(s).bounds, matrix);
                    var next = remap != null ? remap(mat, mesh) : null;
                    mat = next ?? mat;
                    // The flag is set on the returned material itself, which is the shared asset
                    // or the one remap returned.
                    mat.enableInstancing = true;
                    m.Parts.Add(new Part(mesh, s, mat, matrix));
                    m.Triangles += (int)mesh.GetIndexCount(s) / 3;
                }
                // Uses the whole mesh bounds, even when some submeshes were skipped.
                m.Grow(mesh.bounds, matrix, ref first);
                // Дым идёт из верха трубы.
                bool chimney = renderer.name.IndexOf("chimney", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || mesh.name.IndexOf("chimney", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (chimney)
                {
                    // Top centre of the mesh bounds, carried into model space by the part matrix.
                    var spout = mesh.bounds.center + Vector3.up * mesh.bounds.extents.y;
                    m.Chimneys.Add(matrix.MultiplyPoint3x4(spout));
                }
            }
            // When every part was roof, or none were added, the walls fall back to the full
            // bounds.
            if (!m._hasWalls) m.Walls = m.Bounds;
            return m;
        }

        private void GrowWalls(Bounds b, Matrix4x4 local)
        {
            for (int c = 0; c < 8; c++)
            {
                var p = local.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3(c & 1, c >> 1 & 1, c >> 2 & 1) * 2f - Vector3.one));
                if (!_hasWalls) { Walls = new Bounds(p, Vector3.zero); _hasWalls = true; } else Walls.Encapsulate(p);
            }
        }

        /// <summary>
        /// Returns false if any object from t up to and including root is inactive; it returns true
        /// on reaching root, and also when the chain ends without meeting root.
        /// </summary>
        private static bool ActiveUnder(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
                if (t == root) return true;
            }
            return true;
        }
    }
}
