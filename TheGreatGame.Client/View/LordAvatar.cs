using UnityEngine;
using UnityEngine.InputSystem;

namespace TheGreatGame.Client.View
{
    /// <summary>
    /// The player. Who walks, how fast, on what ground, and which way he is
    /// looking belong here and nowhere else.
    ///
    /// With an art set he wears its lord model and plays its humanoid clips;
    /// without one he is built from primitives.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public sealed class LordAvatar : MonoBehaviour
    {
        const float WalkSpeed = 5f;
        const float RunSpeed = 12f;
        const float Gravity = 20f;

        public float FacingYaw;
        public bool Controlled;
        private float _stride = 1.2f;

        CharacterController _body;
        float _fall;

        HumanoidWalk _walk;
        float _phase;
        float _walking;
        float _running;
        float _working; float _workTime;
        Vector3 _last;
        public bool Working { get; private set; }

        public void StartWork(Vector3 towards)
        {
            Working = true;
            var d = (towards - transform.position).Flat();
            if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d);
        }

        public void StopWork() => Working = false;

        /// <summary>True when the player moved himself since we last asked.</summary>
        public bool Moved { get; private set; }

        public static LordAvatar Create(Vector3 at)
        {
            var go = new GameObject("Lord");
            // He is spawned 2 up, so the controller starts clear of the ground and gravity settles
            // him.
            go.transform.position = at + Vector3.up * 2;
            var body = go.AddComponent<CharacterController>();
            body.height = 1.8f;
            body.radius = 0.4f;
            body.center = new Vector3(0, 0.9f, 0);

            var avatar = go.AddComponent<LordAvatar>();
            var art = ArtSet.Current;
            // On failure Dress has already destroyed the model, so the primitives are not laid
            // over it.
            if (art != null && art.Lord != null && avatar.Dress(art.Lord)) return avatar;

            Part(go, PrimitiveType.Capsule, new Vector3(0, 0.9f, 0), new Vector3(0.7f, 0.9f, 0.7f), Art.Rgb(40, 50, 90));
            Part(go, PrimitiveType.Cube, new Vector3(0, 1.0f, -0.28f), new Vector3(0.8f, 1.3f, 0.12f), Art.Rgb(130, 30, 40));
            Part(go, PrimitiveType.Sphere, new Vector3(0, 1.95f, 0), new Vector3(0.42f, 0.42f, 0.42f), Art.Rgb(222, 186, 150));
            Part(go, PrimitiveType.Cylinder, new Vector3(0, 2.2f, 0), new Vector3(0.36f, 0.08f, 0.36f), Art.Rgb(230, 190, 70));
            return avatar;
        }

        /// <summary>Put the character model in the capsule's place. False if it is not usable, so the caller can fall back to primitives.</summary>
        bool Dress(GameObject prefab)
        {
            var model = Object.Instantiate(prefab, transform);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;

            // The controller is the only collider; the model's own colliders and bodies go.
            foreach (var c in model.GetComponentsInChildren<Collider>()) Object.Destroy(c);
            foreach (var rb in model.GetComponentsInChildren<Rigidbody>()) Object.Destroy(rb);

            var anim = model.GetComponentInChildren<Animator>();
            // Only a humanoid rig can play the humanoid clips.
            if (anim == null || anim.avatar == null || !anim.avatar.isHuman) { Object.Destroy(model); return false; }

            var art = ArtSet.Current;
            if (art != null && art.Idle != null && art.Walk != null)
            {
                _walk = new HumanoidWalk(anim, art.Idle, art.Walk, art.Run, art.Work);
                _walk.Pose(0, 0, 0, 0, 0, 0);
                // The stride comes from the first folk entry if there is one, otherwise from the
                // walk clip, and is never below 0.6.
                _stride = art.Folk != null && art.Folk.Length > 0
                    ? art.Folk[0].Stride : Mathf.Max(_walk.ClipStride, 0.6f);
            }
            else anim.enabled = false;

            // Scale the model to man height.
            var bounds = new Bounds(transform.position, Vector3.zero);
            foreach (var r in model.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(r.bounds);
            // Near-flat models are left unscaled, so they are not blown up. A model 0.9 tall is
            // doubled.
            if (bounds.size.y > 0.1f) model.transform.localScale *= 1.8f / bounds.size.y;

            foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>())
                smr.updateWhenOffscreen = true;
            return true;
        }

