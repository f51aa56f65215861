// Stand-in for Unity's input: the legacy Input class with KeyCode, and the Input System (Gamepad, Mouse,
// Keyboard and their controls), not Unity itself. There is no hardware: the host presses, releases and moves
// (Host.PressKey, Host.PressPad, Host.SetStick ...); what it does between two frames is seen from the next
// Host.Frame on, and "this frame" reads hold only on the frame where a control changed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Pending = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);

        internal static void NextFrame()
        {
            before = held;
            held = new HashSet<KeyCode>(Pending);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputControl parent { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        /// <summary>
        /// The Input System returns the layout name with the path, such as
        /// "Button:/Gamepad/buttonSouth", while this returns the path alone.
        /// </summary>
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public struct InputDeviceDescription
    {
        public string manufacturer { get; set; }
        public string product { get; set; }
    }

    public class InputDevice : InputControl
    {
        /// <summary>Connected devices, stepped at the start of each frame.</summary>
        internal static readonly List<InputDevice> Connected = new List<InputDevice>();

        readonly List<InputControl> controls = new List<InputControl>();
        int updated = -1;

        public IReadOnlyList<InputControl> allControls => controls;
        public InputDeviceDescription description { get; internal set; }
        /// <summary>A control of this device changed at the start of this frame.</summary>
        public bool wasUpdatedThisFrame => updated == Time.frameCount;

        internal T Add<T>(string n, InputControl under = null) where T : InputControl, new()
        {
            // Display names equal the internal names here, unlike the Input System, whose layouts
            // give readable labels.
            var c = new T { name = n, displayName = n, parent = under ?? this, device = this };
            controls.Add(c);
            return c;
        }

        /// <summary>A control by its property path from the device, such as "buttonSouth" or "dpad.up".</summary>
        internal InputControl Find(string p)
        {
            object at = this;
            foreach (var part in p.Split('.', '/'))
            {
                var prop = at?.GetType().GetProperty(part);
                at = prop != null && typeof(InputControl).IsAssignableFrom(prop.PropertyType) ? prop.GetValue(at) : null;
            }
            return at as InputControl ?? throw new ArgumentException($"{GetType().Name} has no control '{p}'");
        }

        internal static void NextFrame()
        {
            foreach (var d in Connected.ToArray())
            {
                bool changed = false;
                foreach (var c in d.controls) if (c is AxisControl a && a.Step()) changed = true;
                // A device counts as updated here only when one of its values changed, whereas in
                // the Input System any state event received in the frame sets wasUpdatedThisFrame,
                // even one that repeats the old value.
                if (changed) d.updated = Time.frameCount;
            }
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }

        public Gamepad()
        {
            name = displayName = "Gamepad";
            buttonSouth = Add<ButtonControl>("buttonSouth");
            buttonEast = Add<ButtonControl>("buttonEast");
            buttonWest = Add<ButtonControl>("buttonWest");
            buttonNorth = Add<ButtonControl>("buttonNorth");
            leftShoulder = Add<ButtonControl>("leftShoulder");
            rightShoulder = Add<ButtonControl>("rightShoulder");
            leftTrigger = Add<ButtonControl>("leftTrigger");
            rightTrigger = Add<ButtonControl>("rightTrigger");
            startButton = Add<ButtonControl>("start");
            selectButton = Add<ButtonControl>("select");
            leftStickButton = Add<ButtonControl>("leftStickPress");
            rightStickButton = Add<ButtonControl>("rightStickPress");
            dpad = Add<DpadControl>("dpad");
            dpad.Build();
            leftStick = Add<StickControl>("leftStick");
            leftStick.Build();
            rightStick = Add<StickControl>("rightStick");
            rightStick.Build();
        }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
    }

    public class Mouse : InputDevice
    {
        /// <summary>
        /// Mouse.current and Keyboard.current always exist in this stub; in the Input System they
        /// are null when no such device is connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();

        Mouse()
        {
            name = displayName = "Mouse";
            position = Add<Vector2Control>("position");
            position.Build();
            // Delta keeps whatever the host last set until it sets another, whereas the Input
            // System's mouse delta drops back to zero on a frame with no movement.
            delta = Add<Vector2Control>("delta");
            delta.Build();
            leftButton = Add<ButtonControl>("leftButton");
            rightButton = Add<ButtonControl>("rightButton");
            Connected.Add(this);
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();

        Keyboard()
        {
            name = displayName = "Keyboard";
            anyKey = Add<AnyKeyControl>("anyKey");
            Connected.Add(this);
        }

        /// <summary>Pressed while any key is down (Host.PressKey).</summary>
        public AnyKeyControl anyKey { get; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float now, was, next;

        public override float ReadValue() => now;

        // The host's last value becomes this frame's; true when it changed.
        internal bool Step()
        {
            was = now;
            now = next;
            return now != was;
        }
    }

    public class ButtonControl : AxisControl
    {
        // Unity's default press point.
        const float Point = 0.5f;

        public bool isPressed => now >= Point;
        public bool wasPressedThisFrame => now >= Point && was < Point;
        public bool wasReleasedThisFrame => now < Point && was >= Point;
    }

    public class AnyKeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; private set; }
        public AxisControl y { get; private set; }

        internal virtual void Build()
        {
            x = device.Add<AxisControl>("x", this);
            y = device.Add<AxisControl>("y", this);
        }

        internal virtual void Set(Vector2 v)
        {
            x.next = v.x;
            y.next = v.y;
        }

        public override Vector2 ReadValue() => new Vector2(x.now, y.now);
    }

    /// <summary>A stick: its value and its four directions as buttons.</summary>
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        internal override void Build()
        {
            base.Build();
            up = device.Add<ButtonControl>("up", this);
            down = device.Add<ButtonControl>("down", this);
            left = device.Add<ButtonControl>("left", this);
            right = device.Add<ButtonControl>("right", this);
        }

        internal override void Set(Vector2 v)
        {
            // Values pass through unchanged, with none of the deadzone processing the Input System
            // applies to gamepad sticks.
            base.Set(v);
            up.next = Math.Max(0f, v.y);
            down.next = Math.Max(0f, -v.y);
            left.next = Math.Max(0f, -v.x);
            right.next = Math.Max(0f, v.x);
        }
    }

    /// <summary>The d-pad: four buttons, read together as a direction.</summary>
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        internal override void Build()
        {
            up = device.Add<ButtonControl>("up", this);
            down = device.Add<ButtonControl>("down", this);
            left = device.Add<ButtonControl>("left", this);
            right = device.Add<ButtonControl>("right", this);
        }

        internal override void Set(Vector2 v)
        {
            up.next = v.y > 0f ? 1f : 0f;
            down.next = v.y < 0f ? 1f : 0f;
            left.next = v.x < 0f ? 1f : 0f;
            right.next = v.x > 0f ? 1f : 0f;
        }

        /// <summary>
        /// A diagonal reads here with length about 1.41: up and right give (1, 1). The Input
        /// System's d-pad scales diagonals to length 1.
        /// </summary>
        public override Vector2 ReadValue() => new Vector2(right.now - left.now, up.now - down.now);
    }
}
