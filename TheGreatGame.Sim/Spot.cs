/*
 * A point or offset on the ground plane, held as X and Z, with the vector arithmetic that block
 * layout, plot tests and road distances are built on.
 */
namespace TheGreatGame.Sim
{
    /// <summary>A point on the ground, in the horizontal plane.</summary>
    public readonly struct Spot
    {
        public readonly float X;
        public readonly float Z;

        public Spot(float x, float z)
        {
            X = x;
            Z = z;
        }

        public static Spot operator +(Spot a, Spot b) => new Spot(a.X + b.X, a.Z + b.Z);
        public static Spot operator -(Spot a, Spot b) => new Spot(a.X - b.X, a.Z - b.Z);
        public static Spot operator *(Spot a, float k) => new Spot(a.X * k, a.Z * k);

        public float Length => (float)System.Math.Sqrt(X * X + Z * Z);

        public float Dot(Spot b) => X * b.X + Z * b.Z;

        public float DistanceTo(Spot b) => (this - b).Length;

        /// <summary>The distance from this point to a segment, and the nearest spot on it.</summary>
        public float DistanceToSegment(Spot a, Spot b, out Spot nearest)
        {
            Spot d = b - a;
            float lengthSq = d.Dot(d);
            // Clamps the projection fraction t to 0–1 so the nearest spot stays on the segment; a
            // near-zero segment counts as its start a. Example: a=(0,0), b=(10,0), point (15,3)
            // gives t=1.5, clamped to 1, so the nearest spot is (10,0).
            float t = lengthSq > 1e-6f ? System.Math.Max(0f, System.Math.Min(1f, (this - a).Dot(d) / lengthSq)) : 0f;
            nearest = a + d * t;
            return DistanceTo(nearest);
        }

        public override string ToString() => string.Format("({0:0.#}, {1:0.#})", X, Z);
    }
}
