/*
 * Manages scenes on the server: paged gallery listing, saving a full scene, updating its metadata,
 * deleting it and loading its details. Each method fills a NetworkRequest with a URL, an HTTP
 * method and form fields, wires success and failure callbacks, and awaits the injected httpCall
 * delegate. Responses that carry scene data are deserialized with Newtonsoft.Json before they
 * reach OnSuccess.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using static NetworkManager;

public class SceneCRUD : CRUDBase
{
    string urlExtension = "Scenes/";

    public SceneCRUD(HttpCall call)
    {
        httpCall = call;
    }

    public virtual async void GetScenes(int index, int count, SearchParameters parameters, Action<Paginated<SceneDto>> OnSuccess, HttpReaction OnFailure)
    {
        var serializerSettings = new JsonSerializerSettings();
        serializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

        // With index 0 and count 12, the URL begins gallery?type=Scene&limit=12&offset=0.
        var request = new NetworkRequest()
        {
            url = $"gallery?type=Scene&limit={count}&offset={index}",
        };

        // Each filter is appended as &key=value with only the value URL-escaped. parameters must
        // be non-null, because its filters are read directly.
        foreach (var filter in parameters.filters)
        {
            request.url += "&" + filter.Key.ToString() + "=" + Uri.EscapeDataString(filter.Value);
        }
        request.failureCall = (NetworkResponse response) =>
         {
             OnFailure?.Invoke(response);
         };
        request.successCall = (NetworkResponse response) =>
        {
            var data = JsonConvert.DeserializeObject<Paginated<SceneDto>>(response.textData);
            OnSuccess?.Invoke(data);
        };
        await httpCall(request);
    }

    public virtual async void SaveSceneAsync(SceneDetailsDto data, bool published, Action<SceneDetailsDto> OnSuccess, HttpReaction OnFailure)
    {
        var url = "saveScene";

        var request = new NetworkRequest();

        var serializerSettings = new JsonSerializerSettings();
        serializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;
        serializerSettings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;

        // The published flag is written into the caller's sceneDto before the small DTO is built,
        // so the change stays on the passed object.
        data.sceneDto.published = published;

        var st = data.GetSmallDto();

        // The scene goes out as a single scene field in a POST to Scenes/saveScene.
        request.data.Add("scene", data.GetSmallDto());

        UnityEngine.Debug.Log(data.GetSmallDto());

        request.url = urlExtension + url;
        request.method = "POST";

        request.failureCall = (NetworkResponse response) =>
        {
            OnFailure?.Invoke(response);
        };

        request.successCall = (NetworkResponse response) =>
         {
             var result = JsonConvert.DeserializeObject<SceneDetailsDto>(response.textData);
             UnityEngine.Debug.Log("SERVER RESPONSE: " + response.textData);
             OnSuccess?.Invoke(result);
         };

        await httpCall(request);
    }

    internal async void UpdateScene(SceneDto openDto, Action OnSuccess, HttpReaction OnFailure)
    {
        // For id 42, the request is PUT Scenes/update/42.
        var url = "update/" + openDto.id;

        var request = new NetworkRequest();

        var serializerSettings = new JsonSerializerSettings();
        serializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

        request.data.Add("title", openDto.title);

        if(openDto.description == null)
        {
            // A null description is replaced by an empty string on openDto itself before it is
            // sent.
            openDto.description = "";
        }

        request.data.Add("description", openDto.description);
            
       

        request.data.Add("published", openDto.published.ToString());

        request.data.Add("thumbnailUrlS3", openDto.thumbnailUrlS3);

        request.url = urlExtension + url;
        request.method = "PUT";

        // Both callbacks are invoked without a null check, so callers must supply OnSuccess and
        // OnFailure.
        request.failureCall = (NetworkResponse response) =>
        {
            OnFailure.Invoke(response);
        };

        request.successCall = (NetworkResponse response) =>
        {
            OnSuccess.Invoke();
        };

        await httpCall(request);
    }

    public virtual async void DeleteScene(string sceneId, Action OnSuccess, HttpReaction OnFailure)
    {
        // As in UpdateScene, both callbacks are required; sceneId 42 gives DELETE
        // Scenes/Delete/42.
        var url = "Delete/" + sceneId;

        var request = new NetworkRequest();

        request.url = urlExtension + url;
        request.method = "DELETE";

        request.failureCall = (NetworkResponse response) =>
        {
            OnFailure.Invoke(response);
        };

        request.successCall = (NetworkResponse response) =>
         {
             OnSuccess.Invoke();
         };

        await httpCall(request);

    }

    /// <summary>
    /// Loads a scene by GET Scenes/LoadScene/{sceneId} and passes the deserialized SceneDetailsDto
    /// to OnSuccess.
    /// </summary>
    public virtual async void GetSceneDetailsAsync(string sceneId, Action<SceneDetailsDto> OnSuccess, HttpReaction OnFailure)
    {
        var url = "LoadScene/" + sceneId;
        var request = new NetworkRequest();
        request.url = urlExtension + url;
        request.method = "GET";
        request.failureCall = (NetworkResponse response) =>
        {
            OnFailure?.Invoke(response);
        };
        request.successCall = (NetworkResponse response) =>
         {
             var data = JsonConvert.DeserializeObject<SceneDetailsDto>(response.textData);
             UnityEngine.Debug.Log(sceneId);
             UnityEngine.Debug.Log(response.textData);
             OnSuccess?.Invoke(data);
         };

        await httpCall(request);
    }
}
