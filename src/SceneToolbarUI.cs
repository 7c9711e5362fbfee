using System.Linq;
using System.Collections.Generic;
using Battlehub.RTCommon;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Maps UI Toolkit toolbar controls to public delegates that other scripts subscribe to; the
/// toolbar does no work of its own beyond showing state.
/// </summary>
public class SceneToolbarUI : MonoBehaviour
{

 
    // UI References
    private RadioButton flyModeToggle;
    private RadioButton FirstPersonModeToggle;
    private RadioButton MoveToolToggle;
    private RadioButton RotateToolToggle;
    private RadioButton ScaleToolToggle;
    private Toggle HoverCardToggle;
    private Button ScreenshotButton;
    private Button SaveSceneButton;
    private Button SettingsButton;
    private Button SceneInfoButton;
    private Button SetThumbnailButton;
    private Button PublishSceneButton;
    private Button ResetViewButton;
    private Label CursorHint;

    public delegate void ButtonPressed();

    // and a delegate: We'll create this and "set it" in SceneToolbarUI
    // and for any methods that are to be triggered by UI (like buttons)
    // We'll add onto this delegate. Ways of adding code to a delegate (for function invokations):
    // 1. Foo += bar;
    //    this will call "bar" after Foo is called, meaning that whatever code also tied to Foo will be executed first, then bar
    // 2. Foo -= bar;
    //    This will remove bar from the invocation list so that when Foo triggers, bar will not be called (whereever it is added in)
    // 3. Foo += () =>
    // {
    //    // add any number of lines of code here
    // }
    //    This adds an inline function to be called
    public ButtonPressed flyModePressed;
    public ButtonPressed FirstPersonMode;
    public ButtonPressed moveToolPressed;
    public ButtonPressed rotateToolPressed;
    public ButtonPressed scaleToolPressed;
    public ButtonPressed screenshotPressed;
    public ButtonPressed saveScenePressed;
    public ButtonPressed settingsPressed;
    public ButtonPressed sceneInfoPressed;
    public ButtonPressed resetViewPressed;
    public ButtonPressed setThumbnailPressed;
    public ButtonPressed publishScenePressed;

    public System.Action<bool> setHoverCardEnabled;

    private static SceneToolbarUI _instance;
    /// <summary>
    /// Resolved lazily with a scene search the first time and then cached; the static helpers below
    /// rely on it.
    /// </summary>
    private static SceneToolbarUI instance
    {
        get
        {
            if(_instance == null)
            {
                _instance = FindAnyObjectByType<SceneToolbarUI>();
            }
            return _instance;
        }
    }

    // Visual element root element
    public VisualElement root;

    // OnEnable() is called when the Editor UIDocument element is enabled
    private void OnEnable()
    {
        // Get the UIDocument root
        root = GetComponent<UIDocument>().rootVisualElement;

        // Query the Flying mode button. This puts the editor in Flying mode, which allows the mouse to control the direction of the game view camera.
        flyModeToggle = root.Q<RadioButton>("SceneToolbar_EditorMode");


        // NOTE MEMORY LEAK: When other objects call RegisterValueChangedCallback, be sure to do it OnEnable, then unregister it OnDisable
        // otherwise this will be called more than once and can cause memory leaks
        flyModeToggle.RegisterValueChangedCallback(FlyModePressedCall);

        FirstPersonModeToggle = root.Q<RadioButton>("SceneToolbar_PlayerMode");
        // NOTE MEMORY LEAK: When other objects call RegisterValueChangedCallback, be sure to do it OnEnable, then unregister it OnDisable
        // otherwise this will be called more than once and can cause memory leaks
        FirstPersonModeToggle.RegisterValueChangedCallback(FirstPersonModeCall);

        //MOVE TOOL

        MoveToolToggle = root.Q<RadioButton>("SceneToolbar_MoveToolToggle");
        // NOTE MEMORY LEAK: When other objects call RegisterValueChangedCallback, be sure to do it OnEnable, then unregister it OnDisable
        // otherwise this will be called more than once and can cause memory leaks
        MoveToolToggle.RegisterValueChangedCallback(MoveToolPressedCall);

        RotateToolToggle = root.Q<RadioButton>("SceneToolbar_RotateToolToggle");
        RotateToolToggle.RegisterValueChangedCallback(RotateToolPressedCall);

        ScaleToolToggle = root.Q<RadioButton>("SceneToolbar_ScaleToolToggle");
        ScaleToolToggle.RegisterValueChangedCallback(ScaleToolPressedCall);

        HoverCardToggle = root.Q<Toggle>("SceneToolbar_HoverCardToggle");
        HoverCardToggle.RegisterValueChangedCallback(HoverCardEnabled);
        // This is set after the callback is registered, so a stored "off" value fires
        // setHoverCardEnabled here whenever a listener is already attached.
        HoverCardToggle.value = PlayerPrefs.GetInt("HoverCardEnabled", 1) == 1; //The active state defaults to on, but can be changed in the player preferences.

        ScreenshotButton = root.Q<Button>("SceneToolbar_Screenshot");
        ScreenshotButton.clicked += ScreenshotPressedCall;

        SaveSceneButton = root.Q<Button>("SceneToolbar_SaveScene");
        SaveSceneButton.clicked += SaveScenePressedCall;

        SettingsButton = root.Q<Button>("SceneToolbar_Settings");
        SettingsButton.clicked += SettingsPressedCall;

        SceneInfoButton = root.Q<Button>("SceneToolbar_SceneInfo");
        SceneInfoButton.clicked += SceneInfoPressedCall;

        SetThumbnailButton = root.Q<Button>("SceneToolbar_SetThumbnail");
        SetThumbnailButton.clicked += SetThumbnailPressedCall;

        PublishSceneButton = root.Q<Button>("SceneToolbar_PublishScene");
        PublishSceneButton.clicked += PublishScenePressedCall;

        ResetViewButton = root.Q<Button>("SceneToolbar_ResetView");
        ResetViewButton.clicked += resetViewPressedCall;

        // The colour buttons get anonymous handlers that OnDisable never removes, so each time the
        // toolbar is enabled again another handler is added and one click runs SetColor several
        // times.
        root.Q<VisualElement>("ColorButtons").Query<Button>().ForEach((Button button) => {
            button.clicked += () =>
            {
                SetColor(button);
            };
        });

        CursorHint = root.Q<Label>("CursorHint");
        CursorHint.style.display = DisplayStyle.None;

        //First time updating the selected tool. Should be move tool.
        UpdateSelectedTool(IOC.Resolve<IRTE>().Tools.Current);
    }

