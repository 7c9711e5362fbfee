/*
 * Shows a confirm-or-cancel dialog whose texts and callbacks are set for each use. OnEnable picks
 * the Confirm or Consent set of button names from the root element's name and wires them.
 * Configure activates the object, waits for the inherited ready flag, then fills the texts and
 * stores the callbacks. Confirm and cancel run their callback and then deactivate the object,
 * while a click on the background only closes it.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

public class ConfirmModal : ModalUI
{
    public delegate void ButtonClicked();

    private Button confirmButton, cancelButton, background;
    private Label warning, header, description;
    private VisualElement icon;

    public ButtonClicked confirmAction, cancelAction;


    public NavigationUI navUI;
    public override void OnEnable()
    {
        base.OnEnable();
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;

        header = root.Q<Label>("Header");
        description = root.Q<Label>("Description");

        warning = root.Q<Label>("Warning");

        icon = root.Q<VisualElement>("Icon");


        // A root name without "Confirm" is treated as the consent layout, whose buttons carry the
        // ConsentModal_ prefix.
        if (root.name.Contains("Confirm"))
        {
            confirmButton = root.Q<Button>("ConfirmModal_Confirm");
            cancelButton = root.Q<Button>("ConfirmModal_Cancel");
            background = root.Q<Button>("ConfirmModal_ClickOff");
        } else
        {
            confirmButton = root.Q<Button>("ConsentModal_Confirm");
            cancelButton = root.Q<Button>("ConsentModal_Cancel");
            background = root.Q<Button>("ConsentModal_ClickOff");
        }

        confirmButton.clicked += ConfirmAction;
        cancelButton.clicked += CancelAction;


        //alternative cancelling
        background.clicked += CloseModal;

    }

    public override void OnDisable()
    {
        base.OnDisable();
        confirmButton.clicked -= ConfirmAction;
        cancelButton.clicked -= CancelAction;
    }

    public async void Configure(string headerText, string descriptionText, ButtonClicked confirm, ButtonClicked cancel = null, string confirmText = "Confirm", string cancelText = "Cancel", string warningText = "", Texture2D iconImage = null)
    {
        gameObject.SetActive(true);
        // Activation runs OnEnable, which looks the elements up; yielding until ready keeps the
        // assignments below from running before that, and the isPlaying check ends the wait when
        // play mode stops.
        while (!ready && Application.isPlaying)
        {
            await Task.Yield();
        }

        header.text = headerText;

        description.text = descriptionText;
        confirmAction = confirm;
        cancelAction = cancel;
        confirmButton.text = confirmText; cancelButton.text = cancelText;

        if(warning!=null)
        {
            warning.text = warningText;
            // The default empty warningText hides the warning line.
            warning.style.display = warning.text == "" ? DisplayStyle.None : DisplayStyle.Flex;
        }

        if (icon != null && iconImage != null)
        {
            icon.style.backgroundImage = iconImage;
        }
    }

    private void CancelAction()
    {

        cancelAction?.Invoke();
        CloseModal();
    }

    private void ConfirmAction()
    {
        confirmAction?.Invoke();
        CloseModal();
    }

    private void CloseModal()
    {
        gameObject.SetActive(false);
    }
}
