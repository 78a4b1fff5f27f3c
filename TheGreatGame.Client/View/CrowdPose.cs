using UnityEngine;

namespace TheGreatGame.Client.View;

/// <summary>Packs a crowd figure's animation state into its instance scale for the shader.</summary>
public static class CrowdPose
{
    /// <summary>
    /// x holds the cycle phase plus the walk weight in 32 even steps, y the cycles per second,
    /// z the figure's size.
    /// </summary>
    public static Vector3 Scale(float phase, float cycles, float walk, float size)
        => new(1f + Mathf.Repeat(phase, 1f) + 2f * Mathf.Round(Mathf.Clamp01(walk) * 31f), 1f + cycles, size);
}
