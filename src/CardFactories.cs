/*
 * Builds UI Toolkit cards for spaces, scenes, collectibles, users, notifications, accessories,
 * wallets and leaderboard rows. It clones the VisualTreeAsset templates assigned in the inspector,
 * fills in labels, starts image loads that finish later, and wires button clicks to the UI,
 * navigation and modal components held in fields. InstantiateGenericCard picks a builder from the
 * runtime type of a DTO, and the space and collectible builders accept an existing parent element
 * so a card can be rebuilt in place. For content backed by an asset bundle, a card reads the
 * bundle's request status and whether the file exists locally, and from these chooses between
 * unavailable, install, uninstall and in-progress states. startDownload and stopDownload drive the
 * bundle transfer and then call a refresh callback that rebuilds the card to show its new state,
 * and many builders end with PaintCard to attach shared behaviour to the whole card.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Battlehub.RTCommon;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;
using Image = UnityEngine.UI.Image;
using Object = UnityEngine.Object;

public class CardFactories : MonoBehaviour
{
    // UI Elements 
    public VisualTreeAsset       sceneCard;
    public VisualTreeAsset       collectibleCard;
    public VisualTreeAsset       environmentSelectionCard;
    public VisualTreeAsset       environmentCard;
    public VisualTreeAsset       userCard;
    public VisualTreeAsset       collectiblePlacementCard;
    public VisualTreeAsset       featuredCard;
    public VisualTreeAsset       walletCard;
    public VisualTreeAsset       newSceneCard;
    public VisualTreeAsset       leaderboardCard;
    public VisualTreeAsset       AccessoryEntry;
    public VisualTreeAsset       NotificationCard;
    public VisualTreeAsset       accessoryCategoryCard;
    
    /// <summary>
    /// Components the click handlers forward to: uiManager opens scenes and collectible details,
    /// menuManager opens user panels, and navHistoryManager is refreshed after the scene details
    /// modal reports back.
    /// </summary>
    public UIManager             uiManager;
    public NavHistoryManager     navHistoryManager;
    public MenuNavigationManager menuManager;
    public Texture2D             userSplash;
    
    /// <summary>
    /// Scene cards activate these modal GameObjects first and then configure them with the clicked
    /// scene, so the modal is shown holding that scene's data.
    /// </summary>
    public SceneDetailsModal     sceneDetailsModal;
    public ShareModal            shareModal;

    /// <summary>
    /// defaultProfileImage is the placeholder avatar on scene cards by other creators until the
    /// creator icon arrives. The three icons paint the card's HiddenButton for uninstall or cancel,
    /// for install, and for content unavailable.
    /// </summary>
    public Texture2D             defaultProfileImage;
    public Texture2D             deleteIcon;
    public Texture2D             downloadIcon;
    public Texture2D             warnIcon;
    
    /// <summary>
    /// Shown by the collectible export button so the terms are confirmed before the FBX download
    /// starts.
    /// </summary>
    public ToSModal              toSModal;
    public enum CardType{ 
        Environment,
        Scene,
        Collectible,
        User,
        Accessory
    }
    /// <summary>
    /// Chooses a builder from the runtime type of itemData. Spaces and collectibles receive parent
    /// so they can be rebuilt into it, while scenes and users always get a fresh clone and ignore
    /// parent. A null or unrecognised object raises an error toast and returns an empty
    /// VisualElement instead of throwing, so callers can still add the result to a layout. The
    /// space card's download callbacks call back into this method with the card itself as parent.
    /// </summary>
    public VisualElement InstantiateGenericCard(object itemData, VisualElement parent = null) {
        if (itemData == null){ 
            ToasterFactory.Instance().GlobalToaster("Cannot create card from Null!", ToasterFactory.AlertLevel.error);
            return new VisualElement();
        }
		if( itemData is EnvironmentDto ){ 
            return InstantiateEnvironmentCard(itemData as EnvironmentDto, parent);
        }
        if(itemData is SceneDto){ 
            return InstantiateSceneCard(itemData as SceneDto);
        }
        if(itemData is CollectibleDto){ 
            return InstantiateCollectibleCard(itemData as CollectibleDto, parent);
        }
        if(itemData is UserDto){ 
            return InstantiateFriendsListUserCard(itemData as UserDto);
        } 
        ToasterFactory.Instance().GlobalToaster("couldnt find card type " + itemData.GetType(), ToasterFactory.AlertLevel.error);
        return new VisualElement();
    }
    
    /// <summary>
    /// Builds one notification row. Clicking it reports the notification's position in
    /// NetworkManager's notifications list, and that position is looked up at click time rather
    /// than at build time.
    /// </summary>
    internal VisualElement InstantiateNotificationEntry(NotificationDto itemData, Action<int> entryClicked)
    {
        TemplateContainer entryClone = NotificationCard.CloneTree();
        
        //Find out if this notification was already open. If not we will mark it as unread and give it the purple border
        if (!PlayerPrefs.HasKey(itemData.id + NetworkManager.Instance().currentUser.id))
        {
            // The key tested above joins the notification id and the current user's id, so read
            // state is tracked per user on this device.
            Button notifBBox = entryClone.Q<Button>("NotifBox");
            notifBBox.AddToClassList("PrimaryCTABorder");
        }
        Button notifButton = entryClone.Q<Button>("NotifBox");
        notifButton.clicked += delegate { entryClicked(NetworkManager.Instance().notifications.IndexOf(itemData)) ; };
        notifButton.name    =  "Notification_" + itemData.id;
        
        Label condensedNotif = entryClone.Q<Label>("CondensedNotif");
        // A null or empty Title falls back to the notification's Content for the condensed text.
        condensedNotif.text = itemData.Title == "" || itemData.Title == null ? itemData.Content : itemData.Title;
        
        entryClone.AddToClassList("width_percent_100");
        return entryClone;
    }
    
    #region Behaviors 
    private void DisplayCollectibleDetails(CollectibleDto collectibleDto)
    {
        uiManager.OpenCollectibleDetailsModal(collectibleDto);
    }
    
    void openScene(SceneDto data)
    {
        uiManager.OpenScene(data, null);
    }
    /// <summary>
    /// Builds a fresh SceneDto with only the space's title copied in and hands it to OpenScene
    /// together with the EnvironmentDto, whereas openScene passes null for the environment.
    /// </summary>
    void openSceneFromEnvironment(EnvironmentDto data)
    {
        SceneDto dto = new SceneDto();
        dto.title = data.title;
        uiManager.OpenScene(dto, data);
    }
    
    /// <summary>
    /// Whichever of the two callbacks the details modal invokes, the navigation history view is
    /// refreshed. The final true is passed to Configure unchanged.
    /// </summary>
    private void openEditScenePanel(SceneDto sceneDto)
    {
        sceneDetailsModal.gameObject.SetActive(true);
        sceneDetailsModal.Configure(sceneDto,
          (SceneDto dto) => { navHistoryManager.Refresh();},
          (SceneDto dto) => { navHistoryManager.Refresh(); },
          true);
    }
    
    private void openUserProfile(UserDto UserDto)
    {
        menuManager.OpenUserPanel(UserDto);
    }

    /// <summary>
    /// Id-only overload, used where only the creator or user id is at hand, as on scene cards and
    /// leaderboard rows.
    /// </summary>
    private void openUserProfile(string creatorId)
    {
        menuManager.OpenUserPanel(creatorId);
    }
    #endregion
    
    #region Instantiation
    /// <summary>
    /// Returns a space-card clone with its Background button set to display none, with no data or
    /// handlers bound.
    /// </summary>
    internal VisualElement InstantiateBlankEnvironment()
    {
        TemplateContainer template = environmentCard.CloneTree();
        Button background = template.Q<Button>("Background");
        StyleEnum<DisplayStyle> defaultDisplay = background.style.display = DisplayStyle.None;

        return template;
    }
    /// <summary>
    /// Builds or rebuilds a space card. With no parent, a new clone is returned. With a parent, its
    /// children are cleared and the template is cloned into it, so the same element keeps its place
    /// in its container while its contents are replaced. A null DTO or a negative version returns
    /// an empty element.
    /// </summary>
    public VisualElement InstantiateEnvironmentCard(EnvironmentDto envData, VisualElement parent = null){ 

        if (envData == null || envData.version < 0)
        {
            return new VisualElement();
        }

        VisualElement template = new VisualElement();
        if (parent == null)
        {
            template = environmentCard.CloneTree();
        }
        else
        {
            template = parent;
            template.Clear();
            environmentCard.CloneTree(template);
        }

        template.name = envData.id + "Card";

        Label cardTitle = template.Q<Label>("CardTitle");
        cardTitle.text = envData.title;
        
        //Universal Items
        Button background = template.Q<Button>("Background");
        // A null or empty icon URL skips the request. Otherwise the image arrives later through
        // the callback, and load errors go to the global error toaster.
        if (envData.urlIconS3 != null && envData.urlIconS3 != "")
            NetworkManager.Instance()._assetCRUD.GetImage(envData.urlIconS3, (Texture2D image) =>
            {
                background.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        
        // Clicking the card body opens the space. The HiddenButton carries the install, uninstall,
        // cancel or warning action chosen below.
        background.clicked += delegate { openSceneFromEnvironment(envData);};
        background.name    =  "SpaceCard_Open_" + envData.id;
        Button tertoryButton = template.Q<Button>("HiddenButton");
        
        AssetBundleDto bundle = envData.getAssetBundle();
        // With no bundle, or a bundle for a platform other than Configurations.platform, the card
        // gets a warning icon and tooltip and returns before any download controls are wired, so
        // it has no install action.
        if (bundle == null || bundle.platform != Configurations.platform)
        {
            tertoryButton.style.backgroundImage = warnIcon;
            
            tertoryButton.AddToClassList("tooltipBottomLeftHolder");
            tertoryButton.tooltip               = "Content Unavailable";
            
            PaintCard(template);
            return template;
        }
        
        // Any request status other than 1 for the bundle's file name counts as downloading.
        // installed also requires the file to exist locally and no transfer to be running, so a
        // file still in transfer counts as downloading, not installed.
        bool downloading                       = NetworkManager.GetRequestStatus(bundle.fileName)!= 1;    

        bool installed = (AssetCRUD.fileExists(bundle) && !downloading);

        ProgressBar progressBar                = template.Q<ProgressBar>("DownloadProgress");
        Label       progressLabel              = template.Q<Label>("ActionTitle");
        VisualElement progressTitleConatiner   = template.Query("unity-progress-bar__title-container").First();

        // Runs when a download or removal ends. After a 100 ms delay the card is rebuilt into the
        // same template element through InstantiateGenericCard, which clears it first. The new
        // buttons and state therefore replace the old ones, and the old click handlers go away
        // with the cleared children.
        Action finishedCall = async () =>
        {
            await Task.Delay(100);
            InstantiateGenericCard(envData, template);
        };
        
        //Transition between having the space installed and having an install option
        if (installed || downloading)
        {
            // Installed and downloading both get the delete icon wired to stopDownload, so one
            // button serves as uninstall for a finished space and as cancel for a running one. The
            // downloading block below only relabels it.
            tertoryButton.style.backgroundImage = deleteIcon;
            tertoryButton.tooltip = "Uninstall Space";
            tertoryButton.clicked += delegate { stopDownload(bundle, finishedCall);};
            tertoryButton.name    = "SpaceCard_Uninstall_" + envData.id;
        }
        else
        {
            tertoryButton.style.backgroundImage  = downloadIcon;
            tertoryButton.tooltip                = "Install Space";
            tertoryButton.name                   = "SpaceCard_Install_" + envData.id;
            // After starting the download, the card is rebuilt after 100 ms so it re-reads the
            // request status and can switch to its in-progress layout. finishedCall rebuilds it
            // again when the transfer ends.
            tertoryButton.clicked                += async delegate
            {
                startDownload(bundle, envData.title, (float progress, string title) => { DownloadProgress.UpdateProgressBar(template, progress, title); }, finishedCall);
                await Task.Delay(100);
                InstantiateGenericCard(envData, template);
            };
        }

        // If a transfer is already running when the card is built, the progress bar is shown and
        // the card re-attaches to the loading coroutine for that file name. A rebuilt card
        // therefore keeps getting progress updates and the final refresh.
        if (downloading)
        {
            progressBar.style.display            = DisplayStyle.Flex;
            tertoryButton.tooltip                = "Cancel Download";
            tertoryButton.name                   = "SpaceCard_CancelInstall_" + envData.id;
            NetworkManager.StartLoadingCoroutine(bundle.fileName, (float progress, string title) => { DownloadProgress.UpdateProgressBar(template, progress, title); }, finishedCall);
        }
        
        PaintCard(template);
        return template;
    }
    
    /// <summary>
    /// Builds one accessory list row with select, remove and inline rename, each reporting the
    /// entry's Guid to the caller's callbacks. Below a screen width of 1920 the icon is hidden,
    /// fonts and the remove and rename buttons shrink to 12, and no icon image is requested. At
    /// 1920 or wider the icon is shown and loaded.
    /// </summary>
    internal VisualElement InstantiateAccessoryEntry(Guid id, string name, Action<Guid> Selected, Action<Guid> Remove, Action<Guid, string> RenameEntry, string imageUrl, bool currentlySelected)
    {
        TemplateContainer entryClone  = AccessoryEntry.CloneTree();
        Button            selectChar  = entryClone.Q<Button>("SelectEntry");
        Label             labelChar   = entryClone.Q<Label>("EntryLabel");
        Button            removeChar  = entryClone.Q<Button>("RemoveEntry");
        TextField         entryChar   = entryClone.Q<TextField>("RenameEntry");
        Button            renameChar  = entryClone.Q<Button>("RenameEntry");
        VisualElement     accessIcon  = entryClone.Q<VisualElement>("EntryIcon");

        int screenWithCutoff = 1920;
        
        accessIcon.style.display = Screen.width < screenWithCutoff ? DisplayStyle.None : DisplayStyle.Flex;
        //Resize buttons and text labels to fit
        if (Screen.width < screenWithCutoff)
        {
            labelChar.style.fontSize  = 12;
            entryChar.style.fontSize  = 12;
            
            removeChar.style.width    = 12;
            removeChar.style.height   = 12;
            
            renameChar.style.width    = 12;
            renameChar.style.height   = 12;
        }
        
        // Only wide screens request the icon, since it is hidden on narrow ones. The else branch
        // just logs the URL, and it covers both a missing URL and a narrow screen.
        if (imageUrl != null && imageUrl != "" && Screen.width >= screenWithCutoff)
        {
            NetworkManager.Instance()._assetCRUD.GetImage(imageUrl, (Texture2D image) =>
            {
                accessIcon.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        }
        else
        {
            Debug.Log(imageUrl);
        }

        // The selected marker goes where it stays visible: on the select button when the icon is
        // hidden, and on the icon otherwise.
        if (currentlySelected)
        {
            if (Screen.width < screenWithCutoff)
                selectChar.AddToClassList("PrimaryCTABorder");
            else
                accessIcon.AddToClassList("PrimaryCTABorder");
        }
        
        entryChar.value      = name;
        // A rename click swaps the label for the text field, focuses it and locks editor camera
        // movement. The focus-out handler below undoes all three.
        renameChar.clicked += delegate
        {
            EditorCameraHandler.instance.lockEditorCameraMovement(true);
            labelChar.style.display  = DisplayStyle.None;
            entryChar.style.display  = DisplayStyle.Flex;
            entryChar.Focus();
        };
        renameChar.name      = "AccessoryInstance_Rename";
        // Losing focus always commits. The label takes the field's value, RenameEntry is called
        // even when the text is unchanged, and then the camera lock is released.
        entryChar.RegisterCallback<FocusOutEvent>((FocusOutEvent evt) => { 
            string newName = entryChar.value;
            labelChar.text           = newName;
            labelChar.style.display  = DisplayStyle.Flex;
            entryChar.style.display  = DisplayStyle.None;
            RenameEntry(id, newName);
            EditorCameraHandler.instance.lockEditorCameraMovement(false);
        });

        labelChar.text       = name;
        selectChar.clicked  += delegate { Selected(id); };
        selectChar.name      = "AccessoryInstance_Select";
        removeChar.clicked  += delegate { Remove(id); };
        removeChar.name      = "AccessoryInstance_Delete";
        
        return entryClone;
    }

    /// <summary>
    /// Builds a scene card. Its text size classes start from Screen.height, with heights below 1080
    /// using the mini classes. On every geometry change they are then switched by the card's own
    /// height, so the choice follows the real layout once it is known.
    /// </summary>
    public VisualElement InstantiateSceneCard(SceneDto sceneDto){ 
        VisualElement template = sceneCard.CloneTree();
        template.name = sceneDto.id + "Card";

        template.RegisterCallback<GeometryChangedEvent>(ev =>
        {
            // For example, a card laid out 120 high drops SceneCardOptText and SceneCardTitle for
            // the Mini variants, and at 140 or more the reverse happens. Removing before adding
            // leaves one variant of each class pair on the labels.
            if (ev.newRect.height < 140)
            {
                template.Q<Label>("OptionalText").RemoveFromClassList("SceneCardOptText");
                template.Q<Label>("CardTitle").RemoveFromClassList("SceneCardTitle");
                template.Q<Label>("OptionalText").AddToClassList("SceneCardMiniOptText");
                template.Q<Label>("CardTitle").AddToClassList("SceneCardMiniTitle");
            }
            else
            {
                template.Q<Label>("OptionalText").RemoveFromClassList("SceneCardMiniOptText");
                template.Q<Label>("CardTitle").RemoveFromClassList("SceneCardMiniTitle");
                template.Q<Label>("OptionalText").AddToClassList("SceneCardOptText");
                template.Q<Label>("CardTitle").AddToClassList("SceneCardTitle");
            }
        });
        
        if (Screen.height < 1080)
        {
            template.Q<Label>("OptionalText").AddToClassList("SceneCardMiniOptText");
            template.Q<Label>("CardTitle").AddToClassList("SceneCardMiniTitle");
        }
        else
        {
            template.Q<Label>("OptionalText").AddToClassList("SceneCardOptText");
            template.Q<Label>("CardTitle").AddToClassList("SceneCardTitle");
        }
        
        template.Q<Label>("CardTitle").text          = sceneDto.title;
        Button secondaryButton        = template.Q<Button>("HiddenButton");
        Label  primaryLabel           = template.Q<Label>("OptionalText");
        Button background             = template.Q<Button>("Background");
        Label sceneStatus             = template.Q<Label>("SceneStatus");
        Button shareButton            = template.Q<Button>("ShareButton");
        
        // A null or empty thumbnail URL skips the load and leaves the template's background.
        if (sceneDto.thumbnailUrlS3 != null && sceneDto.thumbnailUrlS3 != "") 
            NetworkManager.Instance()._assetCRUD.GetImage(sceneDto.thumbnailUrlS3, (Texture2D image) =>
            {
                background.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        
        shareButton.clicked += delegate
        {
            shareModal.gameObject.SetActive(true);
            shareModal.Configure(sceneDto);
        };
        shareButton.name = "CreationCard_Share_" + sceneDto.id;

        background.clicked         += delegate { openScene(sceneDto);};
        background.name             = "CreationCard_Open_" + sceneDto.id;

        // Cards for scenes by someone else show the creator's avatar linking to their profile and
        // a by-line, and hide the publish status. The owner's cards instead show Published or
        // Draft, the last update date, and a button that opens the scene details modal.
        if (sceneDto.creator.id != NetworkManager.Instance().currentUser.id)
        {
            secondaryButton.style.backgroundImage = defaultProfileImage;
            if (sceneDto.creator.icon != null && sceneDto.creator.icon != "")
            {
                NetworkManager.Instance()._assetCRUD.GetImage(sceneDto.creator.icon, (Texture2D image) =>
                {
                    secondaryButton.style.backgroundImage = new StyleBackground(image);
                }, ToasterFactory.Instance().GlobalErrorToaster);
            }
            secondaryButton.clicked           += delegate { openUserProfile(sceneDto.creator.id); };
            secondaryButton.name               = "CreationCard_UserLink_" + sceneDto.creator.id;
            // Only the tooltip is shortened: a 25-character username becomes its first 20
            // characters plus "...". The by-line below keeps the full name.
            var username                       = sceneDto.creator.username.Length > 20 ? sceneDto.creator.username.Substring(0, 20) + "..." : sceneDto.creator.username;
            secondaryButton.tooltip            = username + "'s Profile";
            primaryLabel.text                  = "by " + sceneDto.creator.username;
            sceneStatus.style.display = DisplayStyle.None;
        }
        else
        {
            sceneStatus.text = sceneDto.published ? "Published" : "Draft";   
            secondaryButton.clicked += delegate { openEditScenePanel(sceneDto); };
            
            secondaryButton.tooltip = "Creation Details";
            secondaryButton.name    = "CreationCard_OpenDetails_" + sceneDto.id;
            // updatedAt is parsed with DateTime.Parse and printed with ToShortDateString, so both
            // parsing and the shown format follow the current culture.
            primaryLabel.text                  = "Last Updated on " + System.DateTime.Parse(sceneDto.updatedAt).ToShortDateString();
        }
        PaintCard(template);
        return template;
    }
    
    /// <summary>
    /// Builds a featured card from an EnvironmentDto or a SceneDto. Any other object leaves the
    /// title empty and requests no image. A passed template is cloned into without being cleared,
    /// and clicks are wired only for spaces.
    /// </summary>
    public VisualElement InstantiateFeaturedCard(object cardData, string featuredText = "", VisualElement template = null){ 
        string cardName = "";
        string cardIcon = null;
        if(cardData is EnvironmentDto){ 
            EnvironmentDto envDto = cardData as EnvironmentDto;
            cardName = envDto.title;
            cardIcon = envDto.urlIconS3;
        }
        if(cardData is SceneDto)
        { 
            SceneDto scnDto = cardData as SceneDto;
            cardName = scnDto.title;
            cardIcon = scnDto.thumbnailUrlS3;
        }
        
        if (template == null) {
            template = featuredCard.CloneTree();
        } else {
            featuredCard.CloneTree(template);
        }
        
        template.Q<Label>("CardTitle").text          = cardName;
        Label primaryLabel                           = template.Q<Label>("OptionalText");
        Button background                            = template.Q<Button>("Background");
        primaryLabel.text                            = featuredText;
        if (cardIcon != null && cardIcon != "")
           NetworkManager.Instance()._assetCRUD.GetImage(cardIcon, (Texture2D image) =>
           {
               background.style.backgroundImage = new StyleBackground(image);
           }, ToasterFactory.Instance().GlobalErrorToaster);
          
        if(cardData is EnvironmentDto){ 
            EnvironmentDto envData = cardData as EnvironmentDto;
            template.name = envData.id + "Card";
            background.clicked       += delegate { openSceneFromEnvironment(envData);};
            background.name           = "FeaturedCard_Space_Open_" + envData.id;
            AssetBundleDto bundle = envData.getAssetBundle();
            Button tertoryButton         = template.Q<Button>("HiddenButton");
            DateTime date = DateTime.Parse((cardData as EnvironmentDto).updatedAt);
            // featuredText takes priority over the default caption. Only when it is null or empty
            // does a space show its last update date.
            if( featuredText == "" || featuredText == null) {
                primaryLabel.text            = "Last updated on " + date.ToShortDateString();
            }

            return template;
        }
		
        PaintCard(template);
        return template;
    }

    /// <summary>
    /// Builds or rebuilds a collectible card in the same shape as the space card: title, icon,
    /// export, rarity and mint date, then a download state chosen from the asset bundle. Unlike the
    /// space builder it does not clear a passed parent, so its finishedCall clears the element
    /// before rebuilding.
    /// </summary>
    public VisualElement InstantiateCollectibleCard(CollectibleDto collectibleDto, VisualElement parent = null)
    {
        VisualElement template;
        if (collectibleDto == null || collectibleDto.version < 0)
        {
            return new VisualElement();
        }
        
        if (parent == null)
        {
            template = collectibleCard.CloneTree();
        }
        else
        {
            template = parent;
            collectibleCard.CloneTree(template);
        }

        template.name = collectibleDto.id + "Card";
        
        Label collectibleTitle = template.Q<Label>("CollectibleTitle");
        collectibleTitle.text  = collectibleDto.title;
        
        //Universal Items
        VisualElement collectibleRender = template.Q<VisualElement>("CollectibleRender");
        if (collectibleDto.urlIconS3 != null && collectibleDto.urlIconS3 != "") 
            NetworkManager.Instance()._assetCRUD.GetImage(collectibleDto.urlIconS3, (Texture2D image) =>
            {
                collectibleRender.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
            
        VisualElement exportContainer = template.Q<VisualElement>("ExportContainer");
        // urlFBX acts as a flag here, and the export area is shown only when it is true.
        exportContainer.style.display = collectibleDto.urlFBX ? DisplayStyle.Flex : DisplayStyle.None;
        Button     exportButton    = template.Q<Button>("ExportButton");
            
        // Export first opens the terms modal with the current user's name and the collectible's
        // FBXToS text. The FBX download starts only from the modal's confirm callback.
        exportButton.clicked += () =>
        {
            toSModal.ConfigureLocal(NetworkManager.Instance().currentUser.username, collectibleDto.FBXToS, () =>
            {
                NetworkManager.Instance()._assetCRUD.downloadFBX(collectibleDto.id, collectibleDto.title);
            }, true);
        };
        
        VisualElement rarityIcon              = template.Q<VisualElement>("RarityIcon");
        // Badge fallback order: a rarity icon URL wins. Next comes a parsable HTML colour from the
        // server, used only when a rarity name is also present. Then the configured colour for
        // that rarity name, and finally transparent. For example, rarityColor "#FF0000" with
        // rarity "rare" paints red even if the configuration also lists "rare".
        if (collectibleDto.collectibleRarityIconUrl != null && collectibleDto.collectibleRarityIconUrl != "") 
            NetworkManager.Instance()._assetCRUD.GetImage(collectibleDto.collectibleRarityIconUrl, (Texture2D image) =>
            {
                rarityIcon.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        else if (collectibleDto.rarityColor != null && ColorUtility.TryParseHtmlString(collectibleDto.rarityColor, out Color serverColor) && collectibleDto.collectibleRarity != null)
        {
            rarityIcon.style.backgroundColor = serverColor; 
        }
        else if (collectibleDto.collectibleRarity != null && Configurations.instance.rarities.ContainsKey(collectibleDto.collectibleRarity))
        {
            rarityIcon.style.backgroundColor = Configurations.instance.rarities[collectibleDto.collectibleRarity];
        }
        else
        {
            rarityIcon.style.backgroundColor = Color.clear;
        }
        
        Button background                     = template.Q<Button>("Background");
        background.clicked                   += delegate { DisplayCollectibleDetails(collectibleDto);};
        background.name                       = "CollectibleCard_OpenDetails_" + collectibleDto.id;
        
        // The first letter is upper-cased and the rest kept, so "rare" shows as "Rare". A null
        // rarity leaves the label text null.
        if (collectibleDto.collectibleRarity != null)
        {
            template.Q<Label>("RarityLabel").text     = collectibleDto.collectibleRarity.Substring(0, 1).ToUpper() + collectibleDto.collectibleRarity.Substring(1);
        }
        else
        {
            template.Q<Label>("RarityLabel").text     = collectibleDto.collectibleRarity;
        }

        // Any parse failure of mintedDate, including null, empties the label instead of throwing.
        // On success, month and day show without padding and the year is cut to its last two
        // characters.
        try
        {
            DateTime mintedDate                       = DateTime.Parse(collectibleDto.mintedDate);
            template.Q<Label>("MintInfo").text        = $"Minted  {mintedDate.Month}/{mintedDate.Day}/{mintedDate.Year.ToString().Substring(2)}";
        }
        catch
        {
            template.Q<Label>("MintInfo").text        = "";
        }
        Button tertoryButton  = template.Q<Button>("HiddenButton");

        AssetBundleDto bundle = collectibleDto.getAssetBundle();
        // Same unavailable rule as the space card: a warning icon and tooltip, then an early
        // return with no download controls.
        if (bundle == null || bundle.platform != Configurations.platform)
        {
            tertoryButton.style.backgroundImage = warnIcon;
            tertoryButton.AddToClassList("tooltipBottomLeftHolder");
            tertoryButton.tooltip               = "Content Unavailable";
            PaintCard(template);
            return template;
        }
        
        bool downloading = NetworkManager.GetRequestStatus(bundle.fileName)!= 1;    

        bool installed = (AssetCRUD.fileExists(bundle) && !downloading);

        ProgressBar progressBar         = template.Q<ProgressBar>("DownloadProgress");
        Label progressLabel             = template.Q<Label>("ActionTitle");
        VisualElement progressTitleConatiner   = template.Query("unity-progress-bar__title-container").First();

        // Refresh after install or removal. When a SearchPanel is active, all its cards are
        // refreshed and this card is left alone. Otherwise this card is cleared and rebuilt in
        // place. Unlike the space card, there is no delay first.
        Action finishedCall = () =>
        {
            SearchPanel searchPanel = Object.FindObjectOfType<SearchPanel>();
            if (searchPanel != null && searchPanel.isActiveAndEnabled)
            {
                searchPanel.RefreshCards();
                return;
            }
            template.Clear();
            VisualElement newTemplate = InstantiateCollectibleCard(collectibleDto, template);
            for (int i = 0; i < newTemplate.contentContainer.childCount; i++)
            {
                template.contentContainer.Add(newTemplate.contentContainer[i]);
            }
        };
        
        //Transition from Installed to Install
        if (installed || downloading)
        {
            // Installed and downloading both wire stopDownload. The global flag only switches the
            // wording between accessory and collectible.
            tertoryButton.style.backgroundImage = deleteIcon;
            tertoryButton.tooltip = collectibleDto.global ? "Uninstall Accessory" : "Uninstall Collectible";
            tertoryButton.name    = "CollectibleCard_Uninstall_" + collectibleDto.id;
            tertoryButton.clicked += delegate { stopDownload(bundle, finishedCall);};

        }
        else
        { 
            tertoryButton.tooltip = collectibleDto.global ? "Install Accessory" : "Install Collectible";
            tertoryButton.name    = "CollectibleCard_Install_" + collectibleDto.id;
            // Unlike the space card, starting a download does not rebuild this card at once. It
            // changes through progress updates and finishedCall.
            tertoryButton.clicked += delegate { startDownload(bundle, collectibleDto.title, (float progress, string title) => { DownloadProgress.UpdateProgressBar(template, progress, title); }, finishedCall);};
        }
        
        if(downloading)
        {
            progressBar.style.display       = DisplayStyle.Flex;
            tertoryButton.tooltip           = "Cancel Download";
            tertoryButton.name    = "CollectibleCard_CancelInstall_" + collectibleDto.id;
            // Re-attaches progress and completion callbacks to a transfer that is already running,
            // as on the space card.
            NetworkManager.StartLoadingCoroutine(bundle.fileName, (float progress, string title) => { DownloadProgress.UpdateProgressBar(template, progress, title); }, finishedCall);
        }
        
        PaintCard(template);
        return template;
    }
    
    /// <summary>
    /// Builds a friends-list user card that opens the user panel with the full UserDto when
    /// clicked. A null or empty status shows a fixed default line, and the tier string fills the
    /// experience label.
    /// </summary>
    public VisualElement InstantiateFriendsListUserCard(UserDto UserDto){ 
        //Copy Card
        TemplateContainer template = userCard.CloneTree();
        template.name = UserDto.id + "Card";
        
        Label username           = template.Q<Label>("Username");
        Label status             = template.Q<Label>("Status");
        Label userExperience     = template.Q<Label>("UserExperience");
        
        username.text = UserDto.username;
        
        status.text = UserDto.status == null || UserDto.status == "" ? "Collecting MeltaFens" : UserDto.status;
        userExperience.text = UserDto.tier;
        
        Button background = template.Q<Button>("Background");
        background.clicked += delegate { openUserProfile(UserDto); };
        background.name    =  "UserCard_OpenProfile_" + UserDto.id;
        if (UserDto.icon != null && UserDto.icon != "") 
            NetworkManager.Instance()._assetCRUD.GetImage(UserDto.icon, (Texture2D image) =>
            {
                template.Q<VisualElement>("ProfileIconImage").style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        
        PaintCard(template);
        return template;
    }

    /// <summary>
    /// Builds a toggle card for choosing a space. Each value change passes the event and the toggle
    /// itself to the caller's callback.
    /// </summary>
    public VisualElement InstantiateEnvironmentSelectionCard(EnvironmentDto envData,  EventCallback<ChangeEvent<bool>, Toggle> callback)
    {
        TemplateContainer template = environmentSelectionCard.CloneTree();
        
        Toggle button = template.Q<Toggle>("Background");

        if (envData.urlIconS3 != null && envData.urlIconS3 != "") 
            NetworkManager.Instance()._assetCRUD.GetImage(envData.urlIconS3, (Texture2D image) =>
            {
                button.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);

        // As on the space and collectible cards, a missing bundle also gets the warning.
        if (envData.getAssetBundle() == null || envData.getAssetBundle().platform != Configurations.platform)
        {
            LoadingOverlay.AddWarningOverlay(template);
        }
        
        button.RegisterValueChangedCallback((evt) => { callback(evt, button); });
        button.name       =  "SpaceSelectionCard_Select_" + envData.id;
        PaintCard(template);
        return template;
	}
    
    /// <summary>
    /// Works like the space selection card, but the callback receives the whole card element
    /// instead of the toggle, and the title goes on a separate label.
    /// </summary>
    public VisualElement InstantiateCollectiblePlacementCard(CollectibleDto collectibleData, EventCallback<ChangeEvent<bool>, VisualElement> callback)
    {
        TemplateContainer card = collectiblePlacementCard.CloneTree();
        
        Toggle button           = card.Q<Toggle>("Background");
        VisualElement imageVE   = card.Q<VisualElement>("ItemIcon");
        Label itemTitle         = card.Q<Label>("ItemTitle");

        if (collectibleData.urlIconS3 != null && collectibleData.urlIconS3 != "") 
            NetworkManager.Instance()._assetCRUD.GetImage(collectibleData.urlIconS3, (Texture2D image) =>
            {
                imageVE.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);

        itemTitle.text = collectibleData.title;

        if (collectibleData.getAssetBundle() == null || collectibleData.getAssetBundle().platform != Configurations.platform)
        {
            LoadingOverlay.AddWarningOverlay(card);
        }
        
        button.RegisterValueChangedCallback((evt) => { callback(evt, card); });
        button.name       =  "CollectiblePlacementCard_Select_" + collectibleData.id;
        PaintCard(card);
        return card;
    }
    
    /// <summary>
    /// Builds an accessory category button. isSelected adds the highlight border, and the callback
    /// runs on every click.
    /// </summary>
    public VisualElement InstantiateAccessoryCategoryCard(CollectibleDto collectibleData, Action callback, int itemCount, bool isSelected)
    {
        TemplateContainer card = accessoryCategoryCard.CloneTree();
        
        Button button           = card.Q<Button>("Background");
        if(isSelected)
            button.AddToClassList("PrimaryCTABorder");
        VisualElement imageVE   = card.Q<VisualElement>("ItemIcon");
        Label itemTitle         = card.Q<Label>("ItemTitle");

        if (collectibleData.urlIconS3 != null && collectibleData.urlIconS3 != "") 
            NetworkManager.Instance()._assetCRUD.GetImage(collectibleData.urlIconS3, (Texture2D image) =>
            {
                imageVE.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);

        VisualElement countVE = card.Q<VisualElement>("IsUsed");
        // The badge appears only for a positive count, but the count label is filled either way,
        // so 0 is written but hidden.
        countVE.style.display = itemCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        card.Q<Label>("ItemCount").text = itemCount.ToString();
        
        if (collectibleData.getAssetBundle() == null || collectibleData.getAssetBundle().platform != Configurations.platform)
        {
            LoadingOverlay.AddWarningOverlay(card);
        }

        itemTitle.text = collectibleData.title;
        
        button.clicked += callback;
        button.name       =  "AccessoryPlacementCard_Select_" + collectibleData.id;
        PaintCard(card);
        return card;
    }

    /// <summary>
    /// Attaches various callback actions to the passed element and all its child elements
    /// </summary>
    /// <param name="target">Root UI Element for the card being created</param>
    private void PaintCard(VisualElement target)
    {
        // Runs after each calling builder has named its buttons and set their tooltips. Wallet,
        // new-scene, leaderboard, notification, accessory-entry and blank cards, and featured
        // space cards, are returned without this step.
        TooltipHandler.instance.AddToolTips(target);
        LoadingOverlay.instance.AddDimmers(target);
        ButtonAnalytics.instance.SubscribeToAnalytics(target);
    }

    /// <summary>
    /// The wallet id is split on ':'. For example, "chain:abc" shows "chain" as the blockchain and
    /// "abc" as the id, and any segment after a second colon is not displayed. The full id still
    /// names the delete button, and deleting only runs the caller's disconnectPrompt.
    /// </summary>
    public VisualElement InstantiateWalletListing(string walletId, Action disconnectPrompt)
    {
        TemplateContainer template = walletCard.CloneTree();
        var parts                  = walletId.Split(":");
        
        template.Q<Label>("Blockchain").text = parts[0];
        template.Q<Label>("WalletId").text   = parts[1];

        Button deleteButton        = template.Q<Button>("DeleteButton");
        deleteButton.clicked      += disconnectPrompt;
        deleteButton.name          = "WalletListing_Remove_" + walletId;
        
        return template;
    }
    public VisualElement InstantiateNewSceneCard()
    {
        TemplateContainer template = newSceneCard.CloneTree();
        Button background = template.Q<Button>("Background");
        // Opens a blank SceneDto, and openScene passes a null environment with it.
        background.clicked += delegate { openScene(new SceneDto()); };
        background.name    =  "SceneCard_New";
        return template;
    }
    /// <summary>
    /// Builds a leaderboard row for the given place. The avatar loads later, and the splash button
    /// opens the profile by user id.
    /// </summary>
    public VisualElement InstantiateLeaderboardCard(UserDetailsDto user, int place)
    {
        TemplateContainer card = leaderboardCard.CloneTree();
        if (user.icon != null && user.icon != "") 
            NetworkManager.Instance()._assetCRUD.GetImage(user.icon, (Texture2D image) =>
            {
                card.Q<VisualElement>("ProfileIconImage").style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        card.Q<Label>("Place").text = place.ToString();
        card.Q<Label>("Username").text = user.username;
        DateTime date = DateTime.Parse(user.createdAt);
        // createdAt is parsed with DateTime.Parse and shown as the full month name and four-digit
        // year. seasonalXp is interpolated, so 1500 becomes "1500 XP".
        card.Q<Label>("UserSince").text = "Member since " + date.ToString("MMMM yyyy");
        var experience = user.seasonalXp; 
        card.Q<Label>("UserExperience").text = $"{experience} XP";
        
        Button background = card.Q<Button>("UserSplash");
        background.clicked += delegate { openUserProfile(user.id); };
        background.name    =  "Leaderboard_UserLink_" + user.id;

        return card;
    }
    
    #endregion
    
    //Generalized Download Section
    public void startDownload(AssetBundleDto bundle, string title, Action<float, string> loaderCall, Action refreshCall)
    {
        // The success callback toasts the title and then calls refreshCall. refreshCall is also
        // passed as the final argument to PreloadAssetBundle. loaderCall receives progress values
        // and a title for the card's progress bar, and errors go to the global error toaster.
        NetworkManager.Instance()._assetCRUD.PreloadAssetBundle(bundle, ToasterFactory.Instance().GlobalErrorToaster, loaderCall, 
            () =>
            {
                ToasterFactory.Instance().GlobalToaster("Successfully installed " + title + ".", ToasterFactory.AlertLevel.success);
                refreshCall();
            }, refreshCall);
    }
    /// <summary>
    /// Stops a running transfer or removes the stored bundle through one call and then refreshes at
    /// once. The cards rely on this when their delete button acts as both cancel and uninstall.
    /// </summary>
    public void stopDownload(AssetBundleDto bundle, Action refreshCall)
    {

        NetworkManager.StopOrRemoveDownload(bundle);
        refreshCall();
    }
    
}
