/*
 * A public user profile summary with XP, rank, tier and follower count. Equality and hash use the
 * username and id only, and the tier defaults to unranked.
 */
using System;
using UnityEngine;

[System.Serializable]
public class UserDto
{
  public string username;
  public string status;
  public string icon;
  public string id;
  public uint weeklyXp;
  public uint seasonalXp;
  public uint rank;
  public string tier = "unranked";
  public uint followers;

  public override bool Equals(object obj)
  {
    UserDto dto = obj as UserDto;
    return dto != null && username == dto.username && id == dto.id;
  }
  public override int GetHashCode()
  {
    return HashCode.Combine(username, id);
  }
}
