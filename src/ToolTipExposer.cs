/*
 * Once TooltipHandler and LoadingOverlay instances exist, adds tooltips, dimmers and analytics
 * subscriptions to this document's root. Until then it yields and calls OnEnable again to retry.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Threading.Tasks;

public class ToolTipExposer : MonoBehaviour
{
    // Async await to ensure methods are called, in order, when loaded.
    private async void OnEnable()
    {
        if(TooltipHandler.instance == null || LoadingOverlay.instance == null){
            await Task.Yield();
            OnEnable();
            return;
        }

        var root = GetComponent<UIDocument>().rootVisualElement;

        TooltipHandler.instance.AddToolTips(root);
        LoadingOverlay.instance.AddDimmers(root);
        ButtonAnalytics.instance.SubscribeToAnalytics(root);
    }
}
