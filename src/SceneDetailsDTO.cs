/*
 * Bundles a scene with its placed assets and metadata, and builds a compact JSON payload from them
 * by hand. The payload serializes each scene asset without its full collectible or environment. It
 * then splices in the minimal id-and-global form from those types.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class SceneDetailsDto
{
  public SceneDto sceneDto = new SceneDto();
  public List<SceneAssetDto> collectiblesList = new List<SceneAssetDto>();
  public SceneMetaData metaData = new SceneMetaData();

  public string GetSmallDto()
  {
    SceneDetailsDto dto = new SceneDetailsDto();
    dto.sceneDto = sceneDto;
    dto.metaData = metaData;

    var settings = new JsonSerializerSettings();
    settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
    settings.NullValueHandling = NullValueHandling.Ignore;

    StringBuilder json = new StringBuilder();
    json.Append("{");
    json.Append("\"sceneDto\":" + JsonConvert.SerializeObject(sceneDto, settings) + ",");
    json.Append("\"metaData\":" + JsonConvert.SerializeObject(metaData, settings) + ",");
    json.Append("\"collectiblesList\":[");
    // Each asset is rebuilt with both wrapped objects left null, so NullValueHandling drops them.
    // isCollectible becomes true only for a non-global collectible. An asset with no collectible
    // must carry an environment.
    collectiblesList.ForEach((sceneAsset) =>
    {
      string sceneAssetAsText = JsonConvert.SerializeObject(new SceneAssetDto
      {
        sceneAssetId = sceneAsset.sceneAssetId,
        isCollectible = sceneAsset.collectibleDto != null ? !sceneAsset.collectibleDto.global : false,
        type = sceneAsset.type,
        deleted = sceneAsset.deleted,
        metaData = sceneAsset.metaData
      }, settings);
      if (sceneAsset.collectibleDto != null)
      {
        // Cuts the closing brace and appends the minimal object, and the brace is restored below,
        // so {"sceneAssetId":"s1",...} becomes {"sceneAssetId":"s1",..., "collectibleDto":
        // {"id":"c1", "global":false}}.
        sceneAssetAsText = sceneAssetAsText.Substring(0, sceneAssetAsText.Length - 1) + ", \"collectibleDto\": " + sceneAsset.collectibleDto.minDto();
      }
      else
      {
        sceneAssetAsText = sceneAssetAsText.Substring(0, sceneAssetAsText.Length - 1) + ", \"environmentDto\": " + sceneAsset.environmentDto.minJson();
      }
      json.Append(sceneAssetAsText + "},");
    });
    // An empty list skips the trim, which gives "collectiblesList":[].
    if (collectiblesList.Count > 0)
      json.Remove(json.Length - 1, 1); // Remove extra comma
    json.Append("]}");
    return json.ToString();
  }

  public override bool Equals(object obj)
  {
    SceneDetailsDto dto = obj as SceneDetailsDto;
    if (dto == null) return false;

    bool idsEqual = false;
    // Both lists must be the same length, and each asset here must be found in the other; metaData
    // is not compared.
    if (dto.collectiblesList.Count == collectiblesList.Count)
    {
      idsEqual = collectiblesList.TrueForAll(asset =>
      {
        return dto.collectiblesList.Find(dtoAsset => dtoAsset.Equals(asset)) != null;
      });
    }
    return sceneDto.Equals(dto.sceneDto) && idsEqual;
  }
  public override int GetHashCode()
  {
    return HashCode.Combine(sceneDto, collectiblesList, metaData);
  }
}
