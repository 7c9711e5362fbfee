/*
 * Shows a share dialog for a scene or collectible: the Configure overloads build the share text
 * from the item, load or accept its image, and set the thumbnail and a public image link derived
 * from the image's file name. OnEnable finds the text entry and controls by name, and the post
 * button builds a tweet intent URL from the text, image link and hashtags, logs it to analytics
 * and opens it. Configure writes into shareText and Thumbnail, so OnEnable must run first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

public class ShareModal : ModalUI
{
    private Button confirmButton;
    private VisualElement Thumbnail;
    public Texture2D shareImage;
    public string imageUrl;
    private DynamicLabelTextEntry shareText;
    private SceneDto openDto;
    private Button postTwitter;
    private Toggle social1;
    private Toggle social2;
    private Toggle social3;
    private List<string> hashtags = new List<string> {"MeltaFenToysDigital"};
    public void Start()
    {
    }

    public override void OnEnable()
    {
        base.OnEnable();
        // Every DynamicLabelTextEntry on the object gets ConfirmSceneDetails as its submit
        // handler, not only the ShareText one.
        foreach (DynamicLabelTextEntry entry in GetComponents<DynamicLabelTextEntry>())
        {
            switch (entry.LabelHandle)
            {
                case "ShareText":
                    shareText = entry;
                    break;
            }
            entry.RegisterSubmit(ConfirmSceneDetails);
        }

        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        confirmButton = root.Q<Button>("ConfirmButton");
        postTwitter = root.Q<Button>("ShareModal_TwitterPost");
        postTwitter.clicked += OpenTwitter;
        social1 = root.Q<Toggle>("Social1");
        social2 = root.Q<Toggle>("Social2");
        social3 = root.Q<Toggle>("Social2");
        Thumbnail = root.Q<VisualElement>("Thumbnail");

        confirmButton.clicked += ConfirmSceneDetails;
    }

    private void OpenTwitter()
    {
        string url = "http://twitter.com/intent/tweet";
        var newLine = "\n";
        // Text and link are URL-escaped so spaces, newlines and ampersands stay inside their query
        // parameters; the newline is appended before escaping.
        url += "?text=" + UnityWebRequest.EscapeURL(shareText.GetValue()+newLine);

        // imageUrl stays null until a Configure overload sets it, and the url parameter is then
        // left out.
        if (imageUrl != null)
            url += "&url=" + UnityWebRequest.EscapeURL(imageUrl);

        url += "&hashtags=" + string.Join(",",hashtags);
        NetworkManager.Instance()._analyticCRUD.ExternalPageEvent(url);
        Application.OpenURL(url);
    }

    private void ConfirmSceneDetails()
    {
        bool firstSocial = social1.value;
    }

    public override void closeModal()
    {
        base.closeModal();
        // Runs after the base close; the null check covers callers that passed no OnClose.
        beforeClose?.Invoke();
    }

    public override void OnDisable()
    {
        base.OnDisable();
        confirmButton.clicked -= ConfirmSceneDetails;
    }

    /// <summary>
    /// Fetches the image asynchronously and finishes configuring in the callback with the original
    /// URL; if the fetch fails, the global error toaster is called and nothing here is updated.
    /// </summary>
    internal void Configure(string imageUrl, string text)
    {
        NetworkManager.Instance()._assetCRUD.GetImage(imageUrl, (image) => {
          Configure(image, text, imageUrl);
        }, ToasterFactory.Instance().GlobalErrorToaster);
    }

    private System.Action beforeClose;

    internal void Configure(Texture2D image, string text, string url, System.Action OnClose = null)
    {
        this.shareImage = image;
        this.shareText.UpdateValue(text);
        // Keeps only the last path segment, e.g. a/b/abc.png gives abc.png, and rebuilds the link
        // under a fixed public host; a URL without slashes is used whole.
        var pieces = url.Split("/");
        imageUrl = "http://public-assets.meltafendigital.example/" + pieces[pieces.Length-1];
        // A null image leaves the current thumbnail unchanged.
        if(image != null)
            this.Thumbnail.style.backgroundImage = image;
        // Replaces any earlier close callback; omitting OnClose clears it.
        beforeClose = OnClose;
    }
    
    internal void Configure(CollectibleDto collectible, Texture2D image)
    {
        Configure(image, $"{collectible.collectibleRarity} {collectible.title} on MeltaFen Toys Digital", collectible.urlIconS3);
    }

    internal void Configure(SceneDto scene, Texture2D image)
    {
        Configure(image, $"{scene.title} by {scene.creator.username} on MeltaFen Toys Digital", scene.thumbnailUrlS3);
    }

    internal void Configure(CollectibleDto collectible)
    {
        Configure(collectible.urlIconS3, $"{collectible.collectibleRarity} {collectible.title} on MeltaFen Toys Digital");
    }

    internal void Configure(SceneDto scene)
    {
        Configure(scene.thumbnailUrlS3, $"{scene.title} by {scene.creator.username} on MeltaFen Toys Digital");
    }
}
