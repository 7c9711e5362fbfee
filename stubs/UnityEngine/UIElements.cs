// Stand-in for Unity's UnityEngine.UIElements (UI Toolkit): the VisualElement tree, queries, class lists,
// focus and the element scheduler. No layout engine: layout rectangles are plain stored values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode
    {
        Position,
        Ignore
    }

    public class FocusController
    {
        internal static readonly FocusController shared = new FocusController();

        public Focusable focusedElement { get; private set; }

        // Moves focus: FocusOut and Blur go to the element losing it.
        internal void SetFocus(Focusable element)
        {
            Focusable old = focusedElement;
            if (old == element)
            {
                return;
            }
            // Unlike Unity, the newly focused element gets no FocusIn or Focus event.
            focusedElement = element;
            if (old != null)
            {
                old.SendEvent(new FocusOutEvent());
                old.SendEvent(new BlurEvent());
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }

        /// <summary>
        /// Every element shares one controller here, even off screen, while Unity's comes from the
        /// element's panel and is null outside one.
        /// </summary>
        public virtual FocusController focusController => FocusController.shared;

        public virtual void Focus()
        {
            // Only focusable is checked; Unity also requires the element to be enabled, visible
            // and in a panel before it takes focus.
            if (focusable)
            {
                FocusController.shared.SetFocus(this);
            }
        }

        public virtual void Blur()
        {
            if (FocusController.shared.focusedElement == this)
            {
                FocusController.shared.SetFocus(null);
            }
        }
    }

    public class VisualElement : Focusable
    {
        readonly List<VisualElement> hierarchyChildren = new List<VisualElement>();
        readonly List<string> classList = new List<string>();
        readonly InlineStyle inlineStyle = new InlineStyle();
        bool enabled = true;

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public VisualElement parent { get; private set; }
        public Rect layout { get; set; }
        public Rect contentRect => new Rect(0, 0, layout.width, layout.height);
        /// <summary>
        /// The stored layout rectangle comes back unchanged, where Unity adds the offsets and
        /// transforms of every ancestor to give panel coordinates.
        /// </summary>
        public Rect worldBound => layout;
        public IStyle style => inlineStyle;
        /// <summary>
        /// Resolved values are the inline ones set through style; Unity resolves them from style
        /// sheets and layout.
        /// </summary>
        public IResolvedStyle resolvedStyle => inlineStyle;
        public IVisualElementScheduler schedule => new Scheduler(this);

        // Elements that a control builds for itself; `show` prints their children in their place.
        internal bool isInternal;

        // Set on a UIDocument's root while the document is enabled: its tree is then on screen (in a panel).
        internal UIDocument document;

        internal bool inPanel
        {
            get
            {
                VisualElement e = this;
                while (e.parent != null)
                {
                    e = e.parent;
                }
                return e.document != null;
            }
        }

        internal override CallbackEventHandler parentHandler => parent;

        public virtual VisualElement contentContainer => this;

        public VisualElement this[int index] => contentContainer == this ? hierarchyChildren[index] : contentContainer[index];

        public int childCount => contentContainer == this ? hierarchyChildren.Count : contentContainer.childCount;

        public bool enabledSelf => enabled;

        // Unity's shorthand for style.visibility.
        public bool visible
        {
            get => style.visibility.keyword != StyleKeyword.Undefined || style.visibility.value == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public bool enabledInHierarchy => enabled && (parent == null || parent.enabledInHierarchy);

        internal IEnumerable<VisualElement> hierarchy => hierarchyChildren;

        public void SetEnabled(bool value)
        {
            enabled = value;
        }

        public void Add(VisualElement child)
        {
            Insert(childCount, child);
        }

        public void Insert(int index, VisualElement child)
        {
            if (contentContainer != this)
            {
                contentContainer.Insert(index, child);
                return;
            }
            if (child.parent == this && hierarchyChildren.IndexOf(child) < index)
            {
                index--;
            }
            child.RemoveFromHierarchy();
            hierarchyChildren.Insert(index, child);
            child.parent = this;
        }

        // Adds to this element's own children, bypassing contentContainer (Unity's hierarchy.Add).
        internal void AddInternal(VisualElement child)
        {
            child.RemoveFromHierarchy();
            hierarchyChildren.Add(child);
            child.parent = this;
        }

        public void Remove(VisualElement child)
        {
            if (contentContainer != this)
            {
                contentContainer.Remove(child);
                return;
            }
            if (child.parent != this)
            {
                throw new ArgumentException("This VisualElement is not my child");
            }
            child.RemoveFromHierarchy();
        }

        public void RemoveFromHierarchy()
        {
            if (parent != null)
            {
                parent.hierarchyChildren.Remove(this);
                parent = null;
            }
        }

        public void Clear()
        {
            if (contentContainer != this)
            {
                contentContainer.Clear();
                return;
            }
            foreach (VisualElement child in hierarchyChildren.ToArray())
            {
                child.RemoveFromHierarchy();
            }
        }

        public VisualElement ElementAt(int index)
        {
            return this[index];
        }

        public int IndexOf(VisualElement element)
        {
            return contentContainer == this ? hierarchyChildren.IndexOf(element) : contentContainer.IndexOf(element);
        }

        public IEnumerable<VisualElement> Children()
        {
            return contentContainer == this ? hierarchyChildren.ToList() : contentContainer.Children();
        }

        public bool Contains(VisualElement child)
        {
            for (VisualElement p = child; p != null; p = p.parent)
            {
                if (p == this)
                {
                    return true;
                }
            }
            return false;
        }

        public void AddToClassList(string className)
        {
            if (!classList.Contains(className))
            {
                classList.Add(className);
            }
        }

        public void RemoveFromClassList(string className)
        {
            classList.Remove(className);
        }

        public bool ClassListContains(string className)
        {
            return classList.Contains(className);
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
            {
                AddToClassList(className);
            }
            else
            {
                RemoveFromClassList(className);
            }
        }

        public void ToggleInClassList(string className)
        {
            EnableInClassList(className, !ClassListContains(className));
        }

        public IEnumerable<string> GetClasses()
        {
            return classList;
        }

        public VisualElement Q(string name = null, string className = null)
        {
            return Q<VisualElement>(name, className);
        }

        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            return Query<T>(name, className).First();
        }

        public UQueryBuilder<VisualElement> Query(string name = null, string className = null)
        {
            return Query<VisualElement>(name, className);
        }

        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement
        {
            // Matches are gathered once, when Query is called. Unity's builder runs its search
            // each time a result is asked for, so later tree changes show there but not here.
            var found = new List<T>();
            Collect(this, name, className, found);
            return new UQueryBuilder<T>(found);
        }

        // Depth-first, parents before children, starting with the element itself (as UQuery does).
        static void Collect<T>(VisualElement e, string name, string className, List<T> found) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.classList.Contains(className)))
            {
                found.Add(t);
            }
            foreach (VisualElement child in e.hierarchyChildren)
            {
                Collect(child, name, className, found);
            }
        }

        public override string ToString()
        {
            return GetType().Name + " " + name;
        }
    }

    public class BindableElement : VisualElement
    {
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly List<T> elements;

        internal UQueryBuilder(List<T> elements)
        {
            this.elements = elements;
        }

        public T First()
        {
            return elements.Count > 0 ? elements[0] : null;
        }

        public List<T> ToList()
        {
            return new List<T>(elements);
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (T e in elements.ToArray())
            {
                funcCall(e);
            }
        }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    // Items run from the frame loop: Device.Tick calls Scheduler.Tick every frame.
    class Scheduler : IVisualElementScheduler
    {
        static readonly List<ScheduledItem> items = new List<ScheduledItem>();
        readonly VisualElement element;

        public Scheduler(VisualElement element)
        {
            this.element = element;
        }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new ScheduledItem(element, updateEvent);
            item.Resume();
            return item;
        }

        internal static void Add(ScheduledItem item)
        {
            if (!items.Contains(item))
            {
                items.Add(item);
            }
        }

        internal static void Remove(ScheduledItem item)
        {
            items.Remove(item);
        }

        // Runs the due items of elements that are on screen (a detached element's items wait, as in Unity).
        internal static void Tick()
        {
            long now = Environment.TickCount64;
            foreach (ScheduledItem item in items.ToArray())
            {
                if (items.Contains(item) && now >= item.due && item.element.inPanel)
                {
                    item.Run(now);
                }
            }
        }

        internal class ScheduledItem : IVisualElementScheduledItem
        {
            readonly Action action;
            long interval = -1;
            internal long due;

            public ScheduledItem(VisualElement element, Action action)
            {
                this.element = element;
                this.action = action;
                due = Environment.TickCount64;
            }

            internal readonly VisualElement element;

            internal void Run(long now)
            {
                if (interval < 0)
                {
                    Pause();
                }
                else
                {
                    due = now + interval;
                }
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }

            public void Resume()
            {
                Add(this);
            }

            public void Pause()
            {
                Remove(this);
            }

            public void ExecuteLater(long delayMs)
            {
                due = Environment.TickCount64 + delayMs;
                Resume();
            }

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                due = Environment.TickCount64 + delayMs;
                return this;
            }

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                interval = intervalMs;
                return this;
            }
        }
    }
}
