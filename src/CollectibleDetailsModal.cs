/*
 * Fills a modal with one collectible's details. OnEnable looks up the named elements and wires the
 * two text buttons. Configure, called with a CollectibleDto, sets the title, description, icons,
 * rarity, mint date and chain address, loads images asynchronously, and then sends a view
 * analytics event. The Read more and Show less buttons switch the description between fulltext and
 * its truncated form.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class CollectibleDetailsModal : ModalUI
{
    private Label title, description, rarityLabel, mintId, blockchain, address;
    private Button readMore, showLess;

    private VisualElement rarityIcon, collectibleIcon;
    private GroupBox infoBox, mintLine;
    private string fulltext;


    public override void OnEnable()
    {
        base.OnEnable();
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;

        //makes it so scrollview doesn't get size increase cause by text info
        root.Q<ScrollView>().pickingMode = PickingMode.Ignore;

        readMore = root.Q<Button>("ReadMore");
        readMore.clicked += displayFullText;
        showLess = root.Q<Button>("ShowLess");
        showLess.clicked += displayTruncatedText;
        showLess.style.display = DisplayStyle.None;

        mintLine = root.Q<GroupBox>("MintedLine");
        title = root.Q<Label>("Title");
        description = root.Q<Label>("Description");
        rarityLabel = root.Q<Label>("RarityLabel");
        mintId = root.Q<Label>("MintId");
        blockchain = root.Q<Label>("Blockchain");
        address = root.Q<Label>("Address");

        rarityIcon = root.Q<VisualElement>("RarityIcon");
        collectibleIcon = root.Q<VisualElement>("PreviewIcon");
        infoBox = root.Q<GroupBox>("InfoBox");

    }

    public override void OnDisable()
    {
        base.OnDisable();
        // OnEnable adds these handlers again each time it runs, so removing them here keeps a
        // re-enabled modal from running each handler twice.
        readMore.clicked -= displayFullText;
        showLess.clicked -= displayTruncatedText;
    }

    private void displayTruncatedText()
    {
        readMore.style.display = DisplayStyle.Flex; showLess.style.display = DisplayStyle.None;
        int limit = getTextLimit(Screen.width);
        // Uses the limit for the current screen width, which may have changed since Configure; a
        // fulltext shorter than that limit is kept whole.
        description.text = fulltext.Substring(0, Math.Min(limit, fulltext.Length)) + "...";
    }

    private void displayFullText()
    {
        readMore.style.display = DisplayStyle.None; 
        showLess.style.display = DisplayStyle.Flex;
        description.text = fulltext;
    }

    public void Configure(CollectibleDto collectibleDto)
    {
        title.text = collectibleDto.title;

        // A null description becomes an empty string, so the Length check below and the Substring
        // in displayTruncatedText work on a real string.
        fulltext = collectibleDto.description == null ? "" : collectibleDto.description;
        int limit = getTextLimit(Screen.width);
        // Example: on a 1920-pixel-wide screen the limit is 400. A 500-character description shows
        // its first 400 characters plus "..." with Read more visible, while a 300-character one
        // shows whole with both buttons hidden.
        if (fulltext.Length > limit)
        {
            description.text = fulltext.Substring(0, limit) + "...";
            readMore.style.display = DisplayStyle.Flex;
            showLess.style.display = DisplayStyle.None;
        }
        else
        {
            description.text = fulltext;
            readMore.style.display = DisplayStyle.None; //make invisible
            showLess.style.display = DisplayStyle.None;
        }

        // Global collectibles have no rarity, mint or address info. The early return below skips
        // all of it, after sending the view analytics event.
        infoBox.style.display = collectibleDto.global ? DisplayStyle.None : DisplayStyle.Flex;
        // The preview icon loads for global and non-global collectibles alike, and the texture is
        // set whenever the download callback fires, which can be after Configure has returned.
        if (collectibleDto.urlIconS3 != null)
        {
            NetworkManager.Instance()._assetCRUD.GetImage(collectibleDto.urlIconS3, (image) =>
            {
                collectibleIcon.style.backgroundImage = image;
            }, ToasterFactory.Instance().GlobalErrorToaster);
        }
        if (collectibleDto.global)
        {
            NetworkManager.Instance()._analyticCRUD.ViewCollectibleEvent(collectibleDto.global, collectibleDto.id);
            return;
        }

        if (collectibleDto.collectibleRarity != null && collectibleDto.collectibleRarity != "")
        {
            // Capitalises only the first character and keeps the rest as sent, so "rare" shows as
            // "Rare"; a null or empty rarity shows "Unknown".
            rarityLabel.text = collectibleDto.collectibleRarity.Substring(0, 1).ToUpper() + collectibleDto.collectibleRarity.Substring(1);
        }
        else
        {
            rarityLabel.text = "Unknown";
        }

        // A rarity icon URL takes precedence over any colour; if that download fails, the error
        // toast is shown and the icon element is hidden.
        if (collectibleDto.collectibleRarityIconUrl != null)
        {
            NetworkManager.Instance()._assetCRUD.GetImage(collectibleDto.collectibleRarityIconUrl, (image) =>
            {
                rarityIcon.style.backgroundImage = image;
            }, (err) =>
            {
                ToasterFactory.Instance().GlobalErrorToaster(err);
                rarityIcon.style.display = DisplayStyle.None;
            });
        }
        else
        {
            // Without an icon URL, the swatch colour comes from rarityColor when it parses as an
            // HTML colour string, otherwise from the configured colour for that rarity name,
            // otherwise transparent.
            if (collectibleDto.rarityColor != null && ColorUtility.TryParseHtmlString(collectibleDto.rarityColor, out Color color))
            {
                rarityIcon.style.backgroundColor = color;
            }
            else if (collectibleDto.collectibleRarity != null && Configurations.instance.rarities.ContainsKey(collectibleDto.collectibleRarity))
            {
                rarityIcon.style.backgroundColor = Configurations.instance.rarities[collectibleDto.collectibleRarity];
            }
            else
            {
                rarityIcon.style.backgroundColor = Color.clear;
            }

        }

        // A null or empty mintedDate counts as not minted and hides both the mint id label and its
        // line.
        bool hasMinted = collectibleDto.mintedDate != null && collectibleDto.mintedDate != "";

        mintId.style.display = hasMinted ? DisplayStyle.Flex : DisplayStyle.None;
        mintLine.style.display = hasMinted ? DisplayStyle.Flex : DisplayStyle.None;

        if (hasMinted)
        {
            mintId.text = DateTime.Parse(collectibleDto.mintedDate).ToShortDateString();
        }

        Debug.Log(mintId.text);
        // The address is read as colon-separated parts: the first part fills the blockchain label
        // and the second the address label, so "chain:value" shows "chain" and "value".
        string[] tempAddress = collectibleDto.address.Split(':');
        blockchain.text = tempAddress[0];
        address.text = tempAddress[1];

        NetworkManager.Instance()._analyticCRUD.ViewCollectibleEvent(collectibleDto.global, collectibleDto.id);
    }

    /// <summary>
    /// Picks a character limit by rounding width/1000 to the nearest whole number. 1920 gives 2 and
    /// 400 characters, and 2560 gives 3 and 700, while widths below 500 or above 4500 fall to the
    /// default 150.
    /// </summary>
    public int getTextLimit(float screensize)
    {
        float incr = Mathf.Round(screensize / 1000);
        return incr switch
        {
            1 => 150,
            2 => 400,
            3 => 700,
            4 => 1000,
            _ => 150,
        };
    }
}
