/*
 * Connects the scene editor's toolbar buttons to camera, tool, screenshot, thumbnail and save
 * actions. Awake resolves the runtime editor service and assigns each button delegate on the
 * sibling SceneToolbarUI, so that component must sit on the same GameObject. The editor's
 * ToolChanged event and the placement-hold input both feed back into the UI: tool changes go
 * through UpdateToolUI, and the held key plus the held statue decide whether the object placer is
 * enabled. Screenshots and thumbnails share one pattern: write or pick an image, load it into a
 * texture to check it, then upload it and act on the returned URL.
 */
using System;
using Battlehub.RTCommon;
using UnityEngine;

public class ToolbarFunctions : MonoBehaviour
{
    public FreeFlyCamera cameraMovement;
    public ShareModal shareModal;
    [HideInInspector] public SceneToolbarUI ui;
    public SceneManager sceneManager;
    public SettingsModal settingsModal;
    private Battlehub.Utils.CursorHelper cursorHelper;
    private RuntimeTool activeTool;
    private IRTE m_editor;
    private bool _keyheld = false;
    /// <summary>
    /// Setting this re-evaluates whether the object placer is enabled, so every write refreshes it,
    /// even a write of the same value.
    /// </summary>
    private bool keyheld
    {
        get
        {
            return _keyheld;
        }
        set
        {
            _keyheld = value;
            UpdateCameraModeUI();
        }
    }
    private bool toolSwitchingEnabled = false;
    /// <summary>
    /// Writing this also pushes the flag to the toolbar, where the tools only show as enabled in
    /// edit mode with the editor camera active.
    /// </summary>
    public bool toolsEnabled
    {
        get
        {
            return toolSwitchingEnabled;
        }
        set
        {
            toolSwitchingEnabled = value;
            updateToolsEnabled(value);
        }
    }
    /// <summary>
    /// Guards TakeScreenshot against a second capture starting while one is still in progress.
    /// </summary>
    private bool capturing = false;

    private void Awake()
    {
        // The editor service must be resolved first, since the cursor listener and the ToolChanged
        // subscription below both go through it.
        m_editor = Battlehub.RTCommon.IOC.Resolve<IRTE>();
        m_editor.CursorHelper.cursorUpdate.AddListener(UpdateCameraModeUI);
        ui = GetComponent<SceneToolbarUI>();
        ui.flyModePressed = EnterFlyMode;
        ui.FirstPersonMode = FirstPersonMode;
        ui.publishScenePressed = PublishScene;
        ui.saveScenePressed = SaveScene;
        ui.sceneInfoPressed = OpenSceneDetailsModal;
        ui.settingsPressed = OpenSettingsModal;
        ui.scaleToolPressed = OnScaleToogle;
        ui.rotateToolPressed = OnRotationToggle;
        ui.moveToolPressed = OnPositionToggle;
        ui.resetViewPressed = ResetCamera;
        ui.screenshotPressed = TakeScreenshot;
        ui.setThumbnailPressed = SetThumbnail;
        ui.setHoverCardEnabled = EnableHoverCard;
        m_editor.Tools.ToolChanged += UpdateToolUI;
    }
    
    /// <summary>
    /// Stores the choice as 1 or 0 under the HoverCardEnabled PlayerPrefs key, then applies it to
    /// the running scene.
    /// </summary>
    private void EnableHoverCard(bool enable)
    {
        PlayerPrefs.SetInt("HoverCardEnabled", enable ? 1 : 0);
        sceneManager.enableHoverCard = enable;
    }
    
    /// <summary>
    /// Opens a single-selection file picker limited to png, jpg and jpeg, starting in the
    /// Screenshots folder under the user's Documents folder; the result arrives in
    /// CollectFileNames.
    /// </summary>
    private void SetThumbnail()
    {
        var extensions = new[] {
            new SFB.ExtensionFilter("Image Files", "png", "jpg", "jpeg" ),
        };
        SFB.StandaloneFileBrowser.OpenFilePanelAsync("Open File", System.Environment.GetFolderPath (System.Environment.SpecialFolder.MyDocuments) + "/MeltaFenToysDigital/Screenshots/", extensions, false, CollectFileNames);
    }

