/*
 * Fetches notifications and server preferences (app version, terms of service text and download
 * URL) with plain GETs, and posts a redeemable product code. The text endpoints hand
 * response.textData to OnSuccess unchanged, while GetNotifications and SubmitRedeemable parse JSON
 * first. GetNotifications also refreshes the notification list held on the NetworkManager
 * singleton.
 */
using Battlehub.RTCommon;
using System;
using System.Collections.Generic;
using static NetworkManager;

public class NotificationCRUD : CRUDBase
{
    string urlExtension = "Notifications/";
    public NotificationCRUD(HttpCall call)
    {
        httpCall = call;
    }

    public virtual async void GetNotifications(Action<List<NotificationDto>> OnSuccess, HttpReaction OnFailure)
    {
        var serializerSettings = new Newtonsoft.Json.JsonSerializerSettings();
        serializerSettings.ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore;

        var request = new NetworkRequest()
        {
            url = urlExtension + "all",
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
             {
                 var data = Newtonsoft.Json.JsonConvert.DeserializeObject<List<NotificationDto>>(response.textData);
                 // The shared list is cleared and refilled before OnSuccess runs, so other readers
                 // of NetworkManager.Instance().notifications see only the latest fetch.
                 NetworkManager.Instance().notifications.Clear();
                 NetworkManager.Instance().notifications.AddRange(data);
                 UnityEngine.Debug.Log(response.textData);
                 OnSuccess?.Invoke(data);
             }
        };
        await httpCall(request);
    }

    public virtual async void GetAppVersion(Action<string> OnSuccess, HttpReaction OnFailure)
    {
        var request = new NetworkRequest()
        {
            url = "preferences/app-version",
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
    /// <summary>
    /// Its failure callback is a plain Action&lt;object&gt;, so the NetworkResponse arrives as
    /// object and handlers must cast it.
    /// </summary>
    internal async void GetToS(Action<string> OnSuccess, Action<object> OnFailure)
    {
        var request = new NetworkRequest()
        {
            url = "preferences/tos",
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
    internal async void GetDownloadUrl(Action<string> OnSuccess, HttpReaction OnFailure)
    {
        var request = new NetworkRequest()
        {
            url = "preferences/download-url",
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

    internal async void SubmitRedeemable(string value, string wallet, Action<string, string> OnSuccess, HttpReaction OnFailure)
    {
        // Unlike the other requests here, the URL is built from NetworkManager's UrlBase plus the
        // path.
        var request = new NetworkRequest()
        {
            method = "POST",
            url = NetworkManager.Instance().UrlBase + "products/unity/redeem",
            data = new Dictionary<string, string>()
                {
                    {"productCode", value },
                     {"type", System.Text.RegularExpressions.Regex.IsMatch(wallet,  @"^[a-zA-Z0-9]+(?:\.[a-zA-Z0-9]+)*@[a-zA-Z0-9]+(?:\.[a-zA-Z0-9]+)*$") ? "email" : "wallet"}
                },

            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(response.textData);
                // The response must be a JSON object with both title and urlIconS3 keys, since the
                // dictionary indexer throws on a missing key.
                OnSuccess?.Invoke(result["title"], result["urlIconS3"]);
            }
        };

        // address is added after construction, so the body holds productCode, type and address.
        request.data.Add("address", wallet);

        UnityEngine.Debug.Log(request.data["type"]);
        await httpCall(request);
    }
}