        void LateUpdate()
        {
            if (_walk == null) return;
            // Speed comes from actual displacement rather than input, so a blocked walk shows no
            // stride.
            var step = transform.position - _last;
            _last = transform.position;
            // The floor keeps a zero frame time from dividing by zero.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            float speed = new Vector2(step.x, step.z).magnitude / dt;

            // Blend the loops by ground speed and advance the cycle by stride,
            // so the feet keep pace with the ground.
            _walking = Mathf.MoveTowards(_walking, Mathf.Clamp01(speed / 2.5f), 4f * dt);
            // Walking is at full weight from 2.5 a second, and running blends in between 2.2 and
            // 3.5. Both weights change by at most 4 a second.
            _running = Mathf.MoveTowards(_running, Mathf.InverseLerp(2.2f, 3.5f, speed), 4f * dt);
            float stride = _stride * Mathf.Lerp(1f, _walk.RunStrideRatio, _running);
            // One cycle per stride travelled. At 5 a second with a 1.2 stride, that is about 4.2
            // cycles a second.
            _phase = Mathf.Repeat(_phase + speed * dt / stride, 1f);
            _working = Mathf.MoveTowards(_working, Working ? 1f : 0f, 3f * dt);
            var session = GameSession.Instance;
            // The work clock runs on scaled time and stops while game speed is zero. With no
            // session it always runs.
            if (Working && (session == null || GameSession.Speeds[session.SpeedIndex] > 0))
                _workTime += Time.deltaTime;
            _walk.Pose(_phase, _walking, _running, Time.unscaledTime, _working, _workTime);
        }

        void OnDestroy() => _walk?.Dispose();

        static void Part(GameObject parent, PrimitiveType type, Vector3 at, Vector3 scale, Color color)
        {
            var part = GameObject.CreatePrimitive(type);
            Object.Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = at;
            part.transform.localScale = scale;
            part.GetComponent<MeshRenderer>().sharedMaterial = Art.Mat(color);
        }

        void Awake() => _body = GetComponent<CharacterController>();

        void Update()
        {
            // Move on XZ relative to the facing yaw; gravity keeps him on the ground.
            var move = Vector3.zero;
            var kb = Keyboard.current;
            if (Controlled && kb != null)
            {
                if (kb.wKey.isPressed) move.z += 1;
                if (kb.sKey.isPressed) move.z -= 1;
                if (kb.dKey.isPressed) move.x += 1;
                if (kb.aKey.isPressed) move.x -= 1;
            }

            Moved = move.sqrMagnitude > 0.01f;
            // Walking cancels any work in progress.
            if (Moved) Working = false;

            float speed = kb != null && kb.leftShiftKey.isPressed ? RunSpeed : WalkSpeed;
            var yaw = Quaternion.Euler(0, FacingYaw, 0);
            var velocity = yaw * move.normalized * speed;

            // He turns to face where he is walking.
            if (move.sqrMagnitude > 0.01f)
            {
                var want = Quaternion.LookRotation(yaw * move.normalized);
                transform.rotation = Quaternion.Slerp(transform.rotation, want, 12f * Time.unscaledDeltaTime);
            }

            // When grounded, a steady push of 1 keeps isGrounded true on the next Move. In the
            // air, the fall speed grows by 20 each second. Unscaled time keeps him moving while
            // the game is paused.
            _fall = _body.isGrounded ? 1f : _fall + Gravity * Time.unscaledDeltaTime;
            velocity.y = -_fall;

            _body.Move(velocity * Time.unscaledDeltaTime);
        }
    }
}
