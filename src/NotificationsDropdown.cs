/*
 * Shows a notifications dropdown while the pointer is over the alerts icon or the list, then fades
 * it out once the pointer leaves. Unread badges are updated as the list refreshes. Each frame,
 * while no notification or XP modal is open, Update looks for the first important notification the
 * current user has not read and opens it in the modal. If there is none, Update schedules a
 * refetch five minutes later. A fetched reply replaces itemCache and rebuilds the list. Through
 * filterCache, the unread count is recomputed. Read state is a PlayerPrefs key built from the
 * notification id plus the user id.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class NotificationsDropdown : ListViewControls<NotificationDto>
{
    Button AlertsButton;
    Label NewAlertsMiniLabel;
    Label NewAlerts;
    VisualElement AlertsIcon;
    VisualElement NewAlertsMini;
    VisualElement NotificationsDisplay;

    public NotificationModal notifModal;

    public CardFactories cardFactories;
    /// <summary>
    /// Set by mouse-over and mouse-out events on both the icon and the display. Update reads it to
    /// decide whether to fade.
    /// </summary>
    public bool hover = false;

    public int newAlertCount = 0;

    bool fetched = false;

    /// <summary>
    /// Counts down from duration while fading. Being equal to duration means no fade is in
    /// progress.
    /// </summary>
    float fadeTime = .5f;
    float duration = .5f;

    bool delayCheck = false;

    public override void OnEnable()
    {
        VisualElement root = GetComponent<UIDocument>().rootVisualElement;

        NewAlertsMini = root.Q<VisualElement>("NewAlertsMini");
        AlertsIcon = root.Q<VisualElement>("AlertsIcon");
        NewAlerts = root.Q<Label>("NewAlerts");
        NewAlertsMiniLabel = root.Q<Label>("NewAlertsMiniLabel");

        AlertsButton = root.Q<Button>("AlertsButton");
        
        NotificationsDisplay = root.Q<VisualElement>("NotificationDisplay");

        AlertsIcon.RegisterCallback<MouseOverEvent>(BeginHover);
        AlertsIcon.RegisterCallback<MouseOutEvent>(EndHover);
        NotificationsDisplay.RegisterCallback<MouseOverEvent>(BeginHover);
        NotificationsDisplay.RegisterCallback<MouseOutEvent>(EndHover);

        base.OnEnable();
    }

    public void Update()
    {
        // With duration 0.5, opacity is min(1, fadeTime / 0.125). It stays at 1 until the last
        // 0.125 s, then drops linearly to 0. At 0 the display is hidden and the timer is reset.
        if (!hover && NotificationsDisplay.style.display == DisplayStyle.Flex)
        {
            fadeTime -= Time.deltaTime;

            NotificationsDisplay.style.opacity = Mathf.Min(1f, fadeTime / (duration / 4f));

            if (fadeTime <= 0)
            {
                fadeTime = duration;
                NotificationsDisplay.style.display = DisplayStyle.None;
            }
        }
        else if (NotificationsDisplay.style.display == DisplayStyle.Flex && fadeTime != duration)
        {
            fadeTime = duration;
            NotificationsDisplay.style.opacity = 1f;
        }

        if (!notifModal.isActiveAndEnabled && !XPModal.Instance().isActiveAndEnabled)
        {
            int index = NetworkManager.Instance().notifications.FindIndex((NotificationDto notif) => { return !PlayerPrefs.HasKey(notif.id + NetworkManager.Instance().currentUser.id) && notif.important; });
            if (index >= 0)
            {
                notifModal.Configure(index);
            }
            // The IsInvoking check keeps at most one pending 300-second refetch at a time.
            if (index < 0 && !fetching && !IsInvoking("fetchData"))
            {
                Invoke("fetchData", 300);
            }
        }
    }


    void BeginHover(MouseOverEvent evt)
    {
        hover = true;
        NotificationsDisplay.style.display = DisplayStyle.Flex;
        NotificationsDisplay.style.opacity = 1f;
    }

    protected override VisualElement BuildContentContainer()
    {
        VisualElement visualElement = base.BuildContentContainer();
        visualElement.style.marginBottom = 0;
        return visualElement;
    }


    void EndHover(MouseOutEvent evt)
    {
        hover = false;
    }

    /// <summary>
    /// Returns nothing. Items arrive through fetchData and finishFetch instead.
    /// </summary>
    public override List<NotificationDto> fetchItems(int index)
    {
        return new List<NotificationDto>();
    }

    public override VisualElement instantiateItem(NotificationDto itemData, bool last)
    {
        return cardFactories.InstantiateNotificationEntry(itemData, OpenModal);
    }

    void OpenModal(int entryIndex)
    {
        notifModal.Configure(entryIndex);
    }

    /// <summary>
    /// The parameterless overload lets Invoke call it by name.
    /// </summary>
    void fetchData()
    {
        fetchData(0);
    }


    /// <summary>
    /// The index is ignored and the full notification list is requested. Errors go to the global
    /// toaster.
    /// </summary>
    protected override void fetchData(int index)
    {
        SearchParameters searchParameters = new SearchParameters();
        NetworkManager.Instance()._notifcationCRUD.GetNotifications(finishFetch, ToasterFactory.Instance().GlobalErrorToaster);
        delayCheck = false;
    }
    /// <summary>
    /// Clears the cache first, so each reply replaces the list rather than adding to it. An empty
    /// reply leaves the cache empty and returns before the list is recalculated.
    /// </summary>
    protected void finishFetch(List<NotificationDto> items)
    {
        itemCache.Clear();

        if (items.Count == 0)
        {
            return;
        }

        newAlertCount = items.Count;
        foreach (var item in items)
        {
            itemCache.Add(item);
        }
        recalculateListView();
        fetching = false;
    }



    protected override void filterCache()
    {
        base.filterCache();
        HandleNotifCount();
    }

    /// <summary>
    /// Counts unread items with the same PlayerPrefs key as Update, but without the important
    /// filter. Both badges are hidden when the count is zero.
    /// </summary>
    public void HandleNotifCount()
    {
        newAlertCount = itemCache.FindAll((NotificationDto item) => { return !PlayerPrefs.HasKey(item.id + NetworkManager.Instance().currentUser.id); }).Count;
        NewAlertsMini.style.display = newAlertCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        NewAlerts.style.display = newAlertCount > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        NewAlertsMiniLabel.text = newAlertCount.ToString();
        NewAlerts.text = newAlertCount.ToString();
    }
}
