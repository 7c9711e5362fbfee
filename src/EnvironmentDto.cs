/*
 * Describes an environment asset with its model, icon and bundles, and selects a bundle for the
 * current quality level and platform. Equality compares ids only, and minJson gives the
 * id-and-global form used in the small scene payload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EnvironmentDto
{
  public string title;
  public string id;
  public string artist;
  public string updatedAt;
  public string urlIconS3;
  public string urlModelS3;
  public bool global;
  public int version;

  public List<AssetBundleDto> bundles = new List<AssetBundleDto>();
  /// <summary>
  /// Uses the same search order as the other asset types: quality level upward, then downward.
  /// Unlike them, it returns null when no bundle matches the platform, so callers must check the
  /// result.
  /// </summary>
  public AssetBundleDto getAssetBundle()
  {
    int qualityTier = UnityEngine.QualitySettings.GetQualityLevel();
    for (int i = qualityTier; i < 3; i++)
    {
      AssetBundleDto bundle = searchAssetBundles(i);
      if (bundle != null) return bundle;
    }

    for (int i = qualityTier; i >= 0; i--)
    {
      AssetBundleDto bundle = searchAssetBundles(i);
      if (bundle != null) return bundle;
    }

    return null;
  }

  /// <summary>
  /// Levels outside 0 to 2 are treated as high.
  /// </summary>
  private AssetBundleDto searchAssetBundles(int tier)
  {
    switch (tier)
    {
      case 0:
        return searchAssetBundles(AssetBundleDto.QualityTier.low);
      case 1:
        return searchAssetBundles(AssetBundleDto.QualityTier.medium);
      case 2:
        return searchAssetBundles(AssetBundleDto.QualityTier.high);
      default:
        return searchAssetBundles(AssetBundleDto.QualityTier.high);
    }
  }

  private AssetBundleDto searchAssetBundles(AssetBundleDto.QualityTier tier)
  {
    return bundles.Find(dto => dto.platform == Configurations.platform && dto.tier == tier);
  }

  public override bool Equals(object obj)
  {
    EnvironmentDto dto = obj as EnvironmentDto;
    return dto != null && id == dto.id;
  }
  public override int GetHashCode()
  {
    return HashCode.Combine(title, id, artist, updatedAt, urlIconS3, urlModelS3, global);
  }

  /// <summary>
  /// The output has the same shape as CollectibleDto.minDto, for example {"id":"e1",
  /// "global":false}.
  /// </summary>
  public string minJson()
  {
    return "{\"id\":" + Newtonsoft.Json.JsonConvert.ToString(id) + ", \"global\":" + global.ToString().ToLower() + "}";
  }

}
