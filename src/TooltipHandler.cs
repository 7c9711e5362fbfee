/*
 * Hover tooltips for UI Toolkit: on Awake it scans every UIDocument in the scene for elements with
 * the tooltipholder class and gives each of them mouse-over and mouse-out callbacks. It then keeps
 * the first instance as the static singleton and destroys later copies. Mouse-over clones the
 * tooltip template into the hovered element and fills in its text, and mouse-out removes the
 * cloned GroupBox again.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class TooltipHandler : MonoBehaviour
{
    public VisualTreeAsset tooltipTemplate;
    public static TooltipHandler instance;

    void Awake()
    {
        UIDocument[] docs = FindObjectsOfType<UIDocument>();
        foreach (var item in docs)
        {
            AddToolTips(item.rootVisualElement);
        }
        if (instance != null) {
            Destroy(this.gameObject);
            return;
        }
        instance = this;

    }
    /// <summary>
    /// Query with a null name matches by class alone, so every descendant with class tooltipholder
    /// gets the callbacks.
    /// </summary>
    public void AddToolTips(VisualElement elem) {
        elem.Query<VisualElement>(null,"tooltipholder").ForEach(RegisterToolTips);
    }
    public void RegisterToolTips(VisualElement elem) {

        elem.RegisterCallback<MouseOverEvent>(AddToolTips);
        elem.RegisterCallback<MouseOutEvent>(RemoveToolTip);
    }
    private void RemoveToolTip(MouseOutEvent evt)
    {
        VisualElement parent = evt.target as VisualElement;
        if(parent is not null)
        parent.Q<GroupBox>("ToolTip")?.RemoveFromHierarchy();
    }

    private void AddToolTips(MouseOverEvent evt)
    {
        VisualElement parent = evt.target as VisualElement;

        if (parent is null) return;
        // Elements with no tooltip text, or that are disabled themselves, get nothing cloned, so
        // mouse-out then finds nothing to remove.
        if (parent.tooltip == null || parent.tooltip == "") return;
        if (!parent.enabledSelf) return;

        tooltipTemplate.CloneTree(parent);
        Label toolTipText = parent.Q<GroupBox>("ToolTip").Q<Label>("ToolTipText");
        // Each placement class on the holder swaps the box's default tooltip class for a direction
        // class; a holder with several of them ends up with each matching class, since removing
        // tooltip a second time does nothing.
        if (parent.ClassListContains("tooltipleftholder"))
        {
            toolTipText.parent.RemoveFromClassList("tooltip");
            toolTipText.parent.AddToClassList("tooltipLeft");
        }
        if (parent.ClassListContains("sideTipLeftHolder"))
        {
            toolTipText.parent.RemoveFromClassList("tooltip");
            toolTipText.parent.AddToClassList("sideTipLeft");
        }
        if (parent.ClassListContains("sideTipRightHolder"))
        {
            toolTipText.parent.RemoveFromClassList("tooltip");
            toolTipText.parent.AddToClassList("sideTipRight");
        }
        if (parent.ClassListContains("tooltipBottomLeftHolder"))
        {
            toolTipText.parent.RemoveFromClassList("tooltip");
            toolTipText.parent.AddToClassList("tooltipBottomLeft");
        }
        toolTipText.text = parent.tooltip;
    }

    private void AdjustTooltip(GeometryChangedEvent evt) {
        VisualElement parent = evt.target as VisualElement;

        //invalid parent, or something went wrong with the initalization
        if (parent is null || !parent.ClassListContains("tooltip")) return;

        if (parent.worldBound.xMax > Screen.width) {
            parent.parent.RemoveFromClassList("tooltip");
            parent.parent.AddToClassList("tooltipLeft");
        }
        if (parent.worldBound.xMin < 0) { Debug.LogWarning("Out of bounds Left"); }
        if (parent.worldBound.yMin < 0) { Debug.LogWarning("Out of bounds Top"); }
        if (parent.worldBound.yMax > Screen.height) { Debug.LogWarning("Out of bounds Bottom"); }

    }


}
