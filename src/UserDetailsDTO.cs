/*
 * The full profile for a user page: the UserDto fields plus email addresses, splash card, follow
 * state, join date and a page of friends.
 */
using UnityEngine;

[System.Serializable]
public class UserDetailsDto
{
  public string username;
  public string status;
  public string icon;
  public string id;
  public uint weeklyXp;
  public uint seasonalXp;
  public uint rank;
  public string tier = "unranked";
  public string email;
  public string storeEmail;
  public string splashCard;
  public bool following;
  public string createdAt;
  public long followers;
  public Paginated<UserDto> friends;
}
