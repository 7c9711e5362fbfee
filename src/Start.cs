/*
 * Creates every object the program needs in code, then hands control to the frame loop. Main
 * stores the command-line arguments, applies the data path setting, posts Load to PlayerLoop and
 * runs the loop. Load builds each component through Add, which leaves its GameObject inactive. It
 * then fills in fields and cross-references, and only at the end activates a chosen set, so
 * nothing made by Add starts before the objects it is wired to exist. Setting resolves each option
 * from a --name argument, then an environment variable, then a default. The static panel is the
 * PanelSettings shared by every UIDocument that Add creates.
 */
using System;
using Battlehub.RTHandles;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;

/// <summary>
/// The program's start: does the part of the "Menus" scene. It creates the scene's GameObjects
/// inactive, adds their components, sets the references and inspector values that the code reads,
/// activates them as a user first sees them (login screen shown, menu and editor hidden), then runs
/// the frame loop. Settings: --backend URL (BACKEND_URL, default http://localhost:3000/),
/// --data PATH (UNITY_PERSISTENT_DATA_PATH) and --network NAME (NETWORK_CONFIGURATION, default Development).
/// </summary>
public class MenusScene
{
    /// <summary>
    /// The one PanelSettings shared by every UIDocument that Add creates and by
    /// Configurations.panelSettings; Configurations.overlay gets a separate instance instead.
    /// </summary>
    static PanelSettings panel = new PanelSettings();
    /// <summary>
    /// Set once in Main before anything reads it. Setting calls Array.IndexOf on it, which throws
    /// on a null array, so no setting can be read before Main runs.
    /// </summary>
    static string[] arguments;

    static void Main(string[] args)
    {
        arguments = args;
        // A null fallback means no default: without the flag or the variable, the data path is
        // left as it was. It is applied before Load is handed to the loop, so everything created
        // in Load sees the new path.
        string data = Setting("data", "UNITY_PERSISTENT_DATA_PATH", null);
        if (data != null)
        {
            Application.persistentDataPath = data;
        }
        // Main does no other setup after this, so all object creation and wiring happens inside
        // Load.
        PlayerLoop.Post(Load);
        PlayerLoop.Run();
    }

    static string Setting(string name, string variable, string fallback)
    {
        // For args {"--network", "X"}, IndexOf gives 0 and 0 + 1 < 2, so "X" is returned. If
        // "--network" is the last argument, i + 1 equals Length and the value comes from the
        // variable instead. Only the first occurrence of a flag counts, and an empty variable is
        // not null, so it wins over the fallback.
        int i = Array.IndexOf(arguments, "--" + name);
        return i >= 0 && i + 1 < arguments.Length ? arguments[i + 1] : Environment.GetEnvironmentVariable(variable) ?? fallback;
    }

    static VisualTreeAsset View(string name)
    {
        // Resources.Load gives null when no asset of that name and type exists, so a missing view
        // leaves the document or template field null without an error here.
        return Resources.Load<VisualTreeAsset>(name);
    }

    /// <summary>
    /// A new inactive GameObject (under parent) holding T, with a UIDocument showing view when given.
    /// </summary>
    static T Add<T>(string name, string view = null, Component parent = null) where T : Component
    {
        GameObject gameObject = new GameObject(name);
        // Deactivated before any component is added, so the Awake and OnEnable of T and of the
        // UIDocument wait for a later SetActive(true), after Load has filled in their fields.
        gameObject.SetActive(false);
        if (parent != null)
        {
            // Parenting under an inactive object (the prefab holder, the connect holder, Menu or
            // SceneManager) keeps this object inactive in the hierarchy even after its own
            // SetActive(true).
            gameObject.transform.SetParent(parent.transform);
        }
        if (view != null)
        {
            // Only objects given a view get a UIDocument and a ToolTipExposer; passing null, as
            // the services and editor helpers do, adds neither.
            UIDocument document = gameObject.AddComponent<UIDocument>();
            document.panelSettings = panel;
            document.visualTreeAsset = View(view);
            gameObject.AddComponent<ToolTipExposer>();
        }
        return gameObject.AddComponent<T>();
    }

