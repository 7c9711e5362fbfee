/*
 * Switches the menu between its panels: home, user, search, edit profile and leaderboard. Each
 * Open method first deactivates all five through CloseUI, then activates one, marks a nav button
 * and, where needed, passes data to the panel's Configure. The static currentLayout records which
 * layout is showing. Some Open methods set it directly, and the others rely on the panel opened
 * callbacks wired up in Awake. SetLayout maps a layout value back onto the matching Open method.
 */
using System;

using UnityEngine;

public class MenuNavigationManager : TrackedPage
{

    public HomePanel HomePanel;
    public UserPanel UserPanel;
    public SearchPanel SearchPanel;
    public UserDropMenu UserDropMenu;
    public EditProfilePanel ProfilePanel;
    public NavigationUI navPanel;
    public LeaderboardPanel leaderboardPanel;

    public static MenuLayout currentLayout;

    public enum MenuLayout { Home, User, Search, Profile, Leaderboard };

    public FriendsListUI friendsList;

    public Logout logout;
 

    /// <summary>
    /// Each panel's opened callback reports its layout here. This has to be wired before any panel
    /// invokes opened.
    /// </summary>
    private void Awake()
    {
        HomePanel.opened = () => { UpdateMenuLayout(MenuLayout.Home); };

        UserPanel.opened = () => { UpdateMenuLayout(MenuLayout.User); };

        SearchPanel.opened = () => { UpdateMenuLayout(MenuLayout.Search); };

        ProfilePanel.opened = () => { UpdateMenuLayout(MenuLayout.Profile); };

        leaderboardPanel.opened = () => { UpdateMenuLayout(MenuLayout.Leaderboard); };

        UserDropMenu.editProfileClicked = OpenEditProfilePanel;
        UserDropMenu.logoutClicked = CallLogout; 
    }

    /// <summary>
    /// Without login data, OpenHome gets no DTO, so the home panel fetches its own page, and the
    /// friends list refreshes itself. With login data, both are filled from it.
    /// </summary>
    internal void Configure(LoginDto loginData=null)
    {
        CloseUI();
        if (loginData == null)
        {

            OpenHome();

            friendsList.Refresh();
            return;
        }
        OpenHome(loginData.home);
        friendsList.Configure(loginData.friends.data);
        
    }

    internal void RefreshFriendsList()
    {
        friendsList.Refresh();
    }

    /// <summary>
    /// logout is called directly, so it must be assigned before the drop menu's logout action
    /// fires.
    /// </summary>
    private void CallLogout()
    {
        logout();
    }

    public override void OnEnable()
    {
        opened?.Invoke();
    }

    void UpdateMenuLayout(MenuLayout newLayout)
    {
        currentLayout = newLayout;
    }

    /// <summary>
    /// SetActive(true) comes first, so the panel's OnEnable caches its UI root before Configure
    /// uses it. The default null DTO makes the home panel fetch its page itself.
    /// </summary>
    public void OpenHome(HomePageDto dto = null)
    {
        CloseUI();

        HomePanel.gameObject.SetActive(true);
        HomePanel.Configure(dto);
        navPanel.SetActiveButton(NavigationUI.navButtons.Home);
    }


    public void OpenEditProfilePanel()
    {
        currentLayout = MenuLayout.Profile;
        CloseUI();

        ProfilePanel.gameObject.SetActive(true);
        navPanel.SetActiveButton(NavigationUI.navButtons.None);
    }

    public void OpenSearchPanel(SearchParameters searchParameters,  NavigationUI.navButtons button = NavigationUI.navButtons.None)
    {
        CloseUI();
        navPanel.SetActiveButton(button);
        // Activated before Configure for the same reason as OpenHome: the panel's enable logic
        // runs first.
        SearchPanel.gameObject.SetActive(true);
        SearchPanel.Configure(searchParameters);
    }

    /// <summary>
    /// Lists all scenes with no user filter, so it is not limited to the current user.
    /// </summary>
    public void OpenPopularScenes()
    {
        SearchParameters searchParameters = new SearchParameters();
        searchParameters.cardType = CardFactories.CardType.Scene;
       
        searchParameters.pageTitle = "All Creations";
        searchParameters.width = 547;
        searchParameters.height = 308;
        OpenSearchPanel(searchParameters, NavigationUI.navButtons.PopularScenes);
    }
    public void OpenEnvironmentsList()
    {
        SearchParameters searchParameters = new SearchParameters();
        searchParameters.cardType = CardFactories.CardType.Environment;
       
        searchParameters.pageTitle = "My Spaces";
        searchParameters.width = 547;
        searchParameters.height = 308;
        OpenSearchPanel(searchParameters, NavigationUI.navButtons.Environments);
    }
    /// <summary>
    /// Filters scenes by the current user's id, so NetworkManager must already have a current user.
    /// The same holds for the collectible and accessory lists below.
    /// </summary>
    public void OpenMyScenes()
    {
        SearchParameters searchParameters = new SearchParameters();
        searchParameters.cardType = CardFactories.CardType.Scene;
        searchParameters.filters.Add(SearchParameters.SearchFilter.associated_user_id, NetworkManager.Instance().currentUser.id);
        searchParameters.pageTitle = "My Creations";
        searchParameters.width = 547;
        searchParameters.height = 308;
        OpenSearchPanel(searchParameters, NavigationUI.navButtons.MyScenes);
    }

