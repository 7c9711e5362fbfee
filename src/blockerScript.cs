/*
 * Finds the "Dimmer" element on enable, then toggles whether it receives pointer input.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class blockerScript : MonoBehaviour
{
    public VisualElement blocker;

    public void OnEnable() {
        blocker = GetComponent<UIDocument>().rootVisualElement.Q<VisualElement>("Dimmer");
    }
    
    public void setBlocking(bool isBlocking)
    {
        // Position makes the element catch pointer events, while Ignore lets them pass through;
        // OnEnable must run first.
        blocker.pickingMode = isBlocking ? PickingMode.Position : PickingMode.Ignore;
    }
}
