/*
 * Asks the user for a one-time code. The static Configure activates the instance, waits for
 * OnEnable to bind the buttons and set ready, then has the user service send a code. Confirming
 * verifies the entered value and closes the modal only if verification succeeds.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

public class OTPModal : ModalUI
{
    Button confirmButton;
    Button background;
    DynamicLabelTextEntry OTPInput;

    Label header;
    Label description;
    VisualElement icon;

    public delegate void ButtonClicked();
    public ButtonClicked confirmAction;
    public NavigationUI navUI;
    public static OTPModal me;

    public void Start(){
        me = this;
    }

    /// <summary>
    /// Start may not have run if the object began inactive, so this falls back to a search that
    /// includes inactive objects.
    /// </summary>
    static void GetMe(){
        if(me == null){
            me = FindObjectOfType<OTPModal>(true);
        }
    }

    public override void OnEnable()
    {
        base.OnEnable();
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        
        header = root.Q<Label>(name: "Header");
        description = root.Q<Label>(name:"Description");
        icon = root.Q<VisualElement>(name: "Icon");

        // One script serves two layouts, and the root element's name picks which button names to
        // look up.
        if (root.name.Contains("Confirm"))
        {
            confirmButton = root.Q<Button>(name:"ConfirmModal_Confirm");
            background = root.Q<Button>(name: "ConfirmModal_ClickOff");
           
        }
        else
        {
            confirmButton = root.Q<Button>(name:"ConsentModal_Confirm");
            background = root.Q<Button>(name: "ConsentModal_ClickOff");
        }

        OTPInput = GetComponent<DynamicLabelTextEntry>();

        confirmButton.clicked += ConfirmAction;
        background.clicked += CloseModal;

        ready=true;
    }

    public override void OnDisable()
    {
        base.OnDisable();
        confirmButton.clicked -= ConfirmAction;
    }

    public static async void Configure()
    {
        GetMe();
        Debug.Log(me);
        Debug.Log(me.gameObject);
        me.gameObject.SetActive(true);
        // Yields frames until OnEnable sets ready, so the code is not requested before the buttons
        // are bound. The loop also ends when play mode stops.
        while(!me.ready && Application.isPlaying){
            await Task.Yield();
        }
        NetworkManager.Instance()._userCRUD.sendOTP();
    }

    private void CancelAction()
    {
        CloseModal();
    }
    private async void ConfirmAction()
    {
        if(await NetworkManager.Instance()._userCRUD.verifyOTP(OTPInput.GetValue(), ""))
            CloseModal();
    }

    private void CloseModal()
    {
        this.gameObject.SetActive(false);
    }
}
