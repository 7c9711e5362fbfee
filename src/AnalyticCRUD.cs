/*
 * Builds analytics events as a "name" plus "params" dictionary, adds device, app, user and page
 * details, and posts them as JSON through the injected HttpCall delegate. The event methods build
 * the dictionary and hand it to SubmitAnalytic. SubmitAnalytic fills the cached context fields on
 * first use, awaits the current page from NavHistoryManager, appends the standard keys and
 * serializes the event with the instance's session Guid. All events from one instance share that
 * session id and the cached values. The methods are async void, so callers cannot await them or
 * see when sending finishes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using static AssetBundleDto;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;


public class AnalyticCRUD : CRUDBase
{
    /// <summary>
    /// Cached context values start as null, and SubmitAnalytic fills each one on first use.
    /// ApplicationLaunchEvent is the only place that overwrites IP unconditionally.
    /// </summary>
    private string IP;
    private string geo;
    private string screenResolution;
    private string userLanguage;
    private string applicationId;
    private string applicationVersion;

    private string urlExtension = "Notifications/";
    private string applicationName = "MeltaFen Viewer App";
    /// <summary>
    /// Created once per instance, so every event from this object carries the same session id, both
    /// in its params and as the wrapper's first element.
    /// </summary>
    private System.Guid sessionId = System.Guid.NewGuid();

    public AnalyticCRUD(HttpCall call)
    {
        // SubmitAnalytic awaits this delegate to send each request.
        this.httpCall = call;
    }

    /// <summary>
    /// The event must contain a "params" key, or the indexer throws KeyNotFoundException. If that
    /// value is not a Dictionary&lt;string, object&gt;, the standard keys are skipped. Because they
    /// are added with Add, a params dictionary that already holds one of them, such as "page",
    /// makes Add throw ArgumentException.
    /// </summary>
    public async void SubmitAnalytic(Dictionary<string, object> analyticEvent, string button = "", object user = null)
    {
        if (user == null) user = NetworkManager.Instance().currentUser == null ? "" : NetworkManager.Instance().currentUser.id;
        // When no user is logged in, uid is sent as an empty string.
        string username = NetworkManager.Instance().currentUser == null ? "" : NetworkManager.Instance().currentUser.username;
        if (IP == null) IP = GetIP(ADDRESSFAM.IPv4);
        // On Windows this gives "app.norrolio.pc", and on an Intel Mac "app.norrolio.intel".
        if (applicationId == null) applicationId = "app.norrolio." + determinePlatformCode();
        if (applicationVersion == null) applicationVersion = Application.version;
        if (userLanguage == null) userLanguage = Application.systemLanguage.ToString();
        // Vector2.ToString formats this as a parenthesized pair of numbers, not as a
        // width-by-height string.
        if (screenResolution == null) screenResolution = new Vector2(Screen.currentResolution.width, Screen.currentResolution.height).ToString();
        // The page is collected again on every submission. Its string form is sent under both "cd"
        // and "page".
        OpenedPage page = await NavHistoryManager.CollectAnalytics();

        var call = new NetworkRequest();

        var settings = new JsonSerializerSettings()
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        var parms = analyticEvent["params"] as Dictionary<string, object>;
        if (parms != null)
        {
            parms.Add("uip", IP);
            parms.Add("uid", username);
            parms.Add("sr", screenResolution);
            parms.Add("ul", userLanguage);
            parms.Add("cd", page.ToString());
            parms.Add("linkid", button);
            parms.Add("an", applicationName);
            parms.Add("aid", applicationId);
            parms.Add("av", applicationVersion);
            parms.Add("page", page.ToString());
            parms.Add("session_id", sessionId);
            // The timer is scaled by 1000 and sent as a string, so a timer value of 2 becomes
            // "2000".
            parms.Add("engagement_time_msec", (EngagementTracker.engagementTimer * 1000).ToString());
            analyticEvent["params"] = parms;
        }

        // Newtonsoft serializes the Tuple as an object with Item1 (the session Guid) and Item2 (a
        // one-element array holding this event).
        var str = JsonConvert.SerializeObject(new Tuple<System.Guid, Dictionary<string, object>[]>(sessionId, new Dictionary<string, object>[] { analyticEvent }));
        // The payload travels as a single form field, GA4String, to this relative endpoint.
        call.url = "googleAnalytics/generic";
        call.data = new Dictionary<string, string>();
        call.data.Add("GA4String", str);
        Debug.Log("Analytic Event: \n" + str);
        await httpCall(call);
    }

    string determinePlatformCode()
    {
        // Windows maps to "pc" and an Intel Mac to "intel". Every other case, including a
        // non-Intel Mac, uses the enum name. Matching "ntel" accepts both "Intel" and "intel".
        if (Configurations.platform == Platforms.windows)
        {
            return "pc";
        }

        if (Configurations.platform == Platforms.mac && UnityEngine.SystemInfo.processorType.Contains("ntel") /*Intel*/)
        {
            return "intel";
        }

        return Configurations.platform.ToString();
    }

    /// <summary>
    /// The button name goes into the params as "button" and is also passed to SubmitAnalytic, which
    /// sends it as "linkid".
    /// </summary>
    public async void ButtonPressEvent(string name,string eventValue="")
    {
        OpenedPage page = await NavHistoryManager.CollectAnalytics();
        var analyticEvent = new Dictionary<string, object>()
        {
            {"name","ButtonPress" },
            {"params",new Dictionary<string,object>()
                {
                    { "button",name },
                    { "value",eventValue },
                }
            }
        };
        SubmitAnalytic(analyticEvent, name);
    }

    /// <summary>
    /// The page recorded in the payload is the one SubmitAnalytic collects from NavHistoryManager.
    /// </summary>
    public async void PageOpenedEvent(OpenedPage openedPage)
    {
        string user = (NetworkManager.Instance().currentUser == null) ? null : NetworkManager.Instance().currentUser.id;
        OpenedPage page = await NavHistoryManager.CollectAnalytics();
        var analyticEvent = new Dictionary<string, object>()
        {
            {"name","PageOpened" },
            {"params",new Dictionary<string,object>()
                {
                }
            }
        };
        SubmitAnalytic(analyticEvent);
    }

    public void LoginEvent()
    {
        var analyticEvent = new Dictionary<string, object>()
        {
            {"name","Login" },
            {"params",new Dictionary<string,object>()
                {
                }
            }
        };
        SubmitAnalytic(analyticEvent);
    }

    public async void ExternalPageEvent(string url)
    {
        OpenedPage page = await NavHistoryManager.CollectAnalytics();
        var analyticEvent = new Dictionary<string, object>()
        {
            {"name","ExternalPageView"},
            {"params",new Dictionary<string,object>()
                {
                    { "url",url }
                }
            }
        };
        SubmitAnalytic(analyticEvent);
    }

    public async void ApplicationLaunchEvent()
    {
        // The interface address is read again at launch, so a network change since the last lookup
        // is picked up.
        IP = GetIP(ADDRESSFAM.IPv4);
        var analyticEvent = new Dictionary<string, object>()
        {
            {"name","ApplicationLaunchEvent" },
            {"params",new Dictionary<string,object>()
                {
                }
            }
        };
        SubmitAnalytic(analyticEvent);
    }

    public async void LoginFailedEvent(string user)
    {
        var analyticEvent = new Dictionary<string, object>()
        { {"name","LoginFailure" },
            {"params",new Dictionary<string,object>()
                {

                }
            }
        };
        // The failed user is passed as the user argument, but the uid sent still comes from the
        // current user's username.
        SubmitAnalytic(analyticEvent, user: user);
    }

    internal async void SettingsViewedEvent()
    {
        string user = (NetworkManager.Instance().currentUser == null) ? null : NetworkManager.Instance().currentUser.id;
        OpenedPage page = await NavHistoryManager.CollectAnalytics();

        var analyticEvent = new Dictionary<string, object>()
        {
            {"name","SettingsOpened"},
            {"params",new Dictionary<string,object>()
                {
                }
            }
        };
        SubmitAnalytic(analyticEvent);
    }

    internal async void DownloadEvent(string assetId, string quality, string platform, bool starting)
    {
        string user = (NetworkManager.Instance().currentUser == null) ? null : NetworkManager.Instance().currentUser.id;
        // A starting download is reported as "Begin" and a finished one as "Complete".
        string status = starting ? "Begin" : "Complete";
        OpenedPage page = await NavHistoryManager.CollectAnalytics();

        var analyticEvent = new Dictionary<string, object>()
        {
            {"name","DownloadEvent" },
            {"params",new Dictionary<string,object>()
                {
                    {"assetId", assetId },
                    {"platform", platform },
                    {"quality", quality },
                    {"status", status }
                }
            }
        };
        SubmitAnalytic(analyticEvent);
    }

    internal async void ViewCollectibleEvent(bool global, string id)
    {
        var user = NetworkManager.Instance().currentUser;
        var userId = user != null ? user.id : null;

        // A global item is reported as "Accessory", anything else as "Collectible".
        string type = (global) ? "Accessory" : "Collectible";
        var page = await NavHistoryManager.CollectAnalytics();

        var analyticEvent = new Dictionary<string, object>()
        {
            {"name", "ViewCollectible"},
            {"params",new Dictionary<string,object>()
                {
                {"assetId", id },
                {"type", type },
                }
            }
        };
        SubmitAnalytic(analyticEvent);
    }
    internal void WalletListOpenedEvent()
    {
        var user = NetworkManager.Instance().currentUser;
        var userId = user != null ? user.id : null;

        var analyticEvent = new Dictionary<string, object>()
        {
            {"name","WalletListOpened"},
            {"params",new Dictionary<string,object>()
                {
                }
            }
        };
        SubmitAnalytic(analyticEvent);
    }

    /// <summary>
    /// Returns null when IPv6 is requested on an OS without IPv6 support. Otherwise it scans Wi-Fi
    /// and Ethernet interfaces that are up, skipping loopback and other types, and keeps
    /// overwriting the output with each matching address. The last match wins: with two active
    /// adapters that both have IPv4 addresses, the later adapter's address is returned. If nothing
    /// matches, the result is an empty string.
    /// </summary>
    public static string GetIP(ADDRESSFAM Addfam)
    {
        if (Addfam == ADDRESSFAM.IPv6 && !Socket.OSSupportsIPv6)
        {
            return null;
        }

        string output = "";

        foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
        {
            NetworkInterfaceType _type1 = NetworkInterfaceType.Wireless80211;
            NetworkInterfaceType _type2 = NetworkInterfaceType.Ethernet;

            if ((item.NetworkInterfaceType == _type1 || item.NetworkInterfaceType == _type2) && item.OperationalStatus == OperationalStatus.Up)
            {
                foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                {
                    if (Addfam == ADDRESSFAM.IPv4)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            output = ip.Address.ToString();
                        }
                    }
                    else if (Addfam == ADDRESSFAM.IPv6)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            output = ip.Address.ToString();
                        }
                    }
                }
            }
        }
        return output;
    }
    /// <summary>
    /// Selects which address family GetIP looks for.
    /// </summary>
    public enum ADDRESSFAM
    {
        IPv4, IPv6
    }
}
