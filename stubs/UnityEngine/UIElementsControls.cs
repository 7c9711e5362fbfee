// Stand-in for Unity's UnityEngine.UIElements (UI Toolkit): the controls the client uses (Label, Button,
// TextField, Toggle, RadioButton(Group), GroupBox, DropdownField, Slider, ProgressBar, Foldout, ScrollView,
// ListView). A field's value change sends ChangeEvent<T> while the field is on a shown document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.UnregisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    public class TextElement : BindableElement
    {
        public virtual string text { get; set; } = "";
    }

    /// <summary>
    /// Unity gives every Label the classes unity-text-element and unity-label, but this stub adds
    /// neither, so a query by either class finds no labels here.
    /// </summary>
    public class Label : TextElement
    {
    }

    public enum MouseButton
    {
        LeftMouse,
        RightMouse,
        MiddleMouse
    }

    public struct ManipulatorActivationFilter
    {
        public MouseButton button;
    }

    // A button's click handling; with no activators left the button no longer reports clicks.
    public class Clickable
    {
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>
        {
            new ManipulatorActivationFilter { button = MouseButton.LeftMouse }
        };
    }

    public class Button : TextElement
    {
        public Button()
        {
            focusable = true;
            AddToClassList("unity-button");
        }

        public event Action clicked;

        public Clickable clickable { get; set; } = new Clickable();

        internal void Click()
        {
            if (clickable != null && clickable.activators.Count > 0)
            {
                clicked?.Invoke();
            }
        }
    }

    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        protected TValueType rawValue;

        /// <summary>
        /// Unity's BaseField also adds the class unity-base-field and shows label in a Label child
        /// of its own, but here label is only stored and no child is made.
        /// </summary>
        protected BaseField()
        {
            focusable = true;
        }

        public string label { get; set; }

        public virtual TValueType value
        {
            get => rawValue;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(rawValue, value))
                {
                    return;
                }
                TValueType previous = rawValue;
                SetValueWithoutNotify(value);
                if (inPanel)
                {
                    SendEvent(ChangeEvent<TValueType>.GetPooled(previous, rawValue));
                }
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            rawValue = newValue;
        }
    }

    public class TextField : BaseField<string>
    {
        public TextField()
        {
            rawValue = "";
            AddToClassList("unity-text-field");
        }

        public bool isPasswordField { get; set; }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue ?? "");
        }
    }

    public abstract class BaseBoolField : BaseField<bool>
    {
        Label textLabel;

        // As in Unity, the text shows in a Label of the field's own, made when a text is first given.
        public string text
        {
            get => textLabel?.text;
            set
            {
                if (textLabel == null && !string.IsNullOrEmpty(value))
                {
                    textLabel = new Label { isInternal = true };
                    textLabel.AddToClassList("unity-toggle__text");
                    AddInternal(textLabel);
                }
                if (textLabel != null)
                {
                    textLabel.text = value;
                }
            }
        }
    }

    public class Toggle : BaseBoolField
    {
        public Toggle()
        {
            AddToClassList("unity-toggle");
        }
    }

    public class RadioButton : BaseBoolField
    {
        public RadioButton()
        {
            AddToClassList("unity-radio-button");
        }

        // The group a radio button belongs to: its nearest GroupBox or RadioButtonGroup, else the tree's root.
        internal VisualElement groupRoot
        {
            get
            {
                VisualElement p = parent;
                while (p != null && !(p is GroupBox) && !(p is RadioButtonGroup) && p.parent != null)
                {
                    p = p.parent;
                }
                return p;
            }
        }

        public override bool value
        {
            get => base.value;
            set
            {
                // The others in the group are unticked before this one sends its change event.
                VisualElement group = value && !base.value ? groupRoot : null;
                if (group != null)
                {
                    foreach (RadioButton other in group.Query<RadioButton>().ToList())
                    {
                        if (other != this && other.groupRoot == group)
                        {
                            other.value = false;
                        }
                    }
                }
                base.value = value;
                if (group is RadioButtonGroup radioGroup)
                {
                    radioGroup.value = radioGroup.radioButtons.IndexOf(this);
                }
            }
        }
    }

    public class GroupBox : BindableElement
    {
        /// <summary>
        /// Only stored here, whereas Unity's GroupBox shows a given text in a Label child it makes.
        /// </summary>
        public string text { get; set; }
    }

    public class RadioButtonGroup : BaseField<int>
    {
        List<string> choiceList = new List<string>();
        List<RadioButton> choiceButtons = new List<RadioButton>();

        public RadioButtonGroup()
        {
            rawValue = -1;
        }

        internal List<RadioButton> radioButtons => Query<RadioButton>().ToList().Where(r => r.groupRoot == this).ToList();

        // Choices make radio buttons of their own, as in Unity.
        public IEnumerable<string> choices
        {
            get => choiceList;
            set
            {
                foreach (RadioButton r in choiceButtons)
                {
                    r.RemoveFromHierarchy();
                }
                choiceList = value?.ToList() ?? new List<string>();
                choiceButtons = choiceList.Select(choice => new RadioButton { text = choice }).ToList();
                foreach (RadioButton r in choiceButtons)
                {
                    AddInternal(r);
                }
            }
        }

        public override int value
        {
            get => base.value;
            set
            {
                if (base.value == value)
                {
                    return;
                }
                base.value = value;
                List<RadioButton> radios = radioButtons;
                if (value >= 0 && value < radios.Count)
                {
                    radios[value].value = true;
                }
            }
        }
    }

    public class DropdownField : BaseField<string>
    {
        public List<string> choices { get; set; } = new List<string>();

        public int index
        {
            get => choices.IndexOf(value);
            set => this.value = value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    public class Slider : BaseField<float>
    {
        public Slider()
        {
            highValue = 10;
            AddToClassList("unity-slider");
        }

        public float lowValue { get; set; }
        public float highValue { get; set; }

        public override void SetValueWithoutNotify(float newValue)
        {
            base.SetValueWithoutNotify(Mathf.Clamp(newValue, Mathf.Min(lowValue, highValue), Mathf.Max(lowValue, highValue)));
        }
    }

    public class ProgressBar : BindableElement, INotifyValueChanged<float>
    {
        readonly Label titleLabel = new Label { isInternal = true };
        float rawValue;

        public ProgressBar()
        {
            AddToClassList("unity-progress-bar");
            var titleContainer = new VisualElement { isInternal = true };
            titleContainer.AddToClassList("unity-progress-bar__title-container");
            titleLabel.AddToClassList("unity-progress-bar__title");
            titleContainer.AddInternal(titleLabel);
            AddInternal(titleContainer);
            highValue = 100;
        }

        public float lowValue { get; set; }
        public float highValue { get; set; }

        public string title
        {
            get => titleLabel.text;
            set => titleLabel.text = value;
        }

        public float value
        {
            get => rawValue;
            set
            {
                if (rawValue == value)
                {
                    return;
                }
                float previous = rawValue;
                rawValue = value;
                if (inPanel)
                {
                    SendEvent(ChangeEvent<float>.GetPooled(previous, value));
                }
            }
        }

        public void SetValueWithoutNotify(float newValue)
        {
            rawValue = newValue;
        }
    }

    public class Foldout : BindableElement, INotifyValueChanged<bool>
    {
        readonly Toggle toggle = new Toggle { isInternal = true };
        readonly VisualElement content = new VisualElement { isInternal = true };

        public Foldout()
        {
            AddToClassList("unity-foldout");
            AddInternal(toggle);
            AddInternal(content);
            toggle.SetValueWithoutNotify(true);
            toggle.RegisterValueChangedCallback(e =>
            {
                if (e.target == toggle)
                {
                    content.style.display = e.newValue ? DisplayStyle.Flex : DisplayStyle.None;
                }
            });
        }

        public override VisualElement contentContainer => content;

        public string text
        {
            get => toggle.text;
            set => toggle.text = value;
        }

        /// <summary>
        /// Setting the value sets the inner toggle, so the ChangeEvent&lt;bool&gt; comes from the
        /// toggle, targets it and bubbles up through the foldout. Off a shown document no event is
        /// sent, and the content's display stays as it was. Unity's Foldout instead sends its own
        /// event targeted at the foldout and always shows or hides its content.
        /// </summary>
        public bool value
        {
            get => toggle.value;
            set => toggle.value = value;
        }

        public void SetValueWithoutNotify(bool newValue)
        {
            toggle.SetValueWithoutNotify(newValue);
            content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }

        internal Toggle header => toggle;
    }

    public enum ScrollerVisibility
    {
        Auto,
        AlwaysVisible,
        Hidden
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement content = new VisualElement { isInternal = true };

        public ScrollView()
        {
            AddToClassList("unity-scroll-view");
            content.AddToClassList("unity-scroll-view__content-container");
            AddInternal(content);
        }

        public override VisualElement contentContainer => content;

        /// <summary>
        /// Kept as given, unlike Unity's ScrollView, which passes it to its scrollers, and they
        /// limit it to the range the content can scroll.
        /// </summary>
        public Vector2 scrollOffset { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
    }

    // Builds every item (no virtualisation): makeItem for each entry of itemsSource, then bindItem.
    public class ListView : BindableElement
    {
        readonly ScrollView scrollView = new ScrollView { isInternal = true };

        public ListView()
        {
            AddToClassList("unity-list-view");
            AddInternal(scrollView);
        }

        public IList itemsSource { get; set; }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public float fixedItemHeight { get; set; }

        public void Rebuild()
        {
            scrollView.Clear();
            RefreshItems();
        }

        public void RefreshItems()
        {
            int count = itemsSource == null || makeItem == null ? 0 : itemsSource.Count;
            while (scrollView.childCount > count)
            {
                scrollView.ElementAt(scrollView.childCount - 1).RemoveFromHierarchy();
            }
            while (scrollView.childCount < count)
            {
                scrollView.Add(makeItem());
            }
            for (int i = 0; i < count; i++)
            {
                bindItem?.Invoke(scrollView[i], i);
            }
        }
    }

    public class TemplateContainer : BindableElement
    {
    }
}
