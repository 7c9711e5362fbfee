/*
 * Runs a page that opens a saved or new creation, loads its environment and placed items, lets the
 * owner place and edit items, and saves the result. Loading runs ConfigureAsync, then
 * StartLoadingScene, preloadAssets, LoadSceneEnvironment and LoadSceneAssets, and ends in
 * FinishLoadingAsync, which unlocks the UI and opens the environment picker or the placement
 * panel. Progress is tracked through the shared LoadingSplashManager.ItemsLoading counter, which
 * each stage raises before starting work and lowers from callbacks, with polling loops waiting for
 * it to reach zero. The static flags sceneLoading and closing, plus LoadedScene,
 * currentEnvironment and sceneInstance, are shared across these async steps and are read by the
 * error callbacks. Saving and change checks rebuild newDto from the live scene objects through
 * AggrigateDtoChanges.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.RTHandles;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;
using Cursor = UnityEngine.Cursor;

public class SceneManager : TrackedPage
{
    /// <summary>
    /// Lazily looks up the component in the loaded scenes and caches it in _instance; static
    /// helpers such as UpdateHeldObjectColor reach the page through this.
    /// </summary>
    internal static SceneManager instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindAnyObjectByType<SceneManager>();
            }

            return _instance;
        }
    }

    public PlacementPanelUI placementPanelUI;
    public EnvironmentPickerPanel environmentPicker;
    public SceneDetailsModal sceneDetailsModal;

    /// <summary>
    /// Static, so it outlives this component; ConfigureAsync replaces it on each open and SaveScene
    /// replaces it with the server's result.
    /// </summary>
    public static SceneDetailsDto LoadedScene = null;
    //Not a real DTO in the data sense
    public SceneDetailsDto newDto = null;

    public SceneObjectManager sceneObjectManager;
    public static EnvironmentDto currentEnvironment;
    public TargetMove objectPlacer;
    public ToolbarFunctions toolbarFunctions;
    public UIManager uIManager;
    public MouseTargeting mouseTargeting;
    public string currentThumbnail;
    private string currentTitle = null;
    private string currentDescription = null;
    public CollectibleHoverUI hoverCard;
    private SceneMetaData currentMetaData;
    public LoadingSplashManager loadingSplashManager;


    private IRTE m_editor;

    public bool editMode = false;
    
    /// <summary>
    /// Set while a load is in progress; CloseScene leaves the UI locked when it is set, and
    /// LoadEnvironment and ConfigureAsync use it to reject or redirect a second load.
    /// </summary>
    public static bool sceneLoading = false;
    private bool scenePaused = true;
    internal bool enableHoverCard = true;
    public NavBarUI navBar;
    public bool environmentSelected = false;
    /// <summary>
    /// True for the span of CloseScene; the load error callbacks and FinishLoadingAsync return
    /// early while it is set.
    /// </summary>
    public static bool closing = false;
    /// <summary>
    /// Handshake between the two loadAsset overloads: set before each copy is requested and cleared
    /// by that copy's callback.
    /// </summary>
    private bool busy;

    internal static SceneManager _instance;

    /// <summary>
    /// Passed to every environment and item load; StartLoadingScene replaces it with a fresh value
    /// for each new load.
    /// </summary>
    internal static Guid sceneInstance;


    public override void OnEnable()
    {
        base.OnEnable();
        // The hover card is shown or closed from the mouse targeting updates registered here and
        // removed in OnDisable.
        mouseTargeting.RegisterToTargetingUpdate(DisplayHoverMenu, CloseHoverCard);
        EditorCameraHandler.instance.EnableSecondaryInputSystem(false);
        EditorCameraHandler.instance.DisableEditorCamera();
        hoverCard.deleteClicked += () => RemoveItem(hoverCard.openId);
        hoverCard.resetClicked += () =>
            sceneObjectManager.resetSceneAsset(hoverCard.openId, LoadedScene);
        // The hover card is on unless the saved preference has been set to something other than 1.
        enableHoverCard = PlayerPrefs.GetInt("HoverCardEnabled", 1) == 1;
        m_editor = IOC.Resolve<IRTE>();
        navBar.confirmBeforeMoving = true;
        ToasterFactory.SwitchToastBoxes();
    }

    public void OnDisable()
    {
        mouseTargeting.UnregisterFromTargtingUpdate(DisplayHoverMenu, CloseHoverCard);
        // The splash is shown while the scene is torn down and hidden again afterwards. CloseScene
        // runs synchronously only up to its first await, so the rest of the teardown finishes
        // after this method returns.
        loadingSplashManager.gameObject.SetActive(true);
        environmentPicker.gameObject.SetActive(false);
        placementPanelUI.gameObject.SetActive(false);
        CloseScene();
        loadingSplashManager.gameObject.SetActive(false);
        navBar.confirmBeforeMoving = false;
        Cursor.lockState = CursorLockMode.None;


        // Dropped to zero so counts left by unfinished loads do not hold up the polling loops of
        // the next load.
        LoadingSplashManager.ItemsLoading = 0;
    }

    internal void lockNavButtons(bool locked)
    {
        // Sets shared flags and asks for a refresh rather than changing the buttons directly.
        NavHistoryManager.lockNavButtons = locked;
        NavHistoryManager.refreshNavButtons = true;
    }

    internal async void LoadEnvironment(EnvironmentDto envData)
    {
        // Ignores the request while another load runs or when this environment is already current;
        // the reference comparison means an equal but different object still reloads.
        if (sceneLoading || currentEnvironment == envData) return;
        await lockUI(true, hideToolbar: false);
        sceneLoading = true;
        // An existing environment is torn down before the new bundle is loaded.
        if (currentEnvironment != null)
        {
            CloseScene();
            currentEnvironment = null;
        }

        NetworkManager.Instance()._assetCRUD.LoadUnitySceneFromUrlBundle(envData,
            sceneInstance,
            () =>
            {
                sceneLoading = false;
                
                currentEnvironment = envData;
                environmentPicker.recalculateListView();
                environmentPicker.continueButton.SetEnabled(true);
                
                // When the player camera was active, first-person mode is entered again in the new
                // environment.
                if (PlayerCameraHandler.instance.isActive)
                    toolbarFunctions.FirstPersonMode();

                environmentPicker.recalculateListView();
                lockUI(false, hideToolbar: false);


            },
            response =>
            {
                ToasterFactory.Instance().GlobalErrorToaster(response);
                sceneLoading = false;
                // On failure the UI is unlocked with the toolbar hidden again, and
                // currentEnvironment stays null because it was already cleared.
                lockUI(false);
            }
        );
    }

    internal void RemoveItem(Guid itemId)
    {
        CloseHoverCard(true);
        sceneObjectManager.RemoveItem(itemId);
    }

    /// <summary>
    /// lockUI only awaits when unlocking, so the awaited call below finishes synchronously and the
    /// caller sees sceneLoading and the new sceneInstance as soon as this returns.
    /// </summary>
    public async void StartLoadingScene(bool hideToolbar = true)
    {
        await lockUI(true);


        sceneLoading = true;
        sceneInstance = Guid.NewGuid();
    }


    public async void CloseScene()
    {
        closing = true;
        // Not awaited; with locking true the call finishes synchronously, so the UI is locked
        // before the cameras are cleaned.
        lockUI(true, hideToolbar: false);

        CameraSwitcher.instance.cleanCameras();
        EditorCameraHandler.instance?.disableCameraControls();

        // A short yield after the camera clean-up and before the scene objects are cleared.
        await Task.Delay(15);

        ClearSceneObjects();
        Debug.Log("SceneClosed");
        currentEnvironment = null;

        Scene currentScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
        // The "Menus" scene becomes active before the previous one is unloaded; an active "Menus"
        // scene is never unloaded.
        UnityEngine.SceneManagement.SceneManager.SetActiveScene(UnityEngine.SceneManagement.SceneManager.GetSceneByName("Menus"));

        if (currentScene.name != "Menus")
        {
            UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(currentScene);
        }

        EditorCameraHandler.instance?.EnableSecondaryInputSystem(false);
        EditorCameraHandler.instance?.enableCameraControls();

        // If a new load began while closing, the UI stays locked for it and that load unlocks it.
        if (!sceneLoading)
            await lockUI(false);
        closing = false;
    }

    internal void PlaceLoadedItem(GameObject item, CollectibleDto itemData, GameObject placeholderInstance, int index = 0)
    {
        // The new placement is registered and immediately picked up so the user can position it.
        Guid newItemId = sceneObjectManager.PlaceLoadedItem(item, itemData, placeholderInstance);
        HoldItem(newItemId);
    }

    public async void ConfigureAsync(SceneDetailsDto newSceneDto)
    {
        // A repeated request for the scene that is already loading only brings the splash back.
        if (sceneLoading && LoadedScene != null && LoadedScene == newSceneDto)
        {
            loadingSplashManager.OpenLoadingSplash();
            return;
        }

        StartLoadingScene();

        // A scene with no creator yet is a new one of the current user; GenerateVitalFields sets it.
        editMode = newSceneDto != null && (newSceneDto.sceneDto?.creator == null || newSceneDto.sceneDto.creator.id == NetworkManager.Instance().currentUser.id);

        if (newSceneDto == null && !editMode)
        {
            ToasterFactory.Instance().GlobalToaster("Could Not Find Scene", ToasterFactory.AlertLevel.error);
            return;
        }

        // A previous scene's panels and objects are cleared before the new dto replaces it.
        if (LoadedScene != null)
        {
            environmentPicker.gameObject.SetActive(false);
            placementPanelUI.gameObject.SetActive(false);
            ClearSceneObjects();
        }


        LoadedScene = newSceneDto;

        if (editMode)
        {
            GenerateVitalFields();
        }


        // These working copies are what AggrigateDtoChanges writes into newDto and what the
        // details modal updates.
        currentTitle = LoadedScene.sceneDto.title;
        currentThumbnail = LoadedScene.sceneDto.thumbnailUrlS3;
        currentMetaData = LoadedScene.metaData;
        currentDescription = LoadedScene.sceneDto.description;


        currentEnvironment = LoadedScene.collectiblesList
            .Find((SceneAssetDto item) => { return item.type == "Environment"; })?.environmentDto;

        // A scene id means the scene has been saved before; new scenes start without one and so go
        // to the environment picker when FinishLoadingAsync ends.
        environmentSelected = LoadedScene.sceneDto.id != null;
        if (!environmentSelected && currentEnvironment == null)
        {
            //Its likely an empty scene, or one that hasnt been saved;
            if (!editMode)
                ToasterFactory.Instance().GlobalToaster("Creation may be incomplete.",
                    ToasterFactory.AlertLevel.warn);

            ClearSceneObjects();
            // Nothing to load, so the load finishes through the unload callback rather than
            // through LoadSceneEnvironment.
            NetworkManager.Instance()._assetCRUD.UnloadSceneAsync(FinishLoadingAsync);
            return;
        }

        await preloadAssets();

        // Waits, polling once a second, until every preload started above has lowered the counter;
        // stopping play mode breaks the loop.
        while (LoadingSplashManager.ItemsLoading > 0 && Application.isPlaying)
        {
            await Task.Delay(1000);
        }

        lockNavButtons(true);
        LoadSceneEnvironment();
    }

    /// <summary>
    /// Starts one preload per listed asset, 50 ms apart; the downloads themselves are not awaited,
    /// only counted through ItemsLoading.
    /// </summary>
    public async Task preloadAssets()
    {
        foreach (var asset in LoadedScene.collectiblesList)
        {
            if (asset == null) continue;
            // Entries of type "Environment" use the environment bundle; every other entry is
            // treated as a collectible.
            if (asset.type == "Environment") preloadAsset(asset.environmentDto);
            else preloadAsset(asset.collectibleDto);
            await Task.Delay(50);
        }
    }

    private void ClearSceneObjects()
    {
        hoverCard.openItem = null;
        hoverCard.openId = Guid.Empty;

        sceneObjectManager.ClearSceneObjects();

        // Clears Unity's asset bundle cache and unloads assets no longer referenced, after the
        // scene objects are released.
        Caching.ClearCache();
        Resources.UnloadUnusedAssets();
    }

    private async void LoadSceneEnvironment()
    {
        // Takes the first "Environment" entry of the loaded scene; without one the scene is closed
        // and the home page opened.
        var env = LoadedScene?.collectiblesList
            ?.Find((SceneAssetDto a) => a.type.Equals("Environment"))?.environmentDto;
        
        if (env == null)
        {
            ToasterFactory.Instance().GlobalToaster("Could not find environment to load", ToasterFactory.AlertLevel.error);
            CloseScene();
            uIManager.openHomePage();
            return;
        }


        NetworkManager.Instance()._assetCRUD.LoadUnitySceneFromUrlBundle(env, sceneInstance,
            () =>
            {
                currentEnvironment = env;
                if (environmentPicker.isActiveAndEnabled && environmentPicker.continueButton != null)
                    environmentPicker.continueButton.SetEnabled(currentEnvironment == env);
                // Items are loaded only once the environment bundle has been loaded.
                LoadSceneAssets();
            },
            ToasterFactory.Instance().GlobalErrorToaster);
    }

    /// <summary>
    /// Loads each placed copy of the asset in turn: for each metaData index it sets busy, starts
    /// the load, and yields frames until that copy's callback clears busy. For example, three
    /// metaData entries give three sequential requests with indexes 0, 1 and 2.
    /// </summary>
    async Task loadAsset(SceneAssetDto collectible)
    {
        if (collectible.type == "Environment") return;

        for(int index = 0; index < collectible.metaData.Count; index++) {
            busy = true;
            loadAsset(collectible, index);
            while(busy && Application.isPlaying) {
                await Task.Yield();
            }
        }
    }
    
    private void loadAsset(SceneAssetDto collectible, int index)
    {
        if (collectible.type == "Environment") return;

        // A copy already registered under the same dto and index is skipped, and its count is
        // handed back.
        if (sceneObjectManager.GetIdByDto(collectible.collectibleDto, index) != Guid.Empty)
        {
            LoadingSplashManager.ItemsLoading--;
            busy = false;
            return; //Dont double-load items
        }

        // On success the copy is registered under its dto and index and given the position data
        // stored at that index.
        NetworkManager.Instance()._assetCRUD.OpenItemForEditAsync(collectible, editMode, sceneInstance, item =>
            {
                if (item != null)
                {
                    var id = sceneObjectManager.AddItemToScene(item, collectible.collectibleDto, index);
                    sceneObjectManager.UpdateItem(id, collectible.metaData[index]);
                }
                LoadingSplashManager.ItemsLoading--;
                busy = false;
            },
            resp =>
            {
                //Ignore if closing
                if (closing || !gameObject.activeSelf)
                    return;

                ToasterFactory.Instance().GlobalToaster("Failed to load scene: " + resp.error, ToasterFactory.AlertLevel.error);
                CloseScene();
                uIManager.openHomePage();
                busy = false;
            });
    }

    public void preloadAsset(EnvironmentDto dto)
    {
        //If its already loaded we dont need to reload it
        if (AssetCRUD.fileExists(dto.getAssetBundle()))
            return;
        LoadingSplashManager.ItemsLoading++;
        var asset = dto.getAssetBundle();
        // A bundle for another platform cannot open the scene at all, so the scene is closed and
        // the home page opened.
        if (asset.platform != Configurations.platform)
        {
            ToasterFactory.Instance().GlobalToaster(dto.title + " is not available for this platform",
                ToasterFactory.AlertLevel.error);
            CloseScene();
            uIManager.openHomePage();
            return;
        }
        
        // The first callback handles errors, and the callback passed after the progress callback
        // lowers the counter raised above.
        NetworkManager.Instance()._assetCRUD.PreloadAssetBundle(asset,
            resp =>
            {
                //Ignore if closing
                if (closing || !gameObject.activeSelf)
                    return;
                ToasterFactory.Instance().GlobalToaster("Failed to load creation: " + resp.error, ToasterFactory.AlertLevel.error);
                CloseScene();
                uIManager.openHomePage();
            }, (percent, label) => { }, () => { LoadingSplashManager.ItemsLoading--; }, () => { });
    }

    public void preloadAsset(CollectibleDto dto)
    {
        //If its already loaded we dont need to reload it
        if (AssetCRUD.fileExists(dto.getAssetBundle()))
            return;
        LoadingSplashManager.ItemsLoading++;
        var asset = dto.getAssetBundle();
        // A collectible for another platform is only warned about and dropped; its count is given
        // back at once and the scene still loads.
        if (asset.platform != Configurations.platform)
        {
            ToasterFactory.Instance().GlobalToaster(dto.title + " is not available for this platform and will not be displayed",
                ToasterFactory.AlertLevel.warn);
            LoadingSplashManager.ItemsLoading--;
            return;
        }

        NetworkManager.Instance()._assetCRUD.PreloadAssetBundle(asset,
            resp =>
            {
                //Ignore if closing
                if (closing || !gameObject.activeSelf)
                    return;
                ToasterFactory.Instance().GlobalToaster("Failed to load creation: " + resp.error, ToasterFactory.AlertLevel.error);
                CloseScene();
                uIManager.openHomePage();
            }, (percent, label) => { }, () => { LoadingSplashManager.ItemsLoading--; }, () => { });
    }


    /// <summary>
    /// Adds the metaData count of every asset to ItemsLoading before loading it, one for each
    /// placed copy. loadAsset lowers the counter once for each copy it opens or skips, so the final wait
    /// ends once every copy has reported back.
    /// </summary>
    private async void LoadSceneAssets()
    {
        foreach (var asset in LoadedScene.collectiblesList)
        {
            LoadingSplashManager.ItemsLoading+= asset.metaData.Count;
            await loadAsset(asset);
        }

        // Polls once a second until every counted copy has reported back, then ends the load.
        while (LoadingSplashManager.ItemsLoading > 0)
        {
            await Task.Delay(1000);
        }
        FinishLoadingAsync();
    }


    internal bool HasChanges()
    {
        // Scenes that could not be saved never report changes.
        if (!CanSaveScene()) return false;
        AggrigateDtoChanges();
        // newDto is rebuilt just before the comparison, so the result reflects the current scene
        // objects and working fields.
        return !LoadedScene.Equals(newDto);
    }

    /// <summary>
    /// Fills in only missing parts of a new or partial scene: a dto, a scene, the current user as
    /// creator and the title "New Creation".
    /// </summary>
    private void GenerateVitalFields()
    {
        if (LoadedScene == null)
        {
            LoadedScene = new SceneDetailsDto();
        }

        if (LoadedScene.sceneDto == null)
        {
            LoadedScene.sceneDto = new SceneDto();
        }

        if (LoadedScene.sceneDto.creator == null)
        {
            LoadedScene.sceneDto.creator = NetworkManager.Instance().currentUser;
        }

        if (LoadedScene.sceneDto.title == null)
        {
            LoadedScene.sceneDto.title = "New Creation";
        }
    }


    public async void FinishLoadingAsync()
    {
        //Ignore if closing
        if (closing || !gameObject.activeSelf)
            return;

        // After a one-second wait, the page is checked again in case it was left during the delay.
        await Task.Delay(1000);


        //if theres a nav back event, deactivate the GameObject
        if (!this.gameObject.activeSelf)
        {
            CloseScene();
            await lockUI(false);
            return;
        }

        // The toolbar is switched to edit or view mode before the mode-specific setup below.
        toolbarFunctions.isEditMode(editMode);

        //View scene load finished
        if (!editMode)
        {
            sceneLoading = false;
            toolbarFunctions.FirstPersonMode();
            await lockUI(false);
            return;
        }

        //Edit scene load finished
        sceneLoading = false;

        // Edit mode opens the environment picker when there is no environment or the scene has
        // never been saved, and otherwise the placement panel; the panel opens after the UI is
        // unlocked.
        if (currentEnvironment == null || !environmentSelected)
            await lockUI(false, () => OpenEnvironmentPanel());
        else
            await lockUI(false, () => OpenItemPlacementPanel());
        toolbarFunctions.EnterFlyMode();
    }

    /// <summary>
    /// Unlocking waits 500 ms first, locking takes effect at once. Nav buttons, splash and the
    /// blocker (found even when inactive) follow the locking flag; the toolbar is hidden only when
    /// locking with hideToolbar set. customStep runs last, after the UI state is applied.
    /// </summary>
    async Task lockUI(bool locking, System.Action customStep = null, bool hideToolbar = true)
    {
        if (!locking) await System.Threading.Tasks.Task.Delay(500);
        lockNavButtons(locking);
        loadingSplashManager.gameObject.SetActive(locking);
        FindObjectOfType<blockerScript>(true).gameObject.SetActive(locking);
        loadingSplashManager.gameObject.SetActive(locking);
        toolbarFunctions.ui.root.style.display = locking && hideToolbar ? DisplayStyle.None : DisplayStyle.Flex;
        customStep?.Invoke();
    }

    internal void OpenDetailsModal()
    {
        // The details modal needs an environment, because AggrigateDtoChanges reads it for the
        // thumbnail fallback.
        if (currentEnvironment == null)
        {
            ToasterFactory.Instance().GlobalToaster("Please select an environment before editing scene properties.",
                ToasterFactory.AlertLevel.warn);
            return;
        }

        sceneDetailsModal.gameObject.SetActive(true);
        // Scene input is locked while the modal is open.
        Battlehub.RTHandles.RuntimeSceneInput.locked = true;
        // newDto is rebuilt so the modal starts from the current working values.
        AggrigateDtoChanges();
        sceneDetailsModal.Configure(
            newDto.sceneDto,
            dto => { uIManager.openHomePage();},
            dto =>
            {
                // Edits from the modal go into the working fields and into LoadedScene, so later
                // rebuilds and saves pick them up.
                currentTitle = dto.title;
                currentDescription = dto.description;
                currentThumbnail = dto.thumbnailUrlS3;
                LoadedScene.sceneDto = dto;
            },
            editMode
        );
    }

    internal void OpenItemPlacementPanel()
    {
        if (sceneLoading)
        {
            ToasterFactory.Instance().GlobalToaster("Please wait for the environment to finish loading.",
                ToasterFactory.AlertLevel.warn);
            return;
        }

        // Items can only be placed once an environment is loaded and the scene has one selected.
        if (currentEnvironment == null || !environmentSelected)
        {
            ToasterFactory.Instance().GlobalToaster("Please select an environment.",
                ToasterFactory.AlertLevel.warn);
            return;
        }

        environmentPicker.gameObject.SetActive(false);
        placementPanelUI.gameObject.SetActive(true);

        //Set camera to be the side view camera
        if (PlayerCameraHandler.instance.isActive)
            toolbarFunctions.EnterFlyMode();
    }

    internal void OpenEnvironmentPanel()
    {
        environmentPicker.gameObject.SetActive(true);
        placementPanelUI.gameObject.SetActive(false);
    }


    /// <summary>
    /// Casts a ray along the main camera's view; with no hit it uses the point 5 units ahead. From
    /// there it casts straight down and keeps the first hit, or the point itself. For example, a
    /// camera at (0, 2, 0) facing +z with nothing ahead and a floor at y = 0 gives (0, 0, 5) before
    /// AdjustPositionForFit.
    /// </summary>
    public Vector3 GetClosestSpawnLocation(GameObject obj)
    {
        RaycastHit hit;

        var target = Physics.Raycast(Camera.main.transform.position, Camera.main.transform.forward, out hit)
            ? hit.point
            : Camera.main.transform.position + Camera.main.transform.forward * 5;


        var loc = Physics.Raycast(target, Vector3.down, out hit) ? hit.point : target;
        return TargetMove.AdjustPositionForFit(obj, loc);
    }

    public void HoldItem(Guid itemId)
    {
        GameObject itemObj = sceneObjectManager.GetItemById(itemId);
        // The editor selection is updated so its handles target the same object the placer holds.
        m_editor.Selection.Select(itemObj);
        m_editor.Selection.activeGameObject = itemObj;

        var type = sceneObjectManager.GetDtoByItemId(itemId).type;

        // The second argument is true only for "poster" and "generic" items.
        objectPlacer.SetHeldObject(itemObj,
            type == "poster" || type == "generic");
    }

    public void clearHeldItem()
    {
        m_editor.Selection.Select(null);
        m_editor.Selection.activeGameObject = null;
        // The held object is handed to holdItem as null, then the placer is turned off and the
        // hover card target cleared.
        holdItem(null);

        objectPlacer.enabled = false;
        hoverCard.openItem = null;
        hoverCard.openId = Guid.Empty;
    }

    internal void SaveScene(bool publish)
    {
        // A scene is not saved without an environment, since the rebuilt dto reads from it.
        if (currentEnvironment == null)
        {
            ToasterFactory.Instance().GlobalToaster("Cannot Save a Creation without an Environment",
                ToasterFactory.AlertLevel.error);
            return;
        }

        AggrigateDtoChanges();
        NetworkManager.Instance()._sceneCRUD.SaveSceneAsync(newDto, publish,
            saved =>
            {
                // The saved result becomes the new baseline, so HasChanges compares against it
                // from now on.
                LoadedScene = saved;
                sceneObjectManager.NumberSlotsAsSaved();

                string message = publish ? "Creation Published" : "Creation Saved. Other users will not be able to see the creation until you publish it.";
                ToasterFactory.Instance().GlobalToaster(message,
                    ToasterFactory.AlertLevel.success);
                NavHistoryManager.updatePage = true;
            }, ToasterFactory.Instance().GlobalErrorToaster);
    }

    /// <summary>
    /// Matches each entry of LoadedScene to the live objects to decide what is kept, reused or
    /// deleted. Removed entries get a "DELETE:" prefix once, so "abc" becomes "DELETE:abc" and a
    /// second call leaves it as is; they are flagged deleted and sent along. These marks are
    /// written onto the entries in LoadedScene's own list.
    /// </summary>
    private void AggrigateDtoChanges()
    {
        //This copies the data off of the objects in the scene into the SceneCollectibleDtos
        newDto = new SceneDetailsDto();

        var savedObjects = sceneObjectManager.GetSceneObjects();


        var newEnv = SceneAssetDto.FromEnvironment(currentEnvironment);

        foreach (var asset in LoadedScene.collectiblesList)
        {
            if (asset.environmentDto != null)
            {
                Debug.Log("PROCESSING ENVIRONMENT");

                //reuse environment if it is the same
                if (newEnv.environmentDto.Equals(asset.environmentDto))
                {
                    newEnv.sceneAssetId = asset.sceneAssetId;
                    Debug.Log("REUSING ENVIORNMENT ASSET");
                }
                else
                {
                    if (asset.sceneAssetId != "" && asset.sceneAssetId != null)//If we are deleting the asset
                    {
                        Debug.Log("DELETING ENVIORNMENT ASSET");
                        if(!asset.sceneAssetId.Contains("DELETE"))
                            asset.sceneAssetId = "DELETE:" + asset.sceneAssetId;
                        asset.deleted = true;
                        savedObjects.Add(asset);
                    }
                }
                savedObjects.Add(newEnv);
            }
            else
            {
                //Find a collect its corresponding scene asset from the sceneObjectManager
                var newAsset = savedObjects
                    .Find(newAsset => newAsset.collectibleDto != null && newAsset.collectibleDto.Equals(asset.collectibleDto) && newAsset.sceneAssetId == asset.sceneAssetId);

                if(newAsset == null)
                    newAsset = savedObjects
                        .Find(newAsset => newAsset.collectibleDto != null && newAsset.collectibleDto.Equals(asset.collectibleDto) && newAsset.sceneAssetId == null);

                if (newAsset == null)
                {
                    Debug.Log("No collectible asset found, marking for deletion");
                    if(!asset.sceneAssetId.Contains("DELETE"))
                        asset.sceneAssetId = "DELETE:" + asset.sceneAssetId;
                    asset.deleted = true;
                    savedObjects.Add(asset);
                    
                }
                else
                {
                    Debug.Log("Collectible asset found, reusing asset: " + newAsset.sceneAssetId);
                    newAsset.sceneAssetId = asset.sceneAssetId;
                }
            }
        }

        // Makes sure the result has an environment entry even when the old list had none.
        if (savedObjects.Find(newAsset => newAsset.environmentDto != null) == null)
        {
            savedObjects.Add(newEnv);
        }

        newDto.collectiblesList = savedObjects;

        if (newDto.sceneDto == null)
        {
            newDto.sceneDto = new SceneDto();
        }

        // With no thumbnail of its own the scene uses the environment's icon.
        newDto.sceneDto.thumbnailUrlS3 = currentThumbnail == null ? currentEnvironment.urlIconS3 : currentThumbnail;
        newDto.sceneDto.creator = LoadedScene.sceneDto.creator != null ? LoadedScene.sceneDto.creator : NetworkManager.Instance().currentUser;
        newDto.sceneDto.title = currentTitle;
        newDto.sceneDto.updatedAt = LoadedScene.sceneDto.updatedAt;
        newDto.sceneDto.description = currentDescription;
        newDto.sceneDto.id = LoadedScene.sceneDto.id;
        newDto.sceneDto.published = LoadedScene.sceneDto.published;
        newDto.metaData = currentMetaData;
    }

    public bool CanSaveScene()
    {
        // All four must hold: an environment, at least one scene object, a title and edit mode.
        return currentEnvironment != null && sceneObjectManager.sceneObjects.Count > 0 && currentTitle != null && editMode;
    }

    void CloseHoverCard()
    {
        CloseHoverCard(false);
    }

    void CloseHoverCard(bool forceClose)
    {
        // Forced closes and any cursor state other than unlocked hide the card at once; otherwise
        // only the card's disable flag is set.
        if (forceClose || Cursor.lockState != CursorLockMode.None)
        {
            hoverCard.gameObject.SetActive(false);
            return;
        }

        hoverCard.disable = true;
    }

    void DisplayHoverMenu(RaycastHit hit)
    {
        // A card the user is holding open stays where it is while the cursor is not locked.
        if (hoverCard.gameObject.activeSelf && hoverCard.holdOpen && Cursor.lockState != CursorLockMode.Locked)
            return;

        var hitTarget = hit.collider.gameObject.GetComponentInParent<ExposeToEditor>()?.gameObject;

        // Only objects whose editor-exposed ancestor has "plinth" in its name get a hover card.
        if (!enableHoverCard || hitTarget == null || !hitTarget.name.Contains("plinth"))
        {
            CloseHoverCard();
            return;
        }
        
        // The card is configured again only when it was hidden or shows a different object. Delete
        // and reset are offered in edit mode when the object has a saved asset.
        if (!hoverCard.gameObject.activeSelf || sceneObjectManager.GetItemById(hoverCard.openId) != hitTarget)
        {
            Debug.Log("holdOpen =" + hoverCard.holdOpen);
            hoverCard.gameObject.SetActive(true);
            var id = sceneObjectManager.GetIdByObject(hitTarget);
            var SceneAsset = sceneObjectManager.getSavedAsset(id, sceneObjectManager.id_index[id], LoadedScene);
            hoverCard.Configure(sceneObjectManager.GetDtoByItemId(id), id,
                SceneAsset != null && editMode, editMode);
        }

        hoverCard.refreshTimer();

        // World to screen coordinates count y from the bottom, while the UI translate counts from
        // the top, hence the flip below.
        var pos = Camera.main.WorldToScreenPoint(hitTarget.transform.position);
        // Divides the screen position by the panel scale. For example, with scale 2, x = 800 maps
        // to 400. The y value is Screen.height minus pos.y, divided by the scale.
        hoverCard.GetComponent<UIDocument>().rootVisualElement.style.translate = new StyleTranslate(new Translate(
            pos.x / Configurations.instance.panelSettings.scale,
            (Screen.height - pos.y) / Configurations.instance.panelSettings.scale
        ));
    }

    internal void holdItem(GameObject activeGameObject)
    {
        var id = sceneObjectManager.GetIdByObject(activeGameObject);

        //if this is a user object and not the environment
        if (id != Guid.Empty)
        {
            sceneObjectManager.setScaling(id);
            var type = sceneObjectManager.GetDtoByItemId(sceneObjectManager.GetIdByObject(activeGameObject)).type;
            objectPlacer.SetHeldObject(activeGameObject,
             type == "poster" || type == "generic");
            toolbarFunctions.toolsEnabled = true;
        }
        else
        {
            objectPlacer.SetHeldObject(null, false);
            toolbarFunctions.toolsEnabled = false;
        }
    }

    /// <summary>
    /// Colors only renderers tagged "Paintable" on the held object; renderer.material gives each
    /// renderer its own material copy, so the change does not reach the shared asset.
    /// </summary>
    internal static void UpdateHeldObjectColor(Color color)
    {
        foreach (var renderer in instance.objectPlacer.statue.GetComponentsInChildren<Renderer>())
        {
            if (renderer.tag != "Paintable")//Uncolorable
                continue;
            renderer.material.color = color;
        }
    }
}
