/*
 * Displays the notifications in NetworkManager's list one at a time. The Configure overloads turn
 * an index, an id or a notification object into its list position and then into display fields,
 * and the Next and Previous buttons step that position. OnEnable binds the elements and click
 * handlers. Opening a notification also records it in PlayerPrefs for the current user, so the
 * dropdown can recount.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
public class NotificationModal : ModalUI
{
    private static NotificationModal notifModal;
    Label title;
    Label description;
    VisualElement notifImage;
    VisualElement next;
    VisualElement prev;
    Button clickableImage;
    Button clickableModal;
    GroupBox textArea;

    /// <summary>
    /// This is the list position of the shown notification. Only Configure(NotificationDto) sets
    /// it, and the arrows and Next/Previous read it.
    /// </summary>
    private int notifIndex;
    private string url;

    public NotificationsDropdown notificationsDropdown;

    float scrollSpeed = 300;
    public void Start()
    {
        notifModal = this;
        GetComponent<UIDocument>().sortingOrder = 3;
        this.gameObject.SetActive(false);
    }

    public override void OnEnable(){
        base.OnEnable();
        var rootVisualElement = GetComponent<UIDocument>().rootVisualElement;
        title = rootVisualElement.Q<Label>(name: "Title");
        description = rootVisualElement.Q<Label>(name: "Content");
        notifImage = rootVisualElement.Q<VisualElement>(name: "Image");
        textArea = rootVisualElement.Q<GroupBox>(name: "TextArea");
        next = rootVisualElement.Q<VisualElement>(name: "NextNotif");
        prev = rootVisualElement.Q<VisualElement>(name: "PrevNotif");
        clickableModal = rootVisualElement.Q<Button>(name: "NotificationModal_TextLink");
        // Both link buttons act only when url is non-empty, logging an external-page analytics
        // event before opening the address stored by the last Configure.
        clickableModal.clicked += (()=>{
            if(url!= null && url != ""){
                NetworkManager.Instance()._analyticCRUD.ExternalPageEvent(url);
                Application.OpenURL(url);
            }
        });
        clickableImage = rootVisualElement.Q<Button>(name: "NotificationModal_ImageLink");
        clickableImage.clicked += (() =>{
            if(url!= null && url != ""){
                NetworkManager.Instance()._analyticCRUD.ExternalPageEvent(url);
                Application.OpenURL(url);
            }
        });
        next.Q<Button>(name: "NotificationModal_Next").clicked += NextNotif;
        prev.Q<Button>(name: "NotificationModal_Previous").clicked += PrevNotif;
        
        fixScrollSpeeds(rootVisualElement);
    }
    private void PrevNotif(){
        Configure(notifIndex-1);
    }
    private void NextNotif(){
        Configure(notifIndex+1);
    }

    public static NotificationModal Instance()
    {
        if (notifModal == null)
        {
            notifModal = Resources.FindObjectsOfTypeAll(typeof(NotificationModal))[0] as NotificationModal;
        }
        return notifModal;
    }

    public void Configure(int index)
    {
        Configure(NetworkManager.Instance().notifications[index]);
    }
    public void Configure(string id)
    {
        Configure(NetworkManager.Instance().notifications.Find(notif => notif.id == id));
    }
    public void Configure(NotificationDto notif)
    {
        // IndexOf returns -1 when the object is not in the list, which hides the Previous arrow.
        notifIndex = NetworkManager.Instance().notifications.IndexOf(notif);
        Configure(notif.Title, notif.Content, notif.imageUrl, notif.id, notif.linkUrl);
    }

    /// <summary>
    /// Takes over wheel handling on the first ScrollView. When the content is taller than the view,
    /// the offset moves by scrollSpeed times the wheel delta (a delta of 1 moves it 300). Otherwise
    /// the event is stopped so nothing scrolls.
    /// </summary>
    void fixScrollSpeeds(VisualElement elem){
                var scroll = elem.Q<ScrollView>();
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;

                scroll.RegisterCallback<WheelEvent>((WheelEvent evt) => 
                {
                    if(scroll.contentRect.height < scroll.contentContainer.contentRect.height)
                    {
                        // Normalize scrolling speed between various platforms
                        scroll.scrollOffset = new Vector2(0, scroll.scrollOffset.y + scrollSpeed * evt.delta.y);
                        evt.StopPropagation();
                    }else{
                        evt.StopImmediatePropagation();
                    }
                }, TrickleDown.NoTrickleDown);
    }

    public void Configure(string titleValue, string descriptionValue, string imageUrl, string notifId, string urlToOpen=null)
    {
        if(!gameObject.activeSelf)
            gameObject.SetActive(true);
        
        url=urlToOpen;
        title.style.display = (titleValue==null||titleValue=="")?DisplayStyle.None:DisplayStyle.Flex;
        title.text = titleValue;
        description.style.display = (descriptionValue==null|| descriptionValue=="")?DisplayStyle.None:DisplayStyle.Flex;
        description.text = descriptionValue;
        // The text area hides only when the description is empty, and the image then takes 100%
        // height instead of 40%.
        textArea.style.display = (description.style.display==DisplayStyle.None)?DisplayStyle.None:DisplayStyle.Flex;
        clickableImage.style.height = textArea.style.display == DisplayStyle.None?new StyleLength(new Length(100, LengthUnit.Percent)):new StyleLength(new Length(40,LengthUnit.Percent));
        if(imageUrl != null && imageUrl!="")
        {
            clickableImage.style.display = DisplayStyle.Flex;
            // The image loads asynchronously, so the previous texture stays until the callback
            // replaces it. Failures go to the global error toaster.
            NetworkManager.Instance()._assetCRUD.GetImage(imageUrl, (image) =>
            {
                notifImage.style.backgroundImage = image;

            },ToasterFactory.Instance().GlobalErrorToaster);
        
            // With an image, the image is the link and is disabled when there is no URL. Without
            // an image, the text link shows only when a URL exists.
            clickableImage.SetEnabled(urlToOpen!=null&&urlToOpen!="");
            clickableModal.style.display = DisplayStyle.None;
        }else{
            clickableImage.style.display = DisplayStyle.None;
            clickableModal.style.display = (urlToOpen!=null&&urlToOpen!="")?DisplayStyle.Flex:DisplayStyle.None;
        }
        // The key joins the notification id and the user id, and its presence alone marks the
        // notification as seen. So the dropdown count refreshes only on the first view.
        if(!PlayerPrefs.HasKey(notifId+NetworkManager.Instance().currentUser.id)){
            PlayerPrefs.SetInt(notifId+NetworkManager.Instance().currentUser.id, 0);
            notificationsDropdown.HandleNotifCount();
        }
        prev.style.display = notifIndex <= 0?DisplayStyle.None:DisplayStyle.Flex;
        next.style.display = notifIndex == NetworkManager.Instance().notifications.Count-1?DisplayStyle.None:DisplayStyle.Flex;
    }
    /// <summary>
    /// Sets the text and a loaded texture directly, leaving url, visibility and the seen flag
    /// untouched, and uses the current notifIndex for the arrows.
    /// </summary>
    public void Configure(string titleValue, string descriptionValue, Texture2D imageValue)
    {
        if(!gameObject.activeSelf)
            gameObject.SetActive(true);
        title.text = titleValue;
        description.text = descriptionValue;
        notifImage.style.backgroundImage = imageValue;
        prev.style.display = notifIndex <= 0?DisplayStyle.None:DisplayStyle.Flex;
        next.style.display = notifIndex == NetworkManager.Instance().notifications.Count-1?DisplayStyle.None:DisplayStyle.Flex;
    }
    
}
