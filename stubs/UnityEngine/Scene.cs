// A stand-in for the Unity engine (Unity cannot be had here): transforms, the camera's math, lights,
// colliders and the character controller that stands on the scene's mesh colliders, animators as data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps transforms, cameras, lights and animators as data with Unity's math. A character
    /// controller moves only against the scene's mesh colliders by finding the highest triangle
    /// under it. Nothing here animates or simulates rigid bodies.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            rotation = rot;
            position = pos;
            var ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set
            {
                if (_parent == null) { localPosition = value; return; }
                var local = Inverse(_parent.rotation) * (value - _parent.position);
                var s = _parent.lossyScale;
                localPosition = new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
            }
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        internal T FindInChildren<T>() => FindAllInChildren<T>().FirstOrDefault();

        internal T[] FindAllInChildren<T>()
        {
            var found = new List<T>();
            Collect(found);
            return found.ToArray();
        }

        void Collect<T>(List<T> found)
        {
            foreach (var c in gameObject.components) if (c is T t && !c.destroyed) found.Add(t);
            foreach (var child in children) child.Collect(found);
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public bool allowHDR = true;
        public RenderTexture targetTexture;

        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)
            .FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        float Width => targetTexture != null ? targetTexture.width : Screen.width;
        float Height => targetTexture != null ? targetTexture.height : Screen.height;
        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>Pixels from the bottom left; z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var t = transform.rotation;
            var local = new Quaternion(-t.x, -t.y, -t.z, t.w) * (p - transform.position);
            float aspect = Width / Height, z = local.z;
            if (Mathf.Abs(z) < 1e-6f) z = 1e-6f;
            float x = local.x / (z * TanHalf * aspect), y = local.y / (z * TanHalf);
            return new Vector3((x + 1f) * 0.5f * Width, (y + 1f) * 0.5f * Height, local.z);
        }

        public Ray ScreenPointToRay(Vector3 screen)
        {
            float aspect = Width / Height;
            var local = new Vector3((screen.x / Width * 2f - 1f) * TanHalf * aspect, (screen.y / Height * 2f - 1f) * TanHalf, 1f);
            var direction = transform.rotation * local;
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }
    }

    public sealed class AudioListener : Behaviour { }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
        public float shadowStrength = 1f;
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static Light sun;
        public static Material skybox;
        public static Rendering.AmbientMode ambientMode;
        public static Color ambientSkyColor, ambientEquatorColor, ambientGroundColor;
        public static bool fog;
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static Color fogColor;
        public static float fogStartDistance, fogEndDistance = 300f;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public sealed class BoxCollider : Collider { }
    public sealed class SphereCollider : Collider { }
    public sealed class CapsuleCollider : Collider { }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        Mesh _mesh;
        Matrix4x4 _matrix;
        Vector3[] _world;
        int[] _tris;

        /// <summary>The highest surface under (x, z) no higher than <paramref name="below"/>, if any.</summary>
        internal float? GroundAt(float x, float z, float below)
        {
            if (!enabled || sharedMesh == null) return null;
            var m = transform.localToWorldMatrix;
            if (_mesh != sharedMesh || !_matrix.Equals(m))
            {
                (_mesh, _matrix, _tris) = (sharedMesh, m, sharedMesh.triangles);
                _world = sharedMesh.vertices;
                for (int i = 0; i < _world.Length; i++) _world[i] = m.MultiplyPoint3x4(_world[i]);
            }
            var (w, tris) = (_world, _tris);
            float? best = null;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = w[tris[i]], b = w[tris[i + 1]], c = w[tris[i + 2]];
                if (x < Mathf.Min(a.x, Mathf.Min(b.x, c.x)) || x > Mathf.Max(a.x, Mathf.Max(b.x, c.x))
                    || z < Mathf.Min(a.z, Mathf.Min(b.z, c.z)) || z > Mathf.Max(a.z, Mathf.Max(b.z, c.z))) continue;
                float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (Mathf.Abs(d) < 1e-9f) continue;
                float l1 = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / d;
                float l2 = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / d;
                float l3 = 1f - l1 - l2;
                if (l1 < -1e-4f || l2 < -1e-4f || l3 < -1e-4f) continue;
                float y = l1 * a.y + l2 * b.y + l3 * c.y;
                if (y <= below && (best == null || y > best)) best = y;
            }
            return best;
        }
    }

    /// <summary>
    /// Empty here: unlike Unity, a body gets no mass, gravity or velocity and never moves by
    /// itself.
    /// </summary>
    public sealed class Rigidbody : Component { }

    /// <summary>Moves its body and stands it on the scene's mesh colliders; ground steeper than the slope limit stops it (no other walls).</summary>
    public sealed class CharacterController : Collider
    {
        public float height = 2f;
        public float radius = 0.5f;
        public float stepOffset = 0.3f;
        public float slopeLimit = 45f;
        public Vector3 center = Vector3.zero;
        public bool isGrounded { get; private set; }

        /// <summary>
        /// Unlike Unity, which sweeps a capsule against every collider and returns collision flags,
        /// this lifts the foot onto the highest mesh-collider surface within the step offset plus a
        /// slope allowance for the horizontal distance. Where the only ground under the new spot is
        /// higher than that, the horizontal step is undone. Box, sphere and capsule colliders never
        /// block it.
        /// </summary>
        public void Move(Vector3 motion)
        {
            var p = transform.position + motion;
            float foot = p.y + center.y - height * 0.5f;
            float reach = foot + stepOffset + Mathf.Max(0f, -motion.y);
            float? ground = Ground(p, reach + new Vector2(motion.x, motion.z).magnitude * Mathf.Tan(slopeLimit * Mathf.Deg2Rad));
            // Ground too steep to climb is a wall, never passed through: he keeps his place and moves only up or down.
            if (ground == null && Ground(p, float.MaxValue) != null)
            {
                p.x = transform.position.x; p.z = transform.position.z;
                ground = Ground(p, reach);
            }
            // Unlike Unity, where this reports a touch below during the last Move, here it is true
            // when ground was found and the foot is no more than 0.01 above it.
            isGrounded = ground != null && foot <= ground.Value + 0.01f;
            if (isGrounded) p.y += ground.Value - foot;
            transform.position = p;
        }

        static float? Ground(Vector3 p, float below)
        {
            float? ground = null;
            foreach (var mc in Object.FindObjectsByType<MeshCollider>(FindObjectsSortMode.None))
            {
                var g = mc.GroundAt(p.x, p.z, below);
                if (g != null && (ground == null || g > ground)) ground = g;
            }
            return ground;
        }
    }

    public sealed class Avatar : Object
    {
        public bool isHuman;
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    /// <summary>
    /// Holds settings only; unlike Unity, it plays no controller and never moves the bones.
    /// </summary>
    public sealed class Animator : Behaviour
    {
        public Avatar avatar;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
    }

    public sealed class AnimationClip : Object
    {
        public float length;
        public Vector3 averageSpeed;
    }

    public sealed class LOD
    {
        public Renderer[] renderers = Array.Empty<Renderer>();
    }

    /// <summary>
    /// lodCount is always 0 and GetLODs is empty here, unlike Unity, where a group keeps the levels
    /// set on it.
    /// </summary>
    public sealed class LODGroup : Component
    {
        readonly LOD[] _lods = Array.Empty<LOD>();
        public int lodCount => _lods.Length;
        public LOD[] GetLODs() => _lods;
    }
}
