/*
 * Models an asset placed in a scene, which wraps either a collectible or an environment, along
 * with its per-placement transforms. Transform data comes in two forms: TinyAssetMeta and
 * TinyVector3 are the serialized shapes, and SceneAssetMetaData holds Unity vectors. Constructors
 * convert each way, and each form's Equals accepts the other. Scene asset equality builds on these
 * comparisons through List.Contains.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class SceneAssetDto
{
  public CollectibleDto collectibleDto;
  public EnvironmentDto environmentDto;
  public string sceneAssetId;
  public string type;
  public bool deleted;
  public bool isCollectible;
  public List<TinyAssetMeta> metaData = new List<TinyAssetMeta>();
  /// <summary>
  /// Equals and the small scene JSON later read the type strings set here.
  /// </summary>
  public static SceneAssetDto FromCollectible(CollectibleDto dto)
  {
    return new SceneAssetDto { collectibleDto = dto, type = "Collectible" };
  }

  internal static SceneAssetDto FromEnvironment(EnvironmentDto dto)
  {
    return new SceneAssetDto { environmentDto = dto, type = "Environment" };
  }

  public override bool Equals(object obj)
  {
    SceneAssetDto dto = obj as SceneAssetDto;
    if (dto == null) return false;

    // Metadata counts must match and each entry here must appear in the other list. This is
    // containment only, so [a, a] equals [a, b].
    bool metasEqual = false;
    if (metaData.Count == dto.metaData.Count)
    {
      metasEqual = metaData.TrueForAll(item => dto.metaData.Contains(item));
    }
    // Only this instance's type is checked: an Environment ignores metadata, and any other type
    // also needs matching metadata.
    return sceneAssetId == dto.sceneAssetId && (type == "Environment" || metasEqual);
  }

  /// <summary>
  /// The hash uses sceneAssetId alone, the one field Equals always compares.
  /// </summary>
  public override int GetHashCode()
  {
    return HashCode.Combine(sceneAssetId);
  }
}

public class SceneAssetMetaData
{
  public string name;
  public Vector3 position = Vector3.zero;
  public Vector3 scale = Vector3.one;
  public Vector3 rotation = Vector3.zero;
  public Color color = Color.white;
  public SceneAssetMetaData()
  { }
  /// <summary>
  /// Color is not converted, so it stays white.
  /// </summary>
  public SceneAssetMetaData(TinyAssetMeta meta)
  {
    position = meta.position.Expand();
    rotation = meta.rotation.Expand();
    scale = meta.scale.Expand();
    name = meta.name;
  }

  /// <summary>
  /// Against another SceneAssetMetaData the vectors must match exactly through Vector3.Equals.
  /// Against a TinyAssetMeta the check runs through TinyVector3.Equals, which tolerates small float
  /// differences. Color is never compared.
  /// </summary>
  public override bool Equals(object obj)
  {
    SceneAssetMetaData meta = obj as SceneAssetMetaData;
    if (meta != null)
      return this.name == meta.name
      && position.Equals(meta.position)
      && rotation.Equals(meta.rotation)
      && scale.Equals(meta.scale)
      ;

    TinyAssetMeta dto = obj as TinyAssetMeta;
    if (dto != null)
      return name == dto.name
      && dto.position.Equals(this.position)
      && dto.rotation.Equals(this.rotation)
      && dto.scale.Equals(this.scale)
      ;

    return false;
  }

  public override int GetHashCode()
  {
    // Name is left out of the hash, so entries that differ only by name share a hash but still
    // compare unequal.
    return HashCode.Combine(position, scale, rotation);
  }
}

/// <summary>
/// A serializable float triple for positions, rotations and scales, which converts from a Vector3
/// and back through Expand.
/// </summary>
[Serializable]
public class TinyVector3
{
  public float x;
  public float y;
  public float z;

  public TinyVector3() : base()
  { }
  public TinyVector3(float nx, float ny, float nz) : base()
  {
    this.x = nx;
    this.y = ny;
    this.z = nz;
  }
  public TinyVector3(Vector3 vector3)
  {
    this.x = vector3.x;
    this.y = vector3.y;
    this.z = vector3.z;
  }

  /// <summary>
  /// Accepts either a boxed Vector3 or a TinyVector3 and compares each component with
  /// Mathf.Approximately, so (1, 2, 3) equals a Vector3 of (1, 2, 3.0000001).
  /// </summary>
  public override bool Equals(object obj)
  {
    if (obj is Vector3)
    {
      Vector3 vector = (Vector3)obj;
      return
        Mathf.Approximately(x, vector.x) &&
        Mathf.Approximately(y, vector.y) &&
        Mathf.Approximately(z, vector.z);
    }
    else
    {
      TinyVector3 vector = obj as TinyVector3;
      return vector is not null &&
        Mathf.Approximately(x, vector.x) &&
        Mathf.Approximately(y, vector.y) &&
        Mathf.Approximately(z, vector.z);
    }

  }

  public Vector3 Expand()
  {
    return new Vector3(x, y, z);
  }

  /// <summary>
  /// All vectors share one hash, because approximately equal values cannot be kept in one bucket.
  /// </summary>
  public override int GetHashCode()
  {
    return 0;
  }

  public override string ToString()
  {
    return base.ToString();
  }
}

/// <summary>
/// The serialized shape of one placement: a name, three vectors and a hex color string that
/// defaults to white.
/// </summary>
[Serializable]
public class TinyAssetMeta
{
  public string name;
  public TinyVector3 position = new TinyVector3();
  public TinyVector3 rotation = new TinyVector3();
  public TinyVector3 scale = new TinyVector3();
  public string color = "FFFFFF";

  public TinyAssetMeta() : base()
  { }
  /// <summary>
  /// Color is not copied, so it keeps the FFFFFF default.
  /// </summary>
  public TinyAssetMeta(SceneAssetMetaData meta)
  {
    position = new TinyVector3(meta.position);
    rotation = new TinyVector3(meta.rotation);
    scale = new TinyVector3(meta.scale);
    name = meta.name;
  }
  /// <summary>
  /// Mirrors SceneAssetMetaData.Equals so either form can be compared with the other; this is what
  /// lets List.Contains in SceneAssetDto.Equals match entries. Color is not compared.
  /// </summary>
  public override bool Equals(object obj)
  {
    SceneAssetMetaData meta = obj as SceneAssetMetaData;
    if (meta != null)
      return this.name == meta.name
      && this.position.Equals(meta.position)
      && this.rotation.Equals(meta.rotation)
      && this.scale.Equals(meta.scale)
      ;

    TinyAssetMeta dto = obj as TinyAssetMeta;
    if (dto != null)
      return name == dto.name
      && position.Equals(dto.position)
      && rotation.Equals(dto.rotation)
      && scale.Equals(dto.scale)
      ;

    return false;
  }

  /// <summary>
  /// Hashes by name only, which Equals always checks, so equal TinyAssetMeta entries share a hash.
  /// </summary>
  public override int GetHashCode()
  {
    return HashCode.Combine(name);
  }

  public override string ToString()
  {
    return base.ToString();
  }
}
