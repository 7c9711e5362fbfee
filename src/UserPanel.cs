/*
 * Shows a user's profile page. Configure(UserDto) or Configure(string) shows the loader and
 * fetches a UserPageDto by id or username, and its success callback calls Configure(UserPageDto).
 * That method activates the object, waits for OnEnable to set ready, then fills the images, stats,
 * follow toggle and the scene and collectible card grids, and removes the loader. The page is kept
 * in the static lastUserPage, which the follow handler and both search buttons read to act on the
 * shown user.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

public class UserPanel : TrackedPage
{
    private VisualElement root;
    /// <summary>
    /// Static, so every UserPanel shares it; the follow toggle and both search buttons read the
    /// user from it.
    /// </summary>
    public static UserPageDto lastUserPage;
    public MenuNavigationManager navigationManager;
    public CardFactories cardFactory;

    public Texture2D defualtIcon;
    public Texture2D defaultBanner;

    public float sceneHeight;
    public float sceneWidth;

    private bool ready;
    public override void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement;
        LoadingOverlay.AddStaticLoader(root);

        root.Q<Toggle>("UserPage_Follow").RegisterValueChangedCallback(followClicked);

        ScrollView scroll = root.Q<ScrollView>();


        // Each wheel unit scrolls 200 pixels vertically, so a delta.y of 1 moves the offset down
        // by 200. Stopping propagation keeps the event from reaching ancestor elements.
        scroll.RegisterCallback<WheelEvent>((evt) =>
        {
            scroll.scrollOffset = new Vector2(0, scroll.scrollOffset.y + 200 * evt.delta.y);
            evt.StopPropagation();
        });

        root.Q<Button>("UserPage_SearchCreations").clicked += OpenScenesList;
        root.Q<Button>("UserPage_SearchCollectibles").clicked += OpenCollectibleList;





        LoadingOverlay.RemoveStaticLoader(root);
        // Lets a pending Configure(UserPageDto) leave its wait loop.
        ready = true;
    }

    /// <summary>
    /// OnEnable registers these again on every enable, so they are removed here to avoid duplicate
    /// calls.
    /// </summary>
    void OnDisable()
    {
        root.Q<Toggle>("UserPage_Follow").UnregisterValueChangedCallback(followClicked);

        root.Q<Button>("UserPage_SearchCreations").clicked -= OpenScenesList;
        root.Q<Button>("UserPage_SearchCollectibles").clicked -= OpenCollectibleList;


    }

    private void followClicked(ChangeEvent<bool> evt)
    {
        // The label changes at once, before the request answers; on success the navigation manager
        // refreshes the friends list.
        root.Q<Toggle>("UserPage_Follow").label = evt.newValue ? "Followed" : "Follow";
        if (evt.newValue)
        {
            NetworkManager.Instance()._userCRUD.FollowUser(lastUserPage.user.username, navigationManager.RefreshFriendsList, ToasterFactory.Instance().GlobalErrorToaster);
        }
        else
        {
            NetworkManager.Instance()._userCRUD.UnfollowUser(lastUserPage.user.username, navigationManager.RefreshFriendsList, ToasterFactory.Instance().GlobalErrorToaster);
        }
    }

    /// <summary>
    /// Shows the loader now. The loader is removed at the end of Configure(UserPageDto), or with the
    /// error toast on a network failure.
    /// </summary>
    internal void Configure(UserDto user)
    {
        LoadingOverlay.AddStaticLoader(root);
        NetworkManager.Instance()._userCRUD.GetUserPage(user.id, (UserPageDto a) => { Configure(a); }, (NetworkResponse failure) =>
        { LoadingOverlay.RemoveStaticLoader(root); ToasterFactory.Instance().GlobalToaster(failure.error, ToasterFactory.AlertLevel.error); });
    }
    /// <summary>
    /// Same flow as Configure(UserDto), but the page is looked up by username instead of id.
    /// </summary>
    internal void Configure(string username)
    {
        LoadingOverlay.AddStaticLoader(root);
        NetworkManager.Instance()._userCRUD.GetUserPage(username, (UserPageDto user) => { Configure(user); }, (NetworkResponse failure) =>
        { LoadingOverlay.RemoveStaticLoader(root); ToasterFactory.Instance().GlobalToaster(failure.error, ToasterFactory.AlertLevel.error); });
    }
    internal async void Configure(UserPageDto page)
    {
        gameObject.SetActive(true);
        // Activation runs OnEnable, which sets root and ready; the loop yields until then and
        // stops when play mode ends.
        while (!ready && Application.isPlaying)
        {
            await Task.Yield();
        }

        // Compares references, so PageOpened below runs unless the same object as in the previous
        // call is passed again.
        bool preChange = page == lastUserPage;
        lastUserPage = page;

        // Splash and icon fall back to the default textures when their path is null or empty;
        // otherwise the image is set whenever its download finishes.
        if (page.user.splashCard != null && page.user.splashCard != "")
        {
            NetworkManager.Instance()._assetCRUD.GetImage(page.user.splashCard, (Texture2D image) => {
                root.Q<Button>("UserSplash").style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        } else
        {
            root.Q<Button>("UserSplash").style.backgroundImage = new StyleBackground(defaultBanner);
        }


        if (page.user.icon != null && page.user.icon != "")
        {
            NetworkManager.Instance()._assetCRUD.GetImage(page.user.icon, (Texture2D image) => {
              
                root.Q<VisualElement>("ProfileIconImage").style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        } else
        {
            root.Q<VisualElement>("ProfileIconImage").style.backgroundImage = new StyleBackground(defualtIcon);
        }


        //Personal Info
        root.Q<Label>("Username").text = page.user.username;
        DateTime temp = DateTime.Parse(page.user.createdAt);
        root.Q<Label>("UserSince").text = "Member since " + temp.ToString("MMMM yyyy");
        // The n0 format adds group separators and no decimals, so 12345 shows as "12,345" in an
        // English culture.
        root.Q<Label>("SeasonalExperience").text = string.Format("{0:n0}", page.user.seasonalXp);
        root.Q<Label>("WeeklyXP").text = string.Format("{0:n0}", page.user.weeklyXp);
        root.Q<Label>("UserRank").text = string.Format(page.user.tier);
        root.Q<Label>("UserFollowers").text = string.Format("{0:n0}", page.user.followers);


        root.Q<Toggle>("UserPage_Follow").SetValueWithoutNotify(page.user.following);
        root.Q<Toggle>("UserPage_Follow").label = page.user.following ? "Followed" : "Follow";
        // The follow toggle is hidden on the current user's own page.
        root.Q<Toggle>("UserPage_Follow").style.display = page.user.id == NetworkManager.Instance().currentUser.id ? DisplayStyle.None : DisplayStyle.Flex;


        //Search Alls creations and collectibles
        root.Q<Button>("UserPage_SearchCreations").text = "See all of " + page.user.username + "'s creations";
        root.Q<Button>("UserPage_SearchCollectibles").text = "See all of " + page.user.username + "'s collectibles";




        // An empty list shows the placeholder element and hides the card area; otherwise the
        // reverse.
        root.Q<VisualElement>("NoUserScenesDisplay").style.display = page.userScenes.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q<VisualElement>("UserScenesDisplay").style.display = page.userScenes.Count == 0 ? DisplayStyle.None : DisplayStyle.Flex;

        VisualElement userSceneHolder = root.Q<VisualElement>("UserSceneHolder");
        // Scenes go in three columns, and collectibles below go in four.
        FillContentHolder(page.userScenes, userSceneHolder, 3);

        root.Q<VisualElement>("NoUserCollectiblesDisplay").style.display = page.userCollectibles.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q<VisualElement>("UserCollectiblesDisplay").style.display = page.userCollectibles.Count == 0 ? DisplayStyle.None : DisplayStyle.Flex;

        VisualElement userCollectibleHolder = root.Q<VisualElement>("UserCollectibleHolder");
        FillContentHolder(page.userCollectibles, userCollectibleHolder, 4);

        if (!preChange)
        {
            PageOpened();
        }
        // Removes the loader added by the Configure overload that fetched the page.
        LoadingOverlay.RemoveStaticLoader(root);
    }


    /// <summary>
    /// Clears the holder and adds one card per item, tagging each with StandaloneCard and col-N,
    /// and every desiredCol-th card also gets "last". With desiredCol 3 and seven items, the third
    /// and sixth cards get it.
    /// </summary>
    private void FillContentHolder<T>(List<T> contentList, VisualElement contentHolder, int desiredCol = 3)
    {
        contentHolder.Clear();
        int currentCol = 0;

        foreach (T content in contentList)
        {
            VisualElement contentElement = cardFactory.InstantiateGenericCard(content);
            contentElement.Q<VisualElement>("Overlay").style.display = DisplayStyle.None; //Dont show overlay on creations page

            // Only scene cards hide OptionalText; other card types keep it.
            if (content is SceneDto)
            {
                contentElement.Q<Label>("OptionalText").style.display = DisplayStyle.None;
            }

            contentElement.AddToClassList("StandaloneCard");
            contentElement.AddToClassList(string.Format("col-{0}", desiredCol));
            if (currentCol + 1 == desiredCol)
            {
                contentElement.AddToClassList("last");
                currentCol = 0;
            } else
            {
                currentCol++;
            }
            contentHolder.Add(contentElement);
        }
    }


    private void OpenScenesList()
    {
        SearchParameters newSearchParameters = new SearchParameters();
        // Usernames over 20 characters are cut to their first 20 plus "...", so a 25-character
        // name becomes 23 characters.
        string username = lastUserPage.user.username.Length > 20 ? lastUserPage.user.username.Substring(0, 20) + "..." : lastUserPage.user.username;
        newSearchParameters.pageTitle = username + "'s Creations";

        // Limits the search to this user's id and shows scene cards.
        newSearchParameters.filters.Add(SearchParameters.SearchFilter.associated_user_id, lastUserPage.user.id);

        newSearchParameters.cardType = CardFactories.CardType.Scene;

        navigationManager.OpenSearchPanel(newSearchParameters);
    }

    /// <summary>
    /// Mirrors OpenScenesList with collectible cards.
    /// </summary>
    private void OpenCollectibleList()
    {
        SearchParameters newSearchParameters = new SearchParameters();
        //For collectibles
        string username = lastUserPage.user.username.Length > 20 ? lastUserPage.user.username.Substring(0, 20) + "..." : lastUserPage.user.username;
        newSearchParameters.pageTitle = username + "'s Collectibles";

        newSearchParameters.filters.Add(SearchParameters.SearchFilter.associated_user_id, lastUserPage.user.id);

        newSearchParameters.cardType = CardFactories.CardType.Collectible;

        navigationManager.OpenSearchPanel(newSearchParameters);
    }
}
