/*
 * Describes a scene's listing data. Equality and hash use the title, id, thumbnail URL and
 * description, and ignore the creator, update time and published state.
 */
using System;
using UnityEngine;

[Serializable]
public class SceneDto
{
  public string title;
  public string id;
  public string thumbnailUrlS3;
  public UserDto creator;
  public string updatedAt;
  public string description;
  public bool published;

  public override bool Equals(object obj)
  {
    SceneDto dto = obj as SceneDto;
    return dto != null && title == dto.title && id == dto.id && thumbnailUrlS3 == dto.thumbnailUrlS3 && description == dto.description;
  }
  public override int GetHashCode()
  {
    return HashCode.Combine(title, id, thumbnailUrlS3, description);
  }
}

/// <summary>
/// Has no fields, so it serializes as an empty JSON object.
/// </summary>
public class SceneMetaData
{
}
