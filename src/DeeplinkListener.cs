/*
 * Receives deep links and turns them into UI actions: a link can log a user in through its user
 * and code query values, then act on its type and id values. Links arrive from the deep link
 * library's event and, on a running instance, through a named pipe that CheckPipe reads line by
 * line. CheckIfOpen runs before the splash screen in a second copy of the app, forwards that
 * copy's link over the pipe and quits. A link that arrives before anyone is logged in waits in
 * pendingCall until completeCall replays it.
 */
using ImaginationOverflow.UniversalDeepLinking;
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

public class DeeplinkListener : MonoBehaviour
{
    public enum DeeplinkType
    {
        linkWallet,
        viewCollectible,
        viewScene,
        viewUser,
        viewNotif
    }
    NamedPipeClientStream pipeClient;
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Holds at most one deferred link; a newer one overwrites it.
    /// </summary>
    string pendingCall;

    public CollectibleDetailsModal detailsModal;
    public WalletModal walletModal;
    public ConnectWalletModal connectWalletModal;
    public CollectibleDetailsModal collectibleDetailsModal;
    public UIManager uiManager;
    public RedemptionModalv2 redeemModal;
    public static DeeplinkListener instance;
    private void OnDestroy()
    {
        DeepLinkManager.Instance.LinkActivated -= Instance_LinkActivated;
        pipeClient?.DisposeAsync();
        instance = null;
    }
    public void Awake()
    {
        if (instance != null)
        {
            Destroy(gameObject);
            return;
        }
        else
        {
            instance = this;
        }
    }
    // Start is called before the first frame update
    void Start()
    {
        CheckPipe();
        DeepLinkManager.Instance.LinkActivated += Instance_LinkActivated;
    }

    async void Instance_LinkActivated(LinkActivation deepLinkCall)
    {
        // With no logged-in user and no user value, the whole link is deferred rather than acted
        // on.
        if (NetworkManager.Instance().currentUser == null && !deepLinkCall.QueryString.ContainsKey("user"))
        {
            pendingCall = deepLinkCall.Uri;
            return;
        }
        if (deepLinkCall.QueryString.ContainsKey("user")) 
        { 
            // A login runs only when no one is logged in or the link names a different username
            // than the current one; a link for the current user goes straight to its type
            // handling.
            if(NetworkManager.Instance().currentUser == null || deepLinkCall.QueryString["user"] != NetworkManager.Instance().currentUser.username)
            {
                string username = deepLinkCall.QueryString["user"];
                LoginDto loggedin = null;
                if (NetworkManager.Instance().currentUser != null)
                {
                    // This method goes on without waiting for the confirmation; if the callback's
                    // login fails it shows the login form prefilled with the username.
                    ToasterFactory.Instance().GlobalConfirm("You are being logged out.", "A deeplink is requesting to login a different user, continuing will log you out of the system.", async () =>
                    {
                        uiManager.logout();

                        loggedin = await NetworkManager.Instance()._userCRUD.RedeemLogin(username, deepLinkCall.QueryString["code"]);
                        if (loggedin != null) uiManager.resolveLogin(loggedin);
                        else uiManager.loginUI.SetLogin(username);
                    });
                }
                else
                {
                   LoginDto loggedinTemp = await NetworkManager.Instance()._userCRUD.RedeemLogin(username, deepLinkCall.QueryString["code"]);
                    loggedin = loggedinTemp;
                }

                // While someone is logged in, the login runs only once the user confirms, so its result is checked there.
                if (loggedin != null)
                {
                    UnityEngine.Debug.Log("Login Success");
                    uiManager.resolveLogin(loggedin);
                }
                else if (NetworkManager.Instance().currentUser == null)
                {
                    UnityEngine.Debug.Log("login Failed");
                    uiManager.loginUI.SetLogin(username);
                }
            }
        }
        // Enum.Parse is case sensitive and throws on a type value that matches no member name; a
        // missing id becomes an empty string, which each id-based case below skips.
        if (!deepLinkCall.QueryString.ContainsKey("type")) return;
        string id = deepLinkCall.QueryString.ContainsKey("id") ? deepLinkCall.QueryString["id"] : "";

        deeplinkLogic((DeeplinkType)Enum.Parse(typeof(DeeplinkType), deepLinkCall.QueryString["type"]), id);
    }

