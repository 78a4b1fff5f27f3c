using System.Collections.Generic;
using TheGreatGame.Sim.Content;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheGreatGame.Client.View;

/// <summary>
/// Roads, square and the buildable plots, laid flat on the ground so the scene reads as a plan
/// to look down into rather than a pile of props on a hillside.
/// </summary>
public sealed class PlanOverlay
{
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// Instance cap per frame. The colour array is allocated at this size, so Rect drops anything
    /// past it.
    /// </summary>
    private const int Max = 1023;
    private readonly Material _material;
    private readonly Mesh _quad;
    private readonly Land3D _land;
    private readonly List<Matrix4x4> _matrices = new();
    private readonly List<Vector4> _colors = new();
    private readonly Vector4[] _colorArray = new Vector4[Max];
    private readonly MaterialPropertyBlock _props = new();

    public PlanOverlay(Land3D land)
    {
        _land = land;
        _material = new Material(Shader.Find("TheGreatGame/Plan")) { enableInstancing = true, name = "Plan overlay" };
        _quad = new Mesh { name = "Flat quad" };
        _quad.SetVertices(new List<Vector3>
        {
            new(-0.5f, 0, -0.5f), new(0.5f, 0, -0.5f), new(0.5f, 0, 0.5f), new(-0.5f, 0, 0.5f),
        });
        _quad.SetUVs(0, new List<Vector2> { new(0, 0), new(1, 0), new(1, 1), new(0, 1) });
        // Wound so the front face is the upper side, as seen from above.
        _quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        _quad.RecalculateBounds();
    }

    public void Clear() { _matrices.Clear(); _colors.Clear(); }

    /// <summary>
    /// Lifted a fraction above the ground, so it reads as a drawn line rather than a void
    /// punched in the terrain.
    /// </summary>
    public void Rect(Vector3 centre, Vector3 along, float halfLength, float halfWidth, Color color, float lift = 0.35f)
    {
        if (_matrices.Count >= Max) return;
        along = along.Flat();
        // A vertical or zero direction would hand LookRotation a zero vector.
        if (along.sqrMagnitude < 1e-6f) along = Vector3.right;
        // Forward runs across the direction, so local x runs along it. Scale x is the length and z
        // the width.
        var rotation = Quaternion.LookRotation(Vector3.Cross(along.normalized, Vector3.up));
        var origin = _land.OnGround(centre) + Vector3.up * lift;
        _matrices.Add(Matrix4x4.TRS(origin, rotation, new Vector3(halfLength * 2, 1, halfWidth * 2)));
        _colors.Add(color);
    }

    /// <summary>A road is a strip along the straight between two points.</summary>
    public void Line(Vector3 a, Vector3 b, float width, Color color, float lift = 0.45f)
    {
        Vector3 along = (b - a).Flat();
        // Ends less than 1 cm apart in plan draw nothing.
        if (along.sqrMagnitude < 1e-4f) return;
        Rect((a + b) / 2, along, along.magnitude / 2, width / 2, color, lift);
    }

    /// <summary>
    /// Lifts stack dots (0.55) over roads (0.45) over rects (0.35), so overlapping layers keep a
    /// fixed order.
    /// </summary>
    public void Dot(Vector3 at, float size, Color color) => Rect(at, Vector3.right, size / 2, size / 2, color, 0.55f);

    public void Draw()
    {
        if (_matrices.Count == 0) return;
        // Always pass the full fixed-size array, because a property array keeps its first size.
        // Entries past the count are stale and unused.
        for (int i = 0; i < _colors.Count; i++) _colorArray[i] = _colors[i];
        _props.SetVectorArray(ColorId, _colorArray);
        // Bounds this large keep the batch from ever being culled.
        var p = new RenderParams(_material)
        {
            matProps = _props,
            worldBounds = new Bounds(Vector3.zero, Vector3.one * 100000),
            shadowCastingMode = ShadowCastingMode.Off,
            receiveShadows = false,
        };
        Graphics.RenderMeshInstanced(p, _quad, 0, _matrices);
    }
}