    private void SetColor(Button value)
    {
        // The colour comes from the button's resolved background, so swatches are defined entirely
        // by their styling.
        Color color = value.resolvedStyle.backgroundColor;
        SceneManager.UpdateHeldObjectColor(color);
        instance.root.Q<VisualElement>("CurrentColor").style.backgroundColor = color;
    }

    private void HoverCardEnabled(ChangeEvent<bool> evt)
    {
        setHoverCardEnabled?.Invoke(evt.newValue);
    }

    internal void HideUI(bool hide)
    {
        // A targetDisplay of -1 matches no display, which hides the panel; 0 shows it on the main
        // display.
        GetComponent<UIDocument>().panelSettings.targetDisplay = hide ? -1 : 0;
        // The toaster panel is hidden and shown along with the toolbar, which needs a
        // ToasterFactory in the scene.
        FindObjectOfType<ToasterFactory>().GetComponent<UIDocument>().panelSettings.targetDisplay = hide ? -1 : 0;
    }

    private void OnDisable()
    {
        // NOTE MEMORY LEAK: When other objects call RegisterValueChangedCallback, be sure to do it OnEnable, then unregister it OnDisable
        // when loading new GameObjects in a scene, sometimes they don't call OnDisable before they are destroyed and it can cause a memory leak
        // so be sure to unregister callbacks, etc to avoid these issues.
        flyModeToggle.UnregisterValueChangedCallback(FlyModePressedCall);
        FirstPersonModeToggle.UnregisterValueChangedCallback(FirstPersonModeCall);
        MoveToolToggle.UnregisterValueChangedCallback(MoveToolPressedCall);
        RotateToolToggle.UnregisterValueChangedCallback(RotateToolPressedCall);
        ScaleToolToggle.UnregisterValueChangedCallback(ScaleToolPressedCall);

        ScreenshotButton.clicked -= ScreenshotPressedCall;
        SaveSceneButton.clicked -= SaveScenePressedCall;
        SettingsButton.clicked -= SettingsPressedCall;
        SceneInfoButton.clicked -= SceneInfoPressedCall;
        SetThumbnailButton.clicked -= SetThumbnailPressedCall;
        PublishSceneButton.clicked -= PublishScenePressedCall;
        ResetViewButton.clicked -= resetViewPressedCall;

    }

    internal void updateToolsEnabled(bool value)
    {
        MoveToolToggle.SetEnabled(value);
        RotateToolToggle.SetEnabled(value);
        ScaleToolToggle.SetEnabled(value);
    }

    internal void setEditEnabled(bool editMode, bool toolsEnabled)
    {
        PublishSceneButton.SetEnabled(editMode);
        // The transform tools need both edit mode and tools to be enabled.
        MoveToolToggle.SetEnabled(editMode && toolsEnabled);
        RotateToolToggle.SetEnabled(editMode && toolsEnabled);
        ScaleToolToggle.SetEnabled(editMode && toolsEnabled);
        SettingsButton.SetEnabled(editMode);
        SaveSceneButton.SetEnabled(editMode);
        SetThumbnailButton.SetEnabled(editMode);
        flyModeToggle.SetEnabled(editMode);
    }

