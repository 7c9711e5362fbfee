/*
 * Describes a collectible asset with its display, rarity and model fields, its asset bundles and
 * its images. It picks a bundle for the current quality level and platform, and it compares and
 * hashes by id alone. It also writes a minimal JSON form with only id and global, which
 * SceneDetailsDto splices into its small scene payload.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class CollectibleDto
{
  public string title;
  public string id;
  public string collectibleRarity;
  public string collectibleRarityIconUrl;
  public string urlIconS3;
  public bool urlFBX;
  public string type;
  public string mintedDate;
  public string rarityColor;
  public string urlModelS3;
  public float minScale = 1;
  public float maxScale = 1;
  public bool global;
  public string description;
  public string address;
  public string tokenId;
  public string FBXToS;
  public int version;

  public List<AssetBundleDto> bundles = new List<AssetBundleDto>();
  /// <summary>
  /// Tries tiers from the quality level up to high, then back down to low. At level 4 the first
  /// loop is skipped, and levels 4 and 3 both map to high. When none matches it returns an empty
  /// bundle rather than null.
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

  public List<AssetImageDto> images = new List<AssetImageDto>();

  public override bool Equals(object obj)
  {
    CollectibleDto dto = obj as CollectibleDto;
    return dto != null && id.Equals(dto.id);
  }
  public override int GetHashCode()
  {
    return id.GetHashCode();
  }
  public override string ToString()
  {
    return title + ":" + id;
  }

  /// <summary>
  /// Quotes and escapes the id through JsonConvert and writes global as a lowercase literal, so id
  /// "c1" with global true gives {"id":"c1", "global":true}.
  /// </summary>
  public string minDto()
  {
    return "{\"id\":" + Newtonsoft.Json.JsonConvert.ToString(id) + ", \"global\":" + global.ToString().ToLower() + "}";
  }

}
