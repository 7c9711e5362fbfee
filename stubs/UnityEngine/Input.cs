// Stand-in for Unity's input: the old Input API (state the device sets), KeyCode, Cursor, Event (IMGUI),
// and the Input System's PlayerInput/InputValue and InputSystemUIInputModule, plus UnityEngine.EventSystems.EventSystem.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    // The old input API reads the mouse position that the device stand-in sets.
    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    // The IMGUI event being handled; the device sets it when it sends mouse and key events.
    public class Event
    {
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Layout;
    }
}

namespace UnityEngine.InputSystem
{
    // The value an input action hands to an On<Action>(InputValue) message.
    public class InputValue
    {
        private readonly object value;

        // Stand-in only: the device builds the value it sends (a float, Vector2 or Vector3).
        public InputValue(object value) { this.value = value; }

        public bool isPressed { get { return Get<float>() >= 0.5f; } }

        public T Get<T>()
        {
            object v = value;
            if (v is T)
            {
                return (T)v;
            }
            if (typeof(T) == typeof(float))
            {
                v = v is Vector2 ? ((Vector2)v).magnitude : v is Vector3 ? ((Vector3)v).magnitude : v is bool ? ((bool)v ? 1f : 0f) : Convert.ToSingle(v);
            }
            else if (typeof(T) == typeof(Vector2))
            {
                v = v is Vector3 ? (Vector2)(Vector3)v : new Vector2(Convert.ToSingle(v), 0);
            }
            else if (typeof(T) == typeof(Vector3))
            {
                v = v is Vector2 ? (Vector3)(Vector2)v : new Vector3(Convert.ToSingle(v), 0, 0);
            }
            else if (typeof(T) == typeof(bool))
            {
                v = Get<float>() >= 0.5f;
            }
            return (T)v;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public UI.InputSystemUIInputModule uiInputModule { get; set; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour { }
}
