/*
 * Connects the side navigation panel of a UI Toolkit document to the menu navigation manager and
 * to several modals. OnEnable looks up each control by element name and hooks a value-changed or
 * clicked handler to it. It also shows the environments tab only when the server reports more than
 * three environments. The tab radio buttons pass only their switch-on events to navigationManager.
 * The redeem and marketplace radio buttons act as one-shot actions: they clear themselves and open
 * a modal rather than staying selected. The static currentTab records the last requested tab
 * across instances and enable cycles.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class NavigationUI : MonoBehaviour
{
    public MenuNavigationManager navigationManager;
    public UIManager uIManager;
    public WalletModal walletModal;
    public SettingsModal settingsModal;
    public WebViewerModal webViewerModal;
    public RedemptionModalv2 redeemModal;
    VisualElement root;

    RadioButtonGroup allButtons;
    RadioButton HomeButton;
    RadioButton MyScenesButton;
    RadioButton AllCollectiblesButton;
    RadioButton AllAccessoriesButton;
    RadioButton PopularScenesButton;
    RadioButton EnvironmentsButton;
    RadioButton LeaderboardButton;
    RadioButton MarketplaceButton;
    RadioButton RedeemCollectible;
    Button newSceneButton;
    Button ManageWallets;
    Button settingsButton;

    /// <summary>
    /// False until the end of OnEnable. SetActiveButton and resetButtons check it so they never
    /// touch button fields that have not been queried yet.
    /// </summary>
    bool instantiated;

    /// <summary>
    /// None has no matching button. Passing it to SetActiveButton goes through resetButtons and the
    /// switch default, which leaves every tab unchecked.
    /// </summary>
    public enum navButtons { Home, MyScenes, AllCollectibles, PopularScenes, Environments, Leaderboard, None, AllAccessories }

    /// <summary>
    /// Static, so the value outlives this component being disabled and is shared by every
    /// NavigationUI instance.
    /// </summary>
    public static navButtons currentTab;

    bool waitingForResponse;

    private void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement;

        LoadingOverlay.AddStaticLoader(root);

        allButtons = root.Q<RadioButtonGroup>("AllRadioButtons");

        HomeButton = allButtons.Q<RadioButton>("NavPanel_Home");
        HomeButton.RegisterValueChangedCallback(HomeValueChanged);

        MyScenesButton = allButtons.Q<RadioButton>("NavPanel_MyCreations");
        MyScenesButton.RegisterValueChangedCallback(MyScenesValueChanged);

        AllCollectiblesButton = allButtons.Q<RadioButton>("NavPanel_MyCollectibles");
        AllCollectiblesButton.RegisterValueChangedCallback(AllCollectiblesValueChanged);

        AllAccessoriesButton = allButtons.Q<RadioButton>("NavPanel_MyAccessories");
        AllAccessoriesButton.RegisterValueChangedCallback(AllAccessoriesValueChanged);


        PopularScenesButton = allButtons.Q<RadioButton>("NavPanel_PopularScenes");
        PopularScenesButton.RegisterValueChangedCallback(PopularScenesValueChanged);


        EnvironmentsButton = allButtons.Q<RadioButton>("NavPanel_MySpaces");
        EnvironmentsButton.RegisterValueChangedCallback(EnvironmentsValueChanged);

        // Only totalCount from the reply is used. With 4 environments the tab shows (Flex). With 3
        // or fewer, or when the request fails, the tab is hidden.
        NetworkManager.Instance()._environmentCRUD.GetEnvironments(
            0,
            0,
            new SearchParameters(),
            (EnvironmentList) =>
            {
                EnvironmentsButton.style.display = EnvironmentList.totalCount > 3 ? DisplayStyle.Flex : DisplayStyle.None;
            },
            (result) =>
            {
                EnvironmentsButton.style.display = DisplayStyle.None;
            }
        );

        LeaderboardButton = allButtons.Q<RadioButton>("NavPanel_Leaderboard");
        LeaderboardButton.RegisterValueChangedCallback(LeaderboardsValueChanged);

        MarketplaceButton = allButtons.Q<RadioButton>("NavPanel_MarketPlace");
        MarketplaceButton.RegisterValueChangedCallback(MarketplaceValueChanged);

        newSceneButton = root.Q<Button>("NavPanel_NewCreation");
        newSceneButton.clicked += newSceneClicked;

        RedeemCollectible = allButtons.Q<RadioButton>("NavPanel_Redeem");
        RedeemCollectible.RegisterValueChangedCallback(OpenRedeemModal);

        ManageWallets = root.Q<Button>("NavPanel_ManageWallets");
        ManageWallets.clicked += ManageWalletsClicked;

        settingsButton = root.Q<Button>("NavPanel_Settings");
        settingsButton.clicked += settingsClicked;

        SetActiveButton(currentTab);
        instantiated = true;

        LoadingOverlay.RemoveStaticLoader(root);
    }

    /// <summary>
    /// Reacts only when the button turns on. Setting it back to false without notify means it never
    /// stays selected, so the next press raises a true change again and reopens the redemption
    /// modal.
    /// </summary>
    private void OpenRedeemModal(ChangeEvent<bool> evt)
    {
        if (!evt.newValue)
            return;

        RedeemCollectible.SetValueWithoutNotify(false);
        redeemModal.gameObject.SetActive(true);
    }

    /// <summary>
    /// Uses the same one-shot pattern as the redeem button. The button is cleared silently and the
    /// web viewer modal is configured with a fixed address.
    /// </summary>
    private void MarketplaceValueChanged(ChangeEvent<bool> evt)
    {
        if (!evt.newValue)
            return;
        MarketplaceButton.SetValueWithoutNotify(false);
        webViewerModal.Configure("https://collectibles-market.example/");    }

    /// <summary>
    /// Detaches the handlers listed here so that a later OnEnable, which registers them again, does
    /// not stack duplicate handlers on the same elements.
    /// </summary>
    private void OnDisable()
    {
        newSceneButton.clicked -= newSceneClicked;
        ManageWallets.clicked -= ManageWalletsClicked;
        settingsButton.clicked -= settingsClicked;

        HomeButton.UnregisterValueChangedCallback(HomeValueChanged);
        MyScenesButton.UnregisterValueChangedCallback(MyScenesValueChanged);
        AllCollectiblesButton.UnregisterValueChangedCallback(AllCollectiblesValueChanged);
        PopularScenesButton.UnregisterValueChangedCallback(PopularScenesValueChanged);
        EnvironmentsButton.UnregisterValueChangedCallback(EnvironmentsValueChanged);
        LeaderboardButton.UnregisterValueChangedCallback(LeaderboardsValueChanged);
        AllAccessoriesButton.UnregisterValueChangedCallback(AllAccessoriesValueChanged);
    }

    /// <summary>
    /// Stores the tab first, so a call made before OnEnable has run still updates currentTab. Once
    /// the panel is built, it clears every tab and checks the requested one with
    /// SetValueWithoutNotify. That means no ValueChanged handler runs and navigationManager is not
    /// asked to open the view again.
    /// </summary>
    internal void SetActiveButton(navButtons activeButton)
    {
        currentTab = activeButton;

        if (!instantiated)
            return;

        resetButtons();

        switch (activeButton)
        {
            case navButtons.Home:
                HomeButton.SetValueWithoutNotify(true);
                break;
            case navButtons.MyScenes:
                MyScenesButton.SetValueWithoutNotify(true);
                break;
            case navButtons.AllCollectibles:
                AllCollectiblesButton.SetValueWithoutNotify(true);
                break;
            case navButtons.PopularScenes:
                PopularScenesButton.SetValueWithoutNotify(true);
                break;
            case navButtons.Environments:
                EnvironmentsButton.SetValueWithoutNotify(true);
                break;
            case navButtons.Leaderboard:
                LeaderboardButton.SetValueWithoutNotify(true);
                break;
            case navButtons.AllAccessories:
				AllAccessoriesButton.SetValueWithoutNotify(true);
				break;
            default:
                break;
        }
    }

    /// <summary>
    /// Silently unchecks the seven tab buttons. Redeem and marketplace are left out because their
    /// own handlers already keep them unchecked.
    /// </summary>
    public void resetButtons()
    {
        if (!instantiated)
            return;

        HomeButton.SetValueWithoutNotify(false);
        MyScenesButton.SetValueWithoutNotify(false);
        AllCollectiblesButton.SetValueWithoutNotify(false);
        PopularScenesButton.SetValueWithoutNotify(false);
        EnvironmentsButton.SetValueWithoutNotify(false);
		AllAccessoriesButton.SetValueWithoutNotify(false);
		LeaderboardButton.SetValueWithoutNotify(false);
    }

    /// <summary>
    /// Each tab handler ignores false values. Checking one radio button in the group also raises a
    /// change to false on the tab that was checked before, and only the newly checked tab should
    /// trigger navigation.
    /// </summary>
    void EnvironmentsValueChanged(ChangeEvent<bool> evt)
    {
        if (!evt.newValue)
            return;

        navigationManager.OpenEnvironmentsList();
    }

    void PopularScenesValueChanged(ChangeEvent<bool> evt)
    {
        if (!evt.newValue)
            return;

        navigationManager.OpenPopularScenes();
    }

    void AllCollectiblesValueChanged(ChangeEvent<bool> evt)
    {
        if (!evt.newValue)
            return;

        navigationManager.OpenCollectibleList();
    }

    void AllAccessoriesValueChanged( ChangeEvent<bool> evt )
    {
        if ( !evt.newValue )
            return;

        navigationManager.OpenAccessoriesList();
    }

    void MyScenesValueChanged(ChangeEvent<bool> evt)
    {
        if (!evt.newValue)
            return;

        navigationManager.OpenMyScenes();
    }

    void HomeValueChanged(ChangeEvent<bool> evt)
    {
        if (!evt.newValue)
            return;

        navigationManager.OpenHome();
    }

    void LeaderboardsValueChanged(ChangeEvent<bool> evt)
    {
        if (!evt.newValue)
            return;

        navigationManager.OpenLeaderboardPanel();
    }

    /// <summary>
    /// Builds a fresh scene with a fixed title and the signed-in user as its creator, then hands it
    /// to uIManager.OpenScene with null as the second argument.
    /// </summary>
    public void newSceneClicked()
    {
        var newScene = new SceneDto();
        newScene.title = "New Creation";
        newScene.creator = NetworkManager.Instance().currentUser;
        uIManager.OpenScene(newScene, null);
    }

    /// <summary>
    /// Opening is done by activating the modal's GameObject. Nothing here closes it again.
    /// </summary>
    public void ManageWalletsClicked()
    {
        walletModal.gameObject.SetActive(true);
    }

    void settingsClicked()
    {
        settingsModal.gameObject.SetActive(true);
    }
}
