/*
 * Binds a slider, a text field and two buttons found under the element named Handle so that all
 * show one value within sliderMin and sliderMax. Slider changes go to valueUpdate and are echoed
 * into the text without firing its events. The buttons move the value by sliderStep, clamped to
 * the range, and typed text is parsed when focus leaves, clamped and applied. initialized marks
 * that OnEnable has run.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class SliderWithButtons : MonoBehaviour
{

    Slider slider;
    Button increment;
    Button decrement;
    TextField value;
    Label sliderLabel;
    VisualElement root;

    public delegate void ValueUpdate(float newValue);
    public ValueUpdate valueUpdate;

	public string Handle;
	public string label;
	public float sliderMin;
	public float sliderMax=1;
	public float sliderBaseValue=.5f;
	public float sliderStep=.05f;
    public bool intOnly;

    public bool initialized;

    public void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement.Q(Handle);
        value = root.Q<TextField>("SliderValue");
        sliderLabel = root.Q<Label>("SliderLabel");
        slider = root.Q<Slider>("SliderBar");
        increment = root.Q<Button>("Increment");
        decrement = root.Q<Button>("Decrement");

        slider.lowValue = sliderMin;
        slider.highValue = sliderMax;
        slider.value = sliderBaseValue;
        sliderLabel.text = label;
        
        slider.RegisterValueChangedCallback(UpdateValue);
        value.RegisterCallback<FocusOutEvent>(SetValue);
        increment.clicked += IncrementValue;
        decrement.clicked += DecrementValue;

        initialized = true;
    }

    private void UpdateValue(ChangeEvent<float> evt){
        valueUpdate?.Invoke(evt.newValue);
        value.SetValueWithoutNotify(evt.newValue.ToString());
    }

    private void DecrementValue(){
        if(slider.value <= sliderMin){
            return;
        }
        // Clamps the last step: with min 0, step 0.05 and value 0.03, the result is Max(-0.02, 0)
        // = 0.
        slider.value = Mathf.Max(slider.value - sliderStep, sliderMin);
    }
    private void IncrementValue(){
        if(slider.value >= sliderMax){
            return;
        }
        slider.value = Mathf.Min(slider.value + sliderStep, sliderMax);
    }

    private void SetValue(FocusOutEvent evt){
        float entered = slider.value;
        // TryParse overwrites entered, so the else branch restores the slider value. Typing "abc"
        // puts the current value back in the text; typing "1.7" with max 1 sets the slider and
        // text to 1.
        if(float.TryParse(value.value, out entered)){
            Debug.Log(entered);
            entered = Math.Min(sliderMax, entered);
            entered = Math.Max(sliderMin, entered);
            slider.value = entered;
        } else{
            entered = slider.value;
        }
        value.SetValueWithoutNotify(entered.ToString());
    }

    /// <summary>
    /// A changed slider.value raises a ChangeEvent, so UpdateValue runs and valueUpdate also hears
    /// values set from code.
    /// </summary>
    public void SetValue(float newValue){
        slider.value = newValue;
        value.SetValueWithoutNotify(newValue.ToString());
    }
}
