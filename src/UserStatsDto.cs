/*
 * Holds a user's rank, experience and tier, or an error message.
 */
using UnityEngine;

[System.Serializable]
public class UserStatsDto
{
  public string username;
  public uint rank;
  public uint experience;
  public string tier;
  public string error;
}
