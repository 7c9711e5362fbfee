/*
 * Builds a settings panel that loads saved values from PlayerPrefs into slider and toggle
 * controls, then writes each change back to PlayerPrefs and applies it to live scene objects.
 * OnEnable waits for each SliderWithButtons component on the same GameObject to finish its own
 * setup, matches it by its Handle string, seeds it with the stored value or a literal default, and
 * binds a per-setting handler to its valueUpdate. Toggles, the quality dropdown and the buttons
 * are found by element name in the UIDocument tree and wired to their handlers. Each slider
 * handler saves the value first and then looks up its target (PlayerMovement,
 * RuntimeSceneComponent or the main camera's CharacterController), skipping the live update when
 * no target is found.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Battlehub.RTHandles;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public class SettingsModal : ModalUI
{
    private Toggle debugMode;
    private DropdownField qualitySetting;
    private Toggle fpsTracker;
    private Toggle DecompressFiles;
    private Toggle LocalFileLoad;
    private Toggle motionBlur;
    private Button resetAll;

    /// <summary>
    /// Slider references are filled in OnEnable by matching Handle strings; a slider whose Handle
    /// matches no case is never assigned, and a field whose case never matches stays null.
    /// </summary>
    private SliderWithButtons horizontalSlider;
    private SliderWithButtons verticalSlider;
    private SliderWithButtons gravity;
    private SliderWithButtons terminalVelocity;
    private SliderWithButtons cayoteThreshold;
    private SliderWithButtons jumpStrength;
    private SliderWithButtons maxJumps;
    private SliderWithButtons maxSlope;
    private SliderWithButtons walkSpeed;
    private SliderWithButtons stepHeight;
    private SliderWithButtons playerHeight;
    private SliderWithButtons playerWidth;
    private SliderWithButtons flightHorizontalSlider;
    private SliderWithButtons flightVerticalSlider;
    private SliderWithButtons flightSpeed;
    private SliderWithButtons cameraRadius;
    public Battlehub.RTCommon.IRTE m_editor;
    /// <summary>
    /// Set from outside this class; ChangeQualitySetting calls it once per loaded scene, so it must
    /// be assigned before the quality dropdown changes.
    /// </summary>
    public QualitySwitcher qualitySwitcher;
    public Button clearCache;

    /// <summary>
    /// Declared async void so Unity can call it as an ordinary lifecycle method while it awaits
    /// slider setup; once an await actually yields, OnEnable returns to its caller, and the
    /// remaining lookups and callback wiring run after the awaited yields finish.
    /// </summary>
    public async override void OnEnable()
    {
        base.OnEnable();
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        SliderWithButtons[] sliders = GetComponents<SliderWithButtons>();
        foreach (SliderWithButtons element in sliders)
        {
            // Yields repeatedly until this slider reports it is initialized; in edit mode
            // Application.isPlaying is false, so the loop ends at once and setup continues without
            // waiting.
            while (!element.initialized && Application.isPlaying)
            {
                await Task.Yield();
            }
            // Handle strings must match these cases exactly. Each case seeds the slider from its
            // PlayerPrefs key, falling back to the literal default when the key is absent, and
            // binds the handler that writes that same key.
            switch (element.Handle)
            {
                case "HorizontalSlider":
                    horizontalSlider = element;
                    horizontalSlider.SetValue(PlayerPrefs.GetFloat("horizontalSpeed", .5f));
                    horizontalSlider.valueUpdate = UpdateHorizontalSpeed;
                    break;
                case "VerticalSlider":
                    verticalSlider = element;
                    verticalSlider.SetValue(PlayerPrefs.GetFloat("verticalSpeed", .5f));
                    verticalSlider.valueUpdate = UpdateVerticalSpeed;
                    break;
                case "Gravity":
                    gravity = element;
                    gravity.SetValue(PlayerPrefs.GetFloat("gravity", 4.0f));
                    gravity.valueUpdate = UpdateGravity;
                    break;
                case "TerminalVelocity":
                    terminalVelocity = element;
                    terminalVelocity.SetValue(PlayerPrefs.GetFloat("terminalVelocity", -5.0f));
                    terminalVelocity.valueUpdate = UpdateTerminalVelocity;
                    break;
                case "CayoteThreshold":
                    cayoteThreshold = element;
                    cayoteThreshold.SetValue(PlayerPrefs.GetFloat("cayoteThreshold", -.3f));
                    cayoteThreshold.valueUpdate = UpdateCayoteThreshold;
                    break;
                case "JumpStrength":
                    jumpStrength = element;
                    jumpStrength.SetValue(PlayerPrefs.GetFloat("jumpStrength", 2.0f));
                    jumpStrength.valueUpdate = UpdateJumpStrength;
                    break;
                case "MaxJumps":
                    maxJumps = element;
                    // Read as an int to match UpdateMaxJumps, which truncates the slider's float
                    // with a cast before saving, e.g. 2.7 is stored as 2.
                    maxJumps.SetValue(PlayerPrefs.GetInt("maxJumps", 1));
                    maxJumps.valueUpdate = UpdateMaxJumps;
                    break;
                case "MaxSlopeLimit":
                    maxSlope = element;
                    maxSlope.SetValue(PlayerPrefs.GetFloat("maxSlope", .45f));
                    maxSlope.valueUpdate = UpdateMaxSlope;
                    break;
                case "WalkSpeed":
                    walkSpeed = element;
                    walkSpeed.SetValue(PlayerPrefs.GetFloat("walkSpeed", 5.0f));
                    walkSpeed.valueUpdate = UpdateWalkSpeed;
                    break;
                case "MaxStepHeight":
                    stepHeight = element;
                    stepHeight.SetValue(PlayerPrefs.GetFloat("stepHeight", 1.0f));
                    stepHeight.valueUpdate = UpdateStepHeight;
                    break;
                case "PlayerHeight":
                    playerHeight = element;
                    playerHeight.SetValue(PlayerPrefs.GetFloat("playerHeight", 1.5f));
                    playerHeight.valueUpdate = UpdatePlayerHeight;
                    break;
                case "PlayerWidth":
                    playerWidth = element;
                    playerWidth.SetValue(PlayerPrefs.GetFloat("playerWidth", .5f));
                    playerWidth.valueUpdate = UpdatePlayerWidth;
                    break;
                    // This slider's key is flightRotation, and its handler sets the runtime
                    // scene's rotation sensitivity rather than any vertical speed.
                    case "FlightRotationSlider":
                    flightVerticalSlider = element;
                    flightVerticalSlider.SetValue(PlayerPrefs.GetFloat("flightRotation", 1.0f));
                    flightVerticalSlider.valueUpdate = UpdateFlightVerticalSpeed;
                    break;
                case "CameraRadius":
                    cameraRadius = element;
                    cameraRadius.SetValue(PlayerPrefs.GetFloat("cameraRadius", .75f));
                    cameraRadius.valueUpdate = UpdateCameraRadius;
                    break;
                case "FlightSpeed":
                    flightSpeed = element;
                    flightSpeed.SetValue(PlayerPrefs.GetFloat("flightSpeed", 1.0f));
                    flightSpeed.valueUpdate = UpdateFlightSpeed;
                    break;
            }
        }

        resetAll = root.Q<Button>("SettingsModal_ResetAll");
        // Removing the handler before adding it keeps a single subscription when OnEnable runs
        // again, which happens on every enable and from ResetAllSettings.
        resetAll.clicked -= ResetAllSettings;
        resetAll.clicked += ResetAllSettings;

        qualitySetting = root.Q<DropdownField>("SettingsModal_QualityLevelSelection");
        // The index is set before the callback is registered, so syncing the dropdown to the
        // current quality level does not call ChangeQualitySetting.
        qualitySetting.index = QualitySettings.GetQualityLevel();
        qualitySetting.RegisterValueChangedCallback(ChangeQualitySetting);

        // Each toggle registers its handler before its value is assigned, so the assignment fires
        // the handler whenever the stored value differs from the toggle's current one, and the
        // setting is applied again on open.
        fpsTracker = root.Q<Toggle>("SettingsModal_FPSTrackerToggle");
        fpsTracker.RegisterValueChangedCallback(ToggleFPSTracker);
        fpsTracker.value = Configurations.instance.displayPerformanceTracker;

        motionBlur = root.Q<Toggle>("SettingsModal_MotionBlurToggle");
        motionBlur.RegisterValueChangedCallback(ToggleMotionBlur);
        motionBlur.value = PlayerPrefs.GetInt("MotionBlur", 1) == 1;

        DecompressFiles = root.Q<Toggle>("SettingsModal_DecompressFilesToggle");
        DecompressFiles.RegisterValueChangedCallback(ToggleFileCompression);
        DecompressFiles.value = Configurations.instance.decompressFiles;

        LocalFileLoad = root.Q<Toggle>("SettingsModal_LocalFilesToggle");
        LocalFileLoad.RegisterValueChangedCallback(ToggleLocalFileLoad);
        LocalFileLoad.value = Configurations.instance.localFileLoad;

        debugMode = root.Q<Toggle>("SettingsModal_DebugToggle");
        debugMode.RegisterValueChangedCallback(SetDebugMode);
        debugMode.value = PlayerPrefs.GetInt("DebugMode", 0) == 1;

        // Only non-Production network configurations force the debug toggle visible; in Production
        // its display is left as the document defines it.
        if (Configurations.instance.networkConfiguration != Configurations.NetworkConfiguration.Production)
        {
            debugMode.style.display = DisplayStyle.Flex;
        }

        // Applied directly because the value assignment above fires no change event when the value
        // is unchanged, so the DebugSetting elements would otherwise keep the document's default
        // display.
        SetDebugMode(debugMode.value);

        // Logged on every OnEnable run, including the rerun triggered by ResetAllSettings.
        NetworkManager.Instance()._analyticCRUD.SettingsViewedEvent();

        clearCache = root.Q<Button>("SettingsModal_ClearCache");
        clearCache.clicked -= clearCacheAction;
        clearCache.clicked += clearCacheAction;
    }

    private void clearCacheAction()
    {
        // Deletion runs only from this confirmation callback; the cancel action is null, so
        // dismissing the dialog does nothing.
        void confirmed()
        {
            // Targets the whole persistent data path, so everything stored there is removed, not
            // only downloaded assets.
            DeleteFolder(Application.persistentDataPath);
        }
        ToasterFactory.Instance().GlobalConfirm("Are you sure you want to delete your Asset Cache?", "You will need to redownload all required assets before viewing a scene.", confirmed, null, "Confirm", "Cancel", "");
    }

    /// <summary>
    /// Recursively empties and removes a directory, returning true only when every file, every
    /// subdirectory and the directory itself were removed, or when the path did not exist. Per-file
    /// failures are swallowed and only set the result to false; the directory is deleted only after
    /// all its contents are gone, because non-recursive Directory.Delete fails on a non-empty
    /// folder. Any other exception, such as listing failing, raises an error toast and returns
    /// false.
    /// </summary>
    private bool DeleteFolder(string path)
    {
        bool success;
        try
        {
            // Called again at every level of the recursion, so downloads are stopped before any
            // file in each folder is touched.
            NetworkManager.StopAllDownloads();
            if (!Directory.Exists(path))
            {
                return true;
            }
            success = true;
            string[] files = Directory.GetFiles(path);
            foreach(string f in files)
            {
                try
                {
                    File.Delete(f);
                } catch (Exception e)
                {
                    success = false;
                }
            }
            string[] subDir = Directory.GetDirectories(path);
            foreach(string s in subDir)
            {
                // A failed subfolder leaves its parent in place as well, since the parent then
                // still has contents.
                if (!DeleteFolder(s))
                {
                    success = false;
                }
            }
            try
            {
                // A warning toast here means the contents were removed but the folder itself could
                // not be.
                if (success) { Directory.Delete(path); }
            } catch (Exception e)
            {
                ToasterFactory.Instance().GlobalToaster(e.Message, ToasterFactory.AlertLevel.warn);
                success = false;
            }
            return success;
        } catch (Exception e)
        {
            ToasterFactory.Instance().GlobalToaster(e.Message, ToasterFactory.AlertLevel.error);
            return false;
        }

    }

    /// <summary>
    /// Deletes the listed PlayerPrefs keys and reruns OnEnable so the sliders are reseeded with
    /// their literal defaults. Keys not in this list, such as horizontalSpeed, verticalSpeed,
    /// terminalVelocity, MotionBlur and DebugMode, keep their stored values.
    /// </summary>
    private void ResetAllSettings()
    {
        string[] settings = {
            "DecompressFiles",
            "flightSpeed",
            "cameraRadius",
            "flightRotation",
            "playerWidth",
            "gravity",
            "cayoteThreshold",
            "jumpStrength",
            "maxJumps",
            "maxSlope",
            "walkSpeed",
            "stepHeight",
            "playerHeight"
        };
        foreach(string set in settings)
        {
            PlayerPrefs.DeleteKey(set);
        }
        OnEnable();
    }

    /// <summary>
    /// Not saved to PlayerPrefs; only the in-memory configuration and any panels present at this
    /// moment are updated.
    /// </summary>
    private void ToggleLocalFileLoad(ChangeEvent<bool> evt)
    {
        Configurations.instance.localFileLoad = evt.newValue;
        var menu = GameObject.FindObjectOfType<PlacementPanelUI>();
        if (menu != null)
        {
            menu.showLoadFromFile(evt.newValue);
        }
        var enviro = GameObject.FindObjectOfType<EnvironmentPickerPanel>();
        if (enviro != null)
        {
            enviro.showLoadFromFile(evt.newValue);
        }
    }

    /// <summary>
    /// The FlightSpeed slider drives RuntimeSceneComponent.MoveSensitivity, not a PlayerMovement
    /// field.
    /// </summary>
    private void UpdateFlightSpeed(float newValue)
    {
        PlayerPrefs.SetFloat("flightSpeed", newValue);
        var runTimeScene = GameObject.FindObjectOfType<RuntimeSceneComponent>();
        if (runTimeScene != null)
        {
            runTimeScene.MoveSensitivity = newValue;
        }
    }

    private void UpdateCameraRadius(float newValue)
    {
        PlayerPrefs.SetFloat("cameraRadius", newValue);
        // Unlike the player handlers, this uses the CharacterController on Camera.main, so a main
        // camera must exist or this line throws.
        var characterController = Camera.main.GetComponent<CharacterController>();
        if (characterController != null)
        {
            characterController.radius = newValue;
        }
    }

    private void UpdateFlightVerticalSpeed(float newValue)
    {
        PlayerPrefs.SetFloat("flightRotation", newValue);
        var runTimeScene = GameObject.FindObjectOfType<RuntimeSceneComponent>();
        if (runTimeScene != null)
        {
            runTimeScene.RotationSensitivity = newValue;
        }
    }

    private void UpdatePlayerWidth(float newValue)
    {
        PlayerPrefs.SetFloat("playerWidth", newValue);
        // With no PlayerMovement in the scene, the value is only saved.
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            // Requires the PlayerMovement object to carry a CharacterController; width maps to its
            // radius, the same property UpdateCameraRadius sets on the camera's controller.
            player.GetComponent<CharacterController>().radius = newValue;
        }
    }

    private void UpdatePlayerHeight(float newValue)
    {
        PlayerPrefs.SetFloat("playerHeight", newValue);
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            player.GetComponent<CharacterController>().height = newValue;
        }
    }

    private void UpdateStepHeight(float newValue)
    {
        PlayerPrefs.SetFloat("stepHeight", newValue);
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            player.GetComponent<CharacterController>().stepOffset = newValue;
        }
    }

    private void UpdateWalkSpeed(float newValue)
    {
        PlayerPrefs.SetFloat("walkSpeed", newValue);
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            player.moveSpeed = newValue;
        }
    }

    private void UpdateMaxSlope(float newValue)
    {
        PlayerPrefs.SetFloat("maxSlope", newValue);
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            // The slider value is scaled by 100 into degrees for slopeLimit, e.g. the default 0.45
            // gives 45; the preference keeps the unscaled value.
            player.GetComponent<CharacterController>().slopeLimit = newValue * 100;
        }
    }

    private void UpdateMaxJumps(float newValue)
    {
        // The cast truncates toward zero, so the saved and applied jump counts always agree.
        PlayerPrefs.SetInt("maxJumps", (int) newValue);
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            player.maxJumps = (int)newValue;
        }
    }

    private void UpdateJumpStrength(float newValue)
    {
        PlayerPrefs.SetFloat("jumpStrength", newValue);
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            player.jumpForce = newValue;
        }
    }

    private void UpdateCayoteThreshold(float newValue)
    {
        PlayerPrefs.SetFloat("cayoteThreshold", newValue);
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            player.cayoteThreshold = newValue;
        }
    }

    private void UpdateTerminalVelocity(float newValue)
    {
        PlayerPrefs.SetFloat("terminalVelocity", newValue);
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            player.terminalVelocity = newValue;
        }
    }

    private void UpdateGravity(float newValue)
    {
        PlayerPrefs.SetFloat("gravity", newValue);
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            player.gravity = newValue;
        }
    }

    /// <summary>
    /// Adapts the toggle's change event to the bool overload, which OnEnable also calls directly.
    /// </summary>
    private void SetDebugMode(ChangeEvent<bool> evt)
    {
        SetDebugMode(evt.newValue);
    }

    private void SetDebugMode(bool debug)
    {
        // Adds DebugSetting to the toggle itself only while debug is on, so the query below shows
        // it along with the rest; when off, the class is removed so hiding the debug elements does
        // not hide the toggle.
        debugMode.EnableInClassList("DebugSetting", debug);
        // Queries by class name across the whole document and shows or hides every match.
        GetComponent<UIDocument>().rootVisualElement.Query(null, "DebugSetting").ForEach(elem => elem.style.display = debug ? DisplayStyle.Flex : DisplayStyle.None);
    }

    private void UpdateHorizontalSpeed(float evt)
    {
        PlayerPrefs.SetFloat("horizontalSpeed", evt);
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            player.horizontalSpeed = evt;
        }
    }

    private void UpdateVerticalSpeed(float evt)
    {
        PlayerPrefs.SetFloat("verticalSpeed", evt);
        var player = GameObject.FindObjectOfType<PlayerMovement>();
        if (player != null)
        {
            player.verticalSpeed = evt;
        }
    }

    public override void OnDisable()
    {
        base.OnDisable();
        // Pairs with the registration in OnEnable, so re-enabling the panel does not add a second
        // quality handler.
        qualitySetting.UnregisterValueChangedCallback(ChangeQualitySetting);
    }

    private void ChangeQualitySetting(ChangeEvent<string> evt)
    {
        // Uses the dropdown's index rather than evt.newValue, so the dropdown choices must be
        // ordered like the project's quality levels.
        QualitySettings.SetQualityLevel(qualitySetting.index);

        foreach (Scene sc in UnityEngine.SceneManagement.SceneManager.GetAllScenes())
        {
            qualitySwitcher.ChangeSceneQuality(sc, qualitySetting.index);
        }
    }

    private void ToggleMotionBlur(ChangeEvent<bool> evt)
    {
        // Stored as 1 or 0; OnEnable reads it with default 1, so motion blur is on until turned
        // off.
        PlayerPrefs.SetInt("MotionBlur", evt.newValue ? 1 : 0);
        QualitySwitcher.SetMotionBlur(evt.newValue);
    }

    private void ToggleFPSTracker(ChangeEvent<bool> evt)
    {
        // Not saved; it lasts only as long as the configuration instance.
        Configurations.instance.displayPerformanceTracker = evt.newValue;
    }

    private void ToggleFileCompression(ChangeEvent<bool> evt)
    {
        // This key is one of those ResetAllSettings clears, while the toggle itself is seeded from
        // Configurations rather than from the key.
        PlayerPrefs.SetInt("DecompressFiles", evt.newValue ? 1 : 0);
        Configurations.instance.decompressFiles = evt.newValue;
    }
}
