/*
 * Keeps a back and forward page history driven by static request flags that other code sets.
 * Update checks them every frame in a fixed order: record, update, clear, refresh the nav buttons,
 * resize text. It carries out each request and clears its flag. The history is a static list
 * indexed by currentHistoryLocation. AddPage trims any forward entries, appends the page, reports
 * it to analytics and refreshes the nav buttons. Back, Forward and Refresh set skipNextRecord
 * before reopening a stored page, so the next record request is dropped instead of adding a
 * duplicate entry.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

public class NavHistoryManager : MonoBehaviour
{
    /// <summary>
    /// Requests are handled on the next Update rather than immediately. clearHistory starts true,
    /// so the first frame empties the history.
    /// </summary>
    public static bool recordPage = false;
    public static bool updatePage = false;
    public static bool clearHistory = true;
    public static bool UpdateWindowSize = false;
    public static bool lockNavButtons = false;
    public static bool refreshNavButtons = false;
    public static bool skipNextRecord;

    public static List<OpenedPage> history = new List<OpenedPage>();
    /// <summary>
    /// An index into the static history list, kept per instance.
    /// </summary>
    public int currentHistoryLocation;

    public UIManager uIManager;
    public MenuNavigationManager menuNavigationManager;
    public SceneManager sceneManager;
    public NavBarUI navBarUI;

    void Awake()
    {
        // Only back, forward and refresh are wired here; the other NavBarUI delegates are assigned
        // elsewhere.
        navBarUI.backButtonClicked = Back; 
        navBarUI.forwardButtonClicked = Forward;
        navBarUI.refreshButtonClicked = Refresh;
        TextResize.CalculateNewWindowSize();
    }


    void Update()
    {
        if (recordPage)
        {
            RecordPage();

            
        }
        if (updatePage)
        {
            UpdatePage();
        }
        if (clearHistory)
        {
            ClearHistory();
        }
        if (refreshNavButtons)
        {
            EvaluateNavIcons();
            refreshNavButtons = false;
        }
        // The new window size is computed first, then every UIDocument in the scene is resized
        // against it.
        if (UpdateWindowSize)
        {
            TextResize.CalculateNewWindowSize();
            foreach (UnityEngine.UIElements.UIDocument document in FindObjectsOfType<UnityEngine.UIElements.UIDocument>())
                TextResize.resize(document.rootVisualElement);
            UpdateWindowSize = false;
        }
    }

    /// <summary>
    /// Only raises a flag; the buttons change on the next Update through EvaluateNavIcons.
    /// </summary>
    public static void LockNavButtons(bool locked)
    {
        lockNavButtons = locked;
        refreshNavButtons = true;
    }
    

    /// <summary>
    /// Reapplies the layout of the last history entry, not the current one, without moving
    /// currentHistoryLocation or sending an analytics event.
    /// </summary>
    void SoftRefresh()
    {
        var page = history[history.Count - 1];
        EvaluateNavIcons();

        uIManager.SetLayout(page.layout);

        if (page.layout == UIManager.ScreenLayout.Menu)
        {
            menuNavigationManager.SetLayout(page.centerPanel, page.tab, page.searchDetails, page.userDetails);
            
        }

    }

    

    internal void ClearHistory()
    {
        history.Clear();
        currentHistoryLocation = 0;
        clearHistory = false;
    }

    private void UpdatePage()
    {
        // Captures the current screen the same way RecordPage does: scene details for the editor
        // layout, search parameters or the user page depending on the center panel.
        var page = new OpenedPage(UIManager.currentLayout, MenuNavigationManager.currentLayout, NavigationUI.currentTab);

        if (page.layout == UIManager.ScreenLayout.Editor)
        {
            page.sceneDetails = SceneManager.LoadedScene;
            
        }
        if (page.centerPanel == MenuNavigationManager.MenuLayout.Search)
        {
            page.searchDetails = SearchPanel.currentParameters;

        }
        else if (page.centerPanel == MenuNavigationManager.MenuLayout.User)
        {
            page.userDetails = UserPanel.lastUserPage;
        }
        // Replaces the entry at the current location without moving it or trimming the forward
        // history; an empty history gets the page as its first entry.
        if (history.Count == 0) AddPage(page);
        else history[currentHistoryLocation] = page;
        updatePage = false;
    }
    private void RecordPage()
    {
        // A skip clears both flags without recording, so exactly one record request is consumed.
        if (skipNextRecord) {
            skipNextRecord = false;
            recordPage = false;
            return;
        }
            
            var page = new OpenedPage(UIManager.currentLayout, MenuNavigationManager.currentLayout, NavigationUI.currentTab);

        if (page.layout == UIManager.ScreenLayout.Editor)
        {

            page.sceneDetails = SceneManager.LoadedScene;
        }
        if (page.centerPanel == MenuNavigationManager.MenuLayout.Search)
        {

            page.searchDetails = SearchPanel.currentParameters;

        } else if (page.centerPanel == MenuNavigationManager.MenuLayout.User)
        {
            page.userDetails = UserPanel.lastUserPage;
        }
        // Adds a page only when the history is empty or the page differs, by OpenedPage.Equals,
        // from the entry at the current location, so recording the same screen twice in a row
        // keeps one entry.
        if (history.Count == 0 || !page.Equals(history[currentHistoryLocation]))
            AddPage(page);
        
        recordPage = false;
    }

    /// <summary>
    /// Example: with 5 entries and location 2, GetRange keeps entries 0 to 2, the page is added as
    /// the fourth entry, and the location becomes 3.
    /// </summary>
    public void AddPage(OpenedPage page)
    {
        if (currentHistoryLocation + 1 < history.Count)
        {
            history = history.GetRange(0, currentHistoryLocation + 1);
            Debug.Log("History culled");
        }
            
            history.Add(page);
        currentHistoryLocation = history.Count-1;
        NetworkManager.Instance()._analyticCRUD.PageOpenedEvent(page);
        EvaluateNavIcons();
    }

    public void Back()
    {
        skipNextRecord = true;
        OpenPage(currentHistoryLocation - 1);
    }
    public void Forward()
    {
        skipNextRecord = true;
        OpenPage(currentHistoryLocation + 1);
    }

    public void Refresh()
    {
        skipNextRecord = true;
        OpenPage(currentHistoryLocation);
    }
    
    /// <summary>
    /// Indices outside the list are ignored, so Back at the first entry and Forward at the last do
    /// nothing.
    /// </summary>
    private void OpenPage(int newHistoryLocation)
    {

        if (newHistoryLocation >= history.Count || newHistoryLocation < 0)
            return;

        var page = history[newHistoryLocation];
        currentHistoryLocation = newHistoryLocation;
        EvaluateNavIcons();
        uIManager.SetLayout(page.layout);
        if (page.layout == UIManager.ScreenLayout.Menu)
        {
            // Menu pages return here and send no analytics event. Editor pages start
            // ConfigureAsync without awaiting it and then report the page.
            menuNavigationManager.SetLayout(page.centerPanel, page.tab, page.searchDetails, page.userDetails);
            return;
        }
        else if (page.layout == UIManager.ScreenLayout.Editor)
        {
            sceneManager.ConfigureAsync(page.sceneDetails);
        }
        NetworkManager.Instance()._analyticCRUD.PageOpenedEvent(page);
       
    }
    /// <summary>
    /// Locking disables every history button. Otherwise back needs an earlier entry and forward a
    /// later one. For example, with 3 entries at location 2, back is enabled and forward is
    /// disabled. The icons are hidden whenever the current layout's underlying value is 0.
    /// </summary>
    private void EvaluateNavIcons()
    {
        navBarUI.EnableHistoryButtons(!lockNavButtons);
        navBarUI.EnableBack(!lockNavButtons && currentHistoryLocation > 0);
        navBarUI.EnableForward(!lockNavButtons && currentHistoryLocation + 1 < history.Count);
        navBarUI.ShowNavHistoryButtons(0  != (int)UIManager.currentLayout);

    }
    /// <summary>
    /// When a request is pending, it yields once before reading the history. It then returns the
    /// last entry, not the one at currentHistoryLocation. With an empty history it builds a page
    /// from the current screen state.
    /// </summary>
    public static async Task<OpenedPage> CollectAnalytics() {
        
        if (updatePage || recordPage || clearHistory)
            await Task.Yield();
        
        if (history.Count > 0)
            return history[history.Count - 1];

        var page = new OpenedPage(UIManager.currentLayout, MenuNavigationManager.currentLayout, NavigationUI.currentTab);
 
        if (page.layout == UIManager.ScreenLayout.Editor)
        {
            page.sceneDetails = SceneManager.LoadedScene;

        }
        if (page.centerPanel == MenuNavigationManager.MenuLayout.Search)
        {
            page.searchDetails = SearchPanel.currentParameters;

        }
        else if (page.centerPanel == MenuNavigationManager.MenuLayout.User)
        {
            page.userDetails = UserPanel.lastUserPage;
        }

        return page;
    }
}
