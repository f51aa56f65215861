// Stand-in for Unity's player loop and devices, not Unity itself. Host's part: Unity has no API for any of
// this; it is what the engine, the hardware and the player do, called by the host (the example, the tests).
//
//   Host.Frame(float dt = 1/60)          one frame: Time advances by dt, the host's input lands, then Start (for
//                                        behaviours not yet started), Update, LateUpdate (by [DefaultExecutionOrder],
//                                        then creation), the queued destroys, then the UI layout pass
//   Host.Frames(int n, float dt = 1/60)  n frames
//   Host.PressKey(KeyCode) / Host.ReleaseKey(KeyCode)       a keyboard key (legacy Input and Keyboard.current.anyKey)
//   Host.ConnectGamepad(string product = "Xbox Controller", string manufacturer = "Microsoft")
//                                        plugs in a fresh pad: Gamepad.current is it (product/manufacturer are its
//                                        description, for pads of other makes)
//   Host.DisconnectGamepad()             Gamepad.current becomes null
//   Host.PressPad(string control) / Host.ReleasePad(string control)
//                                        a pad button by its Gamepad property path: "buttonSouth", "dpad.up",
//                                        "leftShoulder", "rightTrigger", "leftStick.up" ...
//   Host.SetStick(string stick, Vector2 v)  "leftStick" / "rightStick" (or "dpad"); (0,0) lets go
//   Host.Click(GameObject go)            a left mouse click on go: pointer down (to go or the nearest parent that
//                                        takes it, selecting it), up, click, as the input module sends them
//   Host.Type(GameObject go, string text) a player clicking into go's TMP_InputField, typing text and ending the edit
using System;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public static class Host
    {
        public static void Frame(float dt = 1f / 60f) => Engine.Frame(dt);

        public static void Frames(int n, float dt = 1f / 60f)
        {
            for (int i = 0; i < n; i++) Engine.Frame(dt);
        }

        public static void PressKey(KeyCode key)
        {
            Input.Pending.Add(key);
            Keyboard.current.anyKey.next = 1f;
        }

        public static void ReleaseKey(KeyCode key)
        {
            Input.Pending.Remove(key);
            Keyboard.current.anyKey.next = Input.Pending.Count > 0 ? 1f : 0f;
        }

        public static Gamepad ConnectGamepad(string product = "Xbox Controller", string manufacturer = "Microsoft")
        {
            DisconnectGamepad();
            var g = new Gamepad { description = new InputDeviceDescription { product = product, manufacturer = manufacturer } };
            g.displayName = product;
            InputDevice.Connected.Add(g);
            Gamepad.current = g;
            return g;
        }

        public static void DisconnectGamepad()
        {
            if (Gamepad.current != null) InputDevice.Connected.Remove(Gamepad.current);
            Gamepad.current = null;
        }

        static Gamepad Pad => Gamepad.current ?? throw new InvalidOperationException("No gamepad is connected (Host.ConnectGamepad).");

        public static void PressPad(string control) => Button(control).next = 1f;
        public static void ReleasePad(string control) => Button(control).next = 0f;

        static ButtonControl Button(string control)
            => Pad.Find(control) as ButtonControl ?? throw new ArgumentException("'" + control + "' is not a button of the gamepad");

        public static void SetStick(string stick, Vector2 v)
        {
            if (!(Pad.Find(stick) is Vector2Control s)) throw new ArgumentException("'" + stick + "' is not a stick of the gamepad");
            s.Set(v);
        }

        // The scene's EventSystem, as every game scene has one.
        static EventSystem Events => EventSystem.current ?? new GameObject("EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();

        public static void Click(GameObject go)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            var es = Events;
            var at = go.transform is RectTransform rt ? Centre(rt) : (Vector2)go.transform.position;
            var ped = new PointerEventData(es) { button = PointerEventData.InputButton.Left, position = at };
            // A press on anything but the selected control takes the selection off it first.
            if (ExecuteEvents.GetEventHandler<ISelectHandler>(go) != es.currentSelectedGameObject)
                es.SetSelectedGameObject(null, ped);
            var pressed = ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.pointerDownHandler)
                ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(go);
            if (pressed == null) return;
            ExecuteEvents.Execute(pressed, ped, ExecuteEvents.pointerUpHandler);
            if (ExecuteEvents.GetEventHandler<IPointerClickHandler>(go) == pressed)
                ExecuteEvents.Execute(pressed, ped, ExecuteEvents.pointerClickHandler);
        }

        public static void Type(GameObject go, string text)
        {
            var f = go.GetComponent<TMP_InputField>() ?? throw new ArgumentException(go.name + " has no TMP_InputField");
            Click(go);
            f.ActivateInputField();
            f.text = text;
            f.DeactivateInputField();
        }

        static Vector2 Centre(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return (c[0] + c[2]) * 0.5f;
        }
    }
}
