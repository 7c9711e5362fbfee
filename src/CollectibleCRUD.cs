/*
 * Reads collectible data from the server: a bulk asset-bundle preload, paged gallery queries,
 * single collectibles by id, and a collectible's attachments. Each method builds a NetworkRequest,
 * attaches callbacks that deserialize the response text with Newtonsoft.Json, and passes the
 * request to the httpCall delegate given at construction. GetEverything feeds each listed bundle
 * into NetworkManager's shared asset CRUD for preloading. FetchAttachments both invokes its
 * callback and returns the parsed list.
 */
using Newtonsoft.Json;
using static NetworkManager;
using System;
using System.Collections.Generic;

public class CollectibleCRUD : CRUDBase
{
    /// <summary>
    /// Kept without a trailing slash, so paths built from it add their own; urlExtension + "/" +
    /// "7" gives collectibles/7.
    /// </summary>
    string urlExtension = "collectibles";


    public CollectibleCRUD(HttpCall call)
    {
        httpCall = call;
    }
    /// <summary>
    /// Returns true once httpCall completes, whatever the outcome, since the failure callback is
    /// empty.
    /// </summary>
    public virtual async System.Threading.Tasks.Task<bool> GetEverything()
    {
        List<string> query = new List<string>();
        query.Add("Environment");
        query.Add("Collectible");
        query.Add("Asset");

        var serializerSettings = new JsonSerializerSettings();
        serializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

        var request = new NetworkRequest()
        {
            url = urlExtension + "/getAllFiles/windows",
            failureCall = (NetworkResponse resp) =>
            {
            },
            successCall = (NetworkResponse response) =>
            {
                var everything = JsonConvert.DeserializeObject<Paginated<AssetBundleDto>>(response.textData);
                // Each DTO in the page goes to the shared asset CRUD's PreloadAssetBundle; all
                // four callbacks are empty, so nothing here observes progress or completion.
                everything.data.ForEach((AssetBundleDto dto) => {
                    NetworkManager.Instance()._assetCRUD.PreloadAssetBundle(dto, (resp) =>
                    {
                    }, (float percent, string text) =>
                    {
                    }, () =>
                     {
                     }, () =>
                     {
                     });
                });
            }
        };

        UnityEngine.Debug.Log(request.url);
        await httpCall(request);
        return true;
    }
    public virtual async void GetCollectibles(string type, int index, int count, SearchParameters searchParameters, Action<Paginated<CollectibleDto>> OnSuccess, HttpReaction OnFailure)
    {
        var serializerSettings = new JsonSerializerSettings();
        serializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

        // Paging maps index to offset and count to limit. With type Collectible, index 20 and
        // count 10, the URL becomes gallery?type=Collectible&limit=10&offset=20. This path does
        // not use urlExtension.
        var request = new NetworkRequest()
        {
            url = $"gallery?type={type}&limit={count}&offset={index}",
        };


        // Filter values are URL encoded, so values containing & or = stay one value;
        // searchParameters must not be null.
        foreach (var filter in searchParameters.filters)
        {
            // Only the value is escaped, and the key's ToString text is appended as is; a value
            // a&b is sent as a%26b.
            request.url += "&" + filter.Key.ToString() + "=" + Uri.EscapeDataString(filter.Value);
        }

        UnityEngine.Debug.Log(request.url);
        request.failureCall = (NetworkResponse response) =>
          {
              OnFailure?.Invoke(response);
          };
        request.successCall = (NetworkResponse response) =>
              {
                  UnityEngine.Debug.Log(response.textData);
                  var data = JsonConvert.DeserializeObject<Paginated<CollectibleDto>>(response.textData);

                  UnityEngine.Debug.Log(response.textData);
                  OnSuccess?.Invoke(data);
              };
        await httpCall(request);
    }
    public virtual async void GetCollectibleById(string id, Action<CollectibleDto> OnSuccess, HttpReaction OnFailure)
    {
        var serializerSettings = new JsonSerializerSettings();
        serializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

        var request = new NetworkRequest()
        {
            url = urlExtension + "/" + id,
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
             {
                 UnityEngine.Debug.Log(response.textData);
                 var data = JsonConvert.DeserializeObject<CollectibleDto>(response.textData);



                 OnSuccess?.Invoke(data);
             }
        };

        // The httpCall task is not awaited, so the method returns as soon as the request is handed
        // off.
        httpCall(request);
    }
    /// <summary>
    /// Fetch attachments for a collectible by ID
    /// </summary>
    /// <param name="collectibleId">The ID of the collectible</param>
    /// <param name="OnSuccess">Optional callback when successful</param>
    /// <returns>List of attachment DTOs (empty list if none found)</returns>
    public async System.Threading.Tasks.Task<List<AttachmentDto>> FetchAttachments(string collectibleId, Action<List<AttachmentDto>> OnSuccess = null)
    {
        var request = new NetworkRequest()
        {
            url = "assets/getAttachments/" + collectibleId
        };

        var serializerSettings = new Newtonsoft.Json.JsonSerializerSettings();
        serializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

        // Failure also reports through OnSuccess with an empty list and only logs the error text,
        // so callers get no separate failure signal.
        request.failureCall = (NetworkResponse response) =>
        {
            UnityEngine.Debug.LogWarning(response.textData);
            OnSuccess?.Invoke(new List<AttachmentDto>());
        };

        request.successCall = (NetworkResponse response) =>
        {
            try
            {
                var data = JsonConvert.DeserializeObject<List<AttachmentDto>>(response.textData);
                // A JSON null body deserializes to null and is swapped for an empty list, so this
                // callback never passes null on.
                if (data == null)
                {
                    data = new List<AttachmentDto>();
                }
                OnSuccess?.Invoke(data);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("Could not parse attachment DTO list, returning empty");
                OnSuccess?.Invoke(new List<AttachmentDto>());
            }
        };

        // The awaited response is parsed again apart from the callbacks, so the return value comes
        // from result.textData whether the request succeeded or not. Text that is not a JSON array
        // lands in the catch and yields an empty list.
        var result = await httpCall(request);
        
        try
        {
            // Parse the response - could be empty array or list of attachments
            var attachments = JsonConvert.DeserializeObject<List<AttachmentDto>>(result.textData);
            return attachments ?? new List<AttachmentDto>();
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("Could not parse attachment DTO list, returning empty");
            return new List<AttachmentDto>();
        }
    }
}
