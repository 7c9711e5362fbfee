/*
 * Applies a quality level to a scene. It walks every root object recursively, skipping objects in
 * the DontDestroyOnLoad and Menus scenes, and toggles tagged objects, sets light shadows and
 * enables or disables Volumes from the current QualitySettings level. The saved motion blur
 * preference is reapplied, then the window is resized into the resolution bounds for the given
 * level.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

public class QualitySwitcher : MonoBehaviour
{
    /// <summary>
    /// qualityLevel only drives the resolution bounds; object settings read
    /// QualitySettings.GetQualityLevel, so that level must already be set.
    /// </summary>
    public void ChangeSceneQuality(Scene scene, int qualityLevel)
    {

        foreach (GameObject g in scene.GetRootGameObjects())
        {
            if(g.scene.name == "DontDestroyOnLoad")
            {
                continue;
            }
            if (g.scene.name == "Menus")
            {
                continue;
            }
            UpdateObjectSettings(g);
        }
        RestrictResolutions(qualityLevel);
    }

    /// <summary>
    /// The maximum is enforced before the minimum, so the minimum size wins if the two conflict.
    /// </summary>
    public static void RestrictResolutions(int qualityLevel)
    {
        Configurations.SetMaxResolution(qualityLevel);

        if (Screen.width > Configurations.maxResolution.x || Screen.height > Configurations.maxResolution.y)
        {
            Window.SetSize((int)Configurations.maxResolution.x, (int)Configurations.maxResolution.y);
        }

        Configurations.SetMinResolution();
        if (Screen.width < Configurations.minResolution.x || Screen.height < Configurations.minResolution.y)
        {
            Window.SetSize((int)Configurations.minResolution.x, (int)Configurations.minResolution.y);
        }
    }

    private void UpdateObjectSettings(GameObject obj)
    {
        var setting = QualitySettings.GetQualityLevel();
        for (var x = 0; x < obj.transform.childCount; x++)
        {
            UpdateObjectSettings(obj.transform.GetChild(x).gameObject);
        }

        // Children are handled before their parent. Level 0 hides "DisabledOnLow" objects, and
        // levels 0 and 1 hide "DisabledOnMed" ones.
        if (obj.tag.Contains("DisabledOnLow"))
        {
            obj.SetActive(setting > 0);
        }
        if (obj.tag.Contains("DisabledOnMed"))
        {
            obj.SetActive(setting > 1);
        }

        foreach (var light in obj.GetComponents<Light>())
        {
            // Level 0 gives no shadows, level 1 hard shadows, and level 2 or higher soft shadows.
            switch (setting)
            {
                case 0:
                    light.shadows = LightShadows.None;
                    break;
                case 1:
                    light.shadows = LightShadows.Hard;
                    break;
                case 2:
                    light.shadows = LightShadows.Soft;
                    break;
                default:
                    light.shadows = LightShadows.Soft;
                    break;
            }
        }

        var volumes = obj.GetComponents<Volume>();

        foreach (var volume in volumes)
        {
            volume.enabled = setting != 0;
        }

        // Motion blur defaults to on (1) when no preference is saved.
        SetMotionBlur(PlayerPrefs.GetInt("MotionBlur", 1) == 1);
    }

    /// <summary>
    /// Overrides blur intensity to 1 or 0 on each Volume's shared profile, so every volume using
    /// that profile asset changes.
    /// </summary>
    internal static void SetMotionBlur(bool newValue)
    {
        var volumes = FindObjectsOfType<Volume>();
        foreach(Volume volume in volumes) 
        {
            MotionBlur blur;
            volume.sharedProfile.TryGet(out blur);
            
            if (blur)
            {
                blur.intensity.Override(newValue ? 1f : 0);
            }
        }
    }
}
