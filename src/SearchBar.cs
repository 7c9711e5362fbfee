/*
 * Configures a labelled text field found under the element named LabelHandle. It renames the
 * TextField to LabelHandle, sets password masking, the label text and the icon, and shows
 * "DynamicBox" only while the field holds text. OnEnable must run before HasValue, which reads the
 * field.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class SearchBar : MonoBehaviour
{
    public string LabelHandle;
    public string LabelText;
    public bool IsPassword;
    public bool RequiredField;
    VisualElement dynamicBox;

    Label label;
    TextField input;
    public Texture2D LabelIcon;
    VisualElement root;

    Label errorText;
    GroupBox InputField;


    public void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement.Q(LabelHandle);
        input = root.Q<TextField>();


        input.name = LabelHandle;
        input.RegisterValueChangedCallback(SetLabelVisibility);
        input.isPasswordField = IsPassword;
        dynamicBox = root.Q("DynamicBox");
        InputField = root.Q<GroupBox>("InputField");
        label = root.Q<Label>("DynamicLabel");
        label.text = LabelText;

        
        // With no icon the icon element is hidden rather than removed, so it still takes up layout
        // space.
        if(LabelIcon != null) root.Q("DynamicLabelIcon").style.backgroundImage = new StyleBackground(LabelIcon);
        else root.Q("DynamicLabelIcon").style.visibility = Visibility.Hidden;
    }

    internal bool HasValue()
    {
        return input.value != null && !"".Equals(input.value);
    }


    public void OnDisable()
    {
        input.UnregisterValueChangedCallback(SetLabelVisibility);
    }


    /// <summary>
    /// Null and empty text both hide the box; typing "a" shows it, and clearing the field hides it
    /// again.
    /// </summary>
    private void SetLabelVisibility(ChangeEvent<string> evt)
    {
        if(!"".Equals(evt.newValue) && evt.newValue != null){
            dynamicBox.style.visibility = Visibility.Visible;
        }
        else{
            dynamicBox.style.visibility = Visibility.Hidden;
        }
    }

}
