/*
 * Stores a per-user notification with its read state, an alert level that defaults to message,
 * timestamps, and a deeplink action that names a target type, id and action.
 */
using UnityEngine;

[System.Serializable]
public class UserNotificationDto
{
  public string id;
  public string userId;
  public string message;
  public bool isRead;
  public ToasterFactory.AlertLevel alertLevel = ToasterFactory.AlertLevel.message;
  public notifAction meta;
  public struct notifAction
  {
    public DeeplinkListener.DeeplinkType type;
    public string id;
    public string action;
  }

  public string createdAt;
  public string updatedAt;
}
