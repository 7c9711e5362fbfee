/*
 * Sends an analytics event through NetworkManager's analytics object when a UI Toolkit button is
 * clicked, a radio button turns on, or a toggle changes. Awake wires callbacks into the tree of
 * every UIDocument found at that moment, then keeps the first component as the static instance and
 * destroys any later copy's GameObject. Each event reports the element's name, and only toggles
 * also send their new value.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

public class ButtonAnalytics : MonoBehaviour
{
    public static ButtonAnalytics instance;

    void Awake()
    {
        UIDocument[] docs = GameObject.FindObjectsOfType<UIDocument>();
        foreach (UIDocument element in docs)
        {
            SubscribeToAnalytics(element.rootVisualElement);
        }

        // If there is an instance, and it's not me, delete myself.

        if (instance != null && instance != this)
        {
            Destroy(gameObject);
        }
        else
        {
            instance = this;
        }
    }

    public void SubscribeToAnalytics(VisualElement elem)
    {
        // Elements are matched by USS class, not by type, so the pattern match keeps only those
        // that really are RadioButtons.
        elem.Query(null, "unity-radio-button").ForEach((VisualElement b) =>
        {
            if (b is RadioButton radio)
            {
                radio.RegisterValueChangedCallback(RadioAnalytic);
            }
        });

        elem.Query(null, "unity-button").ForEach((VisualElement d) =>
        {
            if (d is Button button)
            {
                // The lambda captures this button, so its name is read at click time.
                button.clicked += () => ButtonAnalytic(button);
            }
        });

        elem.Query(null, "unity-toggle").ForEach((VisualElement e) =>
        {
            if (e is Toggle toggle)
            {
                toggle.RegisterValueChangedCallback(ToggleAnalytic);
            }
        });
    }

    private async void SliderAnalytic(ChangeEvent<float> evt)
    {
        if (evt.target is VisualElement element)
        {
            NetworkManager.Instance()._analyticCRUD.ButtonPressEvent(element.name, "");
        }
    }
    private async void ButtonAnalytic(Button button)
    {
        NetworkManager.Instance()._analyticCRUD.ButtonPressEvent(button.name, "");
    }

    void RadioAnalytic(ChangeEvent<bool> evt)
    {
        if (evt.target is VisualElement element)
        {
            // A change to false is ignored, so only the radio button being selected is reported.
            if (evt.newValue)
            {
                NetworkManager.Instance()._analyticCRUD.ButtonPressEvent(element.name, "");
            }
        }
    }

    void ToggleAnalytic(ChangeEvent<bool> evt)
    {
        if (evt.target is VisualElement element)
        {
            // The value goes as text, for example "True" or "False".
            NetworkManager.Instance()._analyticCRUD.ButtonPressEvent(element.name, evt.newValue.ToString());
        }
    }
}
