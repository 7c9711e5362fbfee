/*
 * Shows a paged list of the current user's collectibles as cards and places a chosen one into the
 * scene through the editor's scene manager. Pages come from fetchData, which hands results to
 * finishFetch; that fills itemCache and rebuilds the list, and instantiateItem builds each card.
 * Clicking a card, or picking a local file, calls startPlacementAsync. LoadingItems holds the ids
 * of placements in progress, so repeat clicks are ignored and those cards keep a spinner. Editor
 * selection changes update activeCard and refresh the cards, so the card of the selected object
 * shows as checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

/// <summary>
/// Inherits paging, itemCache, itemList and the fetching flag from ListViewControls.
/// </summary>
public class PlacementPanelUI : ListViewControls<CollectibleDto>
{
    public CardFactories cardFactories;


    public LoadingSplashManager loadingSplashManager;


    public SceneManager sceneUI;

    private string sceneName;
    /// <summary>
    /// Ids of collectibles whose placement has started but not finished; instantiateItem reads it
    /// to decide which cards show a spinner.
    /// </summary>
    public List<string> LoadingItems = new List<string>();

    /// <summary>
    /// Used both as the name of the Foldout to look up and as the collectible type sent to the
    /// server.
    /// </summary>
    public string itemType;

    private Button loadFromFile;

    private GameObject activeCard;
    private IRTE m_editor;
    private Foldout foldout;
    
    public override void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement;
        LoadingOverlay.AddStaticLoader(root.Q<VisualElement>("PlacementPanel"));


       
        scrollSpeed = 300; 
        base.OnEnable();
        
        foldout = root.Q<Foldout>(itemType);
        
        // Each toggle of the foldout adds or removes the PanelListOpen class through FixStyle.
        foldout.Q<Toggle>().RegisterValueChangedCallback(FixStyle);
        m_editor = IOC.Resolve<IRTE>();
        
        m_editor.Selection.SelectionChanged += UpdateSelectionHighlights; 
        loadFromFile = root.Q<Button>("PlacementPanel_LoadFile");
        loadFromFile.clicked += LoadFromFile;
        showLoadFromFile(Configurations.instance.localFileLoad);
    }
    void FixStyle(ChangeEvent<bool> evt)
    {
        if (evt.newValue) //if it selects the value on.
        {
            foldout.AddToClassList("PanelListOpen");
            return;
        }
        foldout.RemoveFromClassList("PanelListOpen");
    }

    void LoadFromFile()
    {
        SFB.StandaloneFileBrowser.OpenFilePanelAsync("Open File", "","",true,FinishFileSelect);
    }

    void FinishFileSelect(string[] paths)
    {
        // Nothing happens when the dialog is cancelled or returns an empty first path.
        if(paths.Length == 0 || paths[0] == null || paths[0] == "")
            return;
        var path = paths[0];
        // The file path fills the id, address, model URL and bundle file name, so the
        // request-status checks and loading in startPlacementAsync all key on the path.
        var itemData = new CollectibleDto();
        itemData.urlModelS3 = path;
        itemData.address = path;
        itemData.id =path;
        itemData.version = -1;
        var bundeldData = new AssetBundleDto();
        bundeldData.assetId = path;
        bundeldData.fileName =  path;
        bundeldData.platform =  Configurations.platform;
        bundeldData.version = -1;
        bundeldData.tier = AssetBundleDto.QualityTier.high;
        itemData.bundles.Add(bundeldData);
        startPlacementAsync(itemData);
    }
    
    /// <summary>
    /// The argument is ignored, and the state is read again from m_editor.Selection. Refreshing the
    /// list re-evaluates each card's checked toggle against the new activeCard.
    /// </summary>
    private void UpdateSelectionHighlights(UnityEngine.Object[] unselectedObjects)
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

    public override List<CollectibleDto> fetchItems(int index)
    {
        return new List<CollectibleDto>();
    }

    protected override void fetchData(int index)
    {
        var searchParameters = new SearchParameters();
        // Only collectibles tied to the logged-in user are requested, 20 per page starting at
        // index.
        searchParameters.filters.Add(SearchParameters.SearchFilter.associated_user_id, NetworkManager.Instance().currentUser.id);
        searchParameters.width = 188; //We want thumbnails that will look nice at this size. 
        searchParameters.height = 150;
        NetworkManager.Instance()._CollectibleCRUD.GetCollectibles(itemType, index,20, searchParameters,finishFetch,ToasterFactory.Instance().GlobalErrorToaster);
    }

    /// <summary>
    /// Replaces the last space-separated word of the foldout title, so "My Items (0)" with count 12
    /// becomes "My Items (12)".
    /// </summary>
    void updateLabel(int count)
    {
        var foldout = root.Q<Foldout>(itemType);
        var strings = foldout.text.Split(' ');
        strings[strings.Length - 1] = $"({count})";
        foldout.text = string.Join(" ", strings);

    }
    protected async void finishFetch(Paginated<CollectibleDto> items)
    {
        updateLabel(items.totalCount);
        itemCache.AddRange(items.data);
        recalculateListView();

        // Polls once per frame until the AccessoryList component on the same object stops
        // fetching. Only then are this panel's fetching flag and the loader cleared, so the
        // overlay stays up until both lists are done. The loop also stops when play mode ends.
        while( GetComponent<AccessoryList>().fetching && Application.isPlaying) {
            await System.Threading.Tasks.Task.Yield();
        }
        fetching = false;
        LoadingOverlay.HideStaticLoader(root);
        
    }

    protected override VisualElement BuildContentContainer()
    {
        var element = base.BuildContentContainer();
        element.style.marginBottom = 5;
        return element;
    }

    public override VisualElement instantiateItem(CollectibleDto itemData, bool last)
    {

        var card = cardFactories.InstantiateCollectiblePlacementCard(itemData,
            (evt, toggle) => cardClickedAsync(evt, itemData));

        // A non-empty Guid means this collectible already has an object in the scene, which makes
        // the IsUsed marker visible.
        var isPlaced =
            !Guid.Empty.Equals(sceneUI.sceneObjectManager.GetIdByDto(itemData));
        card.Q<VisualElement>("IsUsed").style.visibility = (isPlaced) ?
                                                                UnityEngine.UIElements.Visibility.Visible : 
                                                                UnityEngine.UIElements.Visibility.Hidden;

        
        
        card.style.alignContent = Align.Center;
        card.AddToClassList("width_percent_100");
        // The toggle is set without notify so cardClickedAsync does not run. It is checked only
        // when one of this collectible's scene objects has the id of the selected object.
        card.Q<Toggle>("CollectiblePlacementCard_Select_" + itemData.id).
                SetValueWithoutNotify(
                    sceneUI.sceneObjectManager.objectsByDto.ContainsKey(itemData) &&
                    sceneUI.sceneObjectManager.objectsByDto[itemData].ContainsValue(sceneUI.sceneObjectManager.GetIdByObject(activeCard))
                     );

        var status = NetworkManager.GetRequestStatus(itemData.getAssetBundle()?.fileName);
        // If the bundle is not loaded, a spinner is shown. A load coroutine is started only when
        // no placement is in progress, and its completion removes the spinner.
        if (status != 1) //file isnt loaded yet. 
        {
            LoadingOverlay.AddSpinner(card);
            if(!LoadingItems.Contains(itemData.id))
            NetworkManager.StartLoadingCoroutine(itemData.getAssetBundle().fileName, (percent, text)=> { }, ()=>
            { 
            LoadingOverlay.RemoveSpinner(card);
            });
        }
        else if (LoadingItems.Contains(itemData.id))
        {
            LoadingOverlay.AddSpinner(card);

        }
        
        return card;
    }
    private void cardClickedAsync(ChangeEvent<bool> evt, CollectibleDto itemData)
    {
        // Only the switch to checked starts a placement; unchecking does nothing.
        if (!evt.newValue)
            return;
        startPlacementAsync(itemData);

    }

    //Bare minimum refresh.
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

    internal void startPlacementAsync(CollectibleDto itemData)
    {
        var idByDto = sceneUI.sceneObjectManager.GetIdByDto(itemData);
        // An item that is already in the scene is picked up again rather than spawned twice.
        if (idByDto != Guid.Empty) //if this collectible has been spawned before, just pick it up and refresh. 
        {
            sceneUI.HoldItem(idByDto);
            return;
        }

        if (LoadingItems.Contains(itemData.id))
            return;

        // The id is added and the list refreshed before the load check, so repeat clicks return
        // early while this call runs.
        LoadingItems.Add(itemData.id);
        BumpList();

        //Check if we have finished loading data. 
        if (NetworkManager.GetRequestStatus(itemData.getAssetBundle().fileName) != 1)
        {
            //if not, cancel this operation and free the id, so a click once it has loaded places it.
            LoadingItems.Remove(itemData.id);
            BumpList();
            return;
        }
        
        // A placeholder holds the spot while the asset opens. Both the success and error callbacks
        // destroy it and clear the id, so the item can be placed again.
        GameObject placeholderInstance = sceneUI.sceneObjectManager.SetPlaceholder();

        NetworkManager.Instance()._assetCRUD.OpenItemForEditAsync(SceneAssetDto.FromCollectible(itemData), 
            sceneUI.editMode, SceneManager.sceneInstance, 
            item =>
            {
                if (item != null)
                {
                    // The spawn location is worked out from the placeholder just before the loaded
                    // item takes its place.
                    placeholderInstance.transform.position = sceneUI.GetClosestSpawnLocation(placeholderInstance);
                    sceneUI.PlaceLoadedItem(item, itemData, placeholderInstance);
                }
                LoadingItems.Remove(itemData.id);
                BumpList();
                Destroy(placeholderInstance);
            },new NetworkManager.HttpReaction((resp) => {
                ToasterFactory.Instance().GlobalErrorToaster(resp);
                LoadingItems.Remove(itemData.id);
                BumpList();
                Destroy(placeholderInstance);
            })
        
            
        );
        // This runs right after the open request is issued, not inside its callbacks.
        sceneUI.sceneObjectManager.setScaling(itemData);
    }    
}
