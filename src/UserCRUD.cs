/*
 * Wraps the user-related server endpoints as methods. Each method builds a NetworkRequest with a
 * relative url, an optional method and a string dictionary of data, then passes it to the httpCall
 * delegate given at construction. Most methods are async void and report back through callbacks.
 * The failure callback gets the raw NetworkResponse, and the success callback gets the response
 * text deserialized into a DTO with Newtonsoft.Json. A second group awaits the response returned
 * by httpCall, treats a null or empty error as success, and reports through the global toaster or
 * a return value. Login and RedeemLogin install the returned auth on the NetworkManager singleton,
 * and refreshWallets stores the wallet bundle there for updatePreferredWalletAsync to read back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
/// <summary>
/// Crud for handling the user model in the data storage
/// </summary>
public class UserCRUD : CRUDBase
{
    /// <summary>
    /// Prefix joined in front of most endpoints, so "login" becomes "users/login". The gallery and
    /// friends requests do not use it and start from the root path instead.
    /// </summary>
    protected string urlExtension = "users/";
    /// <summary>
    /// Stores the given delegate in the httpCall field inherited from CRUDBase. Every request built
    /// in this class is sent through that field, so it must be set before any method here runs.
    /// </summary>
    public UserCRUD(HttpCall call)
    {       
        this.httpCall = call;
    }
    /// <summary>
    /// Sends a login request with the specified data to the specified url. (adds the /login)
    /// </summary>
    /// <param name="data"></param>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    public virtual async void login(Dictionary<string, string> data,
        Action<LoginDto> OnSuccess = null, NetworkManager.HttpReaction OnFailure = null)
    {
        string extension = "login";

        // No method is set here, so the request goes out with whatever NetworkRequest uses by
        // default. The caller's dictionary is sent unchanged as the request data.
        var request = new NetworkRequest
        {
            data = data,
            url = urlExtension + extension,
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.NullValueHandling = NullValueHandling.Ignore;
                // The auth value from the parsed LoginDto is handed to the NetworkManager
                // singleton before OnSuccess runs, so the authorization is already set when the
                // caller's callback executes.
                LoginDto dto = JsonConvert.DeserializeObject<LoginDto>(response.textData);
                NetworkManager.Instance().SetAuthorization(dto.auth);
                OnSuccess?.Invoke(dto);
            }
        };
        await httpCall(request);
    }
    /// <summary>
    /// grabs information about a specific user called its stats
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    internal async void GetUserStats(string userName, Action<UserStatsDto> OnSuccess,
        NetworkManager.HttpReaction OnFailure = null)
    {
        // The user name is placed directly into the path, so "ana" gives the url
        // "users/public/ana".
        string extension = $"public/{userName}";
        var request = new NetworkRequest
        {
            url = urlExtension + extension,
            method = "GET",
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                // Unlike the optional callbacks elsewhere, OnSuccess is invoked without a null
                // check, so a caller must pass one.
                OnSuccess(JsonConvert.DeserializeObject<UserStatsDto>(response.textData));
            }
        };
        await httpCall(request);
    }
    /// <summary>
    /// requests the information to display the main human page
    /// </summary>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    internal virtual async void GetHomePage(Action<HomePageDto> OnSuccess = null, NetworkManager.HttpReaction OnFailure = null)
    {
        string extension = "home";

        var request = new NetworkRequest
        {
            url = urlExtension + extension,
            method = "GET",
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                HomePageDto dto = JsonConvert.DeserializeObject<HomePageDto>(response.textData);
                OnSuccess?.Invoke(dto);
            }
        };
        await httpCall(request);
    }
    /// <summary>
    /// Displays the top users based on xp. if no searchparams are given, will return the entire galery
    /// </summary>
    /// <param name="index"></param>
    /// <param name="count"></param>
    /// <param name="searchParameters"></param>
    /// <param name="finishFetch"></param>
    /// <param name="globalErrorToaster"></param>
    internal async void GetLeaders(int index, int count, SearchParameters searchParameters,
        Action<Paginated<UserDetailsDto>> finishFetch, Action<NetworkResponse> globalErrorToaster)
    {
        var settings = new JsonSerializerSettings();
        settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

        // The url is rooted at "gallery" rather than "users/". The index and count become offset
        // and limit, so index 40 with count 20 produces
        // "gallery?type=User&limit=20&offset=40&by_xp=true" before any filters are added.
        var request = new NetworkRequest
        {
            url = $"gallery?type=User&limit={count}&offset={index}&by_xp=true",
        };
        // searchParameters and its filters collection are enumerated directly, so neither may be
        // null. Each key is added through ToString without escaping; only the value is encoded.
        foreach (var filter in searchParameters.filters)
        {
            // Each filter is appended as key=value, the value URL encoded, so '&', '=' or spaces
            // in it stay one value. With an empty filter set, only the base paging query is sent.
            request.url += "&" + filter.Key.ToString() + "=" + Uri.EscapeDataString(filter.Value);
        }
        request.failureCall = (NetworkResponse response) =>
        {
            globalErrorToaster?.Invoke(response);
        };
        request.successCall = (NetworkResponse response) =>
        {
            Debug.Log(response.textData);
            // The body is parsed as a page of UserDetailsDto, which is the only shape handed to
            // finishFetch.
            var dto = JsonConvert.DeserializeObject<Paginated<UserDetailsDto>>(response.textData);
            finishFetch?.Invoke(dto);
        };
        await httpCall(request);
    }
    /// <summary>
    /// requests the data to populate the user page
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="OnSuccess">callback to execute when data is retrieved. returns the user dto with creations nested inside</param>
    /// <param name="OnFailure">callback to execute when failed to retrieve data</param>
    public virtual async void GetUserPage(string userId, Action<UserPageDto> OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        // The id is appended to "users/page/", so "u1" requests "users/page/u1". The success
        // callback receives a UserPageDto built from the logged body.
        var request = new NetworkRequest
        {
            url = urlExtension + "page/" + userId,
            method = "GET",
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                Debug.Log(response.textData);
                var response1 = JsonConvert.DeserializeObject<UserPageDto>(response.textData);
                OnSuccess?.Invoke(response1);
            }
        };
        Debug.Log(request.url);
        await httpCall(request);
    }
    /// <summary>
    /// Removes a follow on a user
    /// </summary>
    /// <param name="creator"></param>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    internal async void UnfollowUser(string creator, Action OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        // This url is rooted at "friends/" rather than the users prefix. The name is sent as the
        // username query value.
        var request = new NetworkRequest
        {
            url = "friends/unfriend?username=" + creator,
            method = "Delete",
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                // OnSuccess is called without a null check and receives no data, so callers must
                // supply a callback even if they ignore the result.
                OnSuccess();
            }
        };
        await httpCall(request);
    }
    /// <summary>
    /// Adds a follow on a user
    /// </summary>
    /// <param name="creator"></param>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    internal async void FollowUser(string creator, Action OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        // This is the counterpart of UnfollowUser: a PUT to "friends/request" with the same
        // username query shape.
        var request = new NetworkRequest
        {
            url = "friends/request?username=" + creator,
            method = "PUT",
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                // As in UnfollowUser, a non-null OnSuccess is required here.
                OnSuccess();
            }
        };
        await httpCall(request);
    }
    /// <summary>
    /// Sends a register request with the specified data to the specified url. (adds the /register)
    /// </summary>
    /// <param name="username"></param>
    /// <param name="password"></param>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    /// <param name="email"></param>
    public virtual async void RegisterUser(string username, string password,
        Action OnSuccess, NetworkManager.HttpReaction OnFailure, string email = null)
    {
        string extension = "signup";
        // All three keys are always added. When email is left at its default, the "email" entry is
        // present with a null value.
        var data = new Dictionary<string, string>();
        data.Add("username", username);
        data.Add("password", password);
        data.Add("email", email);
        var request = new NetworkRequest
        {
            data = data,
            url = urlExtension + extension,
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                OnSuccess?.Invoke();
            }
        };
        await httpCall(request);
    }
    /// <summary>
    /// Deletes a user 
    /// </summary>
    /// <param name="username"></param>
    /// <param name="password"></param>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    public virtual async void DeleteUser(string username, string password, Action OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        string extension = "profile/delete";
        // Only the url and the DELETE method make up this request; no data dictionary is attached.
        // The callbacks receive no payload.
        var request = new NetworkRequest
        {
            url = urlExtension + extension,
            method = "DELETE",
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                OnSuccess?.Invoke();
            }
        };
        await httpCall(request);
    }
    /// <summary>
    /// Updates user information
    /// </summary>
    /// <param name="data"></param>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    public virtual async void UpdateUser(Dictionary<string, string> data, Action OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        string extension = "profile/update";
        // The caller's dictionary is posted unchanged, so the field names in it must match what
        // the profile update endpoint reads.
        var request = new NetworkRequest
        {
            data = data,
            url = urlExtension + extension,
            method = "POST",
            failureCall = (NetworkResponse response) =>
            {
                OnFailure?.Invoke(response);
            },
            successCall = (NetworkResponse response) =>
            {
                OnSuccess?.Invoke();
            }
        };
        await httpCall(request);
    }
    /// <summary>
    /// Returns a list of a users friends
    /// </summary>
    /// <param name="index"></param>
    /// <param name="count"></param>
    /// <param name="searchParameters"></param>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    public virtual async void GetFriends(int index, int count, SearchParameters searchParameters, Action<Paginated<UserDto>> OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        var settings = new JsonSerializerSettings();
        settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

        // This uses the same gallery query as GetLeaders but without by_xp, and the results are
        // parsed as UserDto pages rather than UserDetailsDto.
        var request = new NetworkRequest
        {
            url = $"gallery?type=User&limit={count}&offset={index}",
        };
        foreach (var filter in searchParameters.filters)
        {
            request.url += "&" + filter.Key.ToString() + "=" + Uri.EscapeDataString(filter.Value);
        }
        request.failureCall = (NetworkResponse response) =>
        {
            OnFailure?.Invoke(response);
        };
        request.successCall = (NetworkResponse response) =>
        {
            Debug.Log(response.textData);
            var dto = JsonConvert.DeserializeObject<Paginated<UserDto>>(response.textData);
            OnSuccess?.Invoke(dto);
        };
        await httpCall(request);
    }
    /// <summary>
    /// Returns a list of the users followers
    /// </summary>
    /// <param name="index"></param>
    /// <param name="count"></param>
    /// <param name="userId"></param>
    /// <param name="searchParameters"></param>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    public virtual async void GetFollowers(int index, int count, string userId, SearchParameters searchParameters, Action<Paginated<UserDto>> OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        var settings = new JsonSerializerSettings();
        settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

        // The user id sits in the path ahead of the paging query. For example, "u1" with count 10
        // and index 0 gives "users/u1/followers?limit=10&offset=0", followed by any escaped
        // filters.
        var request = new NetworkRequest
        {
            url = urlExtension + $"{userId}/followers?limit={count}&offset={index}",
        };
        foreach (var filter in searchParameters.filters)
        {
            request.url += "&" + filter.Key.ToString() + "=" + Uri.EscapeDataString(filter.Value);
        }
        request.failureCall = (NetworkResponse response) =>
        {
            OnFailure?.Invoke(response);
        };
        request.successCall = (NetworkResponse response) =>
        {
            Debug.Log(response.textData);
            var dto = JsonConvert.DeserializeObject<Paginated<UserDto>>(response.textData);
            OnSuccess?.Invoke(dto);
        };
        await httpCall(request);
    }
    /// <summary>
    /// Recieves the most recent notifications. Defaults to the most recent 20
    /// </summary>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    /// <param name="limit"></param>
    public virtual async void GetNotifications(Action<List<UserNotificationDto>> OnSuccess, NetworkManager.HttpReaction OnFailure,
        int limit = 20)
    {
        var settings = new JsonSerializerSettings();
        settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

        // With the default limit, the url is "users/notifications?limit=20".
        var request = new NetworkRequest
        {
            url = urlExtension + $"notifications?limit={limit}"
        };
        request.failureCall = (NetworkResponse response) =>
        {
            OnFailure?.Invoke(response);
        };
        request.successCall = (NetworkResponse response) =>
        {
            var notifs = JsonConvert.DeserializeObject<List<UserNotificationDto>>(response.textData);
            // The raw body is logged only when at least one notification arrived, so an empty list
            // passes to OnSuccess silently.
            if (notifs.Count > 0) Debug.Log("Notifications recieved\n" + response.textData);
            OnSuccess?.Invoke(notifs);
        };
        await httpCall(request);
    }
    /// <summary>
    /// Marks a single or multiple notifcations to be read
    /// </summary>
    /// <param name="notifIds"></param>
    public virtual async void ReadNotifications(List<string> notifIds)
    {
        var settings = new JsonSerializerSettings();
        settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

        var request = new NetworkRequest
        {
            url = urlExtension + "notifications/isRead",
            method = "PUT",
            data = new Dictionary<string, string>()
        };
        // The ids are joined with commas into one value, so ["a","b"] is sent as "a,b" and an
        // empty list as "". No callbacks are set, so the caller is not told the outcome.
        request.data.Add("ids", String.Join(",", notifIds));
        await httpCall(request);
    }
    /// <summary>
    /// Adds wallet associated with the user
    /// </summary>
    /// <param name="walletId"></param>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    public virtual async void AddWalletAsync(string walletId,
        Action OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        // data.Add is called on a freshly constructed request, so this relies on NetworkRequest
        // creating its own data dictionary. No method is set here.
        var request = new NetworkRequest();
        string extension = $"profile/addWallet";
        request.url = urlExtension + extension;
        request.data.Add("walletAddress", walletId);
        request.failureCall = (NetworkResponse response) =>
        {
            OnFailure?.Invoke(response);
        };
        request.successCall = (NetworkResponse response) =>
        {
            OnSuccess?.Invoke();
        };
        await httpCall(request);
    }

    /// <summary>
    /// Removes the wallet from the association with the user
    /// </summary>
    /// <param name="walletId"></param>
    /// <param name="OnSuccess"></param>
    /// <param name="OnFailure"></param>
    internal async void RemoveWalletAsync(string walletId,
        Action OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        var request = new NetworkRequest();
        // The wallet id is sent twice: once at the end of the path and once as the walletAddress
        // data value.
        string extension = $"profile/deleteWallet/" + walletId;
        request.url = urlExtension + extension;
        request.method = "DELETE";
        request.data.Add("walletAddress", walletId);
        request.failureCall = (NetworkResponse response) =>
        {
            OnFailure?.Invoke(response);
        };
        request.successCall = (NetworkResponse response) =>
        {
            OnSuccess?.Invoke();
        };
        await httpCall(request);
    }
    /// <summary>
    /// requests a verification email to be sent to the requested users email for password resets
    /// </summary>
    /// <param name="email"></param>
    public void ResetPassword(string email)
    {
        // This method is not async and does not await httpCall. It returns as soon as the request
        // is handed off, and both callbacks are empty, so the caller gets no report of the
        // outcome.
        var request = new NetworkRequest();
        var extension = "resetPassword";
        request.url = urlExtension + extension;
        request.method = "POST";
        request.data.Add("email", email);
        request.failureCall = (NetworkResponse response) =>
        {
        };
        request.successCall = (NetworkResponse response) =>
        {
        };
        httpCall(request);
    }
    /// <summary>
    /// requests a verification email to be sent to the requested users email for username resets
    /// </summary>
    /// <param name="email"></param>
    public void RecoverUsername(string email)
    {
        // Only an empty success callback is assigned, and failureCall is left as NetworkRequest
        // sets it. The call is not awaited, as in ResetPassword.
        var request = new NetworkRequest();
        var extension = "recoverUsername";
        request.url = urlExtension + extension;
        request.method = "POST";
        request.data.Add("email", email);
        request.successCall = (NetworkResponse response) =>
        {
        };
        httpCall(request);
    }
    public async void refreshWallets(Action<WalletBundleDto> OnSuccess, NetworkManager.HttpReaction OnFailure)
    {
        var request = new NetworkRequest();
        var settings = new JsonSerializerSettings();
        settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
        // The two query flags are fixed, so every refresh asks the server for the same form of
        // wallet data.
        string extension = $"profile/wallets?onlyAddresses=true&bundlePreferred=true";
        request.url = urlExtension + extension;
        request.method = "GET";
        // OnFailure is assigned directly rather than wrapped in a lambda, so the failure callback
        // is exactly what the caller passed, null included.
        request.failureCall = OnFailure;
        request.successCall = (NetworkResponse response) =>
        {
            // If parsing throws, currentUserWallet keeps its previous value and OnSuccess is not
            // called. An exception raised inside OnSuccess is also absorbed by the empty catch.
            try
            {
                Debug.Log(response.textData);
                var bundle = JsonConvert.DeserializeObject<WalletBundleDto>(response.textData);
                NetworkManager.Instance().currentUserWallet = bundle;
                OnSuccess?.Invoke(bundle);
            }
            catch { }

        };
        await httpCall(request);
    }
    /// <summary>
    /// Returns the wallet id that is current after the attempt. On success this is the id that was
    /// sent; otherwise it is the preferredWallet already stored on NetworkManager.
    /// </summary>
    internal async Task<string> updatePreferredWalletAsync(string walletId)
    {
        var request = new NetworkRequest();
        string extension = $"profile/setPreferredWallet";
        request.url = urlExtension + extension;
        request.data.Add("walletAddress", walletId);
        var x = await httpCall(request);
        // A null or empty error counts as success, and the server's response text is shown as the
        // success message.
        if (x.error == null || x.error == "")
        {
            ToasterFactory.Instance().GlobalToaster(x.textData, ToasterFactory.AlertLevel.success);
            return walletId;
        }
        ToasterFactory.Instance().GlobalErrorToaster(x);
        // This reads the bundle that refreshWallets stores, so a refresh must have completed
        // before this fallback is reached.
        return NetworkManager.Instance().currentUserWallet.preferredWallet;
    }

    internal async void verifyEmail(string emailToVerify)
    {
        // The pattern is matched ignoring case, so an address with capitals in it passes too.
        string pattern = @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`{}|~\w])*)(?<=[0-9a-z])@))" +
           @"(?([)([(\d{1,3}.){3}\d{1,3}])|(([0-9a-z][-0-9a-z]*[0-9a-z]*.)+[a-z0-9][-a-z0-9]{0,22}[a-z0-9]))$";
        // The null and empty checks come before Regex.IsMatch because IsMatch throws on a null
        // input. A failing address shows a warning toast and returns without sending any request.
        if (emailToVerify == null || emailToVerify == "" || !Regex.IsMatch(emailToVerify, pattern, RegexOptions.IgnoreCase))
        {
            ToasterFactory.Instance().GlobalToaster("Please enter a valid email before attempting verification.",
                ToasterFactory.AlertLevel.warn);
            return;
        }

        var request = new NetworkRequest();
        var extension = $"requestVerificationEmail";
        request.url = urlExtension + extension;
        request.method = "POST";
        request.data.Add("emailToVerify", emailToVerify);
        // The response is awaited directly instead of using callbacks. Success and failure are
        // shown only through the global toaster, and nothing is returned to the caller.
        var x = await httpCall(request);
        if (x.error == null || x.error == "")
        {
            ToasterFactory.Instance().GlobalToaster(x.textData, ToasterFactory.AlertLevel.success);
        }
        else
        {
            ToasterFactory.Instance().GlobalErrorToaster(x);
        }
    }
    internal async void removeEmail()
    {
        // No method or data is set, so only the url and the current request defaults identify this
        // call. The outcome is reported only through toasts.
        var request = new NetworkRequest();
        var extension = $"profile/removeEmail";
        request.url = urlExtension + extension;
        var x = await httpCall(request);
        if (x.error == null || x.error == "")
        {
            ToasterFactory.Instance().GlobalToaster(x.textData, ToasterFactory.AlertLevel.success);
        }
        else
        {
            ToasterFactory.Instance().GlobalErrorToaster(x);
        }
    }
    /// <summary>
    /// Like removeEmail, this sends a bare request to "users/paper/sendOTP" and reports the result
    /// only through the toaster.
    /// </summary>
    internal async void sendOTP()
    {
        var request = new NetworkRequest();
        var extension = $"paper/sendOTP";
        request.url = urlExtension + extension;
        var x = await httpCall(request);

        if (x.error == null || x.error == "")
        {
            ToasterFactory.Instance().GlobalToaster(x.textData, ToasterFactory.AlertLevel.success);
        }
        else
        {
            ToasterFactory.Instance().GlobalErrorToaster(x);
        }
    }
    /// <summary>
    /// Returns true only when the response has no error. Because password defaults to "", the
    /// password key is always sent, possibly empty.
    /// </summary>
    internal async Task<bool> verifyOTP(string otp, string password = "")
    {

        var request = new NetworkRequest();
        var extension = $"paper/verifyOTP";
        request.url = urlExtension + extension;
        request.data.Add("otp", otp);
        request.data.Add("password", password);
        var x = await httpCall(request);
        if (x.error == null || x.error == "")
        {
            ToasterFactory.Instance().GlobalToaster(x.textData, ToasterFactory.AlertLevel.success);
            return true;
        }
        ToasterFactory.Instance().GlobalErrorToaster(x);
        return false;
    }
    /// <summary>
    /// Exchanges a username and verification code for a LoginDto. It returns null when the response
    /// cannot be turned into one.
    /// </summary>
    internal async Task<LoginDto> RedeemLogin(string user, string verification)
    {
        string extension = "verifyPreauthorizedLogin";
        var request = new NetworkRequest
        {
            data = new Dictionary<string, string>()
            {
                { "username", user },
                { "verificationCode", verification }
            },
            url = urlExtension + extension,
        };
        // x.error is not checked. Success is judged only by whether the body parses and its auth
        // can be read.
        var x = await httpCall(request);
        // Any exception while parsing or reading dto.auth, such as a body that is not JSON or one
        // that parses to null, falls to the catch. The catch logs the response, shows it in the
        // error toaster and returns null, so callers must check the result for null.
        try
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.NullValueHandling = NullValueHandling.Ignore;
            LoginDto dto = JsonConvert.DeserializeObject<LoginDto>(x.textData);
            // As in login, the auth is installed on NetworkManager before the dto is returned to
            // the awaiting caller.
            NetworkManager.Instance().SetAuthorization(dto.auth);
            return dto;
        }
        catch (Exception e)
        {
            Debug.Log(x);
            ToasterFactory.Instance().GlobalErrorToaster(x);
            return null;
        }
    }
}
