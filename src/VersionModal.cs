/*
 * Keeps a blocking modal up until the server's minimum app version is confirmed to be no newer
 * than Application.version. OnEnable waits for Configurations, requests the version and passes it
 * to VerifyVersion. If that request fails in production, it switches NetworkManager to its
 * fallback and retries once before showing the outdated-version message. VerifyVersion also
 * resolves the download link used by the open button. It deactivates the modal only when the
 * installed version is at least the required one.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;


public class VersionModal : MonoBehaviour
{
    Label badVersion;
    Label noConnect;
    Button openLink;
    Button closeApp;
    VisualElement loading;

    /// <summary>
    /// Default download link; VerifyVersion replaces it with the server's link, or with one built
    /// from UrlBase when that lookup fails.
    /// </summary>
    string url = "https://shop.example/digital";

    public async void OnEnable()
    {
        var root = GetComponent<UIDocument>().rootVisualElement;
        badVersion = root.Q<Label>("BadVersion");
        noConnect = root.Q<Label>("NoConnect");
        openLink = root.Q<Button>("VersionModal_DownloadLink");
        openLink.clicked += () =>
        {
            
            if(url!=null && url!="")
            {
                NetworkManager.Instance()._analyticCRUD.ExternalPageEvent(url);
                Application.OpenURL(url);
            }       
        };

        closeApp = root.Q<Button>("VersionModal_CloseApplication");
        closeApp.clicked += Application.Quit;
        loading = root.Q<VisualElement>("LoadingIndicator");

        // Yields each frame until Configurations.instance exists, because the failure path reads
        // its network configuration; leaving play mode also ends the wait.
        while (Configurations.instance == null && Application.isPlaying)
        {
            await Task.Yield();
        }
        NetworkManager.Instance()._notifcationCRUD.GetAppVersion(VerifyVersion, (resp) =>
        {
            if(Configurations.instance.networkConfiguration == Configurations.NetworkConfiguration.Production)
            {
                NetworkManager.Instance().fallbackUrl();
                NetworkManager.Instance()._notifcationCRUD.GetAppVersion(VerifyVersion, (res) =>
                {
                    badVersion.style.display = DisplayStyle.Flex;
                    openLink.style.display = DisplayStyle.Flex;
                    loading.style.display = DisplayStyle.Flex;
                });
            }
            else
            {

                badVersion.style.display = DisplayStyle.Flex;
                openLink.style.display = DisplayStyle.Flex;
                loading.style.display = DisplayStyle.Flex;
            }
        });
          GetComponent<UIDocument>().sortingOrder = 3;

    }
    public async void VerifyVersion(string version)
    {

        NetworkManager.Instance()._notifcationCRUD.GetDownloadUrl((serverUrl)=> {

            // Every occurrence of the {platform} token is replaced by the platform name. For
            // example, "dl/{platform}/app" splits into "dl/" and "/app" and joins back as
            // "dl/mac/app".
            if(serverUrl.Contains("{platform}")){
                string[] safeString = serverUrl.Split("{platform}");
                if (safeString.Length == 1)
                {
                    url = safeString[0].ToString() + Configurations.platform;
                }
                else
                {
                    url = string.Join(Configurations.platform.ToString(), safeString);
                }
            }
            else
            {
                url = serverUrl;
            }
        
        },(res) => {
            url = $"{NetworkManager.Instance().UrlBase}install/{Configurations.platform}";
        });

        noConnect.style.display = DisplayStyle.Flex;
        badVersion.text = "Minimum app version is " + version + ". Please install a the latest version and try again.";

        // Versions are compared part by part as integers. A different number of parts leaves the
        // modal showing, so "1.2" against "1.2.0" returns early.
        string[] currentVersion = Application.version.Split(".");
        string[] requiredVersion = version.Split(".");

        loading.style.display = DisplayStyle.Flex;
        if (currentVersion.Length != requiredVersion.Length)
        {
            return;
        }
        // The first part that differs decides the result. Current 1.4.0 against required 1.3.9
        // breaks at the second part and hides the modal. 1.2.5 against 1.3.0 returns there and
        // keeps it. Equal versions finish the loop and hide it.
        for(int i = 0; i < requiredVersion.Length; i++)
        {
            int current = int.Parse(currentVersion[i]);
            int required = int.Parse(requiredVersion[i]);
            if(current < required)
            {
                return;
            }
            if( current > required ) {
                break;
            }
        }
        gameObject.SetActive(false);
    }
}
