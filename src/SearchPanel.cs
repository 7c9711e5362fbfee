/*
 * Shows a paged card grid for one kind of content (environments, scenes, collectibles or
 * accessories) driven by a shared SearchParameters. Configure stores the parameters, clears the
 * cache, sets the search caption and then runs the base enable logic. fetchData picks the network
 * call for the card type and passes finishFetch as its success callback. finishFetch writes the
 * result count into the title, appends the page to itemCache and switches between the list and the
 * empty-state elements. Leaving the search box runs UpdateSearch, which rebuilds the filters and
 * calls Configure again.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using static CardFactories;

public class SearchPanel : ListViewControls<object>
{

    /// <summary>
    /// Set by Configure from the parameters; fetchData switches on it to choose which content
    /// request to send.
    /// </summary>
    private CardType cardType;
    private Label pageTitle;
    private Label searchWording;
    private TextField searchInput;
    /// <summary>
    /// Last total shown in the title; -1 means none yet, so the first finishFetch after Configure
    /// always rewrites the title.
    /// </summary>
    public int count = -1;
    public UIManager uiManager;
    private string pageTitleValue;
    /// <summary>
    /// Static, so every SearchPanel shares it; UpdateSearch edits its filters in place before
    /// passing it back to Configure.
    /// </summary>
    public static SearchParameters currentParameters;
    public void Awake()
    {
        // instantiateItem divides the panel width by this value and maps 3 to the "three-col"
        // class.
        startingColumns = 3;

    }
    public CardFactories cardFactory;
    public override void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement;
        LoadingOverlay.AddStaticLoader(root);
        startingColumns = 3;
        itemList = root.Q<ListView>(itemListName);
        itemList.RegisterCallback<GeometryChangedEvent>(panelChanged, TrickleDown.NoTrickleDown);
        pageTitle = root.Q<Label>("PageWords");
        searchInput = root.Q<VisualElement>("SearchBar").Q<TextField>();
        searchInput.RegisterCallback<FocusOutEvent>(UpdateSearch, TrickleDown.NoTrickleDown);
        searchWording = root.Q<VisualElement>("SearchBar").Q<Label>("DynamicLabel");
        // These buttons reuse the nav panel's handlers, so uiManager and its MenuUI must be
        // assigned before this component is enabled.
        root.Q<Button>("SearchPanel_NewCreation").clicked += uiManager.MenuUI.navPanel.newSceneClicked;
        root.Q<Button>("SearchPanel_ManageWallets").clicked += uiManager.MenuUI.navPanel.ManageWalletsClicked;
        LoadingOverlay.HideStaticLoader(root);
    }
    public void RefreshCards()
    {
        itemList.RefreshItems();
    }
    public override void OnDisable()
    {
        base.OnDisable();
        searchInput.UnregisterCallback<FocusOutEvent>(UpdateSearch, TrickleDown.NoTrickleDown);
    }

    /// <summary>
    /// Runs when the search box loses focus and returns early if the text matches the stored
    /// content name, with null counting as equal to empty. Otherwise every filter except the
    /// associated user id is dropped and the name is added back only if it is not blank. For
    /// example, stored "cat" and typed "  " leaves only the user id, so the name filter is removed.
    /// </summary>
    private void UpdateSearch(FocusOutEvent evt)
    {
        string oldContentName = currentParameters.filters.ContainsKey(SearchParameters.SearchFilter.content_name) ?
            currentParameters.filters[SearchParameters.SearchFilter.content_name] : "";
        if (oldContentName.Equals(searchInput.value) || (oldContentName.Equals("") && searchInput.value == null))
        {
            return;
        }
        string preservedAssociatedUser = null;
        if (currentParameters.filters.ContainsKey(SearchParameters.SearchFilter.associated_user_id))
        {
            preservedAssociatedUser = currentParameters.filters[SearchParameters.SearchFilter.associated_user_id];
        }
        currentParameters.filters.Clear();
        if (preservedAssociatedUser != null)
        {
            currentParameters.filters.Add(SearchParameters.SearchFilter.associated_user_id, preservedAssociatedUser);
        }
        if (searchInput.value != null && searchInput.value.Trim() != "")
        {
            currentParameters.filters.Add(SearchParameters.SearchFilter.content_name, searchInput.value);
        }
        Configure(currentParameters);
    }

    /// <summary>
    /// The cache is cleared and count reset before the new parameters are stored, so results from
    /// the previous search are not mixed in and the title is rewritten.
    /// </summary>
    internal void Configure(SearchParameters searchParameters)
    {
        LoadingOverlay.AddStaticLoader(root);
        itemCache.Clear();
        itemList.Rebuild();
        count = -1;
        currentParameters = searchParameters;
        pageTitleValue = searchParameters.pageTitle;
        cardType = searchParameters.cardType;
        if (searchParameters.filters.ContainsKey(SearchParameters.SearchFilter.content_name))
        {
            searchInput.value = searchParameters.filters[SearchParameters.SearchFilter.content_name];
        }
        // Expects at least two words in the title; "My Creations" becomes "your", "creations" and
        // then the caption "Search Your Creations".
        string[] words = searchParameters.pageTitle.ToLower().Split(" ");
        if (words[0] == "my")
        {
            words[0] = "your";
        }
        string word = words[0][0].ToString().ToUpper() + words[0].Substring(1) + " " + words[1][0].ToString().ToUpper() + words[1].Substring(1);
        searchWording.text = "Search " + word;
        // Runs last, after the parameters, card type and caption are in place, so the base enable
        // works with the new search.
        base.OnEnable();
    }

    protected override VisualElement BuildContentContainer()
    {
        VisualElement container = new VisualElement();
        container.AddToClassList("SearchPanelRow");
        container.pickingMode = PickingMode.Ignore;
        container.style.width = panelWidth;
        return container;
    }

    /// <summary>
    /// Returns an empty list; this panel's cards arrive through fetchData and finishFetch.
    /// </summary>
    public override System.Collections.Generic.List<object> fetchItems(int index)
    {
        return new System.Collections.Generic.List<object>();
    }

    protected override void fetchData(int index)
    {

        switch (cardType)
        {
            case CardType.Environment:
                // Each request asks for 21 items starting at offset index, with the global error
                // toaster handling failures.
                NetworkManager.Instance()._environmentCRUD.GetEnvironments(index, 21, currentParameters, finishFetch, ToasterFactory.Instance().GlobalErrorToaster);
                break;
            case CardType.Scene:
                NetworkManager.Instance()._sceneCRUD.GetScenes(index, 21, currentParameters, finishFetch, ToasterFactory.Instance().GlobalErrorToaster);
                break;
            case CardType.Collectible:
                NetworkManager.Instance()._CollectibleCRUD.GetCollectibles("Collectible", index, 21, currentParameters, finishFetch, ToasterFactory.Instance().GlobalErrorToaster);
                break;
            case CardType.Accessory:
                // Accessories use the same collectible call as collectibles and differ only in the
                // type string passed first.
                NetworkManager.Instance()._CollectibleCRUD.GetCollectibles("asset", index, 21, currentParameters, finishFetch, ToasterFactory.Instance().GlobalErrorToaster);
                break;
        }
    }

    protected void finishFetch<T>(Paginated<T> items)
    {

        // A changed total, or a title still showing the "(X)" placeholder, rewrites the title in
        // upper case. For example, "My Creations" with 5 results becomes "MY CREATIONS (5)". The
        // cache is also cleared so entries from an older result set are dropped.
        if (count != items.totalCount || pageTitle.text.Contains("(X)"))
        {
            pageTitle.text = (pageTitleValue + String.Format(" ({0})", items.totalCount)).ToUpper();
            count = items.totalCount;
            itemCache.Clear();
        }

        // An empty page stops fetching and shows the empty state without recalculating the list
        // view.
        if (items.data.Count == 0)
        {
            fetching = false;
            UpdateEmptyLabel();
            LoadingOverlay.HideStaticLoader(root);
            return;
        }
        foreach (T data in items.data)
        {
            itemCache.Add(data);
        }
        fetching = false;
        recalculateListView();
        UpdateEmptyLabel();
        LoadingOverlay.HideStaticLoader(root);

    }

    public void UpdateEmptyLabel()
    {
        // The list and the empty group are shown in turn; inside the empty group, a blank search
        // shows the "nothing" group and a non-blank one shows the search-empty label.
        root.Q<GroupBox>("EmptyListDisplay").style.display = itemCache.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        itemList.style.display = itemCache.Count == 0 ? DisplayStyle.None : DisplayStyle.Flex;

        root.Q<VisualElement>("NothingLabelGroup").style.display = searchInput.value == "" ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q<Label>("SearchEmpty").style.display = searchInput.value != "" ? DisplayStyle.Flex : DisplayStyle.None;
        // These checks match because finishFetch stores the title in upper case.
        root.Q<Button>("SearchPanel_NewCreation").style.display = pageTitle.text.Contains("MY CREATIONS") ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q<GroupBox>("ConnectWallet").style.display = pageTitle.text.Contains("MY COLLECTIBLES") ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public override VisualElement instantiateItem(object itemData, bool last)
    {
        VisualElement card;
        SceneDto sceneDto = itemData as SceneDto;
        // A SceneDto with no id gets the new-scene card; every other item gets a generic card.
        if (sceneDto != null && sceneDto.id == null)
        {
            card = cardFactory.InstantiateNewSceneCard();
        }
        else
        {
            card = cardFactory.InstantiateGenericCard(itemData, null);
        }
        if (itemData is CollectibleDto)
        {
            // Collectible overlays are hidden unless the page is "My Collectibles" or "My
            // Accessories", compared without case.
            if (!currentParameters.pageTitle.ToUpper().Equals("MY COLLECTIBLES") && !currentParameters.pageTitle.ToUpper().Equals("MY ACCESSORIES"))
            {
                card.Q<VisualElement>("Overlay").style.display = DisplayStyle.None;
            }
        }
        card.AddToClassList("StandaloneCard");
        // For example, a panel width of 900 with 3 columns gives 300.
        itemWidth = panelWidth / (startingColumns);
        // Any column count other than 3 falls back to "one-col".
        string numberWord = "one";
        if (startingColumns == 3)
        {
            numberWord = "three";
        }

        card.AddToClassList(numberWord + "-col");
        if (last)
        {
            card.AddToClassList("last");
        }
        return card;
    }

    private void openScene(SceneDto data)
    {
        uiManager.OpenScene(data, null);
    }

    private void openSceneFromEnvironment(EnvironmentDto data)
    {
        // Builds an unsaved scene titled "New Creation" and opens it together with the chosen
        // environment.
        SceneDto sceneDto = new SceneDto();
        sceneDto.title = "New Creation";
        uiManager.OpenScene(sceneDto, data);
    }
}
