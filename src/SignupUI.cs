/*
 * Signup screen controller: the submit button, the signup form's submit action and the return
 * button each forward to a public delegate set by the owner. Click handlers are added on enable
 * and removed on disable, and toasts are appended straight to the document root.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class SignupUI : MonoBehaviour
{

    private Button returnToLogin;
    private Button createAccount;
    private VisualElement toasterHolder;

    public delegate void LoginDelegate();
    public LoginDelegate returnToLoginCall;
    public delegate void CreateAccountDelegate();
    public CreateAccountDelegate createAccountCall;
    void Awake()
    {

    }
    void OnEnable()
    {
        var UI = GetComponent<UIDocument>().rootVisualElement;
        toasterHolder = UI;
        returnToLogin = UI.Q<Button>("ReturnToLogin");
        createAccount = UI.Q<Button>("SubmitNewAccount");

        createAccount.clicked += submitAccountForCreation;
        returnToLogin.clicked += openLogin;
    }

    void Start()
    {
        // Registered in Start, which Unity runs once, so enabling the screen again does not
        // register it twice.
        GetComponent<SignupForm>().RegisterSubmitFunction(submitAccountForCreation);
    }
    void OnDisable()
    {
        returnToLogin.clicked -= openLogin;
        createAccount.clicked -= submitAccountForCreation;
    }
    void openLogin()
    {
        returnToLoginCall();
    }
    void submitAccountForCreation()
    {
        createAccountCall();
    }

    public void AddToaster(string text, ToasterFactory.AlertLevel style)
    {
        toasterHolder.contentContainer.Add(ToasterFactory.Instance().MakeToaster(text,style));
    }
}
