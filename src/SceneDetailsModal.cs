/*
 * Runs a modal that shows and edits one SceneDto. OnEnable binds the fields, and Configure, which
 * relies on them, then loads the dto, the two reaction callbacks and whether editing is allowed.
 * Saving writes the form values into openDto. A dto with no id is only passed to saveReaction;
 * otherwise it goes through UpdateScene first. A new thumbnail is picked from a file dialog,
 * loaded and resized as a preview, then uploaded, and the returned URL is stored on openDto.
 * Deleting asks for confirmation before calling DeleteScene and deleteReaction, and closing the
 * modal unlocks RuntimeSceneInput.
 */
using Battlehub.RTCommon;
using Battlehub.RTHandles;
using SFB;
using System.IO;
using System;
using UnityEngine;
using UnityEngine.UIElements;

public class SceneDetailsModal : ModalUI
{
    /// <summary>
    /// Receives openDto after it has been saved or deleted.
    /// </summary>
    public delegate void SceneUpdateReaction(SceneDto dto);
    public SceneUpdateReaction deleteReaction;
    public SceneUpdateReaction saveReaction;
    private Button confirmButton;
    private Button deleteButton;
    private Button UpdateThumbnail;

    private VisualElement Thumbnail;
    private DynamicLabelTextEntry title;
    private DynamicLabelTextEntry description;
    private Label creator;
    private Label updated;
    private Label ThumbnailName;

    /// <summary>
    /// ConfirmSceneDetails and the thumbnail upload write their changes into this dto.
    /// </summary>
    private SceneDto openDto;
    private Toggle published;
    private VisualElement publishedIcon;

    // Start is called before the first frame update
    public void Start()
    {
    }

    public override void OnEnable()
    {
        base.OnEnable();
        DynamicLabelTextEntry[] textFields = GetComponents<DynamicLabelTextEntry>();
        foreach (DynamicLabelTextEntry field in textFields)
        {
            if (field.LabelHandle == "CreationTitle")
            {
                title = field;
            }
            if (field.LabelHandle == "CreationDescription")
            {
                description = field;
            }
            // Submit is registered on every text field found, not only title and description, so
            // submitting any of them saves.
            field.RegisterSubmit(ConfirmSceneDetails);
        }
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;
        creator = root.Q<Label>("CreatedByName");
        updated = root.Q<Label>("LastUpdateValue");
        confirmButton = root.Q<Button>("CreationDetailsModal_SaveChanges");
        deleteButton = root.Q<Button>("CreationDetailsModal_DeleteScene");
        published = root.Q<Toggle>("CreationDetailsModal_PublishToggle");
        publishedIcon = root.Q<VisualElement>("PublishedIcon");
        UpdateThumbnail = root.Q<Button>("CreationDetailsModal_UploadCreationThumbnail");
        Thumbnail = root.Q<VisualElement>("Thumbnail");
        ThumbnailName = root.Q<Label>("ThumbnailName");
        published.RegisterValueChangedCallback(PublishedChanged);
        confirmButton.clicked += ConfirmSceneDetails;
        deleteButton.clicked += DeleteClickedCall;
        UpdateThumbnail.clicked += ChangeThumbnail;
    }

    private void ChangeThumbnail()
    {
        ExtensionFilter[] extensions = new[]
        {
            new ExtensionFilter("Image Files", new string[] { "png", "jpg", "jpeg" }),
        };
        // The dialog starts in this folder under the user's Documents, and the false argument
        // limits it to a single file.
        string screenshotsPath = @"/JalsaTra/Screenshots/";
        StandaloneFileBrowser.OpenFilePanelAsync("Open File", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + screenshotsPath, extensions, false, CollectFileNames);
    }

    private void CollectFileNames(string[] paths)
    {
        // A cancelled dialog gives an empty array, which is ignored here.
        if (paths.Length <= 0)
        {
            return;
        }
        FinishFileSelect(paths[0]);
    }
    private void FinishFileSelect(string filePath)
    {
        if (filePath == null || filePath == "")
        {
            return;
        }
        byte[] imageBytes = File.ReadAllBytes(filePath);
        
        // 2x2 placeholder; LoadImage replaces its size with that of the decoded image, and a
        // decode or resize failure is shown as an error toast before any upload.
        Texture2D imageValue = new Texture2D(2, 2);
        try
        {
            imageValue.LoadImage(imageBytes);
            imageValue = CoroutineHandler._instance.Resize(imageValue);
        }
        catch (Exception e)
        {
            NetworkResponse errorResponse = new NetworkResponse();
            errorResponse.error = e.Message;
            errorResponse.textData = e.Message;
            ToasterFactory.Instance().GlobalErrorToaster(errorResponse);
            return;
        }

        // The upload sends the original file from disk; the resized texture is only used as the
        // on-screen preview.
        NetworkManager.Instance()._assetCRUD.UploadImage(filePath, url => { 
            openDto.thumbnailUrlS3 = url; 
            Thumbnail.style.backgroundImage = imageValue;
            // The displayed name is the last URL segment, for example ".../thumbs/a.png" gives
            // "a.png".
            string[] split = url.Split("/");
            string name = split[split.Length - 1];
            ThumbnailName.text = name;
            ToasterFactory.Instance().GlobalToaster("Thumbnail successfully updated, Publish or Save the creation to keep these changes.", ToasterFactory.AlertLevel.success);
        }, ToasterFactory.Instance().GlobalErrorToaster);
    }

