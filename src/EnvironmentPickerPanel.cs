/*
 * Pages environments from the server into a list of selectable cards, loads the chosen one into
 * the scene and can also load one from a local file. fetchData asks for 20 at a time with a
 * thumbnail size. finishFetch appends the results to itemCache and rebuilds the list, and both the
 * success and error paths clear fetching and hide the static loader. Clicking a card loads its
 * environment unless a scene is still loading. Continue marks the environment as selected and
 * opens the item placement panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;

public class EnvironmentPickerPanel : ListViewControls<EnvironmentDto>
{
    public CardFactories cardFactories;
    public LoadingSplashManager loadingSplashManager;
    public SceneManager sceneUI;

    public Button continueButton;
    private Button loadFile;

    private Toggle activeCard;

    public override void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement;
        LoadingOverlay.AddStaticLoader(root.Q<VisualElement>("PlacementPanel"));
        base.OnEnable();

        loadFile = root.Q<Button>("EnvironmentPanel_LoadFile");
        loadFile.clicked += LoadFile;

        continueButton = root.Q<Button>("EnvironmentPanel_Continue");
        continueButton.clicked += SelectEnvironment;
        // Enabled only when an environment is already current and the active Unity scene is not
        // named "Menus". This is checked once, at enable time.
        continueButton.SetEnabled(SceneManager.currentEnvironment != null && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Menus");
        showLoadFromFile(Configurations.instance.localFileLoad);
    }

    private void LoadFile()
    {
        SFB.StandaloneFileBrowser.OpenFilePanelAsync("Open File", "", "", true, FinishFileSelect);
    }

    /// <summary>
    /// Ignores an empty selection and uses only the first path. It builds an environment with one
    /// high-tier bundle whose id, model URL and file name are all that path, with both versions set
    /// to -1.
    /// </summary>
    private void FinishFileSelect(string[] paths)
    {
        if(paths.Length == 0 || paths[0] == null || paths[0] == "")
            return;
        string path = paths[0];
        EnvironmentDto env = new EnvironmentDto();
        env.urlModelS3 = path;
        env.id = path;
        env.version = -1;
        AssetBundleDto newBundle = new AssetBundleDto();
        newBundle.assetId = path;
        newBundle.fileName = path;
        newBundle.platform = Configurations.platform;
        newBundle.version = -1;
        newBundle.tier = AssetBundleDto.QualityTier.high;
        env.bundles.Add(newBundle);
        sceneUI.LoadEnvironment(env);
    }

    public override void OnDisable()
    {
        base.OnDisable();
        continueButton.clicked -= SelectEnvironment;
    }

    private void SelectEnvironment()
    {
        sceneUI.environmentSelected = true;
        sceneUI.OpenItemPlacementPanel();
    }

    /// <summary>
    /// index is the start offset passed to GetEnvironments, with 20 items per page.
    /// </summary>
    protected override void fetchData(int index) {
		SearchParameters searchParameters = new SearchParameters();
        searchParameters.width = 188;
        searchParameters.height = 150;
        NetworkManager.Instance()._environmentCRUD.GetEnvironments(index, 20, searchParameters, finishFetch, resp => {
            ToasterFactory.Instance().GlobalErrorToaster(resp);
            fetching = false;
            LoadingOverlay.HideStaticLoader(root);
        });
	}

    protected void finishFetch(Paginated<EnvironmentDto> items) {
        itemCache.AddRange(items.data);
        recalculateListView();
        fetching = false;
        LoadingOverlay.HideStaticLoader(root);
	}

    public override VisualElement instantiateItem(EnvironmentDto itemData, bool last)
    {
        VisualElement card = cardFactories.InstantiateEnvironmentSelectionCard(itemData, (evt, a) => cardClicked(evt, a, itemData));
        card.style.alignContent = Align.Center;
        card.AddToClassList("width_percent_100");

        // The toggle is looked up by a name built from the id. It is set without notifying, so
        // cardClicked does not fire while cards are built.
        card.Q<Toggle>("SpaceSelectionCard_Select_" + itemData.id).SetValueWithoutNotify(SceneManager.currentEnvironment != null && itemData.id == SceneManager.currentEnvironment.id);

        if (NetworkManager.GetRequestStatus(itemData.getAssetBundle()?.fileName) != 1)
        {
            LoadingOverlay.AddSpinner(card);

            NetworkManager.StartLoadingCoroutine(itemData.getAssetBundle().fileName, (float percent, string text) => { }, () =>
            {
                LoadingOverlay.RemoveSpinner(card);
            });

        }
        
        return card;
    }

	/// <summary>
	/// Unchecking a card re-checks it, so a card cannot be deselected. While a scene loads, a new
	/// check is undone with a warning. After a load, RefreshItems redraws the list so only the new
	/// current environment is checked.
	/// </summary>
	private void cardClicked(ChangeEvent<bool> evt, Toggle newCard, EnvironmentDto itemData) {
		if(!evt.newValue) {
			newCard.SetValueWithoutNotify(true);
			return;
		}

        if(SceneManager.sceneLoading) {
            newCard.SetValueWithoutNotify(false);
            ToasterFactory.Instance().GlobalToaster("Please wait for the space to finish loading.", ToasterFactory.AlertLevel.warn);
            return;
        }

		sceneUI.LoadEnvironment(itemData);
		itemList.RefreshItems();
	}

    public override List<EnvironmentDto> fetchItems(int index)
    {
        return new List<EnvironmentDto>();
    }

    internal void showLoadFromFile(bool show) {
        this.loadFile.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
