/*
 * Bundles the home screen's featured items with the popular and own scene lists.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class HomePageDto
{
  public SceneDto featuredScene;
  public EnvironmentDto featuredEnvironment;
  public List<EnvironmentDto> featuredEnvironments;
  public List<SceneDto> popularScenes;
  public List<SceneDto> myScenes;
}
