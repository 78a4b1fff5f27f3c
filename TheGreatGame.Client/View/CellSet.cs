using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheGreatGame.Client.View;

/// <summary>
/// The renderer culls on whole batches, so 40 000 trees are drawn in full however far away they
/// are. Spatial cells of a few hundred metres cull properly, and go blocky at distance where the
/// detail is gone anyway.
/// </summary>
public sealed class CellSet
{
    sealed class Cell
    {
        public readonly BatchSet Near, Far;
        public Bounds Bounds;
        public bool Empty = true;

        public Cell(bool shadows, bool farShadows)
        {
            Near = new BatchSet(shadows);
            Far = new BatchSet(farShadows);
        }
    }

    readonly float _size;
    readonly bool _shadows, _farShadows;
    readonly Dictionary<(int, int), Cell> _cells = new();

    /// <summary>Distance from the camera within which a cell draws its near models.</summary>
    public float NearDistance = 450;

    /// <summary>
    /// Size is a cell's edge on x and z. Shadows apply to near sets, farShadows to far ones.
    /// </summary>
    public CellSet(float size = 400, bool shadows = true, bool farShadows = false)
    {
        _size = size;
        _shadows = shadows;
        _farShadows = farShadows;
    }

    Cell At(Vector3 p)
    {
        // Floor keeps negative positions in their own cells: x = -1 at size 400 is cell -1, not 0.
        var key = (Mathf.FloorToInt(p.x / _size), Mathf.FloorToInt(p.z / _size));
        // Cells are made on demand and never removed.
        if (!_cells.TryGetValue(key, out var cell))
            _cells[key] = cell = new Cell(_shadows, _farShadows);
        return cell;
    }

    void Grow(Cell cell, Bounds b)
    {
        // The first add replaces the bounds, so the default box at the origin is never swallowed.
        if (cell.Empty) { cell.Bounds = b; cell.Empty = false; }
        else cell.Bounds.Encapsulate(b);

        // Near and far share one box, so switching sets never changes culling.
        cell.Near.Bounds = cell.Bounds;
        cell.Far.Bounds = cell.Bounds;
    }

    /// <summary>A model drawn the same near and far.</summary>
    public void Add(Model model, Matrix4x4 matrix) => Add(model, null, matrix);

    public void Add(Mesh mesh, Color color, Vector3 position, Quaternion rotation, Vector3 scale)
        => Add(mesh, Art.Mat(color), position, rotation, scale);

    public int Count {
        // Only near sets count. Every add puts the same entry in both.
        get { int n = 0; foreach (var c in _cells.Values) n += c.Near.Count; return n; }
    }

    /// <summary>A second, simpler model shown beyond <see cref="NearDistance"/>.</summary>
    public void Add(Model near, Model far, Matrix4x4 matrix)
    {
        var position = (Vector3)matrix.GetColumn(3);
        var cell = At(position);
        cell.Near.Add(near, matrix);
        // Without a far model, the near one is drawn at distance too.
        cell.Far.Add(far ?? near, matrix);

        // Cover anything the model can overhang its anchor point by - tree crowns, town walls.
        float reach = near.Bounds.extents.magnitude * matrix.lossyScale.x + 1f;
        // Only the x scale is read, so the box fits uniform scales. Extents (1,2,1) at scale 3
        // give reach 8.35, a cube 16.7 wide.
        Grow(cell, new Bounds(position + near.Bounds.center * matrix.lossyScale.x,
                              Vector3.one * reach * 2));
    }

    public void Add(Mesh mesh, Material material, Vector3 position, Quaternion rotation, Vector3 scale)
    {
        var cell = At(position);
        var matrix = Matrix4x4.TRS(position, rotation, scale);
        cell.Near.Add(mesh, 0, material, matrix);
        cell.Far.Add(mesh, 0, material, matrix);

        // The box is scale·2 + 1 per axis: scale (1,3,1) gives (3,7,3).
        Grow(cell, new Bounds(position, scale * 2 + Vector3.one));
    }

    /// <summary>Release everything drawn, so the cells can be filled again.</summary>
    public void Clear()
    {
        // Cells stay in place for refilling. Marking them empty makes the next add reset their
        // bounds.
        foreach (var cell in _cells.Values) { cell.Near.Clear(); cell.Far.Clear(); cell.Empty = true; }
    }

    public void Draw(Camera camera)
    {
        if (camera == null) return;
        var position = camera.transform.position;

        foreach (var cell in _cells.Values)
        {
            // Cleared cells are skipped.
            if (cell.Empty) continue;
            // Distance is to the nearest point of the box, zero from inside, and compared squared.
            var set = cell.Bounds.SqrDistance(position) < NearDistance * NearDistance ? cell.Near : cell.Far;
            set.Draw(camera);
        }
    }
}
