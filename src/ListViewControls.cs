/*
 * Shows items of type T in a ListView as a grid. Fetched items collect in itemCache, filterCache
 * chooses what is shown, and recalculateListView packs that list into rows of startingColumns
 * cells, which become the ListView's item source. bindItem rebuilds each recycled row element from
 * its array, asking subclasses for each cell through instantiateItem, while fetchItems supplies
 * the data. OnEnable sets the itemList field before InstantiateList, which depends on it through
 * recalculateListView; width changes rebuild all rows, and wheel input over the scroll view is
 * handled manually.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public abstract class ListViewControls<T> : TrackedPage
{
                     protected ListView    itemList;
                     protected VisualElement        root;
    [SerializeField] public    float      panelWidth;
    [SerializeField] public    float      itemWidth;
    [SerializeField] public    float      itemHeight;
    [SerializeField] public    string     itemListName;
                     public    int        startingColumns = 1;
                     public    bool       fetching;
                     protected List<T>     itemCache = new List<T>();
                     protected List<T>     filteredCache = new List<T>();
                     private   VisualElement        loading;
                     protected float       scrollSpeed = 500;
    [SerializeField] public    bool       shouldWaitForConfigure;

    /// <summary>
    /// Both caches are reset and the item source is emptied before the callbacks are installed.
    /// fetching stays true until fetchData finishes, and when shouldWaitForConfigure is set no
    /// fetch happens here.
    /// </summary>
    public virtual void InstantiateList( ListView itemList )
    {
        loading = new VisualElement();
        itemCache.Clear();
        filteredCache.Clear();
        recalculateListView();

        itemList.fixedItemHeight = itemHeight;

        Func<VisualElement> makeItem = () =>
        {
            var panel = BuildContentContainer();
            return panel;
        };

        // As the user scrolls through the list, the ListView object recycles
        // elements created by the "makeItem" function,
        // and invoke the "bindItem" callback to associate
        // the element with the matching data item (specified as an index in the list)
        Action<VisualElement, int> bindItem = (e, i) =>
        {
            if ( itemList.itemsSource[i] == null || itemList.itemsSource[i] == "" ||
                 itemList.itemsSource.Count < i || i < 0 )
            {
                return;
            }

            // A recycled element still holds the previous row's cells, so it is emptied before
            // being filled.
            var panel = e;
            while( panel.childCount > 0 )
            {
                panel.Remove( panel[0] );
            }

            var row = (T[])itemList.itemsSource[i];
            for( int j = 0; j < row.Length; j++ )
            {
                var item = row[j];

                // A null cell becomes an empty placeholder so that later cells keep their column
                // position.
                if ( item == null )
                {
                    var emptyPanel = new VisualElement();
                    emptyPanel.style.alignSelf = Align.FlexStart;
                    panel.Add( emptyPanel );
                    continue;
                }

                // last is true for the final cell, or for the second to last when the final one is
                // empty; with the row [a, b, null], b is passed true.
                var itemPanel = instantiateItem( item, j == row.Length - 1 || (j == row.Length - 2 && row[row.Length - 1] == null) );
                panel.Add( itemPanel );
            }

            
        };

        itemList.makeItem = makeItem;
        itemList.bindItem = bindItem;

        fetching = true;
        if( !shouldWaitForConfigure )
        {
            fetchData( 0 );
        }
    }

    protected virtual VisualElement BuildContentContainer()
    {
        // Construct an element that contains all the data of the row.
        var rootPanel = new VisualElement()
        {
            style = {
                        flexDirection = FlexDirection.Row,
                        flexWrap = Wrap.NoWrap,
                        overflow = Overflow.Visible,
                        justifyContent = Justify.FlexStart,
                        alignContent = Align.FlexStart,
                        flexGrow = 1,
                        flexShrink = 1
                    },
            pickingMode = PickingMode.Ignore,
            focusable = false
        };

        rootPanel.style.alignSelf = Align.Center;
        rootPanel.style.width = panelWidth;
        rootPanel.style.marginBottom = 20;   

        return rootPanel;
    }

    public virtual VisualElement instantiateItem( T itemData, bool last )
    {
        return null;
    }

    protected virtual void fetchData( int i )
    {
        var currentCount = itemCache.Count;
        // Items are requested from the current cache length and appended, so each call continues
        // where the previous fetch ended. The grid is rebuilt only if something was added.
        itemCache.AddRange( fetchItems( itemCache.Count ) );

        if ( itemCache.Count != currentCount )
        {
            // Re-calculate the item source, and re-build the UI
            recalculateListView();
        }

        fetching = false;
    }

    public void recalculateListView()
    {
        int possibleColumns = startingColumns;

        // The count is clamped to one column because it is used below as a divisor and modulus for
        // indices.
        if ( possibleColumns < 1 )
        {
            possibleColumns = 1;
        }

        filterCache();

        // The loading element is detached only once fetching is over.
        if ( !fetching && loading != null && loading.enabledInHierarchy )
        {
          loading.RemoveFromHierarchy();
        }

        recalculateListView( possibleColumns, itemList );
    }

    protected virtual void filterCache()
    {
        // By default the filtered list is the cache itself, not a copy.
        filteredCache = itemCache;
    }

    public virtual void recalculateListView( int possibleColumns, ListView itemList )
    {
        // For example, five items in two columns give the rows [0,1], [2,3] and [4,default]. After
        // the last item one more all-default row is appended, so four rows are bound; an empty
        // list gives no rows.
        List<T[]> arrangedCache = new List<T[]>();

        for ( int i = 0; i < filteredCache.Count; i++ )
        {
            int col = i % possibleColumns;
            int row = i / possibleColumns;

            if ( arrangedCache.Count == row )
            {
                arrangedCache.Add( new T[possibleColumns] );
            }

            arrangedCache[row][col] = filteredCache[i];

            if ( i == filteredCache.Count - 1 )
            {
                arrangedCache.Add( new T[possibleColumns] );
            }
        }

        itemList.itemsSource = arrangedCache;
        itemList.RefreshItems();
    }

    public abstract List<T> fetchItems( int index );

    public override void OnEnable()
    {
        base.OnEnable();
        root = GetComponent<UIDocument>().rootVisualElement;

        var scroll = root.Q<ScrollView>();
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;

        scroll.RegisterCallback<WheelEvent>( ( evt ) =>
        {
            // When the viewport is at least as tall as its content there is nothing to scroll, so
            // the event is swallowed. Otherwise the horizontal offset is reset and the vertical
            // one moves by scrollSpeed times the wheel delta, for example 500 × 0.2 = 100, and the
            // event stops bubbling.
            if ( scroll.contentRect.height >= scroll.contentContainer.contentRect.height )
            {
                evt.StopImmediatePropagation();
            }
            else
            {
                scroll.scrollOffset = new Vector2( 0, scroll.scrollOffset.y + scrollSpeed * evt.delta.y );
                evt.StopPropagation();
            }

        } );

        itemList = root.Q<ListView>( itemListName );
        itemList.RegisterCallback<GeometryChangedEvent>( panelChanged ); // detect changes in panel size

        InstantiateList( itemList );
    }

    public virtual void OnDisable()
    {
        itemList?.UnregisterCallback<GeometryChangedEvent>( panelChanged ); // detect changes in panel size
    }

    protected void panelChanged( GeometryChangedEvent evt )
    {
        // Only a width change triggers work. New rows get the updated panelWidth through
        // BuildContentContainer, and Rebuild recreates every row element so that existing rows
        // pick it up too.
        if ( panelWidth == evt.newRect.width )
        {
            return;
        }

        panelWidth = evt.newRect.width;

        recalculateListView();
        itemList.Rebuild();
    }
}
