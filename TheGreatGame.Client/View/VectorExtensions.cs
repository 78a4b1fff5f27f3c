using UnityEngine;

namespace TheGreatGame.Client.View;

/// <summary>
/// Height is zeroed, not rescaled, so a steep vector comes out short.
/// </summary>
internal static class VectorExtensions
{
    /// <summary>The vector with its height dropped, for measuring along the ground.</summary>
    public static Vector3 Flat(this Vector3 v) => new(v.x, 0, v.z);
}
