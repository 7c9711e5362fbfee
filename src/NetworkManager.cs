/*
 * Wraps UnityWebRequest in one lazily created instance that the CRUD helpers share, since each
 * helper is built with callHttp as its transport. callHttp builds the URL and a GET or form POST,
 * adds the bearer header, and can stream the body to a file. It then yields until the request
 * finishes, fills a NetworkResponse and passes it to the success or failure callback. A static
 * registry keyed by each request's lookup string holds both web requests and asset-bundle
 * recompress operations. Repeat requests wait on that registry, progress bars poll it and aborts
 * act through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public static class ExtensionMethods
{
    /// <summary>
    /// Lets code `await` a UnityWebRequestAsyncOperation directly. The returned awaiter resumes the
    /// caller when the operation's completed event fires.
    /// </summary>
    public static UnityWebRequestAwaiter GetAwaiter(this UnityWebRequestAsyncOperation asyncOp)
    {
        return new UnityWebRequestAwaiter(asyncOp);
    }
}

/// <summary>
/// GetResult returns nothing, so an awaited request yields no value and the caller reads the
/// UnityWebRequest itself. IsCompleted lets an already finished operation skip the event hookup.
/// </summary>
public struct UnityWebRequestAwaiter : INotifyCompletion
{
    private UnityWebRequestAsyncOperation asyncOp;
    private Action continuation;

    public UnityWebRequestAwaiter(UnityWebRequestAsyncOperation asyncOp)
    {
        this.asyncOp = asyncOp;
        continuation = null;
    }

    public bool IsCompleted { get { return asyncOp.isDone; } }

    public void GetResult() { }

    public void OnCompleted(Action continuation)
    {
        this.continuation = continuation;
        asyncOp.completed += OnRequestCompleted;
    }

    private void OnRequestCompleted(AsyncOperation obj)
    {
        continuation?.Invoke();
    }
}

public class NetworkManager
{
    /// <summary>
    /// Signature shared by success and failure callbacks. The same NetworkResponse that callHttp
    /// returns is passed in.
    /// </summary>
    public delegate void HttpReaction(NetworkResponse response);
    /// <summary>
    /// Holds the login token, the cached user, email and wallet, the chosen base URL, and the CRUD
    /// helpers. NetworkManager.Instance creates it once.
    /// </summary>
    public class NetworkManagerInstance
    {
        public string AuthToken;
        public CollectibleCRUD _CollectibleCRUD;
        public EnvironmentCRUD _environmentCRUD;
        public SceneCRUD _sceneCRUD;
        public UserCRUD _userCRUD;
        public AssetCRUD _assetCRUD;
        public NotificationCRUD _notifcationCRUD;
        public CoinbaseCRUD _coinbaseCRUD;
        public AnalyticCRUD _analyticCRUD;

        internal UserDto currentUser;
        public string currentUserEmail;
        /// <summary>
        /// Writes Backup into the global configuration as well as changing UrlBase, so any instance
        /// constructed later also starts on the backup URL.
        /// </summary>
        public void fallbackUrl()
        {
            UrlBase = backupUrl;
            Configurations.instance.networkConfiguration = Configurations.NetworkConfiguration.Backup;
        }
        string localUrl = "http://localhost:3000/";

        string developmentUrl = "http://dev-api.service.example/";
        string stagingUrl = "https://staging.service.example/";
        string backupUrl = "https://backup-api.service.example/";
        string prodUrl = "https://api.service.example/";

        /// <summary>
        /// Stays at this local default when the configured environment is none of the four cases
        /// handled in the constructor.
        /// </summary>
        public string UrlBase = "http://localhost:3000/";

        internal WalletBundleDto currentUserWallet = new WalletBundleDto();
        internal List<NotificationDto> notifications = new List<NotificationDto>();

        /// <summary>
        /// Every CRUD helper receives callHttp, so all of their traffic shares this instance's
        /// token, base URL and registry.
        /// </summary>
        public NetworkManagerInstance()
        {
            _CollectibleCRUD = new CollectibleCRUD(callHttp);
            _environmentCRUD = new EnvironmentCRUD(callHttp);
            _sceneCRUD = new SceneCRUD(callHttp);
            _userCRUD = new UserCRUD(callHttp);
            _assetCRUD = new AssetCRUD(callHttp);
            _notifcationCRUD = new NotificationCRUD(callHttp);
            _coinbaseCRUD = new CoinbaseCRUD(callHttp);
            _analyticCRUD = new AnalyticCRUD(callHttp);
            switch (Configurations.instance.networkConfiguration)
            {
                case Configurations.NetworkConfiguration.Development:
                    UrlBase = developmentUrl;
                    break;
                case Configurations.NetworkConfiguration.Staging:
                    UrlBase = stagingUrl;
                    break;
                case Configurations.NetworkConfiguration.Production:
                    UrlBase = prodUrl;
                    break;
                case Configurations.NetworkConfiguration.Backup:
                    UrlBase = backupUrl;
                    break;
            };
        }

        /// <summary>
        /// The token is stored with the "Bearer " prefix already attached, because callHttp sends
        /// AuthToken verbatim as the Authorization header.
        /// </summary>
        public void SetAuthorization(AuthenticationDto dto)
        {
            AuthToken = "Bearer " + dto.authToken;
            currentUser = new UserDto
            {
                id = dto.userId,
                username = dto.username,
                icon = dto.icon,
                status = dto.status,
            };
            currentUserEmail = dto.userEmail;
            currentUserWallet = dto.walletBundle;
        }

        /// <summary>
        /// Overload with no multipart data; the request body then comes from request.data.
        /// </summary>
        public async Task<NetworkResponse> callHttp(NetworkRequest request)
        {
            return await callHttp(request, null);
        }
        /// <summary>
        /// Returns null when another request with the same lookup is already in flight, and returns
        /// a response otherwise. Callbacks run before the method returns, so callers may use either
        /// the callback or the awaited result.
        /// </summary>
        public async Task<NetworkResponse> callHttp(NetworkRequest request, List<IMultipartFormSection> postData = null)
        {
            // Any URL containing "http" is treated as absolute; anything else is appended to
            // UrlBase. For example, "users/me" becomes UrlBase + "users/me".
            var url = request.url.Contains("http") ? request.url : this.UrlBase + request.url;
            // Null form values become empty strings. The affected keys are collected first because
            // assigning to a dictionary while enumerating its Keys throws.
            if (request.data != null && request.data.Count > 0)
            {
                List<string> keyList = new List<string>();
                foreach (var key in request.data.Keys)
                {
                    if (request.data[key] == null)
                    {
                        keyList.Add(key);
                    }
                }

                foreach (var key in keyList)
                {
                    request.data[key] = "";
                }
            }

            UnityWebRequest call;
            if (postData == null)
            {
                // request.data must not be null here. An empty dictionary produces a GET and a
                // non-empty one a form POST, and multipart data always forces a POST.
                call = request.data.Count == 0 ? UnityWebRequest.Get(url) : UnityWebRequest.Post(url, request.data);
            }
            else
            {
                call = UnityWebRequest.Post(url, postData);
            }

            // An explicit method such as "PUT" or "DELETE" replaces the verb but keeps the body
            // built above.
            if (request.method != null)
            {
                call.method = request.method;
            }
            // The header is only added after SetAuthorization has run and while the request allows
            // it; BearerAuth defaults to true.
            if (AuthToken != null && request.BearerAuth)
            {
                call.SetRequestHeader("Authorization", AuthToken);
            }

            // A duplicate lookup sends nothing. It follows the existing operation's progress
            // through loadCall, then calls successCall with null once that entry leaves the
            // registry.
            if (request.lookup != null && request.lookup != "" && _activeOps.ContainsKey(request.lookup))
            {
                StartLoadingCoroutine(request.lookup, request.loadCall, () => request.successCall(null));
                return null;
            }

            // Streams the body to saveLocation, and removeFileOnAbort deletes the partial file if
            // the request is aborted. If creating the handler throws, the failure path receives a
            // response holding only the exception message.
            if (request.saveLocation != null)
            {
                try
                {
                    var dlHandler = new DownloadHandlerFile(request.saveLocation);
                    Caching.compressionEnabled = false;
                    dlHandler.removeFileOnAbort = true;
                    call.downloadHandler = dlHandler;
                }
                catch (Exception e)
                {
                    NetworkResponse fakeResponse = new NetworkResponse();
                    fakeResponse.error = e.Message;
                    Debug.LogWarning(e.Message);
                    if (request.failureCall == null)
                    {
                        DefaultFailure(fakeResponse);
                    }
                    else
                    {
                        request.failureCall(fakeResponse);
                    }
                    call.Dispose();
                    return fakeResponse;
                }
            }
            var webOp = call.SendWebRequest();
            if (request.lookup != null && request.lookup != "")
            {
                // No await lies between the ContainsKey check above and this Add, so the key is
                // still absent and Add cannot hit a duplicate.
                _activeOps.Add(request.lookup, webOp);
            }
            
            // Reports progress once per yield. If play mode ends first, the loop exits and the
            // response is built from an unfinished request.
            while (!webOp.isDone && Application.isPlaying)
            {
                request.loadCall?.Invoke(webOp.progress, "Downloading");
                await Task.Yield();
            }

            NetworkResponse response = new NetworkResponse();

            // AbortRequest has already removed the registry entry. The caller gets error "aborted"
            // and neither callback runs.
            if (call.error == "User Aborted")
            {
                response.error = "aborted";
                call.Dispose();
                return response;
            }

            // Downloads saved to a file leave rawData and textData null, because the body is on
            // disk.
            if (!(call.downloadHandler is DownloadHandlerFile))
            {
                response.rawData = call.downloadHandler.data;
                response.textData = call.downloadHandler.text;
            }

            response.result = call.result;
            response.responseCode = call.responseCode;
            response.error = call.error;

            // A body containing "message", "data" and "level" keys is treated as an alert. It is
            // shown as a global toast, and its data field replaces both textData and error. With
            // abort set, the call ends without callbacks; the "" fallback avoids Remove(null),
            // which throws. Parse failures are only logged.
            if (response.textData != null && response.textData.Contains("\"message\"") && response.textData.Contains("\"data\"") && response.textData.Contains("\"level\""))
            {
                try
                {
                    AlertDto alertDto = Newtonsoft.Json.JsonConvert.DeserializeObject<AlertDto>(response.textData);
                    ToasterFactory.Instance().GlobalToaster(alertDto.message, alertDto.level);
                    response.textData = alertDto.data;
                    response.error = alertDto.data;
                    if (alertDto.abort)
                    {
                        _activeOps.Remove(request.lookup ?? "");
                        call.Dispose();
                        return response;
                    }
                }
                catch (Exception e)
                {
                    Debug.Log(e.Message);
                }
            }

            if (request.lookup != null && request.lookup != "")
            {
                _activeOps.Remove(request.lookup);
            }

            call.Dispose();

            // A Success result goes to successCall, or to DefaultSuccess, which does nothing. Any
            // other result goes to failureCall, or to DefaultFailure, which logs a warning.
            HttpReaction call2 = request.failureCall == null ? new HttpReaction(DefaultFailure) : request.failureCall;
            HttpReaction notResult = response.result == UnityWebRequest.Result.Success ? (request.successCall == null ? new HttpReaction(DefaultSuccess) : request.successCall) : call2; ;
            notResult?.Invoke(response);
            

            return response;
        }

        public void DefaultFailure(NetworkResponse response)
        {
            Debug.LogWarning($"{response.result} {response.responseCode} \n {response.error}" +
                $" \n {response.textData}"); 
        }

        public void DefaultSuccess(NetworkResponse response)
        {
        }
    }

    /// <summary>
    /// Static, so the registry is shared by every caller of the network, download and decompress
    /// methods below. Keys are lookup strings or asset ids.
    /// </summary>
    static Dictionary<string, AsyncOperation> _activeOps = new Dictionary<string, AsyncOperation>();
    private static NetworkManagerInstance _instance;

    /// <summary>
    /// The first call creates the instance and sends the launch analytic event exactly once. Every
    /// call replaces a null wallet, which SetAuthorization can store from a login response.
    /// </summary>
    public static NetworkManagerInstance Instance()
    {
        if (_instance == null)
        {
            _instance = Instantiate();
            _instance._analyticCRUD.ApplicationLaunchEvent();
        }


        if (_instance.currentUserWallet == null)
        {
            _instance.currentUserWallet = new WalletBundleDto();
        }
        return _instance;
    }

    private static NetworkManagerInstance Instantiate()
    {
        var networkManager = new NetworkManagerInstance();
        return networkManager;
    }

    /// <summary>
    /// Averages progress over web requests only, removing other entries from the divisor. For
    /// example, downloads at 0.2 and 0.6 plus one recompress give 0.8 / 2 = 0.4.
    /// </summary>
    static float TotalDownloadStatus()
    {
        float total = 0;
        var list = _activeOps.Values;
        int count = _activeOps.Count;
        foreach (var val in list)
        {
            if (val is UnityWebRequestAsyncOperation)
            {
                total += val.progress;
            }
            else
            {
                count--;
            }
        }
        return total / count;
    }

    /// <summary>
    /// Counts recompress operations whose progress has not reached 1.
    /// </summary>
    static int TotalInstallCount()
    {
        var list = _activeOps.Values;

        int donwloads = 0;
        foreach (var val in list)
        {
            if (val is AssetBundleRecompressOperation && val.progress != 1)
            {
                donwloads++;
            }
        }

        return donwloads;
    }

    static int TotalDownloadCount()
    {
        var list = _activeOps.Values;


        var donwloads = 0;
        foreach (var val in list)
        {
            if (val is UnityWebRequestAsyncOperation && val.progress != 1)
            {
                donwloads++;
            }
        }

        return donwloads;
    }

    /// <summary>
    /// Same averaging as TotalDownloadStatus, but over recompress operations only.
    /// </summary>
    static float TotalInstallStatus()
    {
        float total = 0;
        var list = _activeOps.Values;
        int count = _activeOps.Count;
        foreach (var val in list)
        {
            if (val is AssetBundleRecompressOperation)
            {
                total += val.progress;
            }
            else
            {
                count--;
            }
        }
        return total / count;
    }

    /// <summary>
    /// Returns 1, meaning finished, for a null or untracked lookup. StopOrRemoveDownload relies on
    /// this, treating anything other than 1 as in flight.
    /// </summary>
    public static float GetRequestStatus(string webRequestLookup)
    {
        if (webRequestLookup == null)
        {
            return 1;
        }
        else if (_activeOps.ContainsKey(webRequestLookup))
        {
            return _activeOps[webRequestLookup].progress;
        }
        else
        {
            return 1;
        }
    }

    /// <summary>
    /// The entry is removed before Abort so duplicate waiters and progress polling stop seeing it.
    /// Recompress operations are only unregistered; only web requests get Abort called.
    /// </summary>
    internal static async Task AbortRequest(string id)
    {
        if (!_activeOps.ContainsKey(id))
        {
            return;
        }
        var op = _activeOps[id];
        _activeOps.Remove(id);

        if (op is UnityWebRequestAsyncOperation webOp)
        {
            webOp.webRequest.Abort();
        }
    }

    /// <summary>
    /// Follows an operation registered by someone else, labelling progress "Downloading" for web
    /// requests and "Unpacking" otherwise. finished runs when the entry disappears or completes,
    /// when play ends, or when the callback throws. It does not run if the id was never tracked.
    /// </summary>
    internal static async void StartLoadingCoroutine(string id, Action<float, string> coroutine, Action finished)
    {
        if (!_activeOps.ContainsKey(id))
        {
            return;
        }
        while (_activeOps.ContainsKey(id) && _activeOps[id] != null && !_activeOps[id].isDone && Application.isPlaying)
        {
            var operation = _activeOps[id];
            if (operation != null)
            {
                string action = operation is UnityWebRequestAsyncOperation ? "Downloading" : "Unpacking";
                try
                {
                    coroutine(operation.progress, action);
                }
                catch (Exception err)
                {
                    Debug.LogWarning("Error updating loading bars: " + err.Message);
                    break;
                }
            }
            await Task.Yield();
        }
        finished();
    }

    /// <summary>
    /// Runs for the whole play session. When the registry is empty it waits one second and calls
    /// HideProgress. Otherwise it reports aggregate download and install progress once per yield.
    /// </summary>
    internal static async void StartDownloadTracking(Action<float, int> DownloadProgress, Action<float, int> InstallProgress, Action HideProgress)
    {
        while (Application.isPlaying)
        {
            if (_activeOps.Count == 0)
            {
                await Task.Delay(1000);
                HideProgress();
                continue;
            }
            DownloadProgress(TotalDownloadStatus(), TotalDownloadCount());
            InstallProgress(TotalInstallStatus(), TotalInstallCount());
            await Task.Yield();
        }
    }

    /// <summary>
    /// File existence is checked before any abort. An in-flight download keyed by the bundle's file
    /// name is then aborted, and a file found earlier is deleted with its PlayerPrefs flag, keyed
    /// by path, set to 0.
    /// </summary>
    public static async void StopOrRemoveDownload(AssetBundleDto bundle)
    {
        string path = AssetCRUD.bundlePath(bundle);
        var envDownloaded = File.Exists(path);

        if (GetRequestStatus(bundle.fileName) != 1)
        {
            await AbortRequest(bundle.fileName);
        }

        if (envDownloaded)
        {
            File.Delete(path);
            PlayerPrefs.SetInt(path, 0);
        }
    }
    
    internal static async void StopAllDownloads() 
    {
        // The keys are copied first because AbortRequest removes entries during the loop.
        var keys = new List<string>(_activeOps.Keys);
        foreach (var key in keys)
        {
            await AbortRequest(key);
        }
    }

    /// <summary>
    /// With decompression off, onSuccess runs at once. Otherwise the bundle is rewritten
    /// uncompressed in place and tracked under assetId. If a recompress for that id already exists,
    /// the method returns without calling onSuccess. Any other operation under the id, such as its
    /// download, is waited out first.
    /// </summary>
    internal static async void DecompressFiles(string assetId, string bundleLocation, Action onSuccess, Action<float,string> loadingCall) 
    {
        if (Configurations.instance.decompressFiles)
        {
            if (_activeOps.ContainsKey(assetId))
            {
                var cachedOp = _activeOps[assetId] as AssetBundleRecompressOperation;
                if (cachedOp != null)
                {
                    return;
                }
                while (_activeOps.ContainsKey(assetId) && Application.isPlaying)
                {
                    await Task.Yield();
                }
            }
            var op = AssetBundle.RecompressAssetBundleAsync(bundleLocation, bundleLocation, BuildCompression.Uncompressed, 0, UnityEngine.ThreadPriority.Low);
            _activeOps.Add(assetId, op);

            while (op != null && !op.isDone && Application.isPlaying)
            {
                loadingCall?.Invoke(op.progress, "Unpacking");
                await Task.Yield();
            }


            _activeOps.Remove(assetId);
        }
        onSuccess();

    }

}

public class NetworkRequest
{
    public string url;
    public string method;
    public NetworkManager.HttpReaction successCall;
    public NetworkManager.HttpReaction failureCall;
    internal Action<float, string> loadCall;
    public string saveLocation;
    /// <summary>
    /// A non-empty lookup registers the request so that duplicates wait on it and progress or abort
    /// calls can find it.
    /// </summary>
    public string lookup;
    //default is true, set to false for no bearer auth
    public bool BearerAuth = true;
    /// <summary>
    /// Form fields; leaving the dictionary empty (without multipart data) makes callHttp send a
    /// GET.
    /// </summary>
    public Dictionary<string, string> data = new Dictionary<string, string>();

}

/// <summary>
/// rawData and textData stay null for file downloads. When an alert body arrives, textData and
/// error both hold the alert's data field.
/// </summary>
public class NetworkResponse
{
    public byte[] rawData;
    public string textData;
    public UnityWebRequest.Result result;
    public AssetBundle bundle;
    public long responseCode;
    public string error;

}
