/*
 * Binds a text field inside a UIDocument to a floating-label widget. OnEnable finds the named
 * sub-elements under the element called LabelHandle, applies the serialized settings, and
 * registers pointer, key and value-change callbacks that OnDisable removes again. As the value
 * changes, SetLabelVisibility swaps the label box for the preface label and clears any error, and
 * Enter runs the delegate stored by RegisterSubmit. An optional sub-icon runs press and release
 * actions, which for password fields default to revealing the text while it is held. Query results
 * are used without null checks, so each named child must exist in the layout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using static FormBehavior;

public class DynamicLabelTextEntry : MonoBehaviour
{
    [SerializeField] public string                        LabelHandle;
    [SerializeField] public string                        LabelText;
    [SerializeField] public bool                          IsPassword;
    [SerializeField] public bool                          RequiredField;
    [SerializeField] public bool                          fieldEnabled = true;
    [SerializeField] public bool                          showPrefaceLabel = true;
    [SerializeField] public Texture2D?                    LabelIcon;
                     public Texture2D?                    subIconImage;
                     public Texture2D?                    subIconHoverImage;
                     private VisualElement                dynamicBox;
                     private Label                        label;
                     private Label                        prefaceLabel;
                     private TextField                    input;
                     Label                                requiredFieldIndicator;
                     Button                               subIcon;
                     VisualElement                        root;
                     GroupBox                             tooltip;
                     Label                                tooltipLabel;
                     Label                                errorText;
                     GroupBox                             InputField;
                     SubmitFunction                       registeredSubmitFuction;
    [SerializeField] public System.Action?                subIconPressedAction;
    [SerializeField] public System.Action?                subIconReleasedAction;
    [SerializeField] public System.Action?                updateFunction;
    [SerializeField] public bool                          ShowSubIcon;
                     public string                        tooltipText;
    private                 bool                        pressed = false;

    public void OnEnable()
    {
        // Every later lookup is scoped to this element, so the child names only need to be unique
        // within it.
        root = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>(LabelHandle);
        input = root.Q<TextField>();
        input.name = LabelHandle;
        input.isPasswordField = IsPassword;

        dynamicBox = root.Q<VisualElement>("DynamicBox");
        errorText = root.Q<Label>("DynamicErrorText");

        InputField = root.Q<GroupBox>("InputField");

        prefaceLabel = root.Q<Label>("PrefaceLabel");
        label = root.Q<Label>("DynamicLabel");
        label.text = LabelText;
        prefaceLabel.text = LabelText;

        subIcon = root.Q<Button>("SubIcon");

        tooltipLabel = root.Q<Label>("ToolTipText");
        tooltip = root.Q<GroupBox>("ToolTip");

        tooltipLabel.text = tooltipText;

        requiredFieldIndicator = root.Q<Label>("RequiredField");
        // This sets the initial marker state, and SetLabelVisibility recomputes it on every value
        // change.
        requiredFieldIndicator.style.visibility = RequiredField ? Visibility.Visible : Visibility.Hidden;

        input.RegisterCallback<MouseUpEvent>(HandleRightClick);
        input.RegisterCallback<KeyDownEvent>(SubmitCall);
        input.RegisterValueChangedCallback(SetLabelVisibility);

       
        // Without an icon, both the icon and its spacer leave the layout instead of just turning
        // invisible, so no space is kept for them.
        if ( LabelIcon != null )
        {
            root.Q<VisualElement>( "DynamicLabelIcon" ).style.backgroundImage = new StyleBackground( LabelIcon );
        }
        else
        {
            root.Q<VisualElement>( "DynamicLabelIcon" ).style.display = DisplayStyle.None;
            root.Q<VisualElement>( "DynamicLabelIconSpacer" ).style.display = DisplayStyle.None;
        }        
        

        // A password field with a visible sub-icon and no action supplied by the caller gets
        // hold-to-reveal: pressing shows the text and releasing masks it again.
        if( subIconPressedAction == null && ShowSubIcon && IsPassword )
        {
            subIconPressedAction = ShowPassword;
            subIconReleasedAction = HidePassword;
        }

        if ( !ShowSubIcon )
        {
            subIcon.style.display = DisplayStyle.None;
        }
        else
        {
            subIcon.RegisterCallback<MouseOverEvent>( DisplayTooltip );
            subIcon.RegisterCallback<MouseOutEvent>( HideToolTip );
            // Clearing the activators stops the Button's own click handling, so only the mouse
            // down and mouse up callbacks below react to the icon.
            subIcon.clickable.activators.Clear();

            subIcon.RegisterCallback<MouseDownEvent>( IconPressed );
            subIcon.RegisterCallback<MouseUpEvent>( IconReleased );


            if( subIconImage != null )
            {
                subIcon.style.backgroundImage = new StyleBackground( subIconImage );
            }
        }

        // This is the cursor blink. Every 700 ms the TransparentCursor class is toggled, but only
        // while the field itself or one of its direct children has focus; otherwise the tick does
        // nothing.
        input.schedule.Execute( () =>
        {
            if ( !new List<Focusable>( input.Children() ).Contains( input.focusController.focusedElement ) &&
                  input.focusController.focusedElement != input )
            {
                return;
            }

            input.ToggleInClassList( "TransparentCursor" );
        } )
        .Every( 700 );
    }

    private void HandleRightClick( MouseUpEvent evt )
    {
        if ( evt.button != 1 ) // only right clicks
            return;

        // The clipboard text replaces the whole value. The cast leaves target null when the event
        // came from anything other than a TextField.
        var target = evt.target as TextField;
        if ( target != null && target is TextField )
        {
            target.value = GUIUtility.systemCopyBuffer;
        }
    }

    private void HidePassword()
    {
        input.isPasswordField = true;
        subIcon.style.backgroundImage = subIconImage;
    }

    /// <summary>
    /// This reveals the text and switches the icon to the hover image; HidePassword undoes both.
    /// </summary>
    private void ShowPassword()
    {
        input.isPasswordField = false;
        subIcon.style.backgroundImage = subIconHoverImage;
    }

    private void IconPressed( MouseDownEvent evt )
    {
        // The pressed flag lets HideToolTip finish a press that ends outside the icon.
        pressed = true;
        subIconPressedAction?.Invoke();
    }

    private void IconReleased( MouseUpEvent evt )
    {
        pressed = false;
        subIconReleasedAction?.Invoke();
    }

    private void HideToolTip( MouseOutEvent evt )
    {
        // If the pointer leaves while the button is held, the release action runs here, so a
        // revealed password is masked again even though no mouse up reaches the icon.
        if( pressed ) { IconReleased( new MouseUpEvent() ); }
        tooltip.style.visibility = Visibility.Hidden;
    }

    private void DisplayTooltip( MouseOverEvent evt )
    {
        tooltip.style.visibility = Visibility.Visible;
    }

    private void SubmitCall( KeyDownEvent evt )
    {
        // Only Return triggers a submit, and with no registered function nothing happens.
        if ( evt.keyCode == KeyCode.Return )
        {
            registeredSubmitFuction?.Invoke();
        }
    }

    public string GetValue()
    {
        return input.value;
    }

    public void RequiredError()
    {
        SetErrorValue( "This field is required." );
    }

    public void SetErrorValue( string? error = null )
    {
        // isNull is true when error holds text. Passing null or an empty string clears the message
        // and makes the border transparent.
        bool isNull = error != null && !"".Equals( error );
        errorText.text = isNull ? error : "";

        // The red is the same in both cases and only alpha changes: 1 with an error and 0 without,
        // so clearing hides the border without altering its width.
        Color borderColor = new Color( .69f, .23f, .18f, isNull ? 1f : 0 );
        InputField.style.borderBottomColor = borderColor;
        InputField.style.borderTopColor = borderColor;
        InputField.style.borderLeftColor = borderColor;
        InputField.style.borderRightColor = borderColor;
    }

    internal bool HasValue()
    {
        // Null and the empty string both count as no value; whitespace counts as a value.
        return input.value != null && !"".Equals( input.value );
    }

    public void OnDisable()
    {
        input.UnregisterValueChangedCallback( SetLabelVisibility );
        input.UnregisterCallback<MouseUpEvent>( HandleRightClick );
        input.UnregisterCallback<KeyDownEvent>( SubmitCall );

        subIcon.UnregisterCallback<MouseOverEvent>( DisplayTooltip );
        subIcon.UnregisterCallback<MouseOutEvent>( HideToolTip );

        subIcon.UnregisterCallback<MouseDownEvent>( IconPressed );
        subIcon.UnregisterCallback<MouseUpEvent>( IconReleased );
    }

    private void SetLabelVisibility( ChangeEvent<string> evt )
    {
        // Any edit clears an earlier error, such as the one RequiredError sets.
        SetErrorValue( null );

        updateFunction?.Invoke();

        // With text present, the label box and the required marker hide and the preface label may
        // show. When the field is emptied, the box returns and the marker follows RequiredField
        // again.
        if ( HasValue() )
        {
            dynamicBox.style.visibility = Visibility.Hidden;
            requiredFieldIndicator.style.visibility = Visibility.Hidden;

            if( showPrefaceLabel )
            {
                prefaceLabel.style.visibility = Visibility.Visible;
            }
        }
        else
        {
            dynamicBox.style.visibility = Visibility.Visible;
            requiredFieldIndicator.style.visibility = RequiredField ? Visibility.Visible : Visibility.Hidden;

            prefaceLabel.style.visibility = Visibility.Hidden;
        }
    }

    public async void UpdateValue( string newValue )
    {
        // When called before OnEnable has found the field, the call yields and retries until input
        // is set. Because the method is async void, the caller gets no task to await.
        if ( input == null )
        {
            await Task.Yield();
            UpdateValue( newValue );
            return;
        }

        input.value = newValue;
    }

    public void SetEnabled(bool isEnabled)
    {
        input.SetEnabled(isEnabled);
    }

    /// <summary>
    /// Only one submit delegate is kept, so a later call replaces the earlier one.
    /// </summary>
    internal void RegisterSubmit(SubmitFunction submitFunction)
    {
        registeredSubmitFuction = submitFunction;
    }
}