    public void hideEditIcons(bool editMode)
    {
        PublishSceneButton.style.display = editMode ? DisplayStyle.Flex : DisplayStyle.None;
        MoveToolToggle.style.display = editMode ? DisplayStyle.Flex : DisplayStyle.None;
        RotateToolToggle.style.display = editMode ? DisplayStyle.Flex : DisplayStyle.None;
        ScaleToolToggle.style.display = editMode ? DisplayStyle.Flex : DisplayStyle.None;
        SettingsButton.style.display = editMode ? DisplayStyle.Flex : DisplayStyle.None;
        SaveSceneButton.style.display = editMode ? DisplayStyle.Flex : DisplayStyle.None;
        SetThumbnailButton.style.display = editMode ? DisplayStyle.Flex : DisplayStyle.None;
        flyModeToggle.style.display = editMode ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void SetFlyModeActive(bool isFlyActive)
    {
        // Set without notify so showing the mode does not fire the mode delegates again.
        flyModeToggle.SetValueWithoutNotify(isFlyActive);
        FirstPersonModeToggle.SetValueWithoutNotify(!isFlyActive);

        // The cursor hint is only shown in first person mode.
        ShowCursorHint(!isFlyActive);
    }

    #region Point Managers

    private void PublishScenePressedCall()
    {
        // Perform delegate code - the code you attached to this onPublishScene.delegate
        // e.g. onPublishScene.Invoke(); - this will perform delegate code: e.g. call "PublishScene()" whenever onPublishScene is invoked
        publishScenePressed?.Invoke();
    }

    private void SetThumbnailPressedCall()
    {
        setThumbnailPressed?.Invoke();
    }

    private void SceneInfoPressedCall()
    {
        sceneInfoPressed?.Invoke();
    }

    private void SettingsPressedCall()
    {
        settingsPressed?.Invoke();
    }

    private void SaveScenePressedCall()
    {
        saveScenePressed?.Invoke();
    }

    private void ScreenshotPressedCall()
    {
        screenshotPressed?.Invoke();
    }

    #endregion

    #region Control Managers

    private void ScaleToolPressedCall(ChangeEvent<bool> evt)
    {
        // Radio buttons also raise an event when they switch off; only the one switching on
        // triggers its action.
        if(evt.newValue)
        {
            scaleToolPressed?.Invoke();
        } 
    }

    private void RotateToolPressedCall(ChangeEvent<bool> evt)
    {
        if(evt.newValue)
        {
            rotateToolPressed?.Invoke();
        }
    }

    private void MoveToolPressedCall(ChangeEvent<bool> evt)
    {
        if(evt.newValue)
        {
            moveToolPressed?.Invoke();
        }
    }

    private void FirstPersonModeCall(ChangeEvent<bool> evt)
    {
        if(evt.newValue)
        {
            FirstPersonMode?.Invoke();
        }
    }

    private void FlyModePressedCall(ChangeEvent<bool> evt)
    {
        if(evt.newValue)
        {
            flyModePressed?.Invoke();
        }
    }

    private void resetViewPressedCall()
    {
        // Unlike the other handlers this one is not null-checked, so it throws if nothing has
        // subscribed.
        resetViewPressed.Invoke();
    }

    #endregion

    internal void UpdateSelectedTool(RuntimeTool newTool)
    {
        // Deselect all tool selection radio buttons
        ScaleToolToggle.SetValueWithoutNotify(false);
        MoveToolToggle.SetValueWithoutNotify(false);
        RotateToolToggle.SetValueWithoutNotify(false);

        switch(newTool)
        {
            case RuntimeTool.Scale:
                ScaleToolToggle.SetValueWithoutNotify(true);
                break;
            case RuntimeTool.Move:
                MoveToolToggle.SetValueWithoutNotify(true);
                break;
            case RuntimeTool.Rotate:
                RotateToolToggle.SetValueWithoutNotify(true);
                break;
        }
    }

    public void ShowCursorHint(bool showHint)
    {
        CursorHint.style.display = showHint ? DisplayStyle.Flex : DisplayStyle.None;
        UpdateCursorHint();
    }

    public void UpdateCursorHint()
    {
        // If the cursor is free, hint at switching to movement; otherwise hint at switching back to the cursor
        CursorHint.text = Cursor.lockState == CursorLockMode.None ? "Press ESC to toggle to movement." : "Press ESC to toggle to cursor.";
    }

    internal static void UpdateColorSwatch(GameObject statue)
    {
        // With no object the colour picker is hidden.
        if(statue == null)
        {
            instance.root.Q<VisualElement>("ColorSelection").style.display = DisplayStyle.None;
            return;
        }

        List<Renderer> renderers = new List<Renderer>(statue.GetComponentsInChildren<Renderer>());
        // The picker only appears when some renderer is tagged "Paintable"; the colour shown is
        // read from "frame-top", falling back to white.
        if(renderers.Any(rend => rend.tag == "Paintable"))
        {
            instance.root.Q<VisualElement>("ColorSelection").style.display = DisplayStyle.Flex;
            Transform frame = statue.transform.GetChild(0).Find("frame-top");
            Color paintColor = (frame == null) ? Color.white : frame.GetComponent<Renderer>().material.color;
            instance.root.Q<VisualElement>("CurrentColor").style.backgroundColor = paintColor;
        }
        else
        {
            instance.root.Q<VisualElement>("ColorSelection").style.display = DisplayStyle.None;
        }
    }
}
