/*
 * Drives the camera in LateUpdate, either orbiting a ground pivot in strategy mode or orbiting
 * close behind Lord in lord mode. Tab calls SetMode, which hands control to the avatar, starts the
 * lord view at the strategy yaw, and on return moves the pivot to the avatar's position. Scroll
 * and drag input is ignored whenever PointerOverUi reports the pointer over a panel. LookAt starts
 * a smoothed glide of the pivot that any keyboard pan cancels.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TheGreatGame.Client.View;

/// <summary>Strategy camera in <see cref="ViewMode.Strategy"/>, a close orbit around the player's seat in <see cref="ViewMode.Lord"/>.</summary>
public sealed class CameraRig : MonoBehaviour
{
    public LordAvatar Lord;
    /// <summary>Set by the HUD so the pointer over a panel does not also drag or pan the world.</summary>
    public Func<Vector2, bool> PointerOverUi = _ => false;

    Camera _camera;
    Vector3 _pivot;
    float _yaw = 30, _pitch = 52, _distance = 260;
    /// <summary>
    /// The lord orbit keeps its own pitch, distance and yaw, separate from the strategy values.
    /// </summary>
    float _lordPitch = 14, _lordDistance = 8, _lordYaw;
    Vector3 _flyTo;
    bool _flying;

    public ViewMode Mode { get; private set; }
    public Camera Camera => _camera;
    public event Action<ViewMode> ModeChanged;

    void Awake() => _camera = GetComponent<Camera>();

    /// <summary>
    /// Distance changes at once, while the pivot glides towards the point over the following
    /// frames.
    /// </summary>
    public void LookAt(Vector3 point, float distance = 260) { _flyTo = point; _flying = true; _distance = distance; }
    public void Jump(Vector3 point) { _pivot = point; _flying = false; }

    /// <summary>Place the strategy camera exactly, for a normalised screenshot.</summary>
    public void Frame(Vector3 pivot, float yaw, float pitch, float distance)
    {
        _pivot = pivot; _flying = false;
        _yaw = yaw; _pitch = pitch; _distance = distance;
    }

    public void SetMode(ViewMode mode)
    {
        // Returning early means ModeChanged fires only on a real change.
        if (mode == Mode) return;
        Mode = mode;

        if (Lord != null) Lord.Controlled = mode == ViewMode.Lord;
        // Copying the yaw stops the view swinging round on entering lord mode.
        if (mode == ViewMode.Lord && Lord != null) _lordYaw = _yaw;
        if (mode == ViewMode.Strategy && Lord != null) Jump(Lord.transform.position);

        ModeChanged?.Invoke(mode);
    }

    void LateUpdate()
    {
        var keyboard = Keyboard.current;
        var mouse = Mouse.current;

        // Tab toggles between the two views.
        if (keyboard != null && keyboard.tabKey.wasPressedThisFrame)
            SetMode(Mode == ViewMode.Strategy ? ViewMode.Lord : ViewMode.Strategy);

        bool overUi = mouse != null && PointerOverUi(mouse.position.ReadValue());

        // Unscaled delta time keeps the camera moving while game time is paused or slowed.
        if (Mode == ViewMode.Strategy) Strategy(keyboard, mouse, overUi, Time.unscaledDeltaTime);
        else Follow(mouse, overUi);
    }

    void Strategy(Keyboard keyboard, Mouse mouse, bool overUi, float dt)
    {
        // Pan on the ground plane, relative to where we are looking.
        var pan = Vector2.zero;
        if (keyboard != null)
        {
            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) pan.y += 1;
            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) pan.y -= 1;
            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) pan.x += 1;
            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) pan.x -= 1;

            if (keyboard.qKey.isPressed) _yaw += 70 * dt;
            if (keyboard.eKey.isPressed) _yaw -= 70 * dt;
        }

        var yawRotation = Quaternion.Euler(0, _yaw, 0);
        // Pan speed grows with zoom, so at distance 260 the pivot moves 234 units per second.
        float speed = _distance * 0.9f;
        // Pan is rotated by yaw only, so W always moves along the ground in the direction the
        // camera faces.
        _pivot += yawRotation * new Vector3(pan.x, 0, pan.y) * speed * dt;
        if (pan != Vector2.zero) _flying = false;

        if (mouse != null && !overUi)
        {
            float scroll = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) > 0.01f)
                _distance = Mathf.Clamp(_distance * (1f - Mathf.Sign(scroll) * 0.1f), 25f, 2200f);

            var drag = mouse.delta.ReadValue();
            if (mouse.rightButton.isPressed)
            {
                _yaw += drag.x * 0.25f;
                _pitch = Mathf.Clamp(_pitch - drag.y * 0.2f, 20f, 85f);
            }
            if (mouse.middleButton.isPressed)
                _pivot -= yawRotation * new Vector3(drag.x, 0, drag.y) * _distance * 0.0015f;
        }

        if (_flying)
        {
            // 1 - exp(-4 dt) makes the glide independent of frame rate; at 60 frames per second it
            // closes about 6.4% of the gap each frame.
            _pivot = Vector3.Lerp(_pivot, _flyTo, 1f - Mathf.Exp(-4f * dt));
            // Within one unit the glide stops, so the pivot settles instead of creeping forever.
            if ((_pivot - _flyTo).sqrMagnitude < 1f) _flying = false;
        }

        var rotation = Quaternion.Euler(_pitch, _yaw, 0);
        // The camera sits distance units back along its view direction, so the pivot stays at
        // screen centre.
        transform.position = _pivot - rotation * Vector3.forward * _distance;
        transform.rotation = rotation;
    }

    void Follow(Mouse mouse, bool overUi)
    {
        // With no avatar the camera stays where it was.
        if (Lord == null) return;

        if (mouse != null && !overUi)
        {
            float scroll = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) > 0.01f)
                _lordDistance = Mathf.Clamp(_lordDistance * (1f - Mathf.Sign(scroll) * 0.1f), 2.5f, 30f);

            if (mouse.rightButton.isPressed)
            {
                var drag = mouse.delta.ReadValue();
                _lordYaw += drag.x * 0.25f;
                // Pitch may go to -10 degrees, letting the view look slightly upward.
                _lordPitch = Mathf.Clamp(_lordPitch - drag.y * 0.2f, -10f, 70f);
            }
        }

        // The avatar turns to face the camera's yaw.
        Lord.FacingYaw = _lordYaw;
        // The orbit centres 1.7 units above the avatar's position instead of at its feet.
        var focus = Lord.transform.position + Vector3.up * 1.7f;
        var rotation = Quaternion.Euler(_lordPitch, _lordYaw, 0);
        transform.position = focus - rotation * Vector3.forward * _lordDistance;
        transform.rotation = rotation;
    }
}
