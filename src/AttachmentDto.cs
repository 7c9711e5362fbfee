/*
 * Describes a named attachment with a list of asset bundles, and picks the bundle that best suits
 * the current quality level and the configured platform. Equality and hashing use the id alone,
 * and the string form is name:id.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class AttachmentDto
{
  public string id;
  public string name;
  public enum Type { signature }
  public Type type;

  public List<AssetBundleDto> bundles = new List<AssetBundleDto>();
  /// <summary>
  /// Searches from the current quality level upward, then from it downward, so level 1 tries
  /// medium, high, medium, then low. When nothing matches it returns an empty bundle, not null.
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

    return new AssetBundleDto();
  }

  /// <summary>
  /// Maps 0, 1 and 2 to low, medium and high; any other number falls back to high.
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
    AttachmentDto dto = obj as AttachmentDto;
    return dto != null && id.Equals(dto.id);
  }
  public override int GetHashCode()
  {
    return id.GetHashCode();
  }
  public override string ToString()
  {
    return name + ":" + id;
  }
  public string targetObject;
}