    /// <summary>
    /// An empty array means the picker was closed without a choice, so nothing happens; when there
    /// are several paths, only the first is used.
    /// </summary>
    private void CollectFileNames(string[] paths)
    {
        if (paths.Length != 0)
        {
            FinishFileSelect(paths[0]);
        }
    }

    private void FinishFileSelect(string filePath)
    {
        // A null or empty path ends the flow without any message.
        if(filePath == null || filePath == "")
        {
            return;
        }
        byte[] fileData = System.IO.File.ReadAllBytes(filePath);
        // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded image.
        Texture2D capture = new Texture2D(2, 2);
        try
        {
            capture.LoadImage(fileData);
        }
        catch (System.Exception e)
        {
            // Errors are wrapped in a NetworkResponse so the same global error toaster used for
            // network failures can show them.
            NetworkResponse errorMessage = new NetworkResponse();
            errorMessage.error = e.Message;
            errorMessage.textData = e.Message;
            ToasterFactory.Instance().GlobalErrorToaster(errorMessage);
            return;
        }
        // The original file is uploaded, not the decoded texture; the returned URL only becomes
        // the thumbnail in memory, which is why the toaster asks for a save or publish.
        NetworkManager.Instance()._assetCRUD.UploadImage(filePath, (string url) => {
            sceneManager.currentThumbnail = url;
            ToasterFactory.Instance().GlobalToaster("Thumbnail successfully updated, Publish or Save the creation to keep these changes.", ToasterFactory.AlertLevel.success);
        }, ToasterFactory.Instance().GlobalErrorToaster);
    }

    private void OpenSettingsModal()
    {
        settingsModal.gameObject.SetActive(true);
    }

