/*
 * Loads remote content for the running scene. Images are fetched or uploaded and kept in a
 * per-instance texture cache. Asset bundles are resolved to a versioned file under
 * persistentDataPath and downloaded through a server-issued URL when the stored version differs.
 * They are then opened under a per-path usage count and handed to a callback with their path key,
 * which that callback must pass to CloseAssetBundle, because the next opener of the same path
 * waits until the count returns to zero. Environment bundles become an additive Unity scene that
 * replaces the previous one, while collectible bundles become a prefab instance on a plinth with
 * colliders, attachments and an editor handle. Every bundle callback checks the scene instance
 * Guid, so work that finishes after a scene switch is released instead of applied.
 */
using Battlehub.RTCommon;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class AssetCRUD : CRUDBase
{
    /// <summary>
    /// Asset path of the additive scene loaded by InstantiateUnitySceneFromBundle; null when none
    /// is tracked, and cleared only by UnloadSceneAsync after its unload completes.
    /// </summary>
    string currentScenePath;
    private Dictionary<string, GameObject> assetCache = new Dictionary<string, GameObject>();

    /// <summary>
    /// Textures keyed by the exact string passed to GetImage, or by the URL text returned from an
    /// upload; entries are never removed, so each texture stays referenced for the life of this
    /// object.
    /// </summary>
    Dictionary<string, Texture2D> imagecache = new Dictionary<string, Texture2D>();


    // Cache Asset Bundles
    private Dictionary<string, byte[]> assetBundleCache = new Dictionary<string, byte[]>();
    /// <summary>
    /// Open bundles keyed by bundlePath; an entry is added only by a successful open and removed by
    /// CloseAssetBundle when the usage count reaches zero.
    /// </summary>
    private Dictionary<string, AssetBundle> ActiveAssetBundles = new Dictionary<string, AssetBundle>();
    /// <summary>
    /// Per-path count of current holders. OpenAssetBundleAsync raises it to 1 before loading and
    /// leaves it there on success; CloseAssetBundle lowers it and unloads the bundle at 0.
    /// </summary>
    private Dictionary<string, int> AssetBundleUsageCount = new Dictionary<string, int>();

    /// <summary>
    /// In this class the value is only carried through to a log message in OpenAssetBundleAsync.
    /// </summary>
    public enum AssetType { Environment, Collectible, Image };

    /// <summary>
    /// The HttpCall is stored in the httpCall member inherited from CRUDBase; the requests in this
    /// class are sent through NetworkManager.Instance().
    /// </summary>
    public AssetCRUD(HttpCall call) : base()
    {
        httpCall = call;
    }

    /// <summary>
    /// A cache hit calls OnSuccess synchronously and returns. On a miss, the URL, the shared cache
    /// dictionary and the callback are handed to CoroutineHandler.ImageCoroutine so the work runs
    /// as a coroutine.
    /// </summary>
    public async virtual void GetImage(string url, Action<Texture2D> OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        if (imagecache.ContainsKey(url))
        {
            OnSuccess(imagecache[url]);
            return;
        }

        NetworkRequest req = new NetworkRequest();
        bool isFullUrl = url.Contains("http");
        req.url = isFullUrl ? url : $"assets/getS3Asset/{url}";
        req.BearerAuth = !isFullUrl;
        req.method = "GET";
        //Done as a coroutine to not block main thread
        CoroutineHandler._instance.ImageCoroutine(url, imagecache, OnSuccess);        
    }

    internal async void UploadImage(string filePath, Action<string> OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        // The bytes come from ReadAllBytes; the stream is opened only to read its Name and is
        // closed straight away, and that name gets a .jpg extension below because the image is
        // re-encoded.
        byte[] imageData = System.IO.File.ReadAllBytes(filePath);
        System.IO.FileStream file = System.IO.File.OpenRead(filePath);
        string fileName = Path.GetFileNameWithoutExtension(file.Name);
        file.Close();

        // The 2x2 size is only a starting value: LoadImage replaces both size and pixels with the
        // decoded image.
        Texture2D imageValue = new Texture2D(2, 2);

        try
        {
            imageValue.LoadImage(imageData);
            // The resized texture is re-encoded to JPEG so the uploaded bytes match the .jpg file
            // name and the image/jpeg type of the form section.
            imageValue = CoroutineHandler._instance.Resize(imageValue);

            imageData = imageValue.EncodeToJPG();
        }
        catch (Exception e)
        {
            // Decode or encode errors reach OnFailure with the exception message in both error and
            // textData.
            NetworkResponse resp = new NetworkResponse();
            resp.error = e.Message;
            resp.textData = e.Message;
            OnFailure(resp);
        }

        NetworkRequest req = new NetworkRequest();
        req.url = $"assets/saveToPublicS3/";
        req.method = "POST";
        req.failureCall = OnFailure;

        List<IMultipartFormSection> multipart = new List<IMultipartFormSection> {
            new MultipartFormFileSection("file",  imageData,  $"{fileName}.jpg", "image/jpeg" ) 
        };

        // The response text is treated as the image URL: it becomes the cache key, so a later
        // GetImage with the same string is served locally, and it is what OnSuccess receives.
        // Dictionary.Add throws if that key is already cached.
        req.successCall = (NetworkResponse response) => {
            imagecache.Add(response.textData, imageValue);
            Debug.Log(response.textData);
            OnSuccess(response.textData);
        };

        await NetworkManager.Instance().callHttp(req, multipart);
    }

    #region Asset Bundels

    #region Static Methods
    // Get Bundle Path and File Existance
    public static string bundleSubPath(AssetBundleDto bundle)
    {
        // For fileName "chair" this yields "/chair/" followed by the tier's text: one folder per
        // file name, with the tier as the file inside it.
        return string.Format("/{0}/{1}", bundle.fileName, bundle.tier);
    }

    public static string bundlePath(AssetBundleDto bundle)
    {
        // The full path is also the PlayerPrefs key holding the downloaded version and the key of
        // both bundle dictionaries.
        return Application.persistentDataPath + bundleSubPath(bundle);
    }

    private static bool IsInsideDataPath(string fullPath)
    {
        // The base ends in exactly one separator so a sibling such as persistentDataPath + "2"
        // fails the prefix test. GetFullPath resolves ".." first, so a fileName of "../x" lands
        // outside the base and is rejected.
        string basePath = Path.GetFullPath(Application.persistentDataPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(fullPath).StartsWith(basePath, StringComparison.Ordinal);
    }


    /// <summary>
    /// True when the path exists as a file or directory; otherwise an open is attempted and any
    /// exception counts as absent.
    /// </summary>
    public static bool fileExists(AssetBundleDto bundleId)
    {
        string fullPath = bundlePath(bundleId);
        if (File.Exists(fullPath) || Directory.Exists(fullPath))
        {
            return true;
        }
        try
        {
            File.OpenRead(fullPath).Close();
        }
        catch (Exception)
        {
            return false;
        }

        return true;
    }
    #endregion

    #region Open Asset
    public async virtual void FetchAssetBundleAsync(AssetBundleDto bundle, Action<AssetBundle, string> OnSuccess, NetworkManager.HttpReaction OnFailure, Guid instance, Action<float, string> loadingCall = null, AssetType type = AssetType.Collectible, bool isPreload = false)
    {
        Debug.Log($"FetchAssetBundleAsync: Exists = {fileExists(bundle)}v{PlayerPrefs.GetInt(bundlePath(bundle))} expected v{bundle.version}");

        // Yields repeatedly until NetworkManager reports status 1 for this file name, or play mode
        // ends, before any local check is made.
        while (NetworkManager.GetRequestStatus(bundle.fileName) != 1 && Application.isPlaying)
        {
            await Task.Yield();
        }

        //Check if Bundle is a file and already Opened
        if (fileExists(bundle) &&
            PlayerPrefs.GetInt(bundlePath(bundle)) == bundle.version)
        {
            //Proceed to Open Immediately
            OpenAssetBundleAsync(bundle, type, OnSuccess, instance);
            return;
        } else if (File.Exists(bundle.fileName))
        {
            // A fileName that is itself an existing file path is opened from there directly, with
            // no version check.
            OpenAssetBundleAsync(bundle, type, OnSuccess, instance);
            return;
        }

        //Download Bundle from a New URL 
        Debug.Log($"Opening web path: {bundle.fileName}\n Local: v{PlayerPrefs.GetInt(bundlePath(bundle))}\n Server: v{bundle.version}");

        // Otherwise the server is asked for a download URL for the file name; its response text
        // goes to DownloadFile, and the bundle is opened only once DownloadFile reports the file
        // stored.
        NetworkRequest req = new NetworkRequest();
        req.url = $"assets/getS3AssetURL/{bundle.fileName}";
        req.method = "GET";
        req.failureCall = OnFailure;
        req.successCall = (resp) =>
        {
            DownloadFile(resp.textData, bundle, OnFailure, () => { OpenAssetBundleAsync(bundle, type, OnSuccess, instance); }, loadingCall);
        };
        await NetworkManager.Instance().callHttp(req);
        
    }
    #endregion

    #region Preload Assets
    public async void PreloadAssetBundle(AssetBundleDto bundle, NetworkManager.HttpReaction OnFailure, Action<float, string> loadingCall, Action OnSuccess, Action refreshCall)
    {
        // Nothing is downloaded while the status for this name is anything but 1, or when the
        // stored version already equals bundle.version; OnSuccess is still called. The default of
        // -1 means a missing key never matches, so a version 0 bundle with no record is still
        // fetched.
        if (NetworkManager.GetRequestStatus(bundle.fileName) != 1 || (fileExists(bundle) && PlayerPrefs.GetInt(bundlePath(bundle), -1) == bundle.version))
        {
            Debug.Log($"Don't Download {bundle.fileName}; In progress = {NetworkManager.GetRequestStatus(bundle.fileName)}, Exists = {fileExists(bundle)} v{PlayerPrefs.GetInt(bundlePath(bundle))}");
            OnSuccess();
            return;
        }
        Debug.Log($"Opening web path: {bundle.fileName}");

        NetworkRequest req = new NetworkRequest();
        req.url = $"assets/getS3AssetURL/{bundle.fileName}";
        req.method = "GET";
        req.failureCall = OnFailure;
        req.successCall = (resp) =>
        {
            DownloadFile(resp.textData, bundle, OnFailure, OnSuccess, loadingCall);
            // refreshCall does not wait for the download: DownloadFile is async void and hands
            // control back to this lambda at its first pending await, so OnSuccess is the signal
            // that the file is stored.
            refreshCall();
        };

        await NetworkManager.Instance().callHttp(req);
    }

    #endregion

    /// <summary>
    /// The version is recorded only after the body has been saved, and decompressed when
    /// Configurations asks for it. If the download fails partway, the stored version still differs
    /// from bundle.version and a later call downloads again.
    /// </summary>
    private async void DownloadFile(string assetURL, AssetBundleDto bundle, NetworkManager.HttpReaction OnFailure, Action OnSuccess, Action<float, string> loadingCall)
    {
        Debug.Log("Asset URL Obtained Fetching from " + assetURL);
        // The path check runs before any folder is created or request sent; a null OnFailure is
        // tolerated here.
        if (!IsInsideDataPath(bundlePath(bundle)))
        {
            NetworkResponse resp = new NetworkResponse();
            resp.error = $"Invalid bundle file name: {bundle.fileName}";
            resp.textData = resp.error;
            OnFailure?.Invoke(resp);
            return;
        }
        //Download Bundle from a New URL
        NetworkRequest downloadReq = new NetworkRequest();
        // The URL comes from the server response and is fetched with BearerAuth off.
        downloadReq.BearerAuth = false;
        downloadReq.url = assetURL;
        downloadReq.method = "GET";
        downloadReq.failureCall = OnFailure;

        downloadReq.saveLocation = bundlePath(bundle);

        //Check that the folders exist or create them
        VerifyOrCreateLocation(bundleSubPath(bundle));
        downloadReq.loadCall = loadingCall;
        downloadReq.lookup = bundle.fileName;
                    
        // Runs last: the version record is what fileExists plus PlayerPrefs checks compare
        // against. The completion analytics event (false) is sent next, then OnSuccess fires.
        Action updateFileVersion = () => {
            //Mark the Build as stored
            PlayerPrefs.SetInt(bundlePath(bundle), bundle.version);
            NetworkManager.Instance()._analyticCRUD.DownloadEvent(bundle.assetId, bundle.tier.ToString(), bundle.platform.ToString(), false);
            OnSuccess();
        };

        downloadReq.successCall = followUpResp =>
        {
            if (Configurations.instance.decompressFiles)
            {
                NetworkManager.DecompressFiles(bundle.fileName, bundlePath(bundle), updateFileVersion, loadingCall);
            }
            else
            {
                updateFileVersion();
            }
        };
        // The start event (true) is sent before the download request is awaited.
        NetworkManager.Instance()._analyticCRUD.DownloadEvent(bundle.assetId, bundle.tier.ToString(), bundle.platform.ToString(), true);
        await NetworkManager.Instance().callHttp(downloadReq);
    }

    /// <summary>
    /// Creates directories under path, which defaults to persistentDataPath; backslashes become
    /// forward slashes first, and directories that already exist are left alone.
    /// </summary>
    public static void VerifyOrCreateLocation(string saveLocation, string path = null)
    {
        if (path == null)
            path = Application.persistentDataPath;

        string[] locationParts = saveLocation.Replace("\\", "/").Split("/");
        // The last segment is never created here. "/a/b/c/tier" splits into ["", "a", "b",
        // "c", "tier"], so this creates a, a/b and then a/b/c, and the empty first segment is skipped.
        for (int i = 0; i < locationParts.Length - 1; i++)
        {
            string dir = locationParts[i];
            if (dir == null || dir == "") { continue; }
            path += $"/" + dir;
            if (!Directory.Exists(path))
            { Directory.CreateDirectory(path); };
        }
    }

    /// <summary>
    /// Opens a bundle for one holder at a time per path. Each pass takes the usage slot, waits for
    /// the download status and loads from disk. On success the slot stays taken and OnSuccess gets
    /// the bundle and its path key; any other outcome releases the slot and the loop tries again
    /// until the scene instance changes or play mode ends.
    /// </summary>
    private async void OpenAssetBundleAsync(AssetBundleDto bundle, AssetType type, Action<AssetBundle, string> OnSuccess, Guid instance)
    {
        AssetBundle openedBundle = null;

        bool finished = false;
        bool retried = false;
        while (openedBundle == null && !finished && SceneManager.sceneInstance == instance && Application.isPlaying)
        {
            Debug.Log($"Opening {bundle.fileName}-{type}");
            string fileKey = bundlePath(bundle);
            if (!AssetBundleUsageCount.ContainsKey(fileKey))
                AssetBundleUsageCount.Add(fileKey, 0);
            //Wait until bundles are unloaded before opening a new one
            while (AssetBundleUsageCount[fileKey] >= 1 && Application.isPlaying)
            {
                Debug.Log("waiting for other assets");
                await Task.Yield();
            }

            AssetBundleUsageCount[fileKey]++;
            while (NetworkManager.GetRequestStatus(bundle.fileName) != 1  && Application.isPlaying) 
            {
                Debug.Log($"Download yield");
                await Task.Yield();
            }

            //If Call is to open, check is list and the Number of instances
            if (!ActiveAssetBundles.ContainsKey(fileKey) && AssetBundleUsageCount[fileKey] == 1)
            {
                //Clear Unity Cache of Previous Bundles
                Caching.ClearCache();
                // An existing file at fileName is loaded from there; otherwise the versioned copy
                // under persistentDataPath is used. Caching.ClearCache beforehand empties Unity's
                // bundle cache.
                string localBundleSource = File.Exists(bundle.fileName)? bundle.fileName : bundlePath(bundle);
                AssetBundleCreateRequest bundleReq = null;
                // If LoadFromFileAsync throws, bundleReq stays null, the slot is released below
                // and the loop runs again.
                try
                {
                    bundleReq = AssetBundle.LoadFromFileAsync(localBundleSource);
                }
                catch (Exception e) {
                    Debug.LogWarning(e.Message);
                }
                //Wait for the bundle to open
                if (bundleReq != null)
                {
                    while (!bundleReq.isDone && Application.isPlaying )
                    {
                        await Task.Yield();
                    }

                    //If the bundle isn't open it may be corrupt re-download the file
                    if (bundleReq.assetBundle == null)
                    {
                        //Retry is to prevent a unrecoverable case that can't be human resolved try once.
                        if (retried)
                        {
                            // Second failure: the user is told, the slot is released and OnSuccess
                            // is never called.
                            ToasterFactory.Instance().GlobalToaster($"Failed To Open Asset Bundle, some items may be missing.", ToasterFactory.AlertLevel.error);
                            AssetBundleUsageCount[fileKey]--;
                            return;
                        }
                        // First failure: the file is downloaded again and awaited. The null result
                        // is then added and removed below, and the next pass opens the fresh file
                        // with retried set, so a second failure ends at the toast.
                        await ReaquireAssetBundle(bundle, type, instance);
                        retried = true;
                    }

                    ActiveAssetBundles.Add(fileKey, bundleReq.assetBundle);
                    Debug.Log(bundleReq.assetBundle);
                    if (ActiveAssetBundles[fileKey] == null)
                    {
                        ActiveAssetBundles.Remove(fileKey);
                    }
                    else
                    {
                        openedBundle = ActiveAssetBundles[fileKey];
                        Debug.Log($"Finished Opening file {fileKey}");
                        OnSuccess(openedBundle, fileKey);
                        finished = true;
                        // Returning here keeps the usage count at 1 until the callback closes the
                        // bundle.
                        return;
                    }
                }
                bundleReq = null;
            }

            // The slot is released before the next pass so another opener, or this one, can take
            // it.
            AssetBundleUsageCount[fileKey]--;
            await Task.Yield();
        }
    }

    /// <summary>
    /// Downloads the bundle again through the same URL route, with progress ignored. fileAquired is
    /// set on success and by the failure handler, which also runs NetworkManager's default failure
    /// handling. That handler is passed on to DownloadFile, so a failed download also ends the
    /// wait.
    /// </summary>
    private async Task ReaquireAssetBundle(AssetBundleDto bundle, AssetType type, Guid instance)
    {
        //Download Bundle from a New URL 
        Debug.Log($"Opening web path: {bundle.fileName}\n Local: v{PlayerPrefs.GetInt(bundlePath(bundle))}\n Server: v{bundle.version}");

        NetworkRequest req = new NetworkRequest();
        bool fileAquired = false;
        req.url = $"assets/getS3AssetURL/{bundle.fileName}";
        req.method = "GET";
        req.failureCall = (resp) => { NetworkManager.Instance().DefaultFailure(resp); fileAquired = true; };
        req.successCall = (resp) =>
        {
            DownloadFile(resp.textData, bundle, req.failureCall, () => fileAquired= true, (f, s) => { });
        };
        await NetworkManager.Instance().callHttp(req);
        // This polls once per second until DownloadFile reports success or either request fails.
        while (!fileAquired)
        {
            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Releases one hold taken by an OnSuccess callback. At zero the count is clamped, the bundle
    /// is unloaded with Unload(false), which keeps objects already loaded or instantiated from it,
    /// and the entry is removed so the next open loads the file again. The key must be in both
    /// dictionaries or the indexers throw.
    /// </summary>
    private void CloseAssetBundle(string fileKey)
    {
        AssetBundleUsageCount[fileKey]--;
        //When usage is 0
        if (AssetBundleUsageCount[fileKey] <= 0)
        {
            AssetBundleUsageCount[fileKey] = 0;
            ActiveAssetBundles[fileKey].Unload(false);
            ActiveAssetBundles.Remove(fileKey);
        }
        else { return; }
    }
    #endregion

    #region Open Item in Scene


    public void LoadUnitySceneFromUrlBundle(EnvironmentDto dto, Guid sceneInstance, Action finishCallback, NetworkManager.HttpReaction OnFailure, Action<float, string> loaderCall = null)
    {
        // If the scene instance changed while fetching, the bundle is released at once. Otherwise
        // InstantiateUnitySceneFromBundle releases it after the scene has loaded, and
        // finishCallback runs only on that path.
        FetchAssetBundleAsync(dto.getAssetBundle(), async (bundle, openHash) => 
        {
            if (SceneManager.sceneInstance != sceneInstance) 
            {
                CloseAssetBundle(openHash);
                return;
            }
            await InstantiateUnitySceneFromBundle(bundle, openHash);
            finishCallback();
        }, OnFailure, sceneInstance, loaderCall, AssetType.Environment, false);
    }

    //Unload Last Loaded Scene
    public async Task UnloadSceneAsync(Action finishCallback)
    {
        // When nothing is tracked, or the tracked scene is no longer loaded, nothing is unloaded
        // and currentScenePath is kept; finishCallback runs in every case.
        if (currentScenePath != null) {

            //Ensure the scene is loaded
            if(UnityEngine.SceneManagement.SceneManager.GetSceneByPath(currentScenePath).isLoaded){
                var unloadHandle = UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(currentScenePath);
                // Completion is checked once a second, so a pending unload can add up to a second
                // of delay.
                while (!unloadHandle.isDone)
                {
                    await Task.Delay(1000);
                }
                CameraSwitcher.instance.cleanCameras();
                currentScenePath = null;
            }
        }
        finishCallback();
    }

    private async Task InstantiateUnitySceneFromBundle(AssetBundle bundle, string openHash)
    {
        // The unqualified SceneManager is the project's own, with closing and sceneInstance;
        // Unity's is always written in full here.
        while (SceneManager.closing)
        {
            await Task.Delay(1000);
        }
        // A bundle with no scenes is reported and nothing is loaded.
        if (bundle.GetAllScenePaths().Length == 0)
        {
            ToasterFactory.Instance().GlobalToaster("No Scene Found in Asset.", ToasterFactory.AlertLevel.error);
            return;
        }

        // The previous additive scene is unloaded first, so the new one replaces it, and only the
        // bundle's first scene path is used.
        await UnloadSceneAsync(() => { });
        currentScenePath = bundle.GetAllScenePaths()[0];
        UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(currentScenePath, LoadSceneMode.Additive);
        while (!UnityEngine.SceneManagement.SceneManager.GetSceneByPath(currentScenePath).isLoaded && Application.isPlaying)
        {
            await Task.Delay(1000);
        }
        var loadedScene = UnityEngine.SceneManagement.SceneManager.GetSceneByPath(currentScenePath);
        // Once loaded, root objects are scrubbed with camera use on, quality is applied for the
        // current level, and the scene becomes active so new objects are created in it. The bundle
        // is closed only after all of this.
        CleanScene(loadedScene.GetRootGameObjects());
        UnityEngine.Object.FindObjectOfType<QualitySwitcher>().ChangeSceneQuality(loadedScene, QualitySettings.GetQualityLevel());
        UnityEngine.SceneManagement.SceneManager.SetActiveScene(loadedScene);

        CloseAssetBundle(openHash);

        await Task.Delay(1000);
    }

    /// <summary>
    /// With no name given, the first asset name containing ".prefab", in GetAllAssetNames order, is
    /// instantiated. Returns null after a toast when there is none; the caller still holds the
    /// bundle and must close it.
    /// </summary>
    private GameObject OpenItemFromAssetBundle(AssetBundle bundle, string name = null)
    {

        if (name == null)
        {
            foreach (string item in bundle.GetAllAssetNames())
            {
                if (item.Contains(".prefab"))
                {
                    name = item; break;

                }
            }
        }
        if (name == null)
        {
            //Not a prefab Asset
            ToasterFactory.Instance().GlobalToaster("No Prefab Found in Asset", ToasterFactory.AlertLevel.error);
            return null;
        }
        return UnityEngine.Object.Instantiate(bundle.LoadAsset<GameObject>(name));
    }

    private async void applyAttachments(GameObject host, string collectibleId, Guid sceneInstance)
    {
        // Identifiers containing a slash or backslash are skipped before any request is made.
        if (collectibleId.Contains("/") || collectibleId.Contains("\\"))
            return;
        
        List<AttachmentDto> attachments = await NetworkManager.Instance()._CollectibleCRUD.FetchAttachments(collectibleId);

        foreach (AttachmentDto attachment in attachments)
        {
            Action<GameObject> AttachObject;
            // A signature attachment with no target defaults to a child whose name contains
            // "AnimatedSignature"; the default is written onto the attachment object itself.
            if (attachment.targetObject == null && attachment.type == AttachmentDto.Type.signature)
            {
                attachment.targetObject = "AnimatedSignature";
            }
            Transform holder = findChildLike(host.transform, attachment.targetObject);
            if (holder == null)
                return;

            // Attachments built for another platform are skipped; matching ones are fetched as
            // collectibles with no failure callback.
            AssetBundleDto bundle = attachment.getAssetBundle();
            //if  platform does not match skip this attachment
            if (bundle.platform == Configurations.platform)
            {
                // The instance is parented to the holder with identity local position, rotation
                // and scale, so it takes the holder's placement. For signatures, the holder's
                // SpriteRenderer material and color are copied onto the instance's first
                // SpriteRenderer and the holder's renderer is hidden. If either renderer is
                // missing, the instance keeps its own look.
                AttachObject =  (obj) =>
                {
                    obj.transform.parent = holder;
                    obj.transform.localPosition = Vector3.zero;
                    obj.transform.localRotation = Quaternion.identity;
                    obj.transform.localScale = Vector3.one;

                    //Apply material to the attachment model if it doesn't exist
                    if (attachment.type == AttachmentDto.Type.signature)
                    {
                        SpriteRenderer holderRenderer = holder.GetComponent<SpriteRenderer>();
                        SpriteRenderer objRenderer = obj.GetComponentInChildren<SpriteRenderer>();
                        if (holderRenderer == null || objRenderer == null)
                            return;

                        objRenderer.material = holderRenderer.material;
                        objRenderer.color = holderRenderer.color;
                        holderRenderer.enabled = false;
                    }
                };
                // Every branch of this callback closes the bundle: after a scene change, when no
                // prefab is found, and after attaching.
                FetchAssetBundleAsync(bundle, (bundle, data) =>
                {
                    if (SceneManager.sceneInstance != sceneInstance)
                    {
                        CloseAssetBundle(data);
                        return;
                    }
                    GameObject assetGO = OpenItemFromAssetBundle(bundle);
                    if(assetGO == null)
                        { CloseAssetBundle(data); return; }
                    AttachObject(assetGO);
                    CloseAssetBundle(data);
                }, null, sceneInstance);
            }
        }
    }

    /// <summary>
    /// Checks every direct child by case-sensitive substring first, then searches each child's
    /// subtree in order. With children A then B, a match on B itself wins over a deeper one under
    /// A, but any match inside A's subtree wins over any deeper match inside B's. Returns null when
    /// nothing matches.
    /// </summary>
    private Transform findChildLike(Transform transform, string searchString)
    {
        foreach (Transform child in transform)
        {
            if (child.name.Contains(searchString))
                return child;
        }
        foreach (Transform child in transform)
        {
            Transform found = findChildLike(child, searchString);
            if (found != null)
                return found;
        }
        return null;
    }

    //Intstantiate Asset from Url
    public async void OpenItemForEditAsync(SceneAssetDto asset, bool editMode, Guid sceneInstance, Action<GameObject> OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        AssetBundleDto bundle = asset.collectibleDto.getAssetBundle();
        // A bundle built for another platform yields OnSuccess(null) without any request.
        if (bundle.platform != Configurations.platform) {
            OnSuccess(null);
            return;
        }
        FetchAssetBundleAsync(bundle, async (bundle, data) =>
        {
            if (SceneManager.sceneInstance != sceneInstance)
            {
                CloseAssetBundle(data);
                return;
            }
            // InstantiateItemFromBundle returns null when no prefab was found; the bundle is then
            // released and OnSuccess is not called.
            GameObject sceneObject = await InstantiateItemFromBundle(OpenItemFromAssetBundle(bundle), asset, editMode, sceneInstance);
            if (sceneObject == null)
            {
                CloseAssetBundle(data);
                return;
            }
            // Only mesh renderers named exactly "thumb-holder" receive the collectible's image.
            List<MeshRenderer> imageHolders = new List<MeshRenderer>();
            foreach (MeshRenderer rend in sceneObject.GetComponentsInChildren<MeshRenderer>())
            {
                if (rend.name == "thumb-holder")
                    imageHolders.Add(rend);
            }

            if (imageHolders.Count > 0)
            {
                string url = "";
                // Posters use the single image typed "poster", or else the first image;
                // SingleOrDefault throws if more than one image has that type. Other types, and an
                // empty URL, fall back to urlIconS3.
                if (asset.collectibleDto.type == "poster")
                {
                    var item = asset.collectibleDto.images.SingleOrDefault(item => item.imageType == "poster");
                    url = item != null ? item.largeImageUrl : asset.collectibleDto.images[0].largeImageUrl;
                }
                if (url == "") {
                    url = asset.collectibleDto.urlIconS3;
                }
                GetImage(url, (image) =>
                {
                    // This runs whenever GetImage calls back, which may be after OnSuccess below.
                    // Renderer.materials gives per-renderer copies, so only this renderer's first
                    // material changes.
                    imageHolders.ForEach((rend) =>
                    {
                        rend.materials[0].shader = Shader.Find("Unlit/Texture");
                        rend.materials[0].SetTexture("_MainTex", image);
                    });
                }, ToasterFactory.Instance().GlobalErrorToaster);
            }

            // OnSuccess receives the plinth before the bundle is released; Unload(false) leaves
            // the instance in place.
            OnSuccess(sceneObject);
            CloseAssetBundle(data);
        }, OnFailure, sceneInstance);
    }

    /// <summary>
    /// Scrubs the instance onto the Collectibles layer and starts attachment loading for non-global
    /// collectibles without awaiting it. It then wraps the instance in a new plinth object that
    /// takes over its rotation and scale.
    /// </summary>
    private async Task<GameObject> InstantiateItemFromBundle(GameObject sceneObject, SceneAssetDto asset, bool editMode, Guid sceneInstance)
    {
        if (sceneObject == null) { return null; }
        CleanGameObject(sceneObject, true);
        if (!asset.collectibleDto.global)
        {
            applyAttachments(sceneObject, asset.collectibleDto.id, sceneInstance);
        }

        // The bounds always contain the origin, so bounds.min.y is at most 0. A lowest local bound
        // of -0.3 puts the plinth at y 0.3, lifting the model so that point sits at y 0, before
        // scale is applied.
        var bounds = GetBoundsWithChildren(sceneObject);

        //Build a Plinth for the Collectible to sit on
        GameObject Plinth = new GameObject(sceneObject.name + "plinth");
        Plinth.layer = LayerMask.NameToLayer("Collectibles");
        Plinth.transform.position = new Vector3(Plinth.transform.position.x, Plinth.transform.position.y - (bounds.min.y), Plinth.transform.position.z);
        Plinth.transform.rotation = sceneObject.transform.rotation;
        Plinth.transform.localScale= sceneObject.transform.localScale;

        // The instance is reset to identity under the plinth, so the plinth alone carries
        // position, rotation and scale from here on.
        sceneObject.transform.SetParent(Plinth.transform);
        sceneObject.transform.rotation = Quaternion.identity;
        sceneObject.transform.localPosition = Vector3.zero;
        sceneObject.transform.localScale = Vector3.one;

        AddColliders(Plinth);
        Plinth = AddEditHandle(Plinth, editMode);

        return Plinth;
    }

    /// <summary>
    /// Enabled MeshRenderers use their MeshFilter's shared mesh, and SkinnedMeshRenderers use a
    /// mesh baked from the current pose; other renderer types are skipped with a warning. Readable
    /// meshes get one non-convex MeshCollider, reused if present. Unreadable ones get a BoxCollider
    /// per submesh, sized from that submesh's bounds.
    /// </summary>
    private void AddColliders(GameObject plinth)
    {
        var rends = plinth.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < rends.Length; i++)
        {
            Mesh mesh = null;
            if (rends[i].enabled)
            {
                switch (rends[i])
                {
                    case MeshRenderer unityRenderer:
                        mesh = new Mesh();
                        mesh = unityRenderer.GetComponent<MeshFilter>().sharedMesh;
                        break;
                    case SkinnedMeshRenderer skinned:
                        mesh = new Mesh();
                        skinned.BakeMesh(mesh, true);
                        break;
                    default:
                        Debug.LogWarning($"Could not read renderer {rends[i].name}:{rends[i].GetType()}\nThis error is excluded from production");
                        continue;
                }
                if (mesh.isReadable)
                {
                    MeshCollider col = rends[i].gameObject.GetComponent<MeshCollider>();
                    if (col == null) { col = rends[i].gameObject.AddComponent<MeshCollider>(); }

                    //only need 1 and needs to not be convex to recognize point controller loosing interia
                    col.convex = false;
                    if (col.sharedMesh == null)
                    {
                        col.sharedMesh = new Mesh();
                    }
                    col.sharedMesh = mesh;
                }
                else //Try to use the bounds of the mesh as a collider instead
                {
                    for (int j = 0; j < mesh.subMeshCount; j++)
                    {
                        Bounds bounds = mesh.GetSubMesh(j).bounds;
                        BoxCollider col = rends[i].gameObject.AddComponent<BoxCollider>();
                        col.size = bounds.size;
                        col.center = bounds.center;
                    }
                }

            }
        }
    }

    /// <summary>
    /// ExposeToEditor comes from Battlehub.RTCommon; it is always added but only enabled in edit
    /// mode, and the same object is returned.
    /// </summary>
    private GameObject AddEditHandle(GameObject plinth, bool editMode)
    {
        ExposeToEditor exposeComponent = plinth.AddComponent<ExposeToEditor>();
        exposeComponent.enabled = editMode;
        return plinth;
    }

    /// <summary>
    /// Roots in the DontDestroyOnLoad or "Menus" scene are left alone; the rest are scrubbed with
    /// hidden-object removal and camera use, then a camera spawn is set.
    /// </summary>
    private void CleanScene(GameObject[] objects)
    {
        foreach (var rootObj in objects)
        {
            //Don't destroy some core objects
            if (rootObj.scene.name == "DontDestroyOnLoad") { continue; }
            if (rootObj.scene.name == "Menus") { continue; }

            CleanGameObject(rootObj, false, true, true);
        }
        CameraSwitcher.instance.SetCameraSpawn();
    }

    /// <summary>
    /// Merges the localBounds of enabled renderers into a box that starts as zero-sized at the
    /// origin, so the result always contains the origin; a null object returns that empty box. Each
    /// box is in its renderer's local space and is merged without transforming it.
    /// </summary>
    private Bounds GetBoundsWithChildren(GameObject gameObject)
    {
        Renderer[] renderers;
        if (gameObject)
        {
            renderers = gameObject.GetComponentsInChildren<Renderer>();

        }
        else
        {
            return new Bounds();
        }

        Bounds bounds = new Bounds();
        bounds.center.Set(gameObject.transform.position.x, gameObject.transform.position.y, gameObject.transform.position.z);

        for (int i = 0; i < renderers.Length; i++)
        {
            if (renderers[i].enabled)
            {
                bounds.Encapsulate(renderers[i].localBounds);
            }
        }
        return bounds;
    }

    /// <summary>
    /// Visits children before the object itself. Destroy takes effect only at the end of the frame,
    /// so children marked in this pass are still iterated and counted by childCount, and a parent
    /// whose children are all removed here is kept. There is no await, so the method runs
    /// synchronously.
    /// </summary>
    private async void CleanGameObject(GameObject obj, bool isCollectible = false, bool scrubHidden = true, bool useCameras = false)
    {
        for (int i = 0; i < obj.transform.childCount; i++)
        {
            CleanGameObject(obj.transform.GetChild(i).gameObject, isCollectible, scrubHidden, useCameras);
        }


        //Remove deactivated Objects unless there are Animations on them
        if (scrubHidden)
        {
            // Inactive objects go unless they carry an Animator, and childless objects with a
            // disabled renderer go too. The later steps still run on an object already marked for
            // destruction.
            if (!obj.activeSelf && (obj.GetComponent<Animator>() == null))
                UnityEngine.Object.Destroy(obj);

            //If there are no children and the object is not drawn destroy it
            Renderer rend = obj.GetComponent<Renderer>();
            if (rend != null && !rend.enabled && obj.transform.childCount == 0)
                UnityEngine.Object.Destroy(obj);
        }

        // Collectibles are moved to the Collectibles layer at every level of the hierarchy.
        if (isCollectible)
            obj.layer = LayerMask.NameToLayer("Collectibles");

         

        //Scrub Extra Audio, Event Systems, Background Contexts and Unecessary lights
        foreach (var component in obj.GetComponents<AudioListener>()){ component.enabled = false; }

        foreach (var component in obj.GetComponents<UnityEngine.EventSystems.EventSystem>()){ component.enabled = false; }
        foreach (var component in obj.GetComponents<UnityEngine.InputSystem.UI.InputSystemUIInputModule>()){ component.enabled = false; }
        foreach (var component in obj.GetComponents<UnityEngine.InputSystem.PlayerInput>()){ component.enabled = false; }

        // Non-directional HDRP lights switch to on-demand shadow updates and HDRP reflection
        // probes to on-demand realtime updates; directional lights keep their settings.
        foreach (var component in obj.GetComponents<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>())
        {
            if (component.type != UnityEngine.Rendering.HighDefinition.HDLightType.Directional)
            {
                component.shadowUpdateMode = UnityEngine.Rendering.HighDefinition.ShadowUpdateMode.OnDemand;
            }
        }

        foreach (var component in obj.GetComponents<UnityEngine.Rendering.HighDefinition.HDAdditionalReflectionData
            >())
        {
            component.realtimeMode = UnityEngine.Rendering.HighDefinition.ProbeSettings.RealtimeMode.OnDemand;
        }

        //Clean Any Cameras
        Camera[] camController = obj.GetComponents<Camera>();
        if (camController.Length == 0)
            return;
        // With useCameras, the first camera on this object goes onto the Camera layer with
        // temporal antialiasing and is handed to CameraSwitcher, and further cameras on the same
        // object are disabled. switchCamera is called for each object that has a camera, in walk
        // order. Without useCameras, every camera is disabled.
        if (useCameras)
        {
            //Use the First Camera
            camController[0].gameObject.layer = LayerMask.NameToLayer("Camera");
            camController[0].GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>().antialiasing = UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing;
            CameraSwitcher.instance.switchCamera(camController[0]);
            for (int i = 1; i < camController.Length; i++)
            {
                camController[i].enabled = false;
            }
        }
        else
        {
            //Disable Other Cameras
            foreach (var camera in camController) { camera.enabled = false; }
        }
    }

    /// <summary>
    /// Asks the server for a download URL for the collectible's FBX and opens the returned text
    /// with Application.OpenURL; failures go to the global error toaster.
    /// </summary>
    internal async void downloadFBX(string collectibleId, string title)
    {
        NetworkRequest req = new NetworkRequest();
        req.url = $"assets/getFBXAssetURL/" + collectibleId;
        Debug.Log($"Retrieving FBX: " + req.url);
        req.method = "GET";
        req.failureCall = ToasterFactory.Instance().GlobalErrorToaster;
        req.successCall = async resp => {
            Debug.Log(resp.textData);

            Debug.Log("Asset URL Obtained Opening Externally " + collectibleId);
            Application.OpenURL($"{resp.textData}");
        };

        await NetworkManager.Instance().callHttp(req);
    }

    #endregion
}
