// Stand-in for Unity's UnityEngine.UIElements (UI Toolkit): events, callback registration and dispatch
// (trickle-down from the root to the target, then bubbling back up the parents).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public enum TrickleDown
    {
        NoTrickleDown,
        TrickleDown
    }

    public abstract class EventBase
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        internal virtual bool bubbles => true;

        public void StopPropagation()
        {
            isPropagationStopped = true;
        }

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        class Registration
        {
            public Type type;
            public Delegate callback;
            public Action<EventBase> invoke;
            public bool trickle;
        }

        readonly List<Registration> registrations = new List<Registration>();

        internal virtual CallbackEventHandler parentHandler => null;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            Add(typeof(TEventType), callback, e => callback((TEventType)e), useTrickleDown);
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            Add(typeof(TEventType), callback, e => callback((TEventType)e, userArgs), useTrickleDown);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            registrations.RemoveAll(r => r.type == typeof(TEventType) && r.trickle == trickle && Equals(r.callback, callback));
        }

        void Add(Type type, Delegate callback, Action<EventBase> invoke, TrickleDown useTrickleDown)
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            // As in Unity, registering the same callback twice for the same phase has no effect.
            if (registrations.Exists(r => r.type == type && r.trickle == trickle && Equals(r.callback, callback)))
            {
                return;
            }
            registrations.Add(new Registration { type = type, callback = callback, invoke = invoke, trickle = trickle });
        }

        // Runs this handler's callbacks for one phase; exceptions from callbacks are logged, as Unity does.
        internal void Invoke(EventBase e, bool trickle)
        {
            Type type = e.GetType();
            foreach (Registration r in registrations.ToArray())
            {
                if (r.type != type || r.trickle != trickle)
                {
                    continue;
                }
                e.currentTarget = this;
                try
                {
                    r.invoke(e);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
                if (e.isImmediatePropagationStopped)
                {
                    return;
                }
            }
        }

        public void SendEvent(EventBase e)
        {
            if (e.target == null)
            {
                e.target = this;
            }
            var path = new List<CallbackEventHandler>();
            for (CallbackEventHandler p = parentHandler; p != null; p = p.parentHandler)
            {
                path.Add(p);
            }
            for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
            {
                path[i].Invoke(e, true);
            }
            if (!e.isPropagationStopped)
            {
                Invoke(e, true);
                if (!e.isImmediatePropagationStopped)
                {
                    Invoke(e, false);
                }
            }
            for (int i = 0; i < path.Count && e.bubbles && !e.isPropagationStopped; i++)
            {
                path[i].Invoke(e, false);
            }
            e.currentTarget = null;
        }
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }

        /// <summary>
        /// Makes a new event each call and pools nothing, unlike Unity, where pooled events go back
        /// to the pool when disposed.
        /// </summary>
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            return new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
        }
    }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public int button { get; set; }
    }

    public class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public class MouseUpEvent : MouseEventBase<MouseUpEvent> { }
    public class MouseOverEvent : MouseEventBase<MouseOverEvent> { }
    public class MouseOutEvent : MouseEventBase<MouseOutEvent> { }

    public class WheelEvent : MouseEventBase<WheelEvent>
    {
        public Vector3 delta { get; set; }
    }

    public class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
    }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
    }

    public class FocusOutEvent : FocusEventBase<FocusOutEvent> { }

    public class BlurEvent : FocusEventBase<BlurEvent>
    {
        internal override bool bubbles => false;
    }

    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }
        internal override bool bubbles => false;
    }
}
