/*
 * Polls for user notifications while a user is logged in. Update counts RecallTimer down, and once
 * it reaches zero it requests notifications. gettingNotifs stops overlapping requests until the
 * success or failure callback resets it together with the timer. ProcessNotifications shows the
 * batch as toasts and marks those ids read.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class NotificationFactory : MonoBehaviour
{
    public float RecallTimer;
    public float RecallWait= 60f;
    public bool gettingNotifs;

    private static NotificationFactory instance;

    public void OnEnable() 
    {
        RecallTimer = RecallWait;
    }


    public void Update()
    {
        if(NetworkManager.Instance().currentUser == null)
            return;
        RecallTimer -= Time.deltaTime;

        if(RecallTimer <= 0 && !gettingNotifs)
        {
            gettingNotifs = true;
            NetworkManager.Instance()._userCRUD.GetNotifications(ProcessNotifications, (response) => {
                RecallTimer = RecallWait;
                gettingNotifs = false;
            }, 20);
        }
    }

    private void ProcessNotifications(List<UserNotificationDto> notifs)
    {
        ToasterFactory.Instance().BulkAlert(notifs);
        var ids = new List<string>();
        notifs.ForEach(notif => ids.Add(notif.id));
        // An empty batch makes no read call.
        if(ids.Count > 0)
            NetworkManager.Instance()._userCRUD.ReadNotifications(ids);
        RecallTimer = RecallWait;
        gettingNotifs = false;
    }


    /// <summary>
    /// Looks up the scene instance on first use and caches it; this stays null if no
    /// NotificationFactory exists.
    /// </summary>
    public static NotificationFactory Instance(){
        if(instance == null){
            instance = FindObjectOfType<NotificationFactory>();
        }
        return instance;
    }




}
