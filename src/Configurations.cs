/*
 * Holds app-wide settings on one instance: the network target, rarity colours, UI panel settings
 * and flags read from player preferences. Awake creates the screenshots folder, records the
 * platform, waits until the Window wrapper exists, then scales the UI panels and transform handles
 * by the maximum resolution and starts Sentry only for the Production target. Setting
 * maxResolution also pushes the limits to the window, so SetMaxResolution changes both at once.
 */
using Battlehub.RTCommon;
using Battlehub.RTHandles;
using Sentry;
using Sentry.Unity;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

using UnityEngine.UIElements;

public class Configurations : MonoBehaviour
{
    public enum NetworkConfiguration
    {
        Development,
        Staging,
        Production,
        Backup
    }
    public NetworkConfiguration networkConfiguration;
    public Dictionary<string, Color> rarities = new Dictionary<string, Color>()
    {
        {"common", Color.white },
        {"rare", Color.green },
        {"epic", new Color32(0, 78, 255, 255) },
        {"legendary", new Color32(250, 73, 66, 255) },
        {"exotic", new Color(1f, 0.84f, 0f) }
    };
    internal bool localFileLoad = false;
    public PanelSettings panelSettings;
    public PanelSettings overlay;
    public RuntimeHandlesComponent toolHandles;
    public static Configurations instance;
    public GameObject performanceTracker;
    public bool displayPerformanceTracker
    {
        get
        {
            return performanceTracker.activeSelf;
        }
        set
        {
            performanceTracker.SetActive(value);
        }
    }
    internal bool decompressFiles = true;

    internal Vector2 winStartPos = Vector2.zero;

    /// <summary>
    /// If this is still zero when Awake checks it, the scaling falls into the smallest branch.
    /// </summary>
    private static Vector2 _maxResolution = new Vector2(0,0);
    public static Vector2 minResolution = new Vector2(1232, 720);



    public static Vector2 maxResolution 
    { 
        get
        {
            return _maxResolution;
        }
        set
        {
            _maxResolution = value;
            Window.SetMaxHeight((int)value.y);
            Window.SetMaxWidth((int)value.x);
        }
    }

    internal static AssetBundleDto.Platforms platform;

    void setPlatform()
    {
        platform = AssetBundleDto.Platforms.windows;
    }
    public async void Awake()
    {
        if (instance != null)
        {
            Destroy(gameObject);
            return;
        }
        else
        {
            instance = this;
        }
        AssetCRUD.VerifyOrCreateLocation("/MeltaFenToysDigital/Screenshots/", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

        // First load is detected by the absence of the DecompressFiles preference, which is then
        // written as 1, so decompression defaults to on.
        bool firstload = !PlayerPrefs.HasKey("DecompressFiles");
        setPlatform();
        if (firstload)
        {
            PlayerPrefs.SetInt("DecompressFiles", 1);
            if(platform == AssetBundleDto.Platforms.mac)
            QualitySettings.SetQualityLevel(0);
        }
        decompressFiles = PlayerPrefs.GetInt("DecompressFiles") > 0;
        performanceTracker.SetActive(displayPerformanceTracker);
        // Polls once per frame until the Window wrapper is ready, since the maxResolution setter
        // calls into it.
        while (Window.Local == null)
        {
            await Task.Yield();
        }
        QualitySwitcher.RestrictResolutions(QualitySettings.GetQualityLevel());
        // Example: a maximum width of 3000 is over 2560 but not 3840, giving panel scale 1.3 and
        // handle scale 2; a width of 1920 gives 1 and 1.5.
        if (maxResolution.x > 3840)
        {
            instance.panelSettings.scale = 2;
            instance.overlay.scale = 2;
            instance.toolHandles.HandleScale = 3f;
        }
        else if(maxResolution.x > 2560)
        {
            instance.panelSettings.scale = 1.3f;
            instance.overlay.scale = 1.3f;
            instance.toolHandles.HandleScale = 2f;
        }
        else
        {
            instance.panelSettings.scale = 1;
            instance.overlay.scale = 1;
            instance.toolHandles.HandleScale = 1.5f;
        }

        // Non-production targets return here and never initialise Sentry; the release is tagged as
        // product name at version.
        if (networkConfiguration != NetworkConfiguration.Production) return;
        SentryUnity.Init(o =>
        {
            o.Release = Application.productName + "@" + Application.version;
        });
    }

    public static void SetMaxResolution(int qLevel)
    {

        // Quality level 0 caps the window at 1920 by 1080; any other level allows the monitor's
        // current resolution.
        if (qLevel == 0)
        {
            maxResolution = new Vector2(1920, 1080);
        }
        else
        {
            maxResolution = new Vector2(Screen.currentResolution.width, Screen.currentResolution.height);
        }
    }

    internal static void SetMinResolution()
    {
        minResolution = new Vector2(1232, 720);
        // Monitors wider than 2560, for example 3840 wide, raise the minimum to 2560 by 1440;
        // others keep 1232 by 720.
        if(Screen.currentResolution.width > 2560)
        {
            minResolution = new Vector2(2560, 1440);
        }
    }
}
