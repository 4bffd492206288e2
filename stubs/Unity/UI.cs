// Stand-in for the Unity engine's events and UI (UnityEngine.Events, UnityEngine.UI,
// UnityEngine.EventSystems) and for TextMesh Pro (TMPro): values and listeners, nothing is drawn.
// The host sets the fields and fires the clicks and pointer events a person would.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);
    public delegate void UnityAction<T0, T1>(T0 a, T1 b);
    public delegate void UnityAction<T0, T1, T2>(T0 a, T1 b, T2 c);

    /// <summary>Listeners run in the order added; a listener removed during a call still runs.</summary>
    public class UnityEventBase<D> where D : Delegate
    {
        protected readonly List<D> listeners = new List<D>();
        public void AddListener(D call) { listeners.Add(call); }
        public void RemoveListener(D call) { listeners.Remove(call); }
        protected D[] calls() { return listeners.ToArray(); }
    }

    public class UnityEvent : UnityEventBase<UnityAction>
    {
        public void Invoke() { foreach (var l in calls()) l(); }
    }

    public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>>
    {
        public void Invoke(T0 a) { foreach (var l in calls()) l(a); }
    }

    public class UnityEvent<T0, T1> : UnityEventBase<UnityAction<T0, T1>>
    {
        public void Invoke(T0 a, T1 b) { foreach (var l in calls()) l(a, b); }
    }

    public class UnityEvent<T0, T1, T2> : UnityEventBase<UnityAction<T0, T1, T2>>
    {
        public void Invoke(T0 a, T1 b, T2 c) { foreach (var l in calls()) l(a, b, c); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    /// <summary>Setting text fires onValueChanged when the value changes, as typing does.</summary>
    public class InputField : Behaviour
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        string value = "";

        public string text
        {
            get { return value; }
            set
            {
                if (this.value == value) return;
                this.value = value ?? "";
                onValueChanged.Invoke(this.value);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    using UnityEngine.Events;

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
    }

    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop }

    /// <summary>Hands each pointer event to the entries registered for its type.</summary>
    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        void execute(EventTriggerType id, BaseEventData data)
        {
            foreach (var e in triggers.ToArray())
                if (e.eventID == id) e.callback.Invoke(data);
        }

        /// <summary>
        /// Only pointer down, pointer up and drag are forwarded. Unity's EventTrigger also handles
        /// enter, exit, click and drop, and entries of those types never run here.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData data) { execute(EventTriggerType.PointerDown, data); }
        public virtual void OnPointerUp(PointerEventData data) { execute(EventTriggerType.PointerUp, data); }
        public virtual void OnDrag(PointerEventData data) { execute(EventTriggerType.Drag, data); }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public void SetText(string s) { text = s; }
    }
}