    /// <summary>
    /// Runs the action for one link type and then brings the process's main window to the front;
    /// opening one's own profile returns early and skips that step.
    /// </summary>
    public void deeplinkLogic(DeeplinkType type, string id)
    {
        switch (type)
        {
            case DeeplinkType.linkWallet:
                walletModal.RefreshWalletList();
                connectWalletModal.closeModal();
                break;
            case DeeplinkType.viewCollectible:
                if (id != "")
                {
                    NetworkManager.Instance()._CollectibleCRUD.GetCollectibleById(id,
                        (CollectibleDto collectible) =>
                        {
                            collectibleDetailsModal.gameObject.SetActive(true);
                            collectibleDetailsModal.Configure(collectible);
                        },
                     ToasterFactory.Instance().GlobalErrorToaster);
                }
                break;
            case DeeplinkType.viewScene:
                if (id != "")
                {
                    NetworkManager.Instance()._sceneCRUD.GetSceneDetailsAsync(id, (SceneDetailsDto details) =>
                    {
                        uiManager.OpenScene(details);
                    }, ToasterFactory.Instance().GlobalErrorToaster);
                }
                break;
            case DeeplinkType.viewUser:
                if (id != "")
                {
                    if (UIManager.currentLayout != UIManager.ScreenLayout.Menu)
                    {
                        uiManager.openHomePage();
                    }
                    // Compares with the logged-in user's id, so one's own id opens the profile
                    // editor instead of the public user panel.
                    if (id == NetworkManager.Instance().currentUser.id)
                    {
                        uiManager.MenuUI.OpenEditProfilePanel();
                        return;
                    }
                    else
                    {
                        uiManager.MenuUI.OpenUserPanel(id);
                    }
                }
                break;
            case DeeplinkType.viewNotif:
                if (id != "")
                {
                    NotificationModal.Instance().Configure(id);
                }
                break;
        }
        SetForegroundWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
    }

    /// <summary>
    /// Clears pendingCall before triggering so the replayed link can be deferred again if still no
    /// one is logged in.
    /// </summary>
    public void completeCall()
    {
        if (pendingCall == null)
            return;
        string tempcall = pendingCall;
        pendingCall = null;
        DeepLinkManager.Instance.ManuallyTriggerDeepLink(tempcall);
    }

    /// <summary>
    /// Loops for as long as the app is playing: each pass connects to the local pipe, forwards
    /// every line read as a deep link, and once the writer closes and ReadLine returns null
    /// disposes the client and waits for the next connection. A failed client construction retries
    /// after one second.
    /// </summary>
    async void CheckPipe()
    {
        while (Application.isPlaying)
        {
            try
            {
                pipeClient = new NamedPipeClientStream(".", "meltafendeeplink", PipeDirection.In);
            }
            catch (System.IO.IOException e)
            {
                UnityEngine.Debug.LogWarning("Failed to initialize deeplink pipe for check in");
                await Task.Delay(1000);
                continue;
            }

            await pipeClient.ConnectAsync();

            using (StreamReader sr = new StreamReader(pipeClient))
            {
                while (!pipeClient.IsConnected && Application.isPlaying)
                {
                    await Task.Delay(1000);
                }
                string temp;
                while ((temp = sr.ReadLine()) != null)
                {
                    DeepLinkManager.Instance.ManuallyTriggerDeepLink(temp);
                }
            }
            pipeClient.Dispose();
        }
    }


    /// <summary>
    /// More than one process with this name means another copy is already running, so this copy
    /// acts as the pipe server instead of starting normally.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSplashScreen)]
    public static void CheckIfOpen()
    {
        if (Process.GetProcessesByName("MeltaFen Toys Digital").Length > 1)
        {
            // The placeholder is sent when no command-line argument carries the link prefix, so
            // the running copy still receives a line to read.
            string arg = "NODEEPLINKARG";
            foreach (string s in Environment.GetCommandLineArgs())
            {
                if (s.Contains("meltafentoysdigital://"))
                {
                    arg = s;
                    break;
                }
            }
            using (NamedPipeServerStream pipeServer = new NamedPipeServerStream("meltafendeeplink", PipeDirection.Out))
            {
                // Blocks until the running copy's CheckPipe connects; no line terminator is
                // written, so the reader gets the text when the server closes at the end of this
                // block.
                pipeServer.WaitForConnection();
                byte[] buff = Encoding.ASCII.GetBytes(arg);
                pipeServer.Write(buff, 0, buff.Length);
            }
            Application.Quit();
        }
    }
}
