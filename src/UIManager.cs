/*
 * Switches the app between its login, sign-up, recovery, main menu and scene editor screens, and
 * runs the login and account creation flows. Awake hands this class's methods to the child UIs as
 * callbacks, so those UIs drive navigation by calling back here. Most transitions first call
 * closeUI to hide the main panels and then show one. The static currentLayout records the active
 * screen for other code. Network calls go through NetworkManager, with success continuations and
 * the global error toaster as the failure handler.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using Battlehub.RTEditor;
using System.Threading.Tasks;


public class UIManager : MonoBehaviour
{
    public LoginUILogic loginUI;
    public SignupUI signupUI;
    public Recovery recoveryUI;
    public GameObject loginSplash;
    public MenuNavigationManager MenuUI;
    public SceneManager sceneUI;
    public NavBarUI navBar;
    public LoadingSplashManager loadingSplashManager;

    /// <summary>
    /// Static so other components can read it; UpdateCurrentLayout also switches the toast boxes,
    /// while the account screens set it directly.
    /// </summary>
    public static ScreenLayout currentLayout;

    public CollectibleDetailsModal collectibleDetailsModal;
    public Texture2D image;
    public ToSModal tosModal;

    public DeeplinkListener deeplink;

    private void Awake() {
        loginUI.loginCall = login;
        loginUI.createAccountCall = openCreateAccountMenu;
        loginUI.recoverAccountCall = openRecoveryMenu;

        signupUI.createAccountCall = createAccount;
        signupUI.returnToLoginCall = closeCreateAccountMenu;

        MenuUI.logout = logout;
        MenuUI.opened = () => UpdateCurrentLayout(ScreenLayout.Menu);
        sceneUI.opened = () => UpdateCurrentLayout(ScreenLayout.Editor);
        navBar.logoClicked = logoClickedCall;
    }
    #region Quit Application
    /// <summary>
    /// Disables every MonoBehaviour returned by FindObjectsOfType, which by default skips inactive
    /// objects, so their Update callbacks stop running during quit.
    /// </summary>
    void OnApplicationQuit()
    {
        foreach(MonoBehaviour script in FindObjectsOfType<MonoBehaviour>())
        {
            script.enabled = false;
        }
    }
    #endregion
    #region helper methods
    private void OnEnable()
    {

    }
    private void OnDisable()
    {

    }
    #endregion
    #region Screen Switching Functions
    private void UpdateCurrentLayout(ScreenLayout newLayout)
    {
        currentLayout = newLayout;
        ToasterFactory.SwitchToastBoxes();
    }
    public void login() {
        //grabbing form data from username and password
        System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
        // Returns early when the form reports invalid data.
        if(!loginUI.gameObject.GetComponent<LoginForm>().GetFormData(out dict))
        {
            return;
        }
        //setting player prefs
        if (loginUI.rememberMe) {
            PlayerPrefs.SetString("username",dict["username"]);
            PlayerPrefs.SetString("password", dict["password"]);
        } else if(PlayerPrefs.HasKey("username")) {
            PlayerPrefs.DeleteKey("username");
            PlayerPrefs.DeleteKey("password");
        }
        // calling network interface to log in, then opening the home page when the login tokens are resolved
        tosModal.Configure(dict["username"], NetworkManager.Instance()._notifcationCRUD.GetToS, () =>
            NetworkManager.Instance()._userCRUD.login(dict, resolveLogin, (NetworkResponse resp) => { 
                NetworkManager.Instance()._analyticCRUD.LoginFailedEvent(dict["username"]);
                ToasterFactory.Instance().GlobalErrorToaster(resp);
                }
            )
        );
    }
    /// <summary>
    /// Fills the current user's XP, rank and tier from a stats request that is not awaited, waits
    /// for all collectibles to load, shows the XP modal when recentXP is nonzero, and then opens
    /// the home page.
    /// </summary>
    public async void resolveLogin(LoginDto loginDto)
    {
        NetworkManager.Instance()._userCRUD.GetUserStats(loginDto.auth.username, (UserStatsDto userStats) => {
            NetworkManager.Instance().currentUser.seasonalXp = userStats.experience;
            NetworkManager.Instance().currentUser.rank = userStats.rank;
            NetworkManager.Instance().currentUser.tier = userStats.tier;
        });
        NetworkManager.Instance()._analyticCRUD.LoginEvent();
        await NetworkManager.Instance()._CollectibleCRUD.GetEverything();
        if(loginDto.recentXP != 0)
        {
            XPModal.Instance().Configure((int)loginDto.recentXP);
        }
        openHomePage(loginDto);
    }

    /// <summary>
    /// Hides the login, menu, editor and sign-up panels; the recovery panel and the login splash
    /// are left as they are.
    /// </summary>
    public void closeUI() {
        loginUI.gameObject.SetActive(false);
        MenuUI.gameObject.SetActive(false);
        sceneUI.gameObject.SetActive(false);
        signupUI.gameObject.SetActive(false);
    }
    /// <summary>
    /// Besides returning to login, clears the current user and replaces the wallet with an empty
    /// one.
    /// </summary>
    public void logout() {
        closeUI();
        loginUI.gameObject.SetActive(true);
        loginSplash.gameObject.SetActive(true);
        NetworkManager.Instance().currentUser = null;
        NetworkManager.Instance().currentUserWallet = new WalletBundleDto();
    }

    /// <summary>
    /// The logo leads home only when none of the login, sign-up or recovery screens is showing.
    /// </summary>
    public void logoClickedCall() {
        if (loginUI.gameObject.activeInHierarchy || signupUI.gameObject.activeInHierarchy || recoveryUI.gameObject.activeInHierarchy) {
            Debug.Log("login open");
            return;
        }
        openHomePage();
    }
    /// <summary>
    /// Shows the loading splash, waits 200 ms, then opens and configures the menu; loginData is
    /// null when reached from the logo. The friends list flag is set before the menu is activated,
    /// and the deeplink is completed only after the splash closes.
    /// </summary>
    public async void openHomePage(LoginDto loginData = null)
    {
        closeUI();
        loadingSplashManager.OpenLoadingSplash();
        loginSplash.gameObject.SetActive(false);
        await Task.Delay(200);
        MenuUI.friendsList.shouldWaitForConfigure = true;
        MenuUI.gameObject.SetActive(true);
        MenuUI.Configure(loginData);
        navBar.ShowNavHistoryButtons(true);
        loadingSplashManager.CloseLoadingSplash();
        deeplink.completeCall();
    }

    internal void OpenCollectibleDetailsModal(CollectibleDto collectibleDto)
    {
        // The modal is activated before Configure is called on it.
        collectibleDetailsModal.gameObject.SetActive(true);
        collectibleDetailsModal.Configure(collectibleDto);
    }

    #endregion Screen Switching Functions

    #region Account Creation
    internal void openCreateAccountMenu() {
        closeUI();
        currentLayout = ScreenLayout.Creation;
        signupUI.gameObject.SetActive(true);
    }
    internal void closeCreateAccountMenu() {
        closeUI();
        currentLayout = ScreenLayout.Login;
        loginUI.gameObject.SetActive(true);
    }
    private void openRecoveryMenu()
    {
        closeUI();
        currentLayout = ScreenLayout.Recovery;
        recoveryUI.gameObject.SetActive(true);
    }
    /// <summary>
    /// Skips the consent dialog when any entry whose label contains Email has a value. Otherwise, I
    /// Agree creates the account with consent, and the other button calls the same method without
    /// it.
    /// </summary>
    internal void createAccount() {
        foreach (DynamicLabelTextEntry entry in signupUI.gameObject.GetComponents<DynamicLabelTextEntry>()) {
            if (entry.LabelHandle.Contains("Email") && entry.HasValue()) {
                createAccount(false);
                return;
            }
        }
        ToasterFactory.Instance().GlobalConsent(
            "NO EMAIL",
            "By creating an account without an email you will be unable to recover it in the event of username or password loss. You will be able to add an email via editing your profile in the future.",
            () => createAccount(true),
            () => createAccount(false),
            "I Agree",
            "Nevermind, I want to add an email"
            );
    }
    internal void createAccount(bool emailConsent) {
        // Consent is stored on the form before GetFormData reads the form.
        signupUI.gameObject.GetComponent<SignupForm>().noEmailConsent = emailConsent;
        // grabbing form data from username and password
        System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
        if (!signupUI.gameObject.GetComponent<SignupForm>().GetFormData(out dict))
        {
            return;
        }
        // calling the network interface to create a new account
        Action preformAction = () => {
            ToasterFactory.Instance().GlobalToaster("Registration Successful!", ToasterFactory.AlertLevel.success);
            closeCreateAccountMenu();
        };
        NetworkManager.HttpReaction errorAction = ToasterFactory.Instance().GlobalErrorToaster;
        NetworkManager.Instance()._userCRUD.RegisterUser(
            dict["username"], 
            dict["password"],
            preformAction,
            errorAction,
            dict["email"]
        );
    }
    #endregion
    #region Scene Switching Functions
    /// <summary>
    /// Unloads the named scene asynchronously behind the loading splash and unlocks the cursor; the
    /// menu reappears only in the completed callback.
    /// </summary>
    internal void SceneClose(string sceneName = "ItemPlacement") { // sceneName param is redundant but needed for ovveride.
        closeUI();
        loadingSplashManager.OpenLoadingSplash();
        AsyncOperation t = UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(sceneName);
        Cursor.lockState = CursorLockMode.None;
        t.completed += (AsyncOperation obj) => finishSceneClose();
    }
    private void finishSceneClose() {
        loadingSplashManager.CloseLoadingSplash();
        MenuUI.gameObject.SetActive(true);
    }
    /// <summary>
    /// A scene with a null id is new: its details are built locally, with the current user as
    /// creator and the optional environment as the first collectible. Any other scene is fetched by
    /// id and opened through the SceneDetailsDto overload.
    /// </summary>
    public void OpenScene(SceneDto scene, EnvironmentDto environment = null)
    {
        //Handles opening a scene for the creation of a new scene.
        if (scene.id == null)
        {
            SceneDetailsDto sceneDetails = new SceneDetailsDto();
            sceneDetails.sceneDto = scene;
            sceneDetails.sceneDto.creator = NetworkManager.Instance().currentUser;
            sceneDetails.sceneDto.creator.id = NetworkManager.Instance().currentUser.id;
            if (environment != null) {
                sceneDetails.collectiblesList.Add(SceneAssetDto.FromEnvironment(environment));
            }
            
            closeUI();
            sceneUI.gameObject.SetActive(true);
            sceneUI.ConfigureAsync(sceneDetails);
            return;
        }
        //Handles the loading of a saved scene.
        NetworkManager.Instance()._sceneCRUD.GetSceneDetailsAsync(scene.id, (SceneDetailsDto sceneDetails) => OpenScene(sceneDetails), ToasterFactory.Instance().GlobalErrorToaster);
    }
    public void OpenScene(SceneDetailsDto sceneDetails) {
        closeUI();
        sceneUI.gameObject.SetActive(true);
        sceneUI.ConfigureAsync(sceneDetails);
    }
    #endregion
    /// <summary>
    /// Menu also refreshes the friends list. Login, Creation, Recovery and any other value fall
    /// through to the login screen.
    /// </summary>
    public void SetLayout(ScreenLayout layout)
    {
        closeUI();
        switch (layout)
        {
            case ScreenLayout.Menu:
                MenuUI.gameObject.SetActive(true);
                MenuUI.friendsList.Refresh();
                break;
            case ScreenLayout.Editor:
                sceneUI.gameObject.SetActive(true);
                break;
            default:
                loginUI.gameObject.SetActive(true);
                break;
        }
    }

    public enum ScreenLayout
    {
        Login,
        Creation,
        Recovery,
        Menu,
        Editor
    }
}
