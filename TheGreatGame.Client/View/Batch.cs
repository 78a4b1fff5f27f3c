/*
 * Batch collects TRS matrices for one mesh, submesh and material and draws them with
 * Graphics.RenderMeshInstanced in chunks of at most 1023. BatchSet keys batches by (mesh, submesh,
 * material), so identical parts of different models share one batch, and it expands a Model into
 * its parts. Clear empties only the matrix lists and keeps the batches, so a frame can run Clear,
 * then Add, then Draw without creating batches again. The Bounds set on a BatchSet is passed to
 * its existing batches and to any batch it creates later.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheGreatGame.Client.View
{
    /// <summary>
    /// Один меш с одним материалом, отрисованный множеством экземпляров — порциями
    /// не больше 1023 матриц за отправку.
    /// </summary>
    public sealed class Batch
    {
        /// <summary>
        /// Limit on instances per submission; larger lists are sent in several calls.
        /// </summary>
        private const int Chunk = 1023;
        public readonly Mesh Mesh;
        public readonly int Submesh;
        public readonly Material Material;
        public readonly List<Matrix4x4> Matrices = new();

        /// <summary>Границы отправки по умолчанию — для отсечения камерой.</summary>
        public static Bounds WorldBounds = new(Vector3.zero, new Vector3(4000f, 1000f, 4000f));
        /// <summary>
        /// When set, these bounds replace the shared WorldBounds for culling this batch.
        /// </summary>
        public Bounds? Bounds;
        private readonly bool _shadows;

        public Batch(Mesh mesh, Material material, bool shadows = true, int submesh = 0)
        {
            Mesh = mesh;
            Material = material;
            Submesh = submesh;
            _shadows = shadows;
        }

        public void Add(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Matrices.Add(Matrix4x4.TRS(position, rotation, scale));
        }

        public void Draw(Camera camera)
        {
            // An empty batch issues no draw call.
            if (Matrices.Count == 0) return;
            var rp = new RenderParams(Material)
            {
                // Тень отбрасывается, если набор это разрешил.
                shadowCastingMode = _shadows ? ShadowCastingMode.On : ShadowCastingMode.Off,
                receiveShadows = true,
                worldBounds = Bounds ?? WorldBounds
            };
            // For example, 2500 matrices are sent as 1023 from index 0, 1023 from 1023, and 454
            // from 2046.
            for (int i = 0; i < Matrices.Count; i += Chunk)
                Graphics.RenderMeshInstanced(rp, Mesh, Submesh, Matrices, Mathf.Min(Chunk, Matrices.Count - i), i);
        }
    }

    /// <summary>
    /// Коллекция батчей по тройке (меш, подсетка, материал): одинаковые части разных
    /// моделей попадают в один батч.
    /// </summary>
    public sealed class BatchSet
    {
        private readonly Dictionary<(Mesh, int, Material), Batch> _batches = new();
        private readonly bool _shadows;
        private Bounds? _bounds;

        public BatchSet(bool shadows = true)
        {
            _shadows = shadows;
        }

        public Bounds? Bounds
        {
            get => _bounds;
            set
            {
                _bounds = value;
                foreach (var b in _batches.Values) b.Bounds = value;
            }
        }

        /// <summary>
        /// The colour is turned into a material through Art.Mat, and the batch is keyed by that
        /// material.
        /// </summary>
        public void Add(Mesh mesh, Color color, Vector3 position, Quaternion rotation, Vector3 scale)
            => Add(mesh, Art.Mat(color), position, rotation, scale);

        public void Add(Mesh mesh, Material material, Vector3 position, Quaternion rotation, Vector3 scale)
            => Add(mesh, 0, material, Matrix4x4.TRS(position, rotation, scale));

        public void Add(Mesh mesh, int submesh, Material material, Matrix4x4 matrix)
        {
            if (!_batches.TryGetValue((mesh, submesh, material), out var batch))
                _batches[(mesh, submesh, material)] = batch = new Batch(mesh, material, _shadows, submesh) { Bounds = _bounds };
            batch.Matrices.Add(matrix);
        }

        /// <summary>Модель целиком — частями к матрице владельца.</summary>
        public void Add(Model model, Matrix4x4 matrix)
        {
            foreach (var part in model.Parts)
                Add(part.Mesh, part.Submesh, part.Material, matrix * part.Local);
        }

        public void Clear()
        {
            // Dictionary entries stay, so the same batches are reused on the next fill.
            foreach (var b in _batches.Values) b.Matrices.Clear();
        }

        public void Draw(Camera camera)
        {
            foreach (var batch in _batches.Values) batch.Draw(camera);
        }

        /// <summary>
        /// Total number of instances across all batches, not the number of batches.
        /// </summary>
        public int Count
        {
            get
            {
                int n = 0;
                foreach (var b in _batches.Values) n += b.Matrices.Count;
                return n;
            }
        }
    }
}