    /// <summary>
    /// Writes a PNG of the current view, then switches off the active camera, uploads the image and
    /// opens the share modal, handing it the function that turns that camera back on.
    /// </summary>
    private async void TakeScreenshot()
    {
        if(capturing)
        {
            return;
        }
        capturing = true;
        //temporairly removING statue for capture, place it back after capture.
        GameObject heldStatue = sceneManager.objectPlacer.statue;
        // Example: a title of Castle/Night. splits on the invalid character into Castle and
        // Night., is joined as Castle_Night. and loses the trailing dot, giving Castle_Night
        // followed by a _yyyy-MM-dd_HH-mm-ss timestamp and .png.
        char[] stringSplit = System.IO.Path.GetInvalidFileNameChars();
        string formattedTitle = string.Join("_", SceneManager.LoadedScene.sceneDto.title.Split(stringSplit, System.StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
        string filePath = System.Environment.GetFolderPath (System.Environment.SpecialFolder.MyDocuments) + "/MeltaFenToysDigital/Screenshots/"+formattedTitle + System.DateTime.Now.ToString("_yyyy-MM-dd_HH-mm-ss") + ".png";
        // The folder is created on first use so that WriteAllBytes in CamCapture has a folder to
        // write into.
        if (!System.IO.Directory.Exists(System.Environment.GetFolderPath (System.Environment.SpecialFolder.MyDocuments) + "/MeltaFenToysDigital/Screenshots/"))
        {
            System.IO.Directory.CreateDirectory(System.Environment.GetFolderPath (System.Environment.SpecialFolder.MyDocuments) + "/MeltaFenToysDigital/Screenshots/");
        }
        // The held statue and the toolbar UI are removed only around the synchronous CamCapture
        // call, so neither appears in the image, and both are restored right after it.
        sceneManager.holdItem(null);
        ui.HideUI(true);
        CamCapture(filePath);
        ui.HideUI(false);
        sceneManager.holdItem(heldStatue);

        Action closeFuction;
        // The close function given to the share modal re-enables whichever camera is switched off
        // here; disabling the editor camera is awaited, disabling the player camera is not.
        if (!PlayerCameraHandler.instance.isActive)
        {
            closeFuction = EditorCameraHandler.instance.EnableEditorCamera;
            await EditorCameraHandler.instance.DisableEditorCamera();
            capturing = false;
        }
        else
        {
            closeFuction = PlayerCameraHandler.instance.EnablePlayerCamera;
            PlayerCameraHandler.instance.DisablePlayerCamera();
            capturing = false;
        }

        // The file is read back from disk and decoded so the share modal gets a texture preview;
        // if decoding fails, an error is shown and the upload is skipped.
        byte[] fileData = System.IO.File.ReadAllBytes(filePath);
        Texture2D capture = new Texture2D(2, 2);
        try
        {
            capture.LoadImage(fileData);
        }
        catch (System.Exception e)
        {
            NetworkResponse errorMessage = new NetworkResponse();
            errorMessage.error = e.Message;
            errorMessage.textData = e.Message;
            ToasterFactory.Instance().GlobalErrorToaster(errorMessage);
            return;
        }
        NetworkManager.Instance()._assetCRUD.UploadImage(filePath, (string url) => {
            shareModal.Configure(capture, "", url, closeFuction);
        }, ToasterFactory.Instance().GlobalErrorToaster);
        
        // The modal opens at once, before the upload callback has configured it with the texture
        // and URL.
        shareModal.gameObject.SetActive(true);
    }

    /// <summary>
    /// Renders Camera.main once into a temporary 4x antialiased ARGB32 render texture at the
    /// camera's pixel size with a 24-bit depth buffer, reads it into a linear texture and writes
    /// that as PNG to path.
    /// </summary>
    private void CamCapture(string path)
    {
        Camera camera = Camera.main;
        int targetDisplay = camera.targetDisplay;
        RenderTexture rendered = camera.targetTexture;
        RenderTexture renderTexture = new RenderTexture(camera.pixelWidth, camera.pixelHeight, 24, RenderTextureFormat.ARGB32);
        renderTexture.antiAliasing = 4;
        camera.targetTexture = renderTexture;
        // ReadPixels reads from RenderTexture.active, so the temporary texture must be made active
        // before the read.
        RenderTexture.active = renderTexture;
        camera.Render();
        Texture2D Image = new Texture2D(camera.pixelWidth, camera.pixelHeight, TextureFormat.ARGB32, false, true);
        Image.ReadPixels(new Rect(0, 0, Image.width, Image.height), 0, 0);
        Image.Apply();
        RenderTexture.active = null;
        byte[] bytes = Image.EncodeToPNG();
        System.IO.File.WriteAllBytes(path, bytes);
        Destroy(Image);
        Debug.Log("Took Photo");
        // The camera's own target texture and display are put back, and it renders once more so
        // the visible view is current again.
        camera.targetTexture = rendered;
        renderTexture.Release();
        camera.targetDisplay = targetDisplay;
        camera.Render();
    }

    /// <summary>
    /// Resets whichever camera is in use; only the player camera reset is awaited.
    /// </summary>
    public async void ResetCamera()
    {
        if(PlayerCameraHandler.instance.isActive)
        {
            await PlayerCameraHandler.instance.resetPlayerCamera();
        }
        else
        {
            EditorCameraHandler.instance.resetEditorCamera();
        }
    }

    /// <summary>
    /// Handles the editor's ToolChanged event. While tool switching is off, any change is reverted
    /// to the last accepted tool; otherwise the new tool becomes the accepted one and the toolbar
    /// highlights it.
    /// </summary>
    private void UpdateToolUI()
    {
        if (!toolSwitchingEnabled)
        {
            m_editor.Tools.Current = activeTool;
            return;
        }
        ui.UpdateSelectedTool(m_editor.Tools.Current);
        activeTool = m_editor.Tools.Current;
    }

    /// <summary>
    /// Tools show as enabled only when the flag is set, the scene is in edit mode and the editor
    /// camera is active; for example, a true flag in first-person mode still leaves them disabled.
    /// </summary>
    private void updateToolsEnabled(bool value)
    {
        ui.updateToolsEnabled(value && sceneManager.editMode && EditorCameraHandler.instance.isActive);
    }

    private void OpenSceneDetailsModal()
    {
        sceneManager.OpenDetailsModal();
    }

    private void PublishScene()
    {
        sceneManager.SaveScene(true);
    }

    /// <summary>
    /// Asks whether to publish as well: confirming saves and publishes, declining saves only.
    /// </summary>
    private void SaveScene()
    {
        ToasterFactory.Instance().GlobalConfirm(
            "Saving Creation Changes",
            "Would you also like to publish this creation?",
            () => sceneManager.SaveScene(true),
            () => sceneManager.SaveScene(false)
        );
    }

    public void UpdateCameraModeUI()
    {
        // The placer runs only while a statue is held and the placement key is down; this is
        // re-checked on each key change and on each cursor update from the editor.
        sceneManager.objectPlacer.enabled = sceneManager.objectPlacer.statue != null && keyheld;
    }

    public void OnCursorToggle()
    {
        // In first-person mode the held item is kept.
        if (PlayerCameraHandler.instance.isActive) return;
        sceneManager.clearHeldItem();
    }

    /// <summary>
    /// Switches to the player camera. The switch is refused while the environment loads or when
    /// none is chosen, and in those cases the fly-mode toggle is set back on so the toolbar still
    /// shows the editor view.
    /// </summary>
    public async void FirstPersonMode()
    {
        if (SceneManager.sceneLoading)
        {
            ToasterFactory.Instance().GlobalToaster("Please wait for the environment to finish loading.", ToasterFactory.AlertLevel.warn);
            ui.SetFlyModeActive(true);
            return;
        }
        if (SceneManager.currentEnvironment == null) {
            ToasterFactory.Instance().GlobalToaster("Please select an environment.", ToasterFactory.AlertLevel.warn);
            ui.SetFlyModeActive(true);
            return;
        }
        if(EditorCameraHandler.instance.isActive)
        {
            // The editor camera is fully disabled before the player camera is enabled.
            await EditorCameraHandler.instance.DisableEditorCamera();
        }
        PlayerCameraHandler.instance.EnablePlayerCamera();
        Cursor.lockState = CursorLockMode.Locked;
        ui.SetFlyModeActive(false);
        sceneManager.placementPanelUI.gameObject.SetActive(false);
        // Re-evaluated after the switch so the tool buttons reflect the camera that is now active.
        updateToolsEnabled(toolsEnabled);
    }

    /// <summary>
    /// Switches to the editor camera. Does nothing outside edit mode; while the environment loads,
    /// it warns and clears the fly-mode toggle.
    /// </summary>
    public void EnterFlyMode()
    {
        if(!sceneManager.editMode)
        {
            return;
        }
        if (SceneManager.sceneLoading)
        {
            ToasterFactory.Instance().GlobalToaster("Please wait for the environment to finish loading.", ToasterFactory.AlertLevel.warn);
            ui.SetFlyModeActive(false);
            return;
        }
        if (PlayerCameraHandler.instance.isActive)
        {
            PlayerCameraHandler.instance.DisablePlayerCamera();
        }
        EditorCameraHandler.instance.EnableEditorCamera();
        ui.SetFlyModeActive(true);

        // The placement panel opens only once an environment is chosen; before that, the
        // environment panel is shown instead.
        if (!sceneManager.environmentSelected) {
            sceneManager.OpenEnvironmentPanel();
        } else {
            sceneManager.OpenItemPlacementPanel();
        }
        updateToolsEnabled(toolsEnabled);
    }

    public void OnPlacementHold(UnityEngine.InputSystem.InputValue context)
    {
        // Outside the editor camera the hold always reads as released, so the object placer stays
        // off.
        if (!EditorCameraHandler.instance.isActive)
        {
            keyheld = false;
            return;
        }
        keyheld = context.isPressed;
    }
    private void OnPositionToggle()
    {
        m_editor.Tools.Current = RuntimeTool.Move;
    }
    private void OnRotationToggle()
    {
        m_editor.Tools.Current = RuntimeTool.Rotate;
    }
    private void OnScaleToogle()
    {
        m_editor.Tools.Current = RuntimeTool.Scale;
    }

    /// <summary>
    /// Forwards edit mode to the toolbar together with the current toolsEnabled value.
    /// </summary>
    internal void isEditMode(bool editMode)
    {
        ui.setEditEnabled(editMode, toolsEnabled);
    }

    /// <summary>
    /// Forwards the grab to the object placer without checking the pressed state.
    /// </summary>
    public void OnGrab(UnityEngine.InputSystem.InputValue context)
    {
        sceneManager.objectPlacer.OnGrab();
    }
}
