/*
 * Runs the home page of the menu, filling a UIDocument with a featured card, an environment row
 * and two scene sections built by the card factory. OnEnable unlocks the cursor, turns off editor
 * camera controls and hooks the section buttons to the navigation manager, and OnDisable unhooks
 * them. Configure must run after OnEnable, since it works on the root that OnEnable caches. Called
 * with null, it fetches the home page over the network and calls itself again with the result.
 * lastLoad keeps the last page passed in, and redrawCard replaces one rendered card in place.
 */
using UnityEngine;
using UnityEngine.UIElements;
public class HomePanel : TrackedPage
{
    private VisualElement homeRoot;

    public MenuNavigationManager navigationManager = null;

    public CardFactories cardFactory = null;

    public float sceneHeight;
    public float sceneWidth;
    public float environmentHeight;
    public float environmentWidth;
    public HomePageDto lastLoad;

    public UnityEngine.EventSystems.EventSystem menuSystem;
    /// <summary>
    /// The root and its buttons are queried again on every enable, and OnDisable removes the same
    /// handlers, so a later enable does not attach them twice.
    /// </summary>
    public override void OnEnable()
    {

        Cursor.lockState = CursorLockMode.None;
        EditorCameraHandler.instance.disableCameraControls();

        // Query
        homeRoot = GetComponent<UIDocument>().rootVisualElement;


        homeRoot.Q<Button>("Home_PopularCreations").clicked += OpenCommunityScenesList;
        homeRoot.Q<Button>("Home_AllSpaces").clicked += OpenEnvironmentList;
        homeRoot.Q<Button>("Home_MyCreations").clicked += OpenMyScenesList;
        homeRoot.Q<Button>("Home_NewCreation").clicked += navigationManager.navPanel.newSceneClicked;

        ScrollView scroll = homeRoot.Q<ScrollView>();
        
        // Wheel scrolling moves the view down the page: 200 units per wheel step, so a delta.y of 1
        // shifts the vertical offset by 200 and the horizontal offset is reset to 0. Stopping
        // propagation keeps the wheel event from reaching the default scroll handling.
        scroll.RegisterCallback<WheelEvent>(evt =>{
            scroll.scrollOffset = new Vector2 (0, scroll.scrollOffset.y + (200 * evt.delta.y));
            evt.StopPropagation();
        });
    }
    /// <summary>
    /// Finds a card by its element name, the item id plus "Card" (id "abc" gives "abcCard"),
    /// empties it and lets the card factory build the new content inside that same element. The
    /// four type checks run one after another, so the id comes from whichever DTO type the item
    /// matches.
    /// </summary>
    public void redrawCard(System.Object itemData)
    {
        string id = "";
        if (itemData is CollectibleDto cast) { id = cast.id; }
        if (itemData is EnvironmentDto cast2) { id = cast2.id; }
        if (itemData is SceneDto cast3) { id = cast3.id; }
        if (itemData is UserDto cast4) { id = cast4.id; }
        VisualElement oldCard = homeRoot.Q(id + "Card");
        oldCard.Clear();
        cardFactory.InstantiateGenericCard(itemData, oldCard);

    }

    /// <summary>
    /// Mirrors the subscriptions made in OnEnable, using the same method references, so the
    /// handlers are actually removed.
    /// </summary>
    void OnDisable()
    {
        homeRoot.Q<Button>("Home_PopularCreations").clicked -= OpenCommunityScenesList;
        homeRoot.Q<Button>("Home_AllSpaces").clicked -= OpenEnvironmentList;
        homeRoot.Q<Button>("Home_MyCreations").clicked -= OpenMyScenesList;
        homeRoot.Q<Button>("Home_NewCreation").clicked -= navigationManager.navPanel.newSceneClicked;
    }

