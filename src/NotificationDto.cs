/*
 * Holds a notification's title, content, image and link URLs, and an importance flag.
 */
using UnityEngine;

[System.Serializable]
public class NotificationDto
{
  public string Title;
  public string Content;
  public string imageUrl;
  public string linkUrl;
  public string id;
  public bool important;
}
