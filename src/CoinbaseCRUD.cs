/*
 * Wraps two Coinbase-related GET endpoints under the coinbase/ path. ping parses the response as a
 * JSON string list, and getQR passes the raw response text through unchanged. Each method builds a
 * NetworkRequest with its own success and failure callbacks and awaits the httpCall delegate
 * supplied at construction.
 */
using static NetworkManager;
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

public class CoinbaseCRUD : CRUDBase
{
    string urlExtension = "coinbase/";

    public CoinbaseCRUD(HttpCall call)
    {
        httpCall = call;
    }

    /// <summary>
    /// Being async void, it cannot be awaited by callers, so the result arrives only through
    /// OnSuccess or OnFailure.
    /// </summary>
    public virtual async void ping(Action<List<string>> OnSuccess, HttpReaction OnFailure)
    {
        var serializerSettings = new JsonSerializerSettings();
        serializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

        var request = new NetworkRequest()
        {
            url = urlExtension + "ping",
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                try
                {
                    var data = JsonConvert.DeserializeObject<List<string>>(response.textData);
                    OnSuccess?.Invoke(data);
                }
                catch (Exception e)
                {
                    // A body that is not a JSON string array reaches OnSuccess as null, so
                    // handlers must accept a null list.
                    OnSuccess.Invoke(null);
                }
            }
        };

        await httpCall(request);
    }

    public virtual async void getQR(Action<string> OnSuccess, HttpReaction OnFailure)
    {
        var request = new NetworkRequest()
        {
            url = urlExtension + "get-qr-link",
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                OnSuccess?.Invoke(response.textData);
            }
        };

        await httpCall(request);
    }
}