    /// <summary>
    /// Stores the page in lastLoad before the null check, so a null call also stores null until the
    /// fetched page arrives. With no page, the loader is removed right after the request is sent;
    /// the nested Configure call adds and removes its own loader.
    /// </summary>
    internal void Configure(HomePageDto homepage)
    {
        LoadingOverlay.AddStaticLoader(homeRoot);

        lastLoad = homepage;
        if(homepage == null)
        {
            // Success calls back into Configure with the fetched page; failure only shows the
            // error toast, so the sections keep their old content.
            NetworkManager.Instance()._userCRUD.GetHomePage((HomePageDto homePage) =>
            {
                Configure(homePage);

            }, (NetworkResponse resp) =>
            {
                ToasterFactory.Instance().GlobalToaster(resp.error, ToasterFactory.AlertLevel.error);
                
            });
            LoadingOverlay.RemoveStaticLoader(homeRoot);
            return;
        }

        // FEATURED
        VisualElement featuredCard = homepage.featuredEnvironment == null ? cardFactory.InstantiateFeaturedCard(homepage.featuredScene) : cardFactory.InstantiateFeaturedCard(homepage.featuredEnvironment);
        // The featured environment wins when both are present; the scene is used only when the
        // environment is null.
        featuredCard.AddToClassList("FeaturedSplash");
        homeRoot.Q<VisualElement>("FeaturedSplash").contentContainer.Clear();

        homeRoot.Q<VisualElement>("FeaturedSplash").contentContainer.Add(featuredCard);



        // ENVIRONMENTS
        var environmentHolder = homeRoot.Q<VisualElement>("EnvironmentHolder");
        environmentHolder.contentContainer.Clear();
        int count = homepage.featuredEnvironments.Count;
        int i = 0;


        // The first two environments take the two columns, and index 1 gets "last". With three or
        // more, every card is added, and only the second is marked.
        foreach(EnvironmentDto environment in homepage.featuredEnvironments)
        {
            VisualElement envCard = cardFactory.InstantiateGenericCard(environment);

            envCard.AddToClassList("StandaloneCard");
            envCard.AddToClassList("EnvironmentPreview");
            envCard.AddToClassList("two-col");
            if (i == 1)
            {
                envCard.AddToClassList("last");
            }
            environmentHolder.contentContainer.Add(envCard);
            i++;
        }

        // Continues from the index the loop stopped at and pads the row with blank cards up to two
        // slots. With one environment, i is 1, so one blank is added and marked "last"; with none,
        // two blanks are added.
        for (; i < 2; i++)
        {
            VisualElement newCard = cardFactory.InstantiateBlankEnvironment();

            newCard.AddToClassList("StandaloneCard");
            newCard.AddToClassList("EnvironmentPreview");
            newCard.AddToClassList("two-col");
            if (i == 1)
            {
                newCard.AddToClassList("last");
            }
            environmentHolder.contentContainer.Add(newCard);
        }


        // SCENES ............
        // Popular/Community Scenes

        var communitySceneHolder = homeRoot.Q<VisualElement>("CommunitySceneHolder");
        communitySceneHolder.contentContainer.Clear();
        count = homepage.popularScenes.Count;
        // Exactly one of the empty-state label and the scene display is shown, chosen by whether
        // the list is empty.
        homeRoot.Q<GroupBox>("NoPopularScenesLabel").style.display = count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        homeRoot.Q<GroupBox>("PopularScenesDisplay").style.display = count != 0 ? DisplayStyle.Flex : DisplayStyle.None;
        i = 0;
        
        foreach(SceneDto scene in homepage.popularScenes)
        {
            VisualElement sceneCard = cardFactory.InstantiateGenericCard(scene);

            sceneCard.AddToClassList("StandaloneCard");
            communitySceneHolder.contentContainer.Add(sceneCard);
            sceneCard.AddToClassList("three-col");
            // "last" goes on indices 2, 4, 6 and so on; index 0 is excluded by the first test.
            if (i != 0 && i % 2 == 0)
            {
                sceneCard.AddToClassList("last");
            }
            communitySceneHolder.contentContainer.Add(sceneCard);
            i++;

        }

        //scenes owned by the user
        var mySceneHolder = homeRoot.Q<VisualElement>("MySceneHolder");
        mySceneHolder.contentContainer.Clear();
        count = homepage.myScenes.Count;
        homeRoot.Q<GroupBox>("NoMyScenesDisplay").style.display = count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        homeRoot.Q<GroupBox>("MySceneDisplay").style.display = count != 0 ? DisplayStyle.Flex : DisplayStyle.None;
        i = 0;
        // Same layout as the popular section, with "last" on indices 2, 4, 6 and so on.
        foreach (SceneDto scene in homepage.myScenes)
        {
            VisualElement sceneCard = cardFactory.InstantiateGenericCard(scene);

            sceneCard.AddToClassList("StandaloneCard");
            sceneCard.AddToClassList("three-col");
            if (i != 0 && i % 2 == 0)
            {
                sceneCard.AddToClassList("last");
            }
            mySceneHolder.contentContainer.Add(sceneCard);
            i++;
        }

        // Reached only on the populated path, after every section is rebuilt.
        PageOpened();
        LoadingOverlay.RemoveStaticLoader(homeRoot);
    }

    private void OpenCommunityScenesList()
    {
        navigationManager.OpenPopularScenes();
    }
    private void OpenMyScenesList()
    {
        navigationManager.OpenMyScenes();
    }
    private void OpenEnvironmentList()
    {
        navigationManager.OpenEnvironmentsList();
    }


}
