/*
 * Describes one downloadable asset bundle file by platform, version and quality tier, which the
 * asset types search to pick a bundle.
 */
using UnityEngine;

[System.Serializable]
public class AssetBundleDto
{
  public string id;
  public string assetId;
  public string fileName;
  public Platforms platform;
  public int version;

  public enum Platforms
  {
    none,
    windows,
    mac,
    ios,
    android,
  }

  public enum QualityTier
  {
    low,
    medium,
    high,
  }

  public QualityTier tier;

  public string createdAt;
  public string updatedAt;
}