    /// <summary>
    /// Collectible and accessory lists use 349 by 426, whereas the scene and environment lists use
    /// 547 by 308.
    /// </summary>
    public void OpenCollectibleList()
    {
        SearchParameters searchParameters = new SearchParameters();
        searchParameters.cardType = CardFactories.CardType.Collectible;
        searchParameters.filters.Add(SearchParameters.SearchFilter.associated_user_id, NetworkManager.Instance().currentUser.id);
        searchParameters.pageTitle = "My Collectibles";
        searchParameters.width = 349;
        searchParameters.height = 426;
        OpenSearchPanel(searchParameters, NavigationUI.navButtons.AllCollectibles);
    }

    internal void OpenAccessoriesList()
    {
        SearchParameters searchParameters = new SearchParameters();
        searchParameters.cardType = CardFactories.CardType.Accessory;
        searchParameters.filters.Add(SearchParameters.SearchFilter.associated_user_id, NetworkManager.Instance().currentUser.id);
        searchParameters.pageTitle = "My Accessories";
        searchParameters.width = 349;
        searchParameters.height = 426;
        OpenSearchPanel(searchParameters, NavigationUI.navButtons.AllAccessories);
    }


    public void OpenUserPanel(UserDto user)
    {
        OpenUserPanel(user.id);
    }

    public void OpenUserPanel(string userId)
    {

        CloseUI();

        UserPanel.gameObject.SetActive(true);
        
        navPanel.SetActiveButton(NavigationUI.navButtons.None);
        currentLayout = MenuLayout.User;
        
        UserPanel.Configure(userId);
    }

    /// <summary>
    /// Takes an already loaded page, whereas the string overload hands the panel only the id. Here
    /// the nav button and layout are set before activation, not after.
    /// </summary>
    public void OpenUserPanel(UserPageDto userPageDto)
    {
        
        CloseUI();

        navPanel.SetActiveButton(NavigationUI.navButtons.None);
        currentLayout = MenuLayout.User;
        UserPanel.gameObject.SetActive(true);
        
        UserPanel.Configure(userPageDto);
    }

    /// <summary>
    /// The nav button is marked before CloseUI, which leaves the nav panel alone. The panel is only
    /// activated; no Configure call is made, so its own enable logic starts the data load.
    /// </summary>
    public void OpenLeaderboardPanel()
    {
        currentLayout = MenuLayout.Leaderboard;
        navPanel.SetActiveButton(NavigationUI.navButtons.Leaderboard);
        CloseUI();

        leaderboardPanel.gameObject.SetActive(true);
    }




    //Possible MenuLayout layouts
    public void SetLayout(MenuLayout layout, NavigationUI.navButtons activeButton, SearchParameters searchDetails, UserPageDto userPage)
    {
        // Each branch closes the panels again through the Open method it calls. The Home branch
        // and unknown layouts ignore the passed search details and user page, and open home with a
        // fresh fetch.
        CloseUI();
        switch (layout)
        {
            case MenuLayout.User:
                OpenUserPanel(userPage);
                break;

            case MenuLayout.Search:
                OpenSearchPanel(searchDetails, activeButton);
                break;

            case MenuLayout.Profile:
                OpenEditProfilePanel();
                break;

            case MenuLayout.Leaderboard:
                OpenLeaderboardPanel();
                break;

            default:
            case MenuLayout.Home:
                OpenHome();
                break;



        }
    }

    /// <summary>
    /// Only the five content panels are hidden. The nav panel, friends list and drop menu stay as
    /// they are.
    /// </summary>
    private void CloseUI()
    {
        UserPanel.gameObject.SetActive(false);
        SearchPanel.gameObject.SetActive(false);
        HomePanel.gameObject.SetActive(false);
        ProfilePanel.gameObject.SetActive(false);
        leaderboardPanel.gameObject.SetActive(false);
    }


    public delegate void Logout();

}
