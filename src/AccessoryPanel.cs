/*
 * Lists the placed instances of the chosen global collectible, and lets the user add another
 * instance, hold one or remove one. configureAccessoryList fills the base class's itemCache from
 * sceneObjectManager.objectsByDto for that collectible, rebuilds the list and rewrites the count
 * label. BumpList re-runs it after removals, placements and selection changes. Editor selection
 * changes close the panel unless the selected object is one of the active collectible's instances.
 * startPlacementAsync records in-flight loads in LoadingItems, which instantiateItem also reads to
 * decide on spinners, and it refreshes both this panel and the AccessoryList component on the same
 * object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Battlehub.RTCommon;

public class AccessoryPanel : ListViewControls<Guid>
{
    private VisualElement accessoryPanel;
    private Button accessoryClose;
    private Button AddAccessory;

    public List<String> LoadingItems = new List<String>();

    public CardFactories cardFactories;
    public SceneManager sceneUI;

    private GameObject activeCard;
    private Battlehub.RTCommon.IRTE m_editor;

    private CollectibleDto activeAccessory;

    /// <summary>
    /// The static loader is put on root before base.OnEnable runs and taken off once the editor is
    /// resolved and the selection handler is registered.
    /// </summary>
    public override void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement;
        LoadingOverlay.AddStaticLoader(root);
        base.OnEnable();

        m_editor = Battlehub.RTCommon.IOC.Resolve<Battlehub.RTCommon.IRTE>();
        m_editor.Selection.SelectionChanged += UpdateSelectionHighlights;
        LoadingOverlay.RemoveStaticLoader(root);


        accessoryPanel = root.Q<VisualElement>("AccessoryList");
        accessoryClose = root.Q<Button>("AccessoryPanel_Close");
        AddAccessory = root.Q<Button>("AccessoryPanel_Add");

        // The lambda reads the activeAccessory field at click time, so the button places whichever
        // collectible configureAccessoryList last stored.
        AddAccessory.clicked += () => InstantiateAccessory(activeAccessory);
        accessoryClose.clicked += CloseAccessories;
        // The wheel handler in fixScrollSpeeds multiplies each wheel delta by this value, so a
        // delta.y of 1 moves the offset by 300.
        scrollSpeed = 300;
        fixScrollSpeeds(accessoryPanel);


        fixScrollSpeeds(root.Q<VisualElement>("asset"));
    }

    /// <summary>
    /// Hides the horizontal scroller of the first ScrollView under elem and replaces its wheel
    /// scrolling with a fixed-speed vertical scroll.
    /// </summary>
    private void fixScrollSpeeds(VisualElement elem)
    {
        ScrollView scroll = elem.Q<ScrollView>();
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.RegisterCallback<WheelEvent>((evt) =>
        {
            // It scrolls only when the content is taller than the viewport. Otherwise the event is
            // stopped immediately, so no other handler on this element runs either.
            if (scroll.contentRect.height < scroll.contentContainer.contentRect.height)
            {
                // The x offset is set to 0 on every wheel event.
                scroll.scrollOffset = new Vector2(0, scroll.scrollOffset.y + scrollSpeed * evt.delta.y);
                evt.StopPropagation();
            }
            else
            {
                evt.StopImmediatePropagation();
            }
        });
    }

    private void CloseAccessories()
    {
        accessoryPanel.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Replaces the last space-separated word of the label with the count in parentheses, so
    /// "Entries (2)" with count 5 becomes "Entries (5)". Text with no spaces is replaced whole.
    /// </summary>
    private void updateLabel(int count)
    {
        Label label = root.Q<Label>("AccessoryEntriesLabel");
        String[] parts = label.text.Split(' ', StringSplitOptions.None);
        parts[parts.Length - 1] = String.Format("({0})", count);
        label.text = string.Join(" ", parts);
    }
    private void InstantiateAccessory(CollectibleDto activeAccessory)
    {
        startPlacementAsync(activeAccessory, -1);
    }

    /// <summary>
    /// Runs on every editor selection change and ignores its argument.
    /// </summary>
    private void UpdateSelectionHighlights(UnityEngine.Object[] unselectedObjects)
    {
        activeCard = null;
        if (m_editor.Selection != null && m_editor.Selection.activeGameObject != null)
        {
            activeCard = m_editor.Selection.activeGameObject;
        }
        // The panel stays open only when an accessory is active, an object is selected and that
        // object's id is among the ids placed for the accessory. In that case the list is rebuilt
        // so the highlight follows the selection.
        if (activeAccessory == null || activeCard == null || !sceneUI.sceneObjectManager.objectsByDto.ContainsKey(activeAccessory) ||
            !sceneUI.sceneObjectManager.objectsByDto[activeAccessory].ContainsValue(sceneUI.sceneObjectManager.GetIdByObject(activeCard)))
        {
            accessoryPanel.style.display = DisplayStyle.None;
        }
        else
        {
            BumpList();
        }
    }

    public override void OnDisable()
    {
        base.OnDisable();
    }

    /// <summary>
    /// Empty because configureAccessoryList fills the list directly instead of paging.
    /// </summary>
    protected override void fetchData(int index)
    {
        return;
    }
    public override List<Guid> fetchItems(int index)
    {
        return new List<Guid>();
    }

    /// <summary>
    /// Returns a blank element for ids no longer in objectDtos. The name is seeded from the dto
    /// title only the first time an id is seen, so a name already stored in ids_names is kept.
    /// </summary>
    public override VisualElement instantiateItem(Guid id, bool last)
    {
        if (!sceneUI.sceneObjectManager.objectDtos.ContainsKey(id))
            return new VisualElement();
        CollectibleDto dto = sceneUI.sceneObjectManager.objectDtos[id];
        if (!sceneUI.sceneObjectManager.ids_names.ContainsKey(id))
        {
            sceneUI.sceneObjectManager.ids_names.Add(id, dto.title);
        }
        // Only the entry whose id matches the selected object is drawn as selected.
        bool activeIcon = sceneUI.sceneObjectManager.GetIdByObject(activeCard) == id;

        var entry = cardFactories.InstantiateAccessoryEntry(
            id: id,
            name: sceneUI.sceneObjectManager.ids_names[id],
            Selected: SelectEntry,
            Remove: RemoveEntry,
            RenameEntry: sceneUI.sceneObjectManager.SetItemName,
            imageUrl: dto.urlIconS3,
            currentlySelected: activeIcon);
        entry.AddToClassList("width_percent_100");
        CollectibleDto collec = sceneUI.sceneObjectManager.GetDtoByItemId(id);
        // A request status other than 1 means the bundle has not finished loading. The entry gets
        // a spinner, and a load is started unless placement already tracks this id.
        if (NetworkManager.GetRequestStatus(collec.getAssetBundle().fileName) != 1)
        {
            LoadingOverlay.AddSpinner(entry);
            if (!LoadingItems.Contains(collec.id))
            {
                NetworkManager.StartLoadingCoroutine(collec.getAssetBundle().fileName, (float percent, string text) => { }, () =>
                {
                    LoadingOverlay.RemoveSpinner(entry);
                });
            }
        }
        else
        {
            //Add a spinner while we wait for it to finish loading
            if (LoadingItems.Contains(collec.id))
            {
                LoadingOverlay.AddSpinner(entry);
            }
        }
        return entry;
    }

    /// <summary>
    /// A null or non-global collectible hides the panel and leaves activeAccessory unchanged.
    /// </summary>
    public void configureAccessoryList(CollectibleDto itemData)
    {
        if(itemData == null || !itemData.global)
        {
            accessoryPanel.style.display = DisplayStyle.None;
            return;
        }
        accessoryPanel.style.display = DisplayStyle.Flex;
        activeAccessory = itemData;

        // The cache is cleared and refilled on every call so removed instances drop out. With no
        // instances the list is hidden and the label shows (0).
        itemCache.Clear();
        if(sceneUI.sceneObjectManager.objectsByDto.ContainsKey(itemData))
            itemCache.AddRange(sceneUI.sceneObjectManager.objectsByDto[itemData].Values);
        recalculateListView();
        itemList.style.display = itemList.itemsSource.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        updateLabel(itemCache.Count);
    }

    private void SelectEntry(Guid accessoryId)
    {
        sceneUI.HoldItem(accessoryId);
    }
    private void RemoveEntry(Guid accessoryId)
    {
        sceneUI.RemoveItem(accessoryId);
        BumpList();
    }
    internal void BumpList()
    {
        configureAccessoryList(activeAccessory);
    }
    /// <summary>
    /// The Add button calls this with index -1.
    /// </summary>
    internal void startPlacementAsync(CollectibleDto itemData, int index)
    {
        // If GetIdByDto finds an already placed instance for this index, that instance is held and
        // nothing new is placed.
        var placedId = sceneUI.sceneObjectManager.GetIdByDto(itemData, index);
        if (placedId != Guid.Empty)
        {
            sceneUI.HoldItem(placedId);
            return;
        }
        // The id stays in LoadingItems until the load check, the finish or the error callback
        // removes it, which blocks repeat clicks.
        if (LoadingItems.Contains(itemData.id))
        {
            //Should not get double clicks of an item that is loading
            return;
        }
        LoadingItems.Add(itemData.id);
        // Refreshes the AccessoryList component so it can show the loading state for this id.
        GetComponent<AccessoryList>().BumpList();
        // If the bundle is not downloaded yet, placement stops here and the id is freed, so a click
        // once it has loaded places the item.
        if (NetworkManager.GetRequestStatus(itemData.getAssetBundle().fileName) != 1f)
        {
            LoadingItems.Remove(itemData.id);
            GetComponent<AccessoryList>().BumpList();
            return;
        }

        //Spin up a loading placeholder object
        GameObject placeholderInstance = sceneUI.sceneObjectManager.SetPlaceholder();

        // On success, a non-null item is moved to the spawn spot nearest the placeholder and
        // placed. Both the success and error callbacks free the id and destroy the placeholder.
        NetworkManager.Instance()._assetCRUD.OpenItemForEditAsync(SceneAssetDto.FromCollectible(itemData),
            editMode: sceneUI.editMode, sceneInstance: SceneManager.sceneInstance, OnSuccess: (GameObject item) =>
            {
                if (item != null)
                {
                    placeholderInstance.transform.position = sceneUI.GetClosestSpawnLocation(placeholderInstance);
                    sceneUI.PlaceLoadedItem(item, itemData, placeholderInstance);
                }
                LoadingItems.Remove(itemData.id);
                GameObject.Destroy(placeholderInstance);
                GetComponent<AccessoryList>().BumpList();
                BumpList();
            }, (NetworkResponse resp) =>
            {
                ToasterFactory.Instance().GlobalErrorToaster(resp);
                LoadingItems.Remove(itemData.id);
                GameObject.Destroy(placeholderInstance);
            });
        // Runs right after the request is started, not inside its callbacks.
        sceneUI.sceneObjectManager.setScaling(itemData);
    }

    /// <summary>
    /// Keeps the base container but drops its bottom margin.
    /// </summary>
    protected override VisualElement BuildContentContainer()
    {
        var element = base.BuildContentContainer();
        element.style.marginBottom = 0;
        return element;
		
	}
}
