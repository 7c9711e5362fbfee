/*
 * Builds toast notifications from a template and shows them one at a time in the box that suits
 * the current layout. MakeToaster stores each toast with its own timer in toasterList and pushes
 * it on the displayOrder stack, so the newest toast is the next one shown. Update drops closed
 * toasts from the stack, puts the top toast into the empty active box, and moves its timer through
 * fade-in, hold and fade-out before removing it. fadeIn and fadePaused are shared by the single
 * toast on screen. Confirm and consent requests are passed on to ConfirmModal instances.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Object = System.Object;

public class ToasterFactory : MonoBehaviour
{
    /// <summary>
    /// Singleton to ensure there are never more than one, and they are always accessible.
    /// </summary>
    private static ToasterFactory staticFactory;
    /// <summary>
    /// Looks up the factory on first use and caches it; this stays null if none is in the scene.
    /// </summary>
    public static ToasterFactory Instance()
    {
        if(staticFactory == null){
            staticFactory = FindObjectOfType<ToasterFactory>();
        }
        return staticFactory;
    }

    /// <summary>
    /// currently displayed toast value time is timer on the toast in the display, and clears when 0.
    /// </summary>
    private static Dictionary<VisualElement, float> toasterList = new Dictionary<VisualElement, float>();

    /// <summary>
    /// used to ensure toasts are displayed in a queue instead of simultaneously.
    /// </summary>
    private static Stack<VisualElement> displayOrder = new Stack<VisualElement>();
    public static bool quitting = false;

    public VisualTreeAsset toasterTemplate;
    public Texture2D successIcon;
    public Texture2D messageIcon;
    public Texture2D warnIcon;
    public Texture2D errorIcon;
    public VisualElement ToastBoxMenu;
    public VisualElement ToastBoxEditor;
    public UIDocument MenuToasterOverride;
    public string MenuToasterOverrideLabel;
    public ConfirmModal confirmModal;
    public ConfirmModal consentModal;

    public Texture2D publishedImage;
    public Texture2D draftImage;


    public float durationOut = 0.3f;
    public float durationIn = 0.2f;
    public float durationHold = 2.5f;
    public bool autoClose = true;
    public bool fadeIn = true;
    
    // used to hold toasters on message count, essentially pausing the fade-cycle.
    private bool fadePaused = true;

    // Sets the active box based off the screen layout.
    public VisualElement activeBox;
    
    
    // On close, we need to make sure we're not changing any boxes.

    /// <summary>
    /// Gracefully transition out of gameplay.
    /// </summary>
    public void OnApplicationQuit()
    {
        // Lets SwitchToastBoxes skip its work while the application shuts down.
        quitting=true;
    }

    public void OnEnable()
    {
        
    }

    public enum AlertLevel {
        error,
        warn,
        message,
        success
    }

    /// <summary>
    /// Only creates and queues the toast; Update shows it later. The durationOut timer set here is
    /// reset to 0 by DisplayNextToast.
    /// </summary>
    public VisualElement MakeToaster(string message, AlertLevel alertLevel, Action linkAction = null)
    {
        var toaster = toasterTemplate.CloneTree();
        var label = toaster.Q<Label>("ToasterMessage");
        label.text = message;
        
        var closeButton = toaster.Q<Button>("CloseButton");
        // Closing pops the top of the stack only when it is this toast; a buried one is removed by
        // the Peek loop in Update later.
        closeButton.clicked += () => {
            if (displayOrder.Peek() == toaster) displayOrder.Pop();
            fadePaused = true;
            toasterList.Remove(toaster);
            toaster.RemoveFromHierarchy();
        };
        var toasterLink = toaster.Q<Button>("ToasterLink");
        toasterLink.style.display = linkAction == null ? DisplayStyle.None : DisplayStyle.Flex;
        if(linkAction != null){
            toasterLink.clicked += linkAction;
        }

        Texture2D icon;
        string text;

        // The default branch covers error and any other value.
        switch(alertLevel){
            case AlertLevel.warn:
                icon = warnIcon;
                text = "Warning";
                break;
            case AlertLevel.message:
                icon = messageIcon;
                text = "Message";
                break;
            case AlertLevel.success:
                icon = successIcon;
                text = "Success";
                break;
            default:
                icon = errorIcon;
                text = "Error";
                break;
        }

        toaster.Q("ToasterIcon").style.backgroundImage = icon;
        toaster.Q<Label>("ToasterType").text = text;

        // The class name uses the enum name, for example "Toaster-warn".
        closeButton.AddToClassList("Toaster-" + alertLevel.ToString());
        toaster.Q("ToasterBackground").AddToClassList("Toaster-" + alertLevel);

        TooltipHandler.instance.AddToolTips(toaster);

        toasterList.Add(toaster, durationOut);
        displayOrder.Push(toaster);
        return toaster;
    }


    public void Update()
    {
        // Picks the box again when none is set or the current one is hidden or not displayed
        // through its inline style.
        if(activeBox == null || activeBox.style.visibility == Visibility.Hidden || activeBox.style.display == DisplayStyle.None){
            UpdateActiveBox();
        }
        if(displayOrder.Count == 0){
            return;
        }
        // Pops entries whose toast was closed, until a live toast is on top or the stack is empty.
        while(!toasterList.ContainsKey(displayOrder.Peek()))
        {
            displayOrder.Pop();
            if(displayOrder.Count == 0)
                return;
        }
        if(activeBox.contentContainer.childCount == 0){
            DisplayNextToast();
        }

        var currentToast = activeBox.contentContainer[0];

        // A child with no timer is removed, and this frame does nothing more.
        if(!toasterList.ContainsKey(currentToast)){
            currentToast.RemoveFromHierarchy();
            return;
        }

        // When a newer toast is on top, the displayed one goes straight to fade-out. Once it is
        // removed the box is empty, and the newer toast is displayed.
        if(displayOrder.Peek() != currentToast){
            fadeIn = false;
            fadePaused = false;
        }

        // Fade-in: with durationIn 0.2, opacity is 0.5 at 0.1 s. Past 0.2 s the timer becomes
        // durationHold (2.5) if autoClose is set, else durationOut.
        if(fadeIn){
            toasterList[currentToast] += Time.deltaTime;
            currentToast.style.opacity = new StyleFloat(toasterList[currentToast] /durationIn);
            if (toasterList[currentToast] > durationIn)
            {
                fadeIn = false;
                toasterList[currentToast] = autoClose? durationHold: durationOut;
                currentToast.style.opacity = 1;
            }
        }else if(fadePaused)
        {
            // Without autoClose the toast stays at full opacity until it is closed or a newer
            // toast arrives.
            if (autoClose)
            {
                toasterList[currentToast] -= Time.deltaTime;
                if (toasterList[currentToast] < 0)
                {
                    fadePaused = false;
                    toasterList[currentToast] = durationOut;
                    currentToast.style.opacity = 1;
                }
            }
        }
        else
        {
            // Fade-out: the timer runs from durationOut (0.3) down to 0, so opacity is 0.5 at 0.15
            // s left.
            toasterList[currentToast] -= Time.deltaTime;
            currentToast.style.opacity = new StyleFloat(toasterList[currentToast] /durationOut);
            if (toasterList[currentToast] <= 0)
            {
                // Pops only when the removed toast is still on top; otherwise the newer toast
                // stays on top to be shown next.
                if (activeBox.contentContainer[0] == displayOrder.Peek())
                {
                    Debug.Log("toast removed");
                    displayOrder.Pop();
                    fadePaused = true;
                }
                toasterList.Remove(currentToast);
                currentToast.RemoveFromHierarchy();
            }
        }
    }

    /// <summary>
    /// Find if we're in a modal where we want to display the toasters in the modals box, 
    /// if so set it to that, if not set active box to the menu.
    /// </summary>
    private VisualElement UpdateActiveBox(){
        // The editor layout uses ToastBoxEditor. The override document is used only when it is
        // active and has a non-empty label; otherwise ToastBoxMenu is used.
        if(UIManager.currentLayout == UIManager.ScreenLayout.Editor){
            activeBox = GetComponent<UIDocument>().rootVisualElement.Q("ToastBoxEditor");
        }
        else if(MenuToasterOverride && MenuToasterOverride.gameObject.activeInHierarchy  && MenuToasterOverrideLabel != null && MenuToasterOverrideLabel != ""){
            activeBox = MenuToasterOverride.GetComponent<UIDocument>().rootVisualElement.Q(MenuToasterOverrideLabel);
        }
        else{
            activeBox = GetComponent<UIDocument>().rootVisualElement.Q("ToastBoxMenu");
        }
        return activeBox;
    }

    /// <summary>
    /// Called when moving between layouts, i.e. modal to menu or vice versa, which are interacted
    /// with by toasters, but cannot perform needed logic until after the destroy call for the current scene.
    /// </summary>
    public static void SwitchToastBoxes()
    {
        if(quitting)
            return;
        var oldBox = Instance().activeBox;
        // Removes from the last child down, so a removal does not shift the children still to be
        // visited.
        for(int i = oldBox.childCount -1; i >= 0; i--){
            oldBox.ElementAt(i).RemoveFromHierarchy();
        }

        var currentBox =  Instance().UpdateActiveBox();

        if(displayOrder.Count == 0)
            return;
        // Moves the top toast into the new box, keeping its timer and the fade flags.
        currentBox.contentContainer.Add(displayOrder.Peek());
    }

    public void DisplayNextToast()
    {
        UpdateActiveBox();
        var next = displayOrder.Peek();
        activeBox.contentContainer.Add(next);
        fadeIn = true;
        // The timer starts at 0, so the fade-in rises from opacity 0.
        toasterList[next] = 0;
        fadePaused = true;
    }

    public void GlobalErrorToaster(NetworkResponse response)
    {
        // Checks run in order: aborted requests are only logged; no response or no error gives a
        // generic toast; missing text shows the error code; text containing "<" gets the generic
        // message; any other text is shown as is.
        if(response != null && response.error != null && response.error.Contains("aborted")){
            Debug.Log("User aborted request");
            return;
        }
        if(response == null || response.error == null){
            MakeToaster("Network Error. Please Try again later.", AlertLevel.error);
            Debug.LogWarning("No response from server");
            return;
        }
        if(response.textData == null && response.error != null){            
            MakeToaster("Network Error " + response.error + ". Please Try again later.", AlertLevel.error);
            Debug.LogWarning(response.error+ ": " + response.textData);
            return;
        }
        if(response.textData.Contains("<")){            
            MakeToaster("Network Error. Please Try again later.", AlertLevel.error);
            Debug.LogWarning(response.error+ ": " + response.textData);
            return;
        }
        MakeToaster(response.textData, AlertLevel.error);
    }

    public void GlobalToaster(string message, AlertLevel alertLevel)
    {
        MakeToaster(message, alertLevel);
    }

    public void GlobalConfirm(string headerText, string descriptionText, 
        ConfirmModal.ButtonClicked confirm, ConfirmModal.ButtonClicked cancel = null, string confirmText="Confirm", 
        string cancelText="Cancel", string warningText="", UnityEngine.Texture2D icon = null) {

        confirmModal.Configure(headerText, descriptionText, confirm, cancel, confirmText, cancelText, warningText, icon);
    }
    public void GlobalConsent(string headerText, string descriptionText, 
        ConfirmModal.ButtonClicked confirm, ConfirmModal.ButtonClicked cancel = null, string confirmText="Confirm", 
        string cancelText="Cancel")
    {
        consentModal.Configure(headerText, descriptionText, confirm, cancel, confirmText, cancelText, "", null);
    }

    internal void BulkAlert(List<UserNotificationDto> notifs)
    {
        foreach(var notif in notifs){
            // Each toast's link calls deeplinkLogic with that notification's own meta type and id.
            MakeToaster(notif.message, notif.alertLevel, ()=>DeeplinkListener.instance.deeplinkLogic(notif.meta.type, notif.meta.id));
        }
    }
}
