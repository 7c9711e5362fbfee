/*
 * Shows a single-column leaderboard of users, built on the generic list-view controls. Configure
 * or InstantiateList starts fetchData at index 0, which requests up to 100 leaders in one call.
 * finishFetch refills itemCache and has the list view recalculated. Each bound row holds an array
 * of users, and each user becomes a card whose place number is its position in itemCache. The
 * fetching flag, shared with the base class, keeps a new fetch from starting while one is in
 * flight.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UIElements;
public class LeaderboardPanel : ListViewControls<UserDetailsDto>
{
    public CardFactories cardFactory;

    public MenuNavigationManager menuManager;

    public void Awake()
    {
        startingColumns = 1;
    }

    /// <summary>
    /// root is set before base.OnEnable, so it is already available during the base call.
    /// startingColumns is set again here, in case it changed after Awake.
    /// </summary>
    public override void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement;
        base.OnEnable();

        startingColumns = 1;

        itemList = root.Q<ListView>(itemListName);
        itemList.RegisterCallback<GeometryChangedEvent>(panelChanged);

    }

    public override void OnDisable()
    {

        base.OnDisable();
    }

    /// <summary>
    /// The passed parameters are not used; the request always builds fresh SearchParameters.
    /// </summary>
    internal void Configure(SearchParameters searchParameters)
    {
        fetchData(0);
    }

    protected override VisualElement BuildContentContainer()
    {
        var container = new VisualElement();
        container.AddToClassList("SearchPanelRow");
        container.pickingMode = UnityEngine.UIElements.PickingMode.Position;
        container.style.width = panelWidth;
        return container;
    }

    protected override void fetchData(int index)
    {
        // Only the first page is ever requested. The bind callback asks for index itemCache.Count
        // when it reaches the last cached user, and that nonzero index returns here without a
        // request.
        if (index != 0)
        {
            return;
        }
        LoadingOverlay.AddStaticLoader(root);
        SearchParameters searchParameters = new SearchParameters();
        // Requests 100 users at offset 0; errors go to the global toaster and remove the loader.
        NetworkManager.Instance()._userCRUD.GetLeaders(index, 100, searchParameters, finishFetch, (NetworkResponse response) =>
        {
            fetching = false;
            LoadingOverlay.RemoveStaticLoader(root);
            ToasterFactory.Instance().GlobalErrorToaster(response);
        });

    }
    /// <summary>
    /// The cache is cleared first, so an empty result leaves it empty. That path only removes the
    /// loader: it does not recalculate the list or reset fetching.
    /// </summary>
    protected void finishFetch(Paginated<UserDetailsDto> items)
    {
        Debug.Log("leaderboard fetch");
        itemCache.Clear();
        if (items.data.Count == 0)
        {
            LoadingOverlay.RemoveStaticLoader(root);
            return;
        }
        foreach (UserDetailsDto item in items.data)
        {
            itemCache.Add(item);
        }
        recalculateListView();
        fetching = false;
        
        LoadingOverlay.RemoveStaticLoader(root);

    }

    /// <summary>
    /// Clears both caches and recalculates before the bind callbacks are set, so the list starts
    /// empty until a fetch fills itemCache.
    /// </summary>
    public override void InstantiateList(ListView itemList)
    {
        int count = 0;

        itemCache.Clear();
        filteredCache.Clear();

        recalculateListView();

        // Set the values in the ListView options
        itemList.fixedItemHeight = itemHeight;

        Func<VisualElement> makeItemFunc = () =>
        {
            return BuildContentContainer();
        };


        // count lives outside the callback and is shared by every bind call, so it keeps counting
        // across rows and rebinds. It is set to 0 only once, just before bindItem is assigned.
        Action<VisualElement, int> bindItemFunc = (element, itemIndex) =>
        {
            element.contentContainer.Clear();

            var row = itemList.itemsSource[itemIndex] as UserDetailsDto[];
            element.focusable = false;
            element.pickingMode = UnityEngine.UIElements.PickingMode.Position;
            var subcontainer = BuildContentContainer();
            foreach (UserDetailsDto dto in row)
            {
                if (dto != null)
                {
                    // Place is the 1-based position in itemCache: the first cached user gets 1.
                    int index = itemCache.IndexOf(dto) + 1;
                    if (itemCache.Count == 0 || dto.Equals(itemCache[itemCache.Count - 1]))
                    {
                        if (!fetching)
                        {
                            fetching = true;
                            fetchData(itemCache.Count);
                        }
                    }

                    VisualElement userCard;
                    // With one column every card is marked last. With three columns, count values
                    // 2, 5 and 8 would be marked, since count + 1 is then a multiple of 3.
                    if (startingColumns == 1 || (count != 0 && ((count + 1) % startingColumns) == 0))
                    {
                        userCard = instantiateItem(dto, index, true);
                    }
                    else
                    {
                        userCard = instantiateItem(dto, index, false);
                    }

                    count++;
                    subcontainer.Add(userCard);
                }
            }
            element.contentContainer.Add(subcontainer);
        };

        itemList.makeItem = makeItemFunc;
        count = 0;
        itemList.bindItem = bindItemFunc;

        // Set before the optional fetch, so a bind callback that runs first cannot start a second
        // request.
        fetching = true;

        if (!shouldWaitForConfigure)
        {
            fetchData(0);
        }

    }
    public VisualElement instantiateItem(UserDetailsDto itemData, int place, bool last)
    {
        var mainContainer = cardFactory.InstantiateLeaderboardCard(itemData, place);
        mainContainer.AddToClassList("StandaloneCardHollow");

        // itemWidth is the panel width split evenly over the columns: a width of 900 with one
        // column gives 900.
        itemWidth = panelWidth / startingColumns;
        
        mainContainer.AddToClassList("one-col");
        if (last)
        {
            mainContainer.AddToClassList("last");
        }
        return mainContainer;
    }
    /// <summary>
    /// Always empty; the leaderboard gets its items from the network callback in finishFetch.
    /// </summary>
    public override List<UserDetailsDto> fetchItems(int index)
    {
        return new List<UserDetailsDto>();
    }

}