    /// <summary>
    /// Adds one more entry component to the owner's own GameObject, so a form's entries sit beside
    /// it in the order of the Entry calls. By default an entry is neither a password nor required,
    /// and callers here ignore the returned entry.
    /// </summary>
    static DynamicLabelTextEntry Entry(Component owner, string handle, string text, bool password = false, bool required = false)
    {
        DynamicLabelTextEntry entry = owner.gameObject.AddComponent<DynamicLabelTextEntry>();
        entry.LabelHandle = handle;
        entry.LabelText = text;
        entry.IsPassword = password;
        entry.RequiredField = required;
        return entry;
    }

    static void Load()
    {
        // Written out in full because the SceneManager used further down is the program's own
        // editor class, not Unity's scene manager. Making the new scene active first puts every
        // GameObject created below into it.
        UnityEngine.SceneManagement.SceneManager.SetActiveScene(UnityEngine.SceneManagement.SceneManager.CreateScene("Menus"));
        // The editor's host objects, found by name and type by EditorCameraHandler and CameraSwitcher.
        GameObject cameraObject = new GameObject("Main Camera");
        // Unlike the objects made with Add, these host objects and the CameraRig parent are
        // created active, so each component added here starts at once, during Load.
        cameraObject.transform.SetParent(new GameObject("CameraRig").transform);
        cameraObject.tag = "MainCamera";
        cameraObject.layer = LayerMask.NameToLayer("Camera");
        Camera camera = cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<CharacterController>();
        FreeFlyCamera freeFly = cameraObject.AddComponent<FreeFlyCamera>();
        new GameObject("RTE").AddComponent<RuntimeCameraWindow>().Camera = camera;
        new GameObject("RTHandles HDRP Support");
        GameObject sceneComponents = new GameObject("SceneComponents");
        sceneComponents.AddComponent<EventSystem>();
        sceneComponents.AddComponent<InputSystemUIInputModule>();
        GameObject transformHandles = new GameObject("TransformHandles");
        transformHandles.AddComponent<RuntimeSceneComponent>();
        // handles later goes to Configurations.toolHandles, and scaleHandle goes to
        // SceneObjectManager.scaling.
        RuntimeHandlesComponent handles = transformHandles.AddComponent<RuntimeHandlesComponent>();
        ScaleHandle scaleHandle = transformHandles.AddComponent<ScaleHandle>();
        new GameObject("SceneGizmo").AddComponent<SceneGizmo>();

        // Prefabs: kept under an inactive holder, so only their instances come alive.
        GameObject prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        PlayerMovement player = Add<PlayerMovement>("Player", null, prefabs.transform);
        player.gameObject.AddComponent<CharacterController>();
        player.gameObject.AddComponent<PlayerInput>();
        player.cameraHolder = new GameObject("CameraHolder");
        player.cameraHolder.transform.SetParent(player.transform);
        player.moveSpeed = 5;
        player.horizontalSpeed = 2;
        player.verticalSpeed = 2;
        // CreatePrimitive makes an active cube at the scene root. Moving it under the holder makes
        // it inactive in the hierarchy, and it later becomes SceneObjectManager.placeholder.
        GameObject plinth = GameObject.CreatePrimitive(PrimitiveType.Cube);
        plinth.name = "Plinth";
        plinth.layer = LayerMask.NameToLayer("Collectibles");
        plinth.transform.SetParent(prefabs.transform);
        // Only the player's own flag is switched on. It stays inactive under the holder, but
        // copies made from it start active, and PlayerCameraHandler.PlayerPrefab points at this
        // object.
        player.gameObject.SetActive(true);

        Configurations configurations = Add<Configurations>("Configurations");
        // Enum.Parse is case-sensitive here. It throws ArgumentException for a name that is not a
        // NetworkConfiguration member, which stops Load at this point. Without the flag or the
        // variable, the value is Development.
        configurations.networkConfiguration = (Configurations.NetworkConfiguration)Enum.Parse(typeof(Configurations.NetworkConfiguration), Setting("network", "NETWORK_CONFIGURATION", "Development"));
        configurations.panelSettings = panel;
        configurations.overlay = new PanelSettings();
        configurations.toolHandles = handles;
        configurations.performanceTracker = new GameObject("PerformanceTracker");
        // An empty GameObject that Load leaves inactive.
        configurations.performanceTracker.SetActive(false);
        Initialize_Example window = configurations.gameObject.AddComponent<Initialize_Example>();
        // The cast to int drops any fraction of the float resolution: 1279.9 would become 1279.
        window.InitialWindowWidth = (int)Configurations.minResolution.x;
        window.InitialWindowHeight = (int)Configurations.minResolution.y;

        // These templates are plain field values; the overlay, tooltip handler and analytics
        // objects get no UIDocument of their own.
        LoadingOverlay overlay = Add<LoadingOverlay>("LoadingOverlay");
        overlay.spinnerTemplate = View("LoadingSpinner");
        overlay.staticLoaderTemplate = View("StaticLoader");
        overlay.dimmerOverlay = View("Dimmer");
        overlay.warningOverlay = View("WarningOverlay");
        TooltipHandler tooltips = Add<TooltipHandler>("TooltipHandler");
        tooltips.tooltipTemplate = View("ToolTip");
        ButtonAnalytics analytics = Add<ButtonAnalytics>("ButtonAnalytics");

        UIManager ui = Add<UIManager>("UIManager");
        NavHistoryManager history = Add<NavHistoryManager>("NavHistoryManager");
        CardFactories cards = Add<CardFactories>("CardFactories");
        QualitySwitcher quality = Add<QualitySwitcher>("QualitySwitcher");
        CoroutineHandler coroutines = Add<CoroutineHandler>("CoroutineHandler");
        EngagementTracker engagement = Add<EngagementTracker>("EngagementTracker");
        NotificationFactory notifications = Add<NotificationFactory>("NotificationFactory");
        CameraSwitcher cameraSwitcher = Add<CameraSwitcher>("CameraSwitcher");
        EditorCameraHandler editorCamera = Add<EditorCameraHandler>("EditorCameraHandler");
        PlayerCameraHandler playerCamera = Add<PlayerCameraHandler>("PlayerCameraHandler");
        playerCamera.PlayerPrefab = player.gameObject;

        // Toasts and the modals.
        ToasterFactory toaster = Add<ToasterFactory>("ToasterFactory", "ToasterFactory");
        toaster.toasterTemplate = View("Toaster");
        // The two ConfirmModal objects are separate instances with different views, and Load
        // activates neither.
        toaster.confirmModal = Add<ConfirmModal>("ConfirmModal", "ConfirmModal");
        toaster.consentModal = Add<ConfirmModal>("ConsentModal", "ConsentModal");
        ToSModal tos = Add<ToSModal>("ToSModal", "ToSModal");
        // A chained assignment: both fields hold the same new GameObject. It is parented under the
        // ToS modal, so it is hidden with it, whereas the web viewer's canvas below is not
        // parented and stays active at the scene root.
        tos.webViewCanvas = tos.webViewContainer = new GameObject("ToSWebView");
        tos.webViewContainer.transform.SetParent(tos.transform);
        XPModal xp = Add<XPModal>("XPModal", "XPModal");
        SettingsModal settings = Add<SettingsModal>("SettingsModal", "SettingsModal");
        settings.qualitySwitcher = quality;
        // Each row is handle, label, minimum, maximum, base value and step, and all fifteen become
        // SliderWithButtons components on the one SettingsModal object. In every row the base
        // value lies inside the range; TerminalVelocity, for example, runs from -50 to 0 with base
        // -5.
        foreach (var (handle, text, min, max, value, step) in new[] {
            ("HorizontalSlider", "Horizontal look speed", .05f, 2f, .5f, .05f), ("VerticalSlider", "Vertical look speed", .05f, 2f, .5f, .05f),
            ("WalkSpeed", "Walk speed", 1f, 20f, 5f, .5f), ("FlightSpeed", "Flight speed", .1f, 5f, 1f, .1f),
            ("FlightRotationSlider", "Flight rotation speed", .1f, 5f, 1f, .1f), ("Gravity", "Gravity", 0f, 20f, 4f, .5f),
            ("TerminalVelocity", "Terminal velocity", -50f, 0f, -5f, .5f), ("CayoteThreshold", "Coyote threshold", -2f, 0f, -.3f, .05f),
            ("JumpStrength", "Jump strength", 0f, 10f, 2f, .25f), ("MaxJumps", "Max jumps", 0f, 5f, 1f, 1f),
            ("MaxSlopeLimit", "Max slope", 0f, 1f, .45f, .05f), ("MaxStepHeight", "Max step height", 0f, 3f, 1f, .1f),
            ("PlayerHeight", "Player height", .5f, 3f, 1.5f, .1f), ("PlayerWidth", "Player width", .1f, 2f, .5f, .05f),
            ("CameraRadius", "Camera radius", .1f, 2f, .75f, .05f) })
        {
            SliderWithButtons slider = settings.gameObject.AddComponent<SliderWithButtons>();
            slider.Handle = handle;
            slider.label = text;
            slider.sliderMin = min;
            slider.sliderMax = max;
            slider.sliderBaseValue = value;
            slider.sliderStep = step;
            // Only a step of exactly 1 makes a slider integer-only, which among these rows is
            // MaxJumps (0 to 5, base 1); a new whole-number slider needs step 1f to get the same.
            slider.intOnly = step == 1f;
        }
        WalletModal wallets = Add<WalletModal>("WalletModal", "WalletModal");
        wallets.cardFactories = cards;
        // The connect modal sits active under the holder that the wallet list shows and that closing it hides.
        GameObject connectHolder = new GameObject("ConnectWalletCanvas");
        connectHolder.SetActive(false);
        ConnectWalletModal connectWallet = Add<ConnectWalletModal>("ConnectWalletModal", "ConnectWalletModal", connectHolder.transform);
        connectWallet.gameObject.SetActive(true);
        // The wallet modal gets the holder GameObject, not the ConnectWalletModal component;
        // DeeplinkListener gets the component further down.
        wallets.walletModal = connectHolder;
        RedemptionModalv2 redeem = Add<RedemptionModalv2>("RedemptionModal", "RedemptionModal");
        redeem.walletModal = wallets;
        // Four optional, non-password entries; two share the label Email but keep separate
        // handles.
        Entry(redeem, "EmailEntry", "Email");
        Entry(redeem, "EmailConfirmEntry", "Confirm email");
        Entry(redeem, "EmailConfirmDisplay", "Email");
        Entry(redeem, "CodeEntry", "Code");
        NotificationModal notification = Add<NotificationModal>("NotificationModal", "NotificationModal");
        CollectibleDetailsModal collectibleDetails = Add<CollectibleDetailsModal>("CollectibleDetailsModal", "CollectibleDetailsModal");
        SceneDetailsModal sceneDetails = Add<SceneDetailsModal>("SceneDetailsModal", "SceneDetailsModal");
        Entry(sceneDetails, "CreationTitle", "Title");
        Entry(sceneDetails, "CreationDescription", "Description");
        ShareModal share = Add<ShareModal>("ShareModal", "ShareModal");
        Entry(share, "ShareText", "Share text");
        WebViewerModal webViewer = Add<WebViewerModal>("WebViewerModal", "WebViewerModal");
        webViewer.webViewCanvas = new GameObject("WebViewerCanvas");
        // The OTP modal is not kept in a variable. This required entry is the only thing set on
        // it, and it stays inactive after Load.
        Entry(Add<OTPModal>("OTPModal", "OTPModal"), "OTPEntry", "One-time password", false, true);
        ExplenationModal explanation = Add<ExplenationModal>("ExplenationModal", "ExplenationModal");
        VersionModal version = Add<VersionModal>("VersionModal", "VersionModal");

        // The login screens.
        // The entries sit before LoginUILogic, so they are enabled first: its OnEnable fills them each time the screen shows.
        LoginForm loginForm = Add<LoginForm>("LoginUI", "LoginUI");
        loginForm.formName = "LoginForm";
        Entry(loginForm, "UsernameEntry", "Username", false, true);
        Entry(loginForm, "PasswordEntry", "Password", true, true);
        LoginUILogic login = loginForm.gameObject.AddComponent<LoginUILogic>();
        LoginSplash splash = Add<LoginSplash>("LoginSplash", "LoginSplash");
        SignupUI signup = Add<SignupUI>("SignupUI", "SignupUI");
        // The UsernameEntry and PasswordEntry handles recur on the login, signup and profile
        // objects; each set sits on its own GameObject with its own view.
        Entry(signup, "UsernameEntry", "Username", false, true);
        Entry(signup, "PasswordEntry", "Password", true, true);
        Entry(signup, "PasswordConfirm", "Confirm password", true, true);
        Entry(signup, "EmailEntry", "Email");
        // Added after the four entries, in the same order as the login form's entries and
        // LoginUILogic.
        signup.gameObject.AddComponent<SignupForm>().formName = "SignupForm";
        Recovery recovery = Add<Recovery>("Recovery", "Recovery");
        Entry(recovery, "EmailEntry", "Email");
        recovery.uiManager = ui;

        NavBarUI navBar = Add<NavBarUI>("NavBar", "NavBar");
        // WindowButtons shares the NavBar object and its UIDocument.
        navBar.gameObject.AddComponent<WindowButtons>().navHistoryManager = history;
        navBar.maximizeImage = Resources.Load<Texture2D>("Maximize");
        navBar.unmaximizeImage = Resources.Load<Texture2D>("Unmaximize");
        LoadingSplashManager loadingSplash = Add<LoadingSplashManager>("LoadingSplash", "LoadingSplash");
        DownloadProgress downloads = Add<DownloadProgress>("DownloadProgress", "DownloadProgress");
        // Neither stored nor activated by Load, so the blocker stays inactive.
        Add<blockerScript>("Blocker", "Blocker");
        DeeplinkListener deeplink = Add<DeeplinkListener>("DeeplinkListener");

        // The menu: its pages start hidden, the navigation, user menu, friends and alerts show with it.
        MenuNavigationManager menu = Add<MenuNavigationManager>("Menu");
        // Each page is made under Menu and stored in one of Menu's fields by the chained
        // assignment, so it is inactive in the hierarchy until Menu itself is activated.
        HomePanel home = menu.HomePanel = Add<HomePanel>("HomePanel", "HomePanel", menu);
        home.navigationManager = menu;
        home.cardFactory = cards;
        UserPanel user = menu.UserPanel = Add<UserPanel>("UserPanel", "UserPanel", menu);
        user.navigationManager = menu;
        user.cardFactory = cards;
        SearchPanel search = menu.SearchPanel = Add<SearchPanel>("SearchPanel", "SearchPanel", menu);
        search.itemListName = "SearchList";
        search.uiManager = ui;
        search.cardFactory = cards;
        SearchBar(search, "Search");
        EditProfilePanel profile = menu.ProfilePanel = Add<EditProfilePanel>("EditProfilePanel", "EditProfilePanel", menu);
        Entry(profile, "UsernameEntry", "Username");
        Entry(profile, "PasswordEntry", "Current password", true);
        Entry(profile, "NewPassword", "New password", true);
        Entry(profile, "PasswordConfirm", "Confirm new password", true);
        Entry(profile, "EmailEntry", "Email");
        Entry(profile, "StatusEntry", "Status");
        Entry(profile, "StoreEmailEntry", "Store email");
        profile.gameObject.AddComponent<EditProfileForm>().formName = "EditProfileForm";
        LeaderboardPanel leaderboard = menu.leaderboardPanel = Add<LeaderboardPanel>("LeaderboardPanel", "LeaderboardPanel", menu);
        leaderboard.itemListName = "LeaderboardList";
        leaderboard.cardFactory = cards;
        leaderboard.menuManager = menu;
        NavigationUI navigation = menu.navPanel = Add<NavigationUI>("NavigationUI", "NavigationUI", menu);
        navigation.navigationManager = menu;
        navigation.uIManager = ui;
        navigation.walletModal = wallets;
        navigation.settingsModal = settings;
        navigation.webViewerModal = webViewer;
        navigation.redeemModal = redeem;
        UserDropMenu userMenu = menu.UserDropMenu = Add<UserDropMenu>("UserDropMenu", "UserDropMenu", menu);
        userMenu.settingsModal = settings;
        FriendsListUI friends = menu.friendsList = Add<FriendsListUI>("FriendsListUI", "FriendsListUI", menu);
        friends.itemListName = "FriendsList";
        friends.cardFactory = cards;
        SearchBar(friends, "Search friends");
        NotificationsDropdown alerts = Add<NotificationsDropdown>("NotificationsDropdown", "NotificationsDropdown", menu);
        alerts.itemListName = "NotificationList";
        alerts.notifModal = notification;
        alerts.cardFactories = cards;
        notification.notificationsDropdown = alerts;
        // The user list shares the friends panel and its search bar: it shows the matches while a name is searched.
        UserListUI users = friends.gameObject.AddComponent<UserListUI>();
        users.itemListName = "UserList";
        users.cardFactory = cards;

        // The creation editor: hidden until a creation is opened.
        SceneManager scene = Add<SceneManager>("SceneManager");
        SceneToolbarUI toolbar = Add<SceneToolbarUI>("SceneToolbar", "SceneToolbar", scene);
        // ToolbarFunctions shares the toolbar's object, is stored in SceneManager.toolbarFunctions
        // and gets the FreeFlyCamera made on the main camera.
        ToolbarFunctions tools = scene.toolbarFunctions = toolbar.gameObject.AddComponent<ToolbarFunctions>();
        tools.cameraMovement = freeFly;
        tools.shareModal = share;
        tools.sceneManager = scene;
        tools.settingsModal = settings;
        PlacementPanelUI placement = scene.placementPanelUI = Add<PlacementPanelUI>("PlacementPanel", "PlacementPanel", scene);
        placement.itemListName = "CollectibleList";
        placement.itemType = "Collectible";
        // AccessoryList and AccessoryPanel share the placement panel's object and its UIDocument,
        // each with its own itemListName.
        AccessoryList accessories = placement.gameObject.AddComponent<AccessoryList>();
        accessories.itemListName = "AccessoryCategories";
        accessories.itemType = "asset";
        AccessoryPanel accessoryPanel = placement.gameObject.AddComponent<AccessoryPanel>();
        accessoryPanel.itemListName = "AccessoryEntries";
        // Chained assignments give all three list components the same CardFactories and
        // SceneManager, while only PlacementPanelUI and AccessoryList get the loading splash.
        placement.cardFactories = accessories.cardFactories = accessoryPanel.cardFactories = cards;
        placement.loadingSplashManager = accessories.loadingSplashManager = loadingSplash;
        placement.sceneUI = accessories.sceneUI = accessoryPanel.sceneUI = scene;
        EnvironmentPickerPanel environments = scene.environmentPicker = Add<EnvironmentPickerPanel>("EnvironmentPicker", "EnvironmentPicker", scene);
        environments.itemListName = "EnvironmentList";
        environments.cardFactories = cards;
        environments.loadingSplashManager = loadingSplash;
        environments.sceneUI = scene;
        CollectibleHoverUI hoverCard = scene.hoverCard = Add<CollectibleHoverUI>("CollectibleHoverUI", "CollectibleHoverUI", scene);
        hoverCard.webViewerModal = webViewer;
        // No view is passed, so these three editor helpers are bare components under SceneManager
        // without a UIDocument.
        SceneObjectManager objects = scene.sceneObjectManager = Add<SceneObjectManager>("SceneObjectManager", null, scene);
        objects.scaling = scaleHandle;
        objects.placeholder = plinth;
        MouseTargeting targeting = scene.mouseTargeting = Add<MouseTargeting>("MouseTargeting", null, scene);
        TargetMove placer = scene.objectPlacer = Add<TargetMove>("TargetMove", null, scene);
        placer.targetingComponent = targeting;
        scene.sceneDetailsModal = sceneDetails;
        scene.uIManager = ui;
        scene.loadingSplashManager = loadingSplash;
        scene.navBar = navBar;
        // SceneManager and the nav bar reference each other, so both assignments are needed.
        navBar.scene = scene;

        ui.loginUI = login;
        ui.signupUI = signup;
        ui.recoveryUI = recovery;
        // UIManager takes the splash's GameObject rather than the LoginSplash component.
        ui.loginSplash = splash.gameObject;
        ui.MenuUI = menu;
        ui.sceneUI = scene;
        ui.navBar = navBar;
        ui.loadingSplashManager = loadingSplash;
        ui.collectibleDetailsModal = collectibleDetails;
        ui.tosModal = tos;
        ui.deeplink = deeplink;
        history.uIManager = ui;
        history.menuNavigationManager = menu;
        history.sceneManager = scene;
        history.navBarUI = navBar;
        cards.uiManager = ui;
        cards.navHistoryManager = history;
        cards.menuManager = menu;
        cards.sceneDetailsModal = sceneDetails;
        cards.shareModal = share;
        cards.toSModal = tos;
        // Card templates are loaded one by one; any name with no matching asset leaves its field
        // null (see View).
        cards.sceneCard = View("SceneCard");
        cards.collectibleCard = View("CollectibleCard");
        cards.environmentSelectionCard = View("EnvironmentSelectionCard");
        cards.environmentCard = View("EnvironmentCard");
        cards.userCard = View("UserCard");
        cards.collectiblePlacementCard = View("CollectiblePlacementCard");
        cards.featuredCard = View("FeaturedCard");
        cards.walletCard = View("WalletCard");
        cards.newSceneCard = View("NewSceneCard");
        cards.leaderboardCard = View("LeaderboardCard");
        cards.AccessoryEntry = View("AccessoryEntry");
        cards.NotificationCard = View("NotificationCard");
        cards.accessoryCategoryCard = View("AccessoryCategoryCard");
        // Both deep-link modal fields point at the same CollectibleDetailsModal.
        deeplink.detailsModal = deeplink.collectibleDetailsModal = collectibleDetails;
        deeplink.walletModal = wallets;
        deeplink.connectWalletModal = connectWallet;
        deeplink.uiManager = ui;
        deeplink.redeemModal = redeem;

        // Activation, in an order in which each Awake finds what it looks for. The client talks
        // to the backend of the setting; the launch event waits a frame, so it goes there too.
        configurations.gameObject.SetActive(true);
        string backend = Setting("backend", "BACKEND_URL", "http://localhost:3000/");
        // Appends a slash only when the value lacks one at the end, so a backend given with or
        // without it yields the same UrlBase.
        NetworkManager.Instance().UrlBase = backend.EndsWith("/") ? backend : backend + "/";
        // Activated one by one in this list order, after UrlBase is set. The confirm, consent,
        // ToS, settings, wallet, redeem, details, share, web viewer and OTP modals are absent from
        // both lists and stay inactive after Load. So do the signup and recovery screens, the
        // loading splash, the blocker, Menu and SceneManager.
        foreach (Component component in new Component[] { overlay, tooltips, analytics, cameraSwitcher, editorCamera,
                 playerCamera, quality, coroutines, engagement, notifications, toaster, history, cards, ui, navBar, downloads, deeplink, splash, login, version, xp, notification, explanation })
        {
            component.gameObject.SetActive(true);
        }
        // These objects sit under Menu or SceneManager, which are still inactive, so this only
        // sets their own flags, and each starts when its parent is activated. The home, user,
        // search, profile and leaderboard pages, the placement and environment panels and the
        // hover card are not set here and stay hidden even then.
        foreach (Component component in new Component[] { navigation, userMenu, friends, alerts, toolbar, objects, targeting, placer })
        {
            component.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Every search bar uses the handle SearchBar. The search panel and the friends panel each get
    /// one on their own object, and the user list shares the friends panel's bar.
    /// </summary>
    static void SearchBar(Component owner, string text)
    {
        SearchBar bar = owner.gameObject.AddComponent<SearchBar>();
        bar.LabelHandle = "SearchBar";
        bar.LabelText = text;
    }
}
