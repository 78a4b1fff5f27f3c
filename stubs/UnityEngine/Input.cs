// A stand-in for the Unity engine (Unity cannot be had here): the Input System's Keyboard and Mouse, whose state the host sets each frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        protected InputControl(string name) { this.name = name; }
        public string name { get; }
        public override string ToString() => name;
    }

    public abstract class InputControl<TValue> : InputControl
    {
        protected InputControl(string name) : base(name) { }
        public abstract TValue ReadValue();
    }

    public abstract class InputDevice
    {
    }

    public class Keyboard : InputDevice
    {
        // Never null here: there is always a keyboard.
        public static Keyboard current { get; } = new Keyboard();

        readonly List<KeyControl> _keys = new();

        public Keyboard()
        {
            KeyControl K(string name) { var k = new KeyControl(name); _keys.Add(k); return k; }
            escapeKey = K("escape"); tabKey = K("tab"); spaceKey = K("space"); backspaceKey = K("backspace");
            enterKey = K("enter"); numpadEnterKey = K("numpadEnter"); f3Key = K("f3");
            aKey = K("a"); bKey = K("b"); dKey = K("d"); eKey = K("e"); qKey = K("q"); rKey = K("r"); sKey = K("s"); wKey = K("w");
            upArrowKey = K("upArrow"); downArrowKey = K("downArrow"); leftArrowKey = K("leftArrow"); rightArrowKey = K("rightArrow");
            leftShiftKey = K("leftShift"); rightShiftKey = K("rightShift");
            shiftKey = new ButtonControl("shift", leftShiftKey, rightShiftKey);
        }

        // Every key (not the composite shiftKey): the host calls SetFrame on each, every frame.
        public IReadOnlyList<KeyControl> allKeys => _keys;

        public KeyControl escapeKey { get; }
        public KeyControl tabKey { get; }
        public KeyControl spaceKey { get; }
        public KeyControl backspaceKey { get; }
        public KeyControl enterKey { get; }
        public KeyControl numpadEnterKey { get; }
        public KeyControl f3Key { get; }
        public KeyControl aKey { get; }
        public KeyControl bKey { get; }
        public KeyControl dKey { get; }
        public KeyControl eKey { get; }
        public KeyControl qKey { get; }
        public KeyControl rKey { get; }
        public KeyControl sKey { get; }
        public KeyControl wKey { get; }
        public KeyControl upArrowKey { get; }
        public KeyControl downArrowKey { get; }
        public KeyControl leftArrowKey { get; }
        public KeyControl rightArrowKey { get; }
        public KeyControl leftShiftKey { get; }
        public KeyControl rightShiftKey { get; }
        // Either shift, as in Unity; may also be set directly.
        public ButtonControl shiftKey { get; }
    }

    public class Mouse : InputDevice
    {
        // Never null here: there is always a mouse.
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton");
        public ButtonControl middleButton { get; } = new ButtonControl("middleButton");
        public Vector2Control position { get; } = new Vector2Control("position");
        public Vector2Control delta { get; } = new Vector2Control("delta");
        public Vector2Control scroll { get; } = new Vector2Control("scroll");
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        readonly ButtonControl[] _parts;
        bool _down, _before;

        public ButtonControl(string name) : base(name) { _parts = System.Array.Empty<ButtonControl>(); }
        internal ButtonControl(string name, params ButtonControl[] parts) : base(name) { _parts = parts; }

        bool Down { get { if (_down) return true; foreach (var p in _parts) if (p.Down) return true; return false; } }
        bool Before { get { if (_before) return true; foreach (var p in _parts) if (p.Before) return true; return false; } }

        public bool isPressed => Down;
        public bool wasPressedThisFrame => Down && !Before;
        public override float ReadValue() => Down ? 1f : 0f;

        // Host: call once per frame with whether the button is held in this frame.
        public void SetFrame(bool down) { _before = _down; _down = down; }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string name) : base(name) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control(string name) : base(name) { }
        /// <summary>
        /// Unity's Vector2Control has no settable value; here the host writes position, delta and
        /// scroll straight into it, and each keeps what was written until the next write.
        /// </summary>
        public Vector2 Value { get; set; }
        public override Vector2 ReadValue() => Value;
    }
}
