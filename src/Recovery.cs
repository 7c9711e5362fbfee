/*
 * Account recovery screen: on enable it finds its email entry and three buttons and subscribes
 * them, and on disable it unsubscribes the same handlers. Both recovery buttons validate the email
 * first. They then ask the network user service to send either the username or a temporary
 * password, show a success toast and return to the login UI. Returning hides this object, which
 * triggers OnDisable.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class Recovery : MonoBehaviour
{
    private DynamicLabelTextEntry emailField;
    private Button recoverUsername;
    private Button recoverPassword;
    private Button returnToLogin;

    public UIManager uiManager;

    public void OnEnable()
    {
        emailField = GetComponent<DynamicLabelTextEntry>();
        var UI = GetComponent<UIDocument>().rootVisualElement;
        recoverPassword = UI.Q<Button>("RecoverPassword");
        recoverUsername = UI.Q<Button>("RecoverUser");
        returnToLogin = UI.Q<Button>("ReturnToLogin");
        recoverPassword.clicked += recoverPasswordClicked;
        recoverUsername.clicked += recoverUsernameClicked;
        returnToLogin.clicked += closeMenu;
    }
    public void OnDisable()
    {
        recoverPassword.clicked -= recoverPasswordClicked;
        recoverUsername.clicked -= recoverUsernameClicked;
        returnToLogin.clicked -= closeMenu;
    }

    void recoverUsernameClicked()
    {
        if (!emailValid())
            return;
        NetworkManager.Instance()._userCRUD.RecoverUsername(emailField.GetValue());
        ToasterFactory.Instance().GlobalToaster("An email containing the associated user has been sent to " + emailField.GetValue(), ToasterFactory.AlertLevel.success);
        closeMenu();
    }

    private bool emailValid()
    {
        // Empty input is reported separately from malformed input, so the user sees which rule
        // failed.
        if (!emailField.HasValue())
        {
            emailField.SetErrorValue("An Email is required for account recovery.");
            return false;
        }
        if (!System.Text.RegularExpressions.Regex.IsMatch(emailField.GetValue(), @"^[a-zA-Z0-9]+(?:\.[a-zA-Z0-9]+)*@[a-zA-Z0-9]+(?:\.[a-zA-Z0-9]+)*$"))
        {
            emailField.SetErrorValue("Please enter a valid email");
            return false;
        }
        return true;
    }

    private void closeMenu()
    {
        uiManager.loginUI.gameObject.SetActive(true);
        gameObject.SetActive(false);
    }

    void recoverPasswordClicked()
    {
        if (!emailValid())
            return;
        NetworkManager.Instance()._userCRUD.ResetPassword(emailField.GetValue());
        ToasterFactory.Instance().GlobalToaster("An email containing a temporary password has been sent to " + emailField.GetValue(), ToasterFactory.AlertLevel.success);
        closeMenu();
    }
}
