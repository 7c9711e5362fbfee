/*
 * Groups a user's details with their scenes and collectibles for a profile page.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class UserPageDto
{
  public UserDetailsDto user;
  public List<SceneDto> userScenes;
  public List<CollectibleDto> userCollectibles;
}
