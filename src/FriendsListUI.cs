/*
 * Shows the current user's friends or followers as a one-column list of cards, loaded in pages of
 * 20, with two buttons to switch between the lists. OnEnable wires the UI and sets the search
 * filters to the user's id and the empty search text. While instantiating is true, SetPollingMode
 * skips fetching, so the initial mode switch does not fetch during setup. fetchData calls the
 * friends or followers endpoint by mode, and finishFetch merges each page into itemCache, clearing
 * it on offset 0. failFetch clears the flags and shows the error toast. UpdateMessageDisplay then
 * shows either the list or an empty-list message.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using static SearchParameters;

#nullable enable

public class FriendsListUI : ListViewControls<UserDto>
{
    TextField searchInput;
    /// <summary>
    /// Its filters are filled once in OnEnable with the current user's id and the search text at
    /// that moment.
    /// </summary>
    SearchParameters parameters = new SearchParameters();

    Label usernameDisplay;

    Button loadFriends;
    Button loadFollowers;

    VisualElement friendsList;
    GroupBox noFriends;

    public CardFactories cardFactory;

    /// <summary>
    /// True during OnEnable and while a Refresh is loading; it makes SetPollingMode skip fetching
    /// and makes Refresh return at once.
    /// </summary>
    private bool instantiating = false;

    /// <summary>
    /// Chooses both the endpoint in fetchData and the empty-list message.
    /// </summary>
    private bool pollingFollowers = false;

    public override void OnEnable()
    {
        shouldWaitForConfigure = true;
        instantiating = true;
        VisualElement doc = GetComponent<UIDocument>().rootVisualElement;
        LoadingOverlay.AddStaticLoader(doc);

        searchInput = doc.Q<VisualElement>("SearchBar").Q<TextField>();
        searchInput.value = "";

        friendsList = doc.Q<VisualElement>("Friends");

        noFriends = friendsList.Q<GroupBox>("EmptyListDisplay");

        loadFollowers = doc.Q<Button>("FriendsPanel_DisplayFollowers");
        loadFriends = doc.Q<Button>("FriendsPanel_DisplayFriends");

        loadFollowers.clicked += () => SetPollingMode(true);
        loadFriends.clicked += () => SetPollingMode(false);

        // Runs while instantiating is true, so it only sets the buttons to friends mode and does
        // not fetch.
        SetPollingMode(false);

        parameters.filters.Clear();
        parameters.filters.Add(SearchParameters.SearchFilter.associated_user_id, NetworkManager.Instance().currentUser.id);
        parameters.filters.Add(SearchParameters.SearchFilter.content_name, searchInput.value);

        searchInput.RegisterCallback<FocusOutEvent>(TextInputChanged);
        startingColumns = 1;
        base.OnEnable();

        instantiating = false;
        LoadingOverlay.RemoveStaticLoader(doc);

        UserDto user = NetworkManager.Instance().currentUser;
        doc.Q<Label>("UserTier").text = "Tier: " + string.Format(user.tier);

        // Shows the rank with a leading "#", for example rank 7 becomes "Rank: #7".
        doc.Q<Label>("UserRank").text = "Rank: " + string.Format("#" + string.Format(user.rank.ToString()));

        doc.Q<Label>("UserExp").text = "Exp: " + string.Format("{0:n0}", user.seasonalXp);
    }

    public void SetPollingMode(bool pollFollowers)
    {
        pollingFollowers = pollFollowers;
        // The button for the active mode is disabled, leaving only the other one clickable;
        // outside setup each switch reloads from index 0.
        loadFollowers.SetEnabled(!pollFollowers);
        loadFriends.SetEnabled(pollFollowers);
        if (!instantiating)
        {
            fetchData(0);
        }
    }

    public override void OnDisable()
    {
        base.OnDisable();
        searchInput.UnregisterCallback<FocusOutEvent>(TextInputChanged);
    }

    void TextInputChanged(FocusOutEvent evt)
    {
        // The friends container is hidden whenever the search box has text, and this is checked
        // only when the box loses focus.
        friendsList.style.display = (searchInput.value == null || searchInput.value == "") ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// The reentry guard drops a refresh while one is already being built. instantiating is cleared
    /// in finishFetch and failFetch.
    /// </summary>
    internal void Refresh()
    {
        if (instantiating)
        {
            return;
        }
        instantiating = true;
        InstantiateList(itemList);
        fetchData(0);
    }

    internal void Configure(List<UserDto> friends)
    {
        // itemCache is set to the caller's list object itself, and fetching stays true while the
        // view is recalculated.
        fetching = true;
        itemCache = friends;
        recalculateListView();
        UpdateMessageDisplay();
        fetching = false;
    }

    public override List<UserDto> fetchItems(int index)
    {
        // Returns an empty list because items arrive through fetchData callbacks into finishFetch.
        return new List<UserDto>();
    }

    protected override void fetchData(int index)
    {
        if (pollingFollowers)
        {
            // Requests 20 items starting at index; the followers call passes the current user's id
            // explicitly.
            NetworkManager.Instance()._userCRUD.GetFollowers(index, 20, NetworkManager.Instance().currentUser.id, parameters, (items) => finishFetch(items, index), failFetch);
        }
        else
        {
            NetworkManager.Instance()._userCRUD.GetFriends(index, 20, parameters, (items) => finishFetch(items, index), failFetch);
        }
    }

    // A failed fetch ends the fetch too, so later refreshes and mode switches fetch again.
    void failFetch(NetworkResponse response)
    {
        fetching = false;
        instantiating = false;
        ToasterFactory.Instance().GlobalErrorToaster(response);
    }

    public void finishFetch(Paginated<UserDto> items, int offset)
    {
        // Offset 0 starts a fresh list, while later offsets append; for example, 20 items at
        // offset 0 and then 5 at offset 20 leave 25 cached.
        if (offset == 0)
        {
            itemCache.Clear();
        }
        foreach (UserDto post in items.data)
        {
            itemCache.Add(post);
        }

        // An empty page skips the redraw, but UpdateMessageDisplay still runs, so an empty first
        // page hides the list and shows the message.
        if (items.data.Count > 0)
        {
            recalculateListView();
        }
        fetching = false;

        if (instantiating)
        {
            instantiating = false;
        }
        UpdateMessageDisplay();
    }

    private void UpdateMessageDisplay()
    {
        itemList.style.display = (itemCache.Count == 0) ? DisplayStyle.None : DisplayStyle.Flex;
        noFriends.style.display = (itemCache.Count == 0) ? DisplayStyle.Flex : DisplayStyle.None;
        string message = pollingFollowers ? "No followers yet" : "Not following anyone yet";
        // The mode's message is shown only when the search box is empty; otherwise the no-results
        // text is used.
        noFriends.Q<Label>().text = (searchInput.value == "") ? message : "No results from search";
    }

    public override VisualElement instantiateItem(UserDto itemData, bool last)
    {
        // Each user becomes a generic card stretched to the full row width.
        VisualElement card = cardFactory.InstantiateGenericCard(itemData, null);
        card.AddToClassList("width_percent_100");
        return card;
    }

    protected override VisualElement BuildContentContainer()
    {
        // One row that neither wraps nor takes pointer picks, so each card fills the container's
        // full width.
        var container = new VisualElement()
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                flexDirection = FlexDirection.Row,
                flexWrap = Wrap.NoWrap,
                overflow = Overflow.Visible,
                justifyContent = Justify.FlexStart,
                alignContent = Align.FlexStart,
                flexGrow = 1,
                flexShrink = 1
            }
        };
        container.focusable = false;
        container.style.alignSelf = Align.Center;
        container.style.alignSelf = Align.FlexStart;
        container.style.width = new StyleLength(new Length(100, LengthUnit.Percent));

        return container;
    }

};
