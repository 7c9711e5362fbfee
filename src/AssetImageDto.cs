/*
 * Holds an asset's image type, aspect ratio and URLs for its original image and three resized
 * versions.
 */
using UnityEngine;

[System.Serializable]
public class AssetImageDto
{
  public string id;
  public string assetId;
  public string imageType;
  public string aspectRatio;
  public string originalImageUrl;
  public string smallImageUrl;
  public string mediumImageUrl;
  public string largeImageUrl;
}