    private void PublishedChanged(ChangeEvent<bool> evt)
    {
        UpdatePublishedButton(evt.newValue);
    }

    /// <summary>
    /// Keeps the toggle label and icon in step with the published value.
    /// </summary>
    private void UpdatePublishedButton(bool value)
    {
        published.label = value ? "Published" : "Unpublished";
        publishedIcon.style.backgroundImage = value ? ToasterFactory.Instance().publishedImage : ToasterFactory.Instance().draftImage;
    }

    void ConfirmSceneDetails()
    {
        openDto.title = title.GetValue();
        openDto.description = description.GetValue();
        openDto.published = published.value;
        
        // With no id nothing is sent: the local path calls saveReaction before closing, while the
        // server path closes first and then calls it.
        if(openDto.id == null)
        {
            ToasterFactory.Instance().GlobalToaster("Creation Details Updated Locally, Publish or Save the creation to keep these changes.", ToasterFactory.AlertLevel.success);
            saveReaction.Invoke(openDto);
            closeModal();
            return;
        }

        NetworkManager.Instance()._sceneCRUD.UpdateScene(openDto, () => {
            ToasterFactory.Instance().GlobalToaster("Creation Details Updated", ToasterFactory.AlertLevel.success);
            closeModal();
            saveReaction.Invoke(openDto);
        }, ToasterFactory.Instance().GlobalErrorToaster);
    }

    public override void closeModal()
    {
        base.closeModal();
        RuntimeSceneInput.locked = false;
    }

    /// <summary>
    /// Handlers are removed here because OnEnable adds them again on each enable, which would
    /// otherwise run each click twice.
    /// </summary>
    public override void OnDisable()
    {
        base.OnDisable();
        confirmButton.clicked -= ConfirmSceneDetails;
        deleteButton.clicked -= DeleteClickedCall;
        UpdateThumbnail.clicked -= ChangeThumbnail;
        published.UnregisterValueChangedCallback(PublishedChanged);
    }

    public void DeleteClickedCall()
    {
        ToasterFactory.Instance().GlobalConfirm("Delete this Creation?", "Deleting " + openDto.title, DeleteConfirmed);
    }

    public void DeleteConfirmed()
    {
        NetworkManager.Instance()._sceneCRUD.DeleteScene(openDto.id, () => {
            ToasterFactory.Instance().GlobalToaster("Creation Deleted", ToasterFactory.AlertLevel.success);
            closeModal();
            deleteReaction.Invoke(openDto);
        }, ToasterFactory.Instance().GlobalErrorToaster);
    }

    /// <summary>
    /// With editable false, the fields and toggle are disabled and the thumbnail, save and delete
    /// buttons are hidden. UpdatePublishedButton is called directly because setting published.value
    /// to its current value raises no change event.
    /// </summary>
    internal void Configure(SceneDto sceneDto, SceneUpdateReaction onDelete, SceneUpdateReaction onSave, bool editable = true)
    {
        deleteReaction = onDelete;
        saveReaction = onSave;
        openDto = sceneDto;

        published.value = sceneDto.published;
        UpdatePublishedButton(sceneDto.published);
        published.SetEnabled(editable);
        title.UpdateValue(sceneDto.title);
        title.SetEnabled(editable);
        description.UpdateValue(sceneDto.description);
        description.SetEnabled(editable);
        creator.text = sceneDto.creator.username;
        // A null or empty updatedAt shows today's date; otherwise the string is parsed with
        // DateTime.Parse.
        DateTime updatedTime = sceneDto.updatedAt == null || sceneDto.updatedAt == "" ? DateTime.Now : DateTime.Parse(sceneDto.updatedAt);
        updated.text = updatedTime.ToShortDateString();
        UpdateThumbnail.style.display = editable ? DisplayStyle.Flex : DisplayStyle.None;
        // Without a thumbnail URL, the name and image from the previous Configure call are left in
        // place.
        if(sceneDto.thumbnailUrlS3 != null && sceneDto.thumbnailUrlS3 != "")
        {
            string[] split = sceneDto.thumbnailUrlS3.Split("/");
            string name = split[split.Length - 1];
            ThumbnailName.text = name;
            NetworkManager.Instance()._assetCRUD.GetImage(sceneDto.thumbnailUrlS3, image => {
                Thumbnail.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        }
        if (!editable)
        {
            confirmButton.style.display = DisplayStyle.None;
            deleteButton.style.display = DisplayStyle.None;
        }
        else
        {
            confirmButton.style.display = DisplayStyle.Flex;
            deleteButton.style.display = DisplayStyle.Flex;
        }
    }

}
