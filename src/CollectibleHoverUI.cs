/*
 * Shows a hover card for one placed collectible with its name, rarity, rarity icon and mint date,
 * plus delete, reset and store buttons. OnEnable looks up the elements and hooks the handlers, and
 * ready lets Configure run only after that. Once disable is set, Update fades the card over the
 * last quarter of duration, unless the pointer is over the card or its buttons (holdOpen). It then
 * deactivates the object. Delete and reset clicks are passed to the deleteClicked and resetClicked
 * delegates that the owner assigns.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class CollectibleHoverUI : MonoBehaviour
{
    public WebViewerModal webViewerModal;

    public delegate void ButtonClicked();
    private Button DeleteButton;
    private Button ResetButton;
    private Button storeButton;
    private Label collectibleName;
    private Label collectibleRarity;
    private Label mintInformation;
    private VisualElement collectibleRarityIcon;

    private VisualElement background;
    /// <summary>
    /// Counts down from duration while fading and is reset to duration whenever the card is held
    /// open or refreshed.
    /// </summary>
    float fadeTime = 1;
    float duration = 1;
    public ButtonClicked deleteClicked, resetClicked;

    public CollectibleDto openItem;
    public Guid openId;
    public bool holdOpen;
    public bool disable;
    bool ready = false;
    private Action storeClicked;

    private void OnEnable()
    {
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        background = root.Q<VisualElement>("Background");
        DeleteButton = root.Q<Button>("DeleteButton");
        ResetButton = root.Q<Button>("ResetButton");
        storeButton = root.Q<Button>("StoreButton");
        collectibleName = root.Q<Label>("CollectibleName");
        collectibleRarity = root.Q<Label>("RarityLabel");
        collectibleRarityIcon = root.Q<VisualElement>("RarityIcon");
        mintInformation = root.Q<Label>("MintInfo");

        ResetButton.clicked += CallResetClicked;
        ResetButton.RegisterCallback<MouseOverEvent>(MouseEntered);
        ResetButton.RegisterCallback<MouseOutEvent>(MouseLeft);

        DeleteButton.clicked += CallDeleteClicked;
        DeleteButton.RegisterCallback<MouseOverEvent>(MouseEntered);
        DeleteButton.RegisterCallback<MouseOutEvent>(MouseLeft);

        background.RegisterCallback<MouseOverEvent>(MouseEntered);
        background.RegisterCallback<MouseOutEvent>(MouseLeft);

        ready = true;
    }

    private void OnDisable()
    {
        ready = false;
        // The store click handler is swapped in Configure instead.
        ResetButton.clicked -= CallResetClicked;
        DeleteButton.clicked -= CallDeleteClicked;
        background.UnregisterCallback<MouseOverEvent>(MouseEntered);
        background.UnregisterCallback<MouseOutEvent>(MouseLeft);

        ResetButton.UnregisterCallback<MouseOverEvent>(MouseEntered);
        ResetButton.UnregisterCallback<MouseOutEvent>(MouseLeft);

        DeleteButton.UnregisterCallback<MouseOverEvent>(MouseEntered);
        DeleteButton.UnregisterCallback<MouseOutEvent>(MouseLeft);
    }

    // Update is called once per frame
    public void Update()
    {
        if (disable && !holdOpen)
        {
            fadeTime -= Time.deltaTime;
            // Opacity stays 1 until fadeTime falls below a quarter of duration. With duration 1, a
            // fadeTime of 0.125 gives opacity 0.5.
            background.style.opacity = Mathf.Min(1, fadeTime / (duration / 4f));
            if (fadeTime <= 0)
            {
                disable = false;
                fadeTime = duration;
                // Deactivating triggers OnDisable, which clears ready and unhooks the handlers
                // until the next enable.
                gameObject.SetActive(false);
            }
        }
        else
        {
            fadeTime = duration;
        }
    }

    private void MouseLeft(MouseOutEvent evt)
    {
        holdOpen = false;
    }

    /// <summary>
    /// Resets the timer and opacity, so a half-faded card becomes fully visible again.
    /// </summary>
    private void MouseEntered(MouseOverEvent evt)
    {
        holdOpen = true;

        fadeTime = duration;
        background.style.opacity = 1;
    }

    /// <summary>
    /// Calls made before OnEnable or with null data are ignored.
    /// </summary>
    public void Configure(CollectibleDto data, Guid id, bool resetable = true, bool editMode = false)
    {
        if(data == null || !ready)
        {
            return;
        }
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        openItem = data;
        openId = id;
        collectibleName.text = data.title;
        enableReset(resetable);
        // The delete and reset spacers show only in edit mode. The store spacer shows only outside
        // edit mode, and only for non-global items.
        root.Q<VisualElement>("DeleteSpacer").style.display = editMode ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q<VisualElement>("ResetSpacer").style.display = editMode ? DisplayStyle.Flex : DisplayStyle.None;
        root.Q<VisualElement>("StoreSpacer").style.display = (editMode || data.global) ? DisplayStyle.None : DisplayStyle.Flex;

        // The previous store handler is removed first, so a click opens only the most recently
        // configured item.
        if (storeClicked != null)
        {
            storeButton.clicked -= storeClicked;
        }
        storeClicked = () => {
            webViewerModal.Configure("https://collectibles.example/token/" + data.address + ":" + data.tokenId);
        };
        storeButton.clicked += storeClicked;

        // Global collectibles hide rarity and mint information.
        if (!data.global)
        {
            this.collectibleRarity.style.display = DisplayStyle.Flex;
            this.collectibleRarityIcon.style.display = DisplayStyle.Flex;
            this.mintInformation.style.display = DisplayStyle.Flex;

            
            if(!string.IsNullOrEmpty(data.collectibleRarity)) {
                // Only the first letter is capitalised, so "rare" becomes "Rare".
                this.collectibleRarity.text = data.collectibleRarity.Substring(0,1).ToUpper() + data.collectibleRarity.Substring(1);
            } else {
                this.collectibleRarity.text = data.collectibleRarity;
            }

            // An icon URL takes priority. Failing that, rarityColor is used if it parses and a
            // rarity is set, then the configured colour for the rarity name, and otherwise a clear
            // background.
            if(data.collectibleRarityIconUrl != null) {
                NetworkManager.Instance()._assetCRUD.GetImage(data.collectibleRarityIconUrl, (Texture2D image) => {
                                    collectibleRarityIcon.style.backgroundImage = new StyleBackground(image);
                }, ToasterFactory.Instance().GlobalErrorToaster);
            } else {
                Color rarityColor;
                if(data.rarityColor != null && ColorUtility.TryParseHtmlString(data.rarityColor, out rarityColor) && data.collectibleRarity != null) {
                    collectibleRarityIcon.style.backgroundColor = rarityColor;
                } else if(data.collectibleRarity != null && Configurations.instance.rarities.ContainsKey(data.collectibleRarity)) {
                    collectibleRarityIcon.style.backgroundColor = Configurations.instance.rarities[data.collectibleRarity];
                } else {
                    collectibleRarityIcon.style.backgroundColor = Color.clear;
                }
            }

            // A mint date that does not parse throws here; a null or empty date leaves the text empty.
            this.mintInformation.text = !string.IsNullOrEmpty(data.mintedDate) ? "Minted on: " + DateTime.Parse(data.mintedDate).ToShortDateString() : "";
        } else {
            this.collectibleRarity.style.display = DisplayStyle.None;
            this.collectibleRarityIcon.style.display = DisplayStyle.None;
            this.mintInformation.style.display = DisplayStyle.None;
        }
    }

    public void enableReset(bool enabled)
    {
        ResetButton.SetEnabled(enabled);
    }

    /// <summary>
    /// The owner must assign deleteClicked before any click, since an unset delegate throws when
    /// invoked.
    /// </summary>
    private void CallDeleteClicked()
    {
        deleteClicked();
    }

    /// <summary>
    /// resetClicked must be assigned before any click, for the same reason.
    /// </summary>
    private void CallResetClicked()
    {
        resetClicked();
    }

    /// <summary>
    /// Cancels a pending fade and restores full opacity.
    /// </summary>
    internal void refreshTimer() {
        fadeTime = duration;
        background.style.opacity = 1;
        disable = false;
    }
}
