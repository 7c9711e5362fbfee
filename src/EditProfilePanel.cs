/*
 * Builds the profile editing screen and sends the user's changes back to the server. OnEnable
 * finds the UI elements and wires their buttons. It loads previews for three preset banners and
 * picks out the text entries by their LabelHandle. It then requests the current user's page, whose
 * callback reaches Configure(UserDetailsDto) to fill the labels and entries. userProfile is the
 * shared state: banner picks and image uploads write splashCard and icon into it, and saveChanges
 * reads them back. Banner, upload and save handlers therefore rely on Configure having run first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

public class EditProfilePanel : TrackedPage
{
    #region "UI Wires"
    /// <summary>
    /// The four entries are assigned in OnEnable by matching each DynamicLabelTextEntry component's
    /// LabelHandle; a handle with no matching component leaves its field null.
    /// </summary>
    private DynamicLabelTextEntry usernameEntry;
    private DynamicLabelTextEntry emailEntry;
    private DynamicLabelTextEntry statusEntry;
    private DynamicLabelTextEntry storeEmailEntry;
    private EditProfileForm editProfileForm;

    private Button userSplash;

    private Label userName;

    private Label joinDate;

    private Label experience;

    private Label followCount;

    private Button saveButton;
    private Button banner1;
    private Button banner2;
    private Button banner3;
    private Button verifyEmail;

    /// <summary>
    /// Holds the profile from the last Configure call; banner and upload handlers change splashCard
    /// and icon here, and saveChanges sends those values.
    /// </summary>
    private UserDetailsDto userProfile;
    #endregion
    private Button userIconButton;
    private VisualElement userIconImage;
    private VisualElement root;
    private Button removeStoreEmail;
    /// <summary>
    /// The store email as last received from the server, or null after removal;
    /// UpdateVerificationDisplay compares it with the entry's current text.
    /// </summary>
    private string storeEmail;

    public override void OnEnable()
    {
        base.OnEnable();

        root = GetComponent<UIDocument>().rootVisualElement;
        // Configure runs from the GetUserPage callback and adds and removes its own loader,
        // separate from this one around setup.
        LoadingOverlay.AddStaticLoader(root);
        userSplash = root.Q<Button>("UserSplash");
        userName = root.Q<Label>("Username");
        joinDate = root.Q<Label>("UserSince");
        saveButton = root.Q<Button>("EditProfile_SaveChanges");
        userIconButton = root.Q<Button>("ProfileIconButton");
        userIconImage = root.Q<VisualElement>("ProfileIconImage");
        experience = root.Q<Label>("UserExperience");
        followCount = root.Q<Label>("UserFollowers");
        removeStoreEmail = root.Q<Button>("StoreEmailRemoval");
        verifyEmail = root.Q<Button>("StoreEmailValidation");

        // Picking a preset banner loads only the banner image, so fields typed but not yet saved
        // are kept. skipNextRecord keeps that change from being recorded as a new navigation step.
        Action<string> updateBanner = (url) =>
        {
            userProfile.splashCard = url;
            NavHistoryManager.skipNextRecord = true;
            NetworkManager.Instance()._assetCRUD.GetImage(url, (image) =>
            {
                userSplash.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        };
        banner1 = root.Q<Button>("EditProfile_UseBanner1");
        banner2 = root.Q<Button>("EditProfile_UseBanner2");
        banner3 = root.Q<Button>("EditProfile_UseBanner3");
        // Each preview uses the same URL that its click handler passes to updateBanner, so the
        // picked banner matches the preview shown on the button.
        NetworkManager.Instance()._assetCRUD.GetImage("https://public-staging.example/spawn1.jpg",(image) =>
        {
            banner1.style.backgroundImage = new StyleBackground(image);
        },ToasterFactory.Instance().GlobalErrorToaster);
        NetworkManager.Instance()._assetCRUD.GetImage("https://public-staging.example/spawn2.jpg", (image) =>
        {
            banner2.style.backgroundImage = new StyleBackground(image);
        }, ToasterFactory.Instance().GlobalErrorToaster);
        NetworkManager.Instance()._assetCRUD.GetImage("https://public-staging.example/spawn3.jpg", (image) =>
        {
            banner3.style.backgroundImage = new StyleBackground(image);
        }, ToasterFactory.Instance().GlobalErrorToaster);
        banner1.clicked += () =>
        {
            updateBanner("https://public-staging.example/spawn1.jpg");
        };
        banner2.clicked += () =>
        {
            updateBanner("https://public-staging.example/spawn2.jpg");
        };
        banner3.clicked += () =>
        {
            updateBanner("https://public-staging.example/spawn3.jpg");
        };

        // OnDisable removes this handler and saveChanges; the remaining handlers are attached
        // again on every enable.
        userIconButton.Q<Button>("EditProfile_ChangeUserIcon").clicked += uploadIcon;
        root.Q<Button>("EditProfile_UploadNewBanner").clicked += uploadPhoto;
        saveButton.clicked += saveChanges;

        editProfileForm = GetComponent<EditProfileForm>();

        // Every component is checked against all four handles, so if two components share a handle
        // the later one in the GetComponents order is kept.
        foreach (DynamicLabelTextEntry textEntry in GetComponents<DynamicLabelTextEntry>())
        {
            if (textEntry.LabelHandle == "UsernameEntry")
            {
                usernameEntry = textEntry;
            }
            if (textEntry.LabelHandle == "EmailEntry")
            {
                emailEntry = textEntry;
            }
            if (textEntry.LabelHandle == "StatusEntry")
            {
                statusEntry = textEntry;
            }
            if (textEntry.LabelHandle == "StoreEmailEntry")
            {
                storeEmailEntry = textEntry;
            }
        }

        // The store email entry gets UpdateVerificationDisplay as its update callback, so the
        // Verify and Remove buttons can follow what is typed.
        storeEmailEntry.updateFunction = UpdateVerificationDisplay; 
        verifyEmail.clicked += () =>
        {
            // Sends the text currently in the entry, not the stored storeEmail value.
            NetworkManager.Instance()._userCRUD.verifyEmail(storeEmailEntry.GetValue());
        };
        removeStoreEmail.clicked += () =>
        {
            // Confirming clears the email on the server, in storeEmail, in userProfile and in the
            // entry; the cancel callback does nothing.
            ToasterFactory.Instance().GlobalConfirm("Removing MeltaFen Store Email", "This could make you ineligible for some rewards, would you like to continue?", () =>
            {
                NetworkManager.Instance()._userCRUD.removeEmail();
                storeEmail = null;
                userProfile.storeEmail = null;
                storeEmailEntry.UpdateValue("");
            }, () => { }, "Remove Email", "Cancel", "", null);
        };

        var scroll = root.Q<ScrollView>();
        // With no ScrollView in the document the null-conditional skips the wheel handler.
        scroll?.RegisterCallback<WheelEvent>(evt =>
        {
            // Each wheel step moves the view by 200 times its vertical delta; for example, a delta
            // of 1 scrolls 200 units down and -1 scrolls 200 up. StopPropagation keeps the event
            // from reaching ancestor elements.
            scroll.scrollOffset = new Vector2(0, scroll.scrollOffset.y + 200f * evt.delta.y);
            evt.StopPropagation();
        });

        NetworkManager.Instance()._userCRUD.GetUserPage(NetworkManager.Instance().currentUser.id, Configure, ToasterFactory.Instance().GlobalErrorToaster);

        LoadingOverlay.RemoveStaticLoader(root);
    }

    private void UpdateVerificationDisplay()
    {
        bool verified = storeEmail != null && storeEmail.Equals(storeEmailEntry.GetValue());

        removeStoreEmail.style.display = verified ? DisplayStyle.Flex : DisplayStyle.None;
        verifyEmail.style.display = !verified ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void Start()
    {
        // Start runs after the first OnEnable, so editProfileForm is already set when the submit
        // function is registered.
        editProfileForm.RegisterSubmitFunction(saveChanges);
    }

    public void OnDisable()
    {
        userIconButton.Q<Button>("EditProfile_ChangeUserIcon").clicked -= uploadIcon;
        saveButton.clicked -= saveChanges;
    }

    private void uploadPhoto()
    {
        // The uploaded URL is only kept in userProfile; nothing reaches the server until
        // saveChanges sends it.
        uploadImage((url, texture) =>
        {
            userProfile.splashCard = url;
            userSplash.style.backgroundImage = new StyleBackground(texture);
        });
    }

    private void uploadIcon()
    {
        uploadImage((url, texture) =>
        {
            userProfile.icon = url;
            userIconImage.style.backgroundImage = new StyleBackground(texture);
        });
    }

    private void uploadImage(Action<string, Texture2D> assignUrl)
    {
        // Only png, jpg and jpeg files are offered, and the false argument below limits the dialog
        // to a single selection.
        var extensions = new[] {
                new SFB.ExtensionFilter("Image Files", "png", "jpg", "jpeg" ),
            };

        String defaultFolder = "/MeltaFenToysDigital/Screenshots/";

        SFB.StandaloneFileBrowser.OpenFilePanelAsync("Open File", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + defaultFolder, extensions, false, (string[] paths) =>
        {
            CollectFileNames(paths, assignUrl);
        });
    }

    private void CollectFileNames(string[] paths, Action<string, Texture2D> assignUrl)
    {
        // An empty selection does nothing, and only the first path is ever used.
        if (paths.Length > 0)
        {
            FinishFileSelect(paths[0], assignUrl);
        }
    }

    /// <summary>
    /// loads the selected image for preview, then uploads it and hands back its url
    /// </summary>
    private void FinishFileSelect(string filePath, Action<string, Texture2D> assignUrl)
    {
        if (filePath == null || filePath == "")
        {
            return;
        }

        byte[] imageBytes = File.ReadAllBytes(filePath);

        // The 2 by 2 size is only a starting size; LoadImage resizes the texture to the decoded
        // image.
        Texture2D imageValue = new Texture2D(2, 2);
        try
        {
            // A failed decode is turned into an exception so that it, like any failure in Resize,
            // takes the same error toast path and stops before uploading.
            if (!imageValue.LoadImage(imageBytes)) throw new Exception("The image could not be read.");
            imageValue = CoroutineHandler._instance.Resize(imageValue);
        }
        catch (Exception e)
        {
            // The exception message is wrapped in a NetworkResponse because the global error
            // toaster takes that type.
            NetworkResponse r = new NetworkResponse();
            r.error = e.Message;
            r.textData = e.Message;
            ToasterFactory.Instance().GlobalErrorToaster(r);
            return;
        }

        // The original file on disk is uploaded, not the resized texture; the texture is only the
        // preview handed to assignUrl along with the returned URL.
        NetworkManager.Instance()._assetCRUD.UploadImage(filePath, (url) =>
        {
            assignUrl.Invoke(url, imageValue);
        }, ToasterFactory.Instance().GlobalErrorToaster);
    }

    /// <summary>
    /// collects the form data and sends the profile update to the server
    /// </summary>
    private void saveChanges()
    {
        Dictionary<string, string> data = new Dictionary<string, string>();

        // Nothing is sent when GetFormData returns false.
        if (editProfileForm.GetFormData(out data))
        {
            // Ensures the request always carries a non-null email string, so a missing or null
            // email is sent as "".
            if (!data.ContainsKey("email")) { data.Add("email", ""); }
            if (data["email"] == null)
            {
                data["email"] = "";
            }
            // Images come from userProfile rather than the form, with null sent as "".
            data.Add("splashCard", userProfile.splashCard == null ? "" : userProfile.splashCard);
            data.Add("icon", userProfile.icon == null ? "" : userProfile.icon);
            NetworkManager.Instance()._userCRUD.UpdateUser(data, () =>
            {
                ToasterFactory.Instance().GlobalToaster("Profile Updated", ToasterFactory.AlertLevel.success);
                // currentUserEmail takes the email that was sent, which can be "" when the form
                // had none.
                if (data.ContainsKey("email"))
                {
                    NetworkManager.Instance().currentUserEmail = data["email"];
                }
            }, ToasterFactory.Instance().GlobalErrorToaster);
        }
        
    }

    private void Configure(UserPageDto newUserPage)
    {
        Configure(newUserPage.user);
    }

    private void Configure(UserDetailsDto newUserProfile)
    {
        LoadingOverlay.AddStaticLoader(root);
        userProfile = newUserProfile;
        if (newUserProfile.splashCard != null && newUserProfile.splashCard != "")
        {
            NetworkManager.Instance()._assetCRUD.GetImage(newUserProfile.splashCard, (image) =>
            {
                userSplash.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        }
        if (newUserProfile.icon != null && newUserProfile.icon != "")
        {
            NetworkManager.Instance()._assetCRUD.GetImage(newUserProfile.icon, (image) =>
            {
                userIconImage.style.backgroundImage = new StyleBackground(image);
            }, ToasterFactory.Instance().GlobalErrorToaster);
        }
        
        userName.text = newUserProfile.username;
        
        // DateTime.Parse reads createdAt with the current culture, and the label shows the full
        // month name and the four-digit year.
        DateTime date = DateTime.Parse(newUserProfile.createdAt);

        joinDate.text = "Member since " + date.ToString("MMMM yyyy");

        // The "n0" format groups thousands and drops decimals, so 12345 becomes "12,345" under an
        // en-US culture.
        root.Q<Label>("SeasonalExperience").text = string.Format("{0:n0}", newUserProfile.seasonalXp);
        root.Q<Label>("WeeklyXP").text = string.Format("{0:n0}", newUserProfile.weeklyXp);
        root.Q<Label>("UserRank").text = string.Format(newUserProfile.tier);

        root.Q<Label>("UserFollowers").text = string.Format("{0:n0}", newUserProfile.followers);

        // storeEmail is set before the entry and before UpdateVerificationDisplay, so a freshly
        // loaded store email matches the entry and shows Remove instead of Verify.
        storeEmail = newUserProfile.storeEmail;
        storeEmailEntry.UpdateValue(newUserProfile.storeEmail);
        usernameEntry.UpdateValue(newUserProfile.username);
        UpdateVerificationDisplay();
        emailEntry.UpdateValue(newUserProfile.email);
        statusEntry.UpdateValue(newUserProfile.status);
        LoadingOverlay.RemoveStaticLoader(root);
    }
}
