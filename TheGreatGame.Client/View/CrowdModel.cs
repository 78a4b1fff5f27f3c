using UnityEngine;

namespace TheGreatGame.Client.View;

/// <summary>
/// A pedestrian/animal that walks itself. The per-instance animation state is packed into the
/// instance transform (see <see cref="CrowdPose"/>), so a town square of people costs no CPU
/// beyond culling.
/// </summary>
public sealed class CrowdModel : ScriptableObject
{
    public Mesh Mesh;
    public Material[] Materials;

    /// <summary>World units one walk cycle carries the figure.</summary>
    public float Stride = 1.2f;

    /// <summary>A simpler figure for the overview.</summary>
    public Mesh FarMesh;
    public Material[] FarMaterials;

    /// <summary>Cycles per second to cover <paramref name="speed"/> at gait, kept in step with the track.</summary>
    public float Cycles(float speed) => Mathf.Clamp(speed / Mathf.Max(Stride, 0.3f), 0.5f, 2.4f);
}
