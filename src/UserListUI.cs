/*
 * Lists the current user's friends in one column, filtered by the name typed in the search box.
 * OnEnable seeds an empty name filter and runs the base enable. Configure can instead supply a
 * ready list directly. When the search box loses focus, the filter is rebuilt and Refresh
 * reinstantiates the list and requests the first 20 friends. finishFetch appends the results and
 * updates the empty message. The instantiating flag blocks Refresh during enable and while a
 * request is pending, and both the success and error callbacks clear it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class UserListUI : ListViewControls<UserDto>
{
    TextField searchInput;
    Label usernameDisplay;
    VisualElement userList;
    GroupBox noFriends;
    /// <summary>
    /// Holds only the content_name filter; each change clears the filters and adds the current text
    /// back.
    /// </summary>
    private SearchParameters parameters = new SearchParameters();
    public CardFactories cardFactory;

    private bool instantiating;
    public override void OnEnable()
    {
        // Set before base.OnEnable so the base enable logic sees it.
        shouldWaitForConfigure = true;
        // Stays true through base.OnEnable, so a Refresh triggered during setup returns early.
        instantiating = true;
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        LoadingOverlay.AddStaticLoader(root);
        searchInput = root.Q<VisualElement>("SearchBar").Q<TextField>();
        searchInput.value = "";
        userList = root.Q<VisualElement>("Users");
        noFriends = userList.Q<GroupBox>("EmptyListDisplay");
        parameters.filters.Clear();
        parameters.filters.Add(SearchParameters.SearchFilter.content_name, searchInput.value);
        searchInput.RegisterCallback<FocusOutEvent>(TextInputChanged, TrickleDown.NoTrickleDown);
        startingColumns = 1;
        base.OnEnable();
        instantiating = false;
        LoadingOverlay.RemoveStaticLoader(root);
    }

    public override void OnDisable()
    {
        base.OnDisable();
        searchInput.UnregisterCallback<FocusOutEvent>(TextInputChanged, TrickleDown.NoTrickleDown);
    }

    private void TextInputChanged(FocusOutEvent evt)
    {
        // Hides the users container when the search is null or empty, but the fetch below still
        // runs.
        userList.style.display = searchInput.value == null || searchInput.value == "" ? DisplayStyle.None : DisplayStyle.Flex;
        parameters.filters.Clear();
        parameters.filters.Add(SearchParameters.SearchFilter.content_name, searchInput.value);
        Refresh();
    }

    /// <summary>
    /// Re-entrant calls return early; the flag clears once a fetch completes or fails.
    /// </summary>
    internal void Refresh()
    {
        if (instantiating)
        {
            return;
        }
        instantiating = true;
        InstantiateList(itemList);
        // Fetches from offset 0, so a new search always starts at the first page.
        fetchData(0);
    }

    internal void Configure(List<UserDto> friends)
    {
        fetching = true;
        // Assigns the caller's list by reference, so later finishFetch calls append to that same
        // list.
        itemCache = friends;
        recalculateListView();
        UpdateMessageDisplay();
        fetching = false;
    }

    public override List<UserDto> fetchItems(int index)
    {
        return new List<UserDto>();
    }

    protected override void fetchData(int index)
    {
        // Requests 20 users per page; the error path clears both flags so Refresh can run again
        // after a failed request.
        NetworkManager.Instance()._userCRUD.GetFriends(index, 20, parameters, finishFetch, (NetworkResponse response) =>
        {
            fetching = false;
            instantiating = false;
            ToasterFactory.Instance().GlobalErrorToaster(response);
        });
    }

    public void finishFetch(Paginated<UserDto> items)
    {
        foreach (UserDto data in items.data)
        {
            itemCache.Add(data);
        }
        recalculateListView();
        fetching = false;
        if (instantiating)
        {
            instantiating = false;
        }
        UpdateMessageDisplay();
    }

    private void UpdateMessageDisplay()
    {
        itemList.style.display = itemCache.Count == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        noFriends.style.display = itemCache.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        // The empty message depends on whether a search term is present.
        noFriends.Q<Label>().text = searchInput.value == "" ? "Not following anyone yet" : "No results from search";
    }

    public override VisualElement instantiateItem(UserDto itemData, bool last)
    {
        VisualElement card = cardFactory.InstantiateGenericCard(itemData, null);
        card.AddToClassList("width_percent_100");
        return card;
    }

    protected override VisualElement BuildContentContainer()
    {
        VisualElement container = new VisualElement
        {
            style =
        {
            flexDirection = FlexDirection.Row,
            flexWrap = Wrap.NoWrap,
            overflow = Overflow.Visible,
            justifyContent = Justify.FlexStart,
            alignContent = Align.FlexStart,
            flexGrow = new StyleFloat(1f),
            flexShrink = new StyleFloat(1f),
        },
            pickingMode = PickingMode.Ignore
        };
        container.focusable = false;
        container.style.alignSelf = Align.Center;
        container.style.alignSelf = Align.FlexStart;
        // Fills the full width so each single-column card can stretch across it.
        container.style.width = new Length(100, LengthUnit.Percent);
        return container;
    }
}
