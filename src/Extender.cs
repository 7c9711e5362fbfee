/*
 * Toggles a named panel between 20% and 80% width when a named button is clicked, rotating the
 * button 180 degrees while the panel is expanded. OnEnable looks up both elements and subscribes
 * to the click, and OnDisable unsubscribes.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class Extender : MonoBehaviour
{
    [SerializeField] public string targetName;
    [SerializeField] public string controllerName;
    Button                        expandButton;
    VisualElement                 root;
    private VisualElement?        panel;
    /// <summary>
    /// This starts false, so the first click expands; the panel's starting width is not set here.
    /// </summary>
    bool                          isExpanded = false;

    private void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement;

        panel = root.Q<VisualElement>( targetName );

        expandButton = root.Q<Button>( controllerName );

        expandButton.clicked += expandButtonClicked;
    }

    private void OnDisable()
    {
        expandButton.clicked -= expandButtonClicked;
    }

    private void Expand()
    {
        panel.style.width = new StyleLength( new Length( 80, LengthUnit.Percent ) );

        expandButton.style.rotate = new Rotate( new Angle( 180 ) );

        isExpanded = true;
    }

    private void Collapse()
    {

        panel.style.width = new StyleLength( new Length( 20, LengthUnit.Percent ));

        expandButton.style.rotate = new Rotate( new Angle( 0 ) );

        isExpanded = false;
    }

    private void expandButtonClicked()
    {
        // Each click flips the state, so the width alternates 80%, 20%, 80% and so on.
        if ( isExpanded )
        {
            Collapse();
        }
        else
        {
            Expand();
        }
    }
}
