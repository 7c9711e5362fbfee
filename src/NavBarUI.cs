/*
 * Binds the navigation bar and window frame controls of the UI document to public delegate fields
 * that other components assign, so this class holds no navigation or window logic of its own.
 * Home, back, forward and refresh can first pass through a leave-editor confirmation. Minimize,
 * maximize and close call their delegates directly. The drag bar and the four edge and corner
 * resize borders report press and release as a bool to HeldButtonPress delegates. A mouse-up seen
 * by OnGUI, or a blur on any of those elements, fires focusLost. Layout changes hide the resize
 * borders and switch the maximize icon depending on whether the window is maximized.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class NavBarUI : MonoBehaviour
{
    VisualElement navIcons;
    Button logo;
    Button backButton;
    Button forwardButton;
    Button refreshButton;
    Button minimizeButton;
    Button maximizeButton;
    Button closeButton;
    Button dragBar;
    Button topBorder;
    Button leftBorder;
    Button rightBorder;
    Button bottomBorder;
    Button cornerBorder;

    GroupBox windowBorders;
    GroupBox windowControls;
    VisualElement maximizeIcon;


    /// <summary>
    /// Assigned by other components. The click handlers below invoke most of these without a null
    /// check, so each one has to be set before its control can be used, otherwise the call throws a
    /// NullReferenceException.
    /// </summary>
    public ClickEvent logoClicked;
    public ClickEvent backButtonClicked;
    public ClickEvent forwardButtonClicked;
    public ClickEvent refreshButtonClicked;
    public ClickEvent minimizeButtonClicked;
    public ClickEvent maximizeButtonClicked;
    public ClickEvent closeButtonClicked;
    public ClickEvent focusLost;
    /// <summary>
    /// Receives true on mouse down and false on mouse up, so a listener can start a drag on press
    /// and stop it on release.
    /// </summary>
    public HeldButtonPress dragBarClicked;
    public HeldButtonPress topResizeClicked;
    public HeldButtonPress bottomResizeClicked;
    public HeldButtonPress leftResizeClicked;
    public HeldButtonPress rightResizeClicked;
    public HeldButtonPress cornerResizeClicked;
         
    public delegate void ClickEvent();
    public delegate void HeldButtonPress(bool isPressed);

    public Texture2D unmaximizeImage;
    public Texture2D maximizeImage;
    
    /// <summary>
    /// When set, home, back, forward and refresh go through promptConfirm.
    /// </summary>
    public bool confirmBeforeMoving;

    public SceneManager scene;
    
    private void OnEnable()
    {


        var root = GetComponent<UIDocument>().rootVisualElement;
        navIcons = root.Q<VisualElement>("NavigationBar");
        logo = root.Q<Button>("NavBar_Home");
        backButton = root.Q<Button>("NavBar_Back");
        forwardButton = root.Q<Button>("NavBar_Forward");
        refreshButton = root.Q<Button>("NavBar_Refresh");
        minimizeButton = root.Q<Button>("NavBar_Minimize");
        maximizeButton = root.Q<Button>("NavBar_Maximize");
        maximizeIcon = root.Q<VisualElement>("MaximizeIcon");
        closeButton = root.Q<Button>("NavBar_Close");
        dragBar = root.Q<Button>("NavBar_DragWindow");


        cornerBorder = root.Q<Button>("ResizeBorder_Corner");
        topBorder = root.Q<Button>("ResizeBorder_Top");
        rightBorder = root.Q<Button>("ResizeBorder_Right");
        leftBorder = root.Q<Button>("ResizeBorder_Left");
        bottomBorder = root.Q<Button>("ResizeBorder_Bottom");
        windowBorders = root.Q<GroupBox>("WindowBorders");
        windowControls = root.Q<GroupBox>("WindowButtons");

        // The root's geometry changes whenever the window is resized, which keeps the borders and
        // the maximize icon in step with the window state.
        root.RegisterCallback<GeometryChangedEvent>(WindowSizeChanged);
        logo.clicked += LogoClicked;
        backButton.clicked += BackButtonClicked;
        forwardButton.clicked += ForwardButtonClicked;
        refreshButton.clicked += RefreshButtonClicked;
        minimizeButton.clicked += MinimizeButtonClicked;
        maximizeButton.clicked += MaximizeButtonClicked;
        closeButton.clicked += CloseButtonClicked;
        // Clearing the activators stops the Button from turning presses into clicks. The raw
        // MouseDown and MouseUp callbacks registered next handle press and release instead, and a
        // blur counts as losing focus. The same pattern is used for every border below.
        dragBar.clickable.activators.Clear();
        dragBar.RegisterCallback<MouseDownEvent>(DragBarClicked);
        dragBar.RegisterCallback<MouseUpEvent>(DragBarClicked);
        dragBar.RegisterCallback<BlurEvent>(FocusLost);
        cornerBorder.clickable.activators.Clear();
        cornerBorder.RegisterCallback<MouseDownEvent>(CornerResizeClicked);
        cornerBorder.RegisterCallback<MouseUpEvent>(CornerResizeClicked);
        cornerBorder.RegisterCallback<BlurEvent>(FocusLost);
        topBorder.clickable.activators.Clear();
        topBorder.RegisterCallback<MouseDownEvent>(TopBorderClicked);
        topBorder.RegisterCallback<MouseUpEvent>(TopBorderClicked);
        topBorder.RegisterCallback<BlurEvent>(FocusLost);
        bottomBorder.clickable.activators.Clear();
        bottomBorder.RegisterCallback<MouseDownEvent>(BottomBorderClicked);
        bottomBorder.RegisterCallback<MouseUpEvent>(BottomBorderClicked);
        bottomBorder.RegisterCallback<BlurEvent>(FocusLost);
        leftBorder.clickable.activators.Clear();
        leftBorder.RegisterCallback<MouseDownEvent>(LeftBorderClicked);
        leftBorder.RegisterCallback<MouseUpEvent>(LeftBorderClicked);
        leftBorder.RegisterCallback<BlurEvent>(FocusLost);
        rightBorder.clickable.activators.Clear();
        rightBorder.RegisterCallback<MouseDownEvent>(RightBorderClicked);
        rightBorder.RegisterCallback<MouseUpEvent>(RightBorderClicked);
        rightBorder.RegisterCallback<BlurEvent>(FocusLost);
    }
    /// <summary>
    /// The window counts as maximized when Window.IsMaximized reports it. In that case the resize
    /// borders are hidden.
    /// </summary>
    private async void WindowSizeChanged(GeometryChangedEvent evt)
    {
        var realWidth = ((VisualElement)evt.target).contentRect.width;
        var scale = Configurations.instance.panelSettings.scale;
        var width = realWidth * scale;
        var realHeight = ((VisualElement)evt.target).contentRect.height;
        var height = realHeight * scale;
  
        var maxed = false;
        maxed = Window.IsMaximized();
        
        ShowBorders(!maxed);
        // The maximize image appears only when the window is not maximized and the screen size
        // differs from Configurations.maxResolution. For example, a non-maximized window whose
        // screen size equals maxResolution still shows unmaximizeImage.
        maximizeIcon.style.backgroundImage = !maxed && (Screen.width != Configurations.maxResolution.x || Screen.height != Configurations.maxResolution.y) ? maximizeImage : unmaximizeImage;
    }
    /// <summary>
    /// A mouse-up anywhere fires focusLost. This lets a drag or resize end even when the release
    /// happens off the element that was pressed.
    /// </summary>
    private void OnGUI()
    {
        if (UnityEngine.Event.current.type == EventType.MouseUp)
        {
            if (focusLost !=null)
                focusLost();
        }
    }
    private void FocusLost(EventBase evt) {
        
        if (focusLost != null)
            focusLost();
    }
    private void OnDisable() {
        logo.clicked -= LogoClicked;
        backButton.clicked -= BackButtonClicked;
        forwardButton.clicked -= ForwardButtonClicked;
        refreshButton.clicked -= RefreshButtonClicked;
        minimizeButton.clicked -= MinimizeButtonClicked;
        maximizeButton.clicked -= MaximizeButtonClicked;
        closeButton.clicked -= CloseButtonClicked;
        dragBar.UnregisterCallback<MouseDownEvent>(DragBarClicked);
    }

    /// <summary>
    /// Ignored while maximized, so neither the press nor the release reaches dragBarClicked.
    /// </summary>
    private void DragBarClicked(EventBase evt) {
        if (Window.IsMaximized())
            return;
        
        // The same handler gets both events; the type test turns MouseDown into true and MouseUp
        // into false.
        dragBarClicked(evt is MouseDownEvent);
        
    }
    private void TopBorderClicked(EventBase evt) {
        topResizeClicked(evt is MouseDownEvent);
    }
    private void CornerResizeClicked(EventBase evt) {
        cornerResizeClicked(evt is MouseDownEvent);
    }
    private void BottomBorderClicked(EventBase evt) {
        bottomResizeClicked(evt is MouseDownEvent);
    }
    private void LeftBorderClicked(EventBase evt) {
        leftResizeClicked(evt is MouseDownEvent);
    }
    private void RightBorderClicked(EventBase evt) {
        rightResizeClicked(evt is MouseDownEvent);
    }
    /// <summary>
    /// Home, back, forward and refresh share this pattern: with confirmBeforeMoving set, the action
    /// is passed to promptConfirm, which decides whether to ask first.
    /// </summary>
    public void LogoClicked() {
        if (confirmBeforeMoving)
        {
            promptConfirm(logoClicked);
            return;
        }
        
        logoClicked();
    }


    public void BackButtonClicked() {
   
        if (confirmBeforeMoving)
            {
                promptConfirm(backButtonClicked);
                return;
            }
        
            backButtonClicked();  
    }
    public void ForwardButtonClicked() {
        if (confirmBeforeMoving)
        {
            promptConfirm(forwardButtonClicked);
            return;
        }
        
        forwardButtonClicked();
    }
    public void RefreshButtonClicked() {
        if (confirmBeforeMoving)
        {
            promptConfirm(refreshButtonClicked);
            return;
        }
        
        refreshButtonClicked();
    }


    /// <summary>
    /// Asks only when the scene reports changes. The action then runs only from the "Continue"
    /// callback. With no changes, it runs at once.
    /// </summary>
    private void promptConfirm(ClickEvent clickAction)
    {
        if (scene.HasChanges())
        ToasterFactory.Instance().GlobalConfirm("Leave Creation Editor?", "Any unsaved changes will be lost.",
            delegate {
                clickAction();
            },
            null,
            "Continue",
            "Return to Editor", "", null);
        else
        {
            clickAction();
        }
    }
    /// <summary>
    /// The window buttons skip confirmation and call their delegates directly.
    /// </summary>
    public void MinimizeButtonClicked() {
        minimizeButtonClicked();
    }

    public void MaximizeButtonClicked() {
        maximizeButtonClicked();
    }

    public void CloseButtonClicked() {
        closeButtonClicked();
    }

    public void EnableBack(bool enabled) {
        backButton.SetEnabled(enabled);
    }

    public void EnableForward(bool enabled) {
        forwardButton.SetEnabled(enabled);
    }

    public void EnableRefresh(bool enabled) {
        refreshButton.SetEnabled(enabled);
    }

    /// <summary>
    /// Uses visible rather than display, so the hidden icons still take up layout space, unlike the
    /// borders and window controls, which are removed with DisplayStyle.None.
    /// </summary>
    public void ShowNavHistoryButtons(bool show) {
        navIcons.visible = show;
    }

    /// <summary>
    /// Also enables or disables the home logo, which EnableBack and EnableForward leave alone.
    /// </summary>
    public void EnableHistoryButtons(bool show) {
        refreshButton.SetEnabled(show);
        forwardButton.SetEnabled(show);
        backButton.SetEnabled(show);
        logo.SetEnabled(show);
        
    }
    
    public void ShowWindowsButtons(bool show) {
        windowControls.style.display = show ? DisplayStyle.Flex: DisplayStyle.None;
    }
    internal void ShowBorders(bool show)
    {
        windowBorders.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
