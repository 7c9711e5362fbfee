/*
 * Combines auth, home page data, a page of friends, followers and recent XP.
 */
using UnityEngine;

[System.Serializable]
public class LoginDto
{
  public AuthenticationDto auth;
  public HomePageDto home;
  public Paginated<UserDto> friends;
  public uint followers;
  public uint recentXP;
}
