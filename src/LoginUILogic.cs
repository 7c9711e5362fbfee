/*
 * Login screen controller: on enable it looks up its buttons, toggle and error box, restores saved
 * credentials from PlayerPrefs, and wires the buttons to handlers that only forward to the public
 * delegates, so whoever owns the screen decides what login, account creation and recovery do.
 * OnDisable removes the same click handlers, so re-enabling does not stack duplicates. The
 * remember toggle only updates rememberMe, and showError replaces whatever the error box displays.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class LoginUILogic : MonoBehaviour
{
    private Button loginButton;
    private Button createAccount;
    private Button recoveryButton;

    private Toggle rememberButton;
    private VisualElement errorBox;

    public delegate void ButtonPress();
    public ButtonPress loginCall;
    public ButtonPress createAccountCall;
    public ButtonPress recoverAccountCall;

    /// <summary>
    /// Starts true when PlayerPrefs already holds a saved username, then tracks the toggle through
    /// SetRemember.
    /// </summary>
    internal bool rememberMe;

    public async void OnEnable()
    {
        var UI = GetComponent<UIDocument>().rootVisualElement;

        loginButton = UI.Q<Button>("LoginButton");
        createAccount = UI.Q<Button>("CreateAccountButton");
        errorBox = UI.Q<VisualElement>("ErrorMessage");
        recoveryButton = UI.Q<Button>("ForgotPasswordButton");
        rememberButton = UI.Q<Toggle>("Login_RememberToggle");
        rememberButton.RegisterValueChangedCallback(SetRemember);
        rememberMe = PlayerPrefs.HasKey("username");
        rememberButton.value = rememberMe;

        //When the username if loaded it will also fill in the username and password
        if (rememberMe)
        {
            // Saved values go to DynamicLabelTextEntry components on this same GameObject, matched
            // by label handle; entries with other handles are left untouched.
            foreach (var FormText in GetComponents<DynamicLabelTextEntry>()) {
                if (FormText.LabelHandle == "UsernameEntry")
                    FormText.UpdateValue(PlayerPrefs.GetString("username") ?? "");
                if (FormText.LabelHandle == "PasswordEntry")
                    FormText.UpdateValue(PlayerPrefs.GetString("password") ?? "");
            }
        }

        createAccount.clicked += openCreateAccountMenu;
        loginButton.clicked += login;
        recoveryButton.clicked += recoverAccount;
        FindObjectOfType<NavBarUI>().ShowNavHistoryButtons(false);
        NavHistoryManager.clearHistory = true;
    }

    public void SetLogin(string user) {

        foreach (var FormText in GetComponents<DynamicLabelTextEntry>())
        {

            if (FormText.LabelHandle == "UsernameEntry") FormText.UpdateValue(user);
        }
    }

    private void SetRemember(ChangeEvent<bool> evt)
    {
        rememberMe = evt.newValue;
    }

    private void recoverAccount() => recoverAccountCall();


    public void Start()
    {
 
        // Hooks the form's submit action to the same forwarding as the login button; Start runs
        // once, so this registration is not repeated when the screen is enabled again.
        GetComponent<LoginForm>().RegisterSubmitFunction(login);
    }

    private void OnDisable()
    {
        loginButton.clicked -= login;
        createAccount.clicked -= openCreateAccountMenu;
        recoveryButton.clicked -= recoverAccount;
    }

    void login()
    {
        loginCall();
    }
 
    void openCreateAccountMenu()
    {
        createAccountCall();
    }

    internal void showError(VisualElement visualElement)
    {
        errorBox.contentContainer.Clear();
        errorBox.contentContainer.Add(visualElement);
    }
}
