/*
 * Shows the current user's collectibles of one item type as a paged list of cards inside a
 * foldout, and marks a card as selected when the object selected in the editor belongs to it.
 * fetchData asks the network for the next page, and finishFetch appends the results to itemCache,
 * updates the count in the foldout title, recalculates the list and clears the fetching flag. Each
 * time the editor selection changes, activeCard and the scene's held item are updated and the
 * cards are refreshed so their selected state is computed again. Clicking a card passes its DTO to
 * the AccessoryPanel on the same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Battlehub.RTCommon;

public class AccessoryList : ListViewControls<CollectibleDto>
{
    public CardFactories cardFactories;

    public LoadingSplashManager loadingSplashManager;

    private string sceneName;


    public SceneManager sceneUI;

    Button loadFromFile;

    GameObject activeCard;
    IRTE m_editor;

    Foldout foldout;

    CollectibleDto activeAccessory;

    /// <summary>
    /// Used both as the name of the Foldout looked up in OnEnable and updateLabel and as the
    /// collectible type sent to GetCollectibles, so it has to match both.
    /// </summary>
    public string itemType;

    public Dictionary<CollectibleDto, int> nextIndex = new Dictionary<CollectibleDto, int>();

    AccessoryPanel accessoryPanel;

    public override void OnEnable()
    {
        // root is set before base.OnEnable runs, and a static loader covers it until setup ends.
        root = GetComponent<UIDocument>().rootVisualElement;
        LoadingOverlay.AddStaticLoader(root);
        scrollSpeed = 300;

        base.OnEnable();
        // If no Foldout carries the itemType name, foldout is null and the Toggle query on the
        // next line throws.
        foldout = root.Q<Foldout>(itemType);
        foldout.Q<Toggle>().RegisterValueChangedCallback(FixStyle);
        m_editor = IOC.Resolve<IRTE>();
        m_editor.Selection.SelectionChanged += UpdateSelectionHighlights;

        LoadingOverlay.RemoveStaticLoader(root);
        accessoryPanel = GetComponent<AccessoryPanel>();
        loadFromFile = root.Q<Button>("PlacementPanel_LoadFile");
    }

    protected override VisualElement BuildContentContainer() {
        var toRet =  base.BuildContentContainer();
        toRet.style.marginBottom = 5;
        return toRet;
    }

    void FixStyle(ChangeEvent<bool> evt)
    {
        if (evt.newValue)
        {
            foldout.AddToClassList("PanelListOpen");
        }
        else
        {
            foldout.RemoveFromClassList("PanelListOpen");
        }
    }

    /// <summary>
    /// Any change, including an empty selection, resets activeCard and the held item and then
    /// redraws the cards, because instantiateItem reads activeCard.
    /// </summary>
    void UpdateSelectionHighlights(UnityEngine.Object[] unselectedObjects)
    {
        if (m_editor.Selection != null && m_editor.Selection.activeGameObject != null)
        {
            activeCard = m_editor.Selection.activeGameObject;
            sceneUI.holdItem(m_editor.Selection.activeGameObject);
        }
        else
        {
            activeCard = null;
            sceneUI.holdItem(null);
        }
        BumpList();
    }

    public override void OnDisable()
    {
        base.OnDisable();
   }

    /// <summary>
    /// Returns nothing directly; this class fills itemCache in finishFetch instead.
    /// </summary>
    public override List<CollectibleDto> fetchItems(int index)
    {
        return new List<CollectibleDto>();
    }

    /// <summary>
    /// Requests 20 items starting at index, filtered to the current user's id, with thumbnails
    /// sized 188x150; failures go to the global error toaster.
    /// </summary>
    protected override void fetchData(int index) {
        SearchParameters searchParams = new SearchParameters();
        searchParams.filters.Add(SearchParameters.SearchFilter.associated_user_id, NetworkManager.Instance().currentUser.id);
        searchParams.width = 188;
        searchParams.height = 150;
        NetworkManager.Instance()._CollectibleCRUD.GetCollectibles(itemType, index, 20, searchParams, finishFetch, ToasterFactory.Instance().GlobalErrorToaster);
    }

    /// <summary>
    /// Replaces the last space-separated word of the foldout title with the count, so "Hats (3)"
    /// with a count of 7 becomes "Hats (7)"; a title with no spaces is replaced entirely by "(7)".
    /// </summary>
    private void updateLabel(int count) {
        var matchingAccessory = root.Q<Foldout>(itemType);
        var splits = matchingAccessory.text.Split(' ');
        splits[splits.Length - 1] = $"({count})";
        matchingAccessory.text = String.Join(" ", splits);
    }

    protected void finishFetch(Paginated<CollectibleDto> items)
    {
        

        updateLabel(items.totalCount);
        // Adds the results to the cache instead of replacing it, so later pages follow earlier
        // ones.
        itemCache.AddRange(items.data);
        recalculateListView();
        fetching = false;
    }

    public override VisualElement instantiateItem(CollectibleDto itemData, bool last)
    {

        // True only when this DTO has placed objects and one of their ids equals the id of the
        // currently selected editor object.
        bool isSelected = sceneUI.sceneObjectManager.objectsByDto.ContainsKey(itemData) && sceneUI.sceneObjectManager.objectsByDto[itemData].ContainsValue(sceneUI.sceneObjectManager.GetIdByObject(activeCard));


        var card = cardFactories.InstantiateAccessoryCategoryCard(itemData, () => { cardClickedAsync(itemData); }, sceneUI.sceneObjectManager.getItemCount(itemData), isSelected);
        card.style.alignContent = Align.Center;
        card.AddToClassList("width_percent_100");
        // Items that AccessoryPanel is still loading get a spinner on their card.
        if (accessoryPanel.LoadingItems.Contains(itemData.id))
            LoadingOverlay.AddSpinner(card);
        return (card);
    }

    void cardClickedAsync(CollectibleDto itemData)
    {
        accessoryPanel.configureAccessoryList(itemData);
    }

    void SelectEntry(Guid accessoryId)
    {
        sceneUI.HoldItem(accessoryId);
    }

    void RemoveEntry(Guid accessoryId)
    {
        sceneUI.RemoveItem(accessoryId);
        BumpList();
    }

    internal void Refresh()
    {
        itemList.Rebuild();
    }

    internal void showLoadFromFile(bool show)
    {
        loadFromFile.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    internal void BumpList()
    {
        itemList.RefreshItems();
    }
}
