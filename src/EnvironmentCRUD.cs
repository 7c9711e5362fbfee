/*
 * Fetches one page of environments from the gallery endpoint, adds the caller's filters as query
 * parameters, and hands the parsed Paginated<EnvironmentDto> to OnSuccess.
 */
using Newtonsoft.Json;
using System;
using UnityEngine;
using static NetworkManager;

public class EnvironmentCRUD : CRUDBase
{
    string urlExtension = "Environments/";

    public EnvironmentCRUD(HttpCall call)
    {
        httpCall = call;
    }

    /// <summary>
    /// Being async void, it cannot be awaited by callers, so completion is seen only through the
    /// callbacks.
    /// </summary>
    public virtual async void GetEnvironments(int index, int count, SearchParameters parameters, Action<Paginated<EnvironmentDto>> OnSuccess, HttpReaction OnFailure)
    {
        var serializerSettings = new JsonSerializerSettings();
        serializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

        // The type is fixed here, and index 40 with count 20 gives a URL starting
        // gallery?type=Environment&limit=20&offset=40.
        var request = new NetworkRequest()
        {
            url = $"gallery?type=Environment&limit={count}&offset={index}",
        };

        // Filter values are appended URL encoded, and parameters must not be null.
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
            var data = JsonConvert.DeserializeObject<Paginated<EnvironmentDto>>(response.textData);

            OnSuccess?.Invoke(data);
        };
        await httpCall(request);
    }
}
