/*
 * Shows a terms-of-service page in an embedded web view inside a UI Toolkit modal and records each
 * user's acceptance in PlayerPrefs. Configure and ConfigureLocal check for a stored acceptance. If
 * there is none, or ignorePrefs is set, they call ShowToS. Otherwise they run the continuation at
 * once. ShowToS builds a fresh web view and loads either a URL or HTML. Link clicks inside the
 * page are routed through a confirmation before they open in the system browser. The Agree button
 * is usable only while the toggle is checked, and pressing it stores the acceptance and runs the
 * continuation.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Vuplex.WebView;

public class ToSModal : ModalUI
{
    Label Terms;
    Toggle accept;
    Button cont;
    /// <summary>
    /// Continuation that runs after acceptance, when a stored acceptance makes the terms
    /// unnecessary, or when fetching them fails; Configure or ConfigureLocal sets it.
    /// </summary>
    Action continueAction;
    /// <summary>
    /// Prefix of the PlayerPrefs key, so each user's acceptance is stored separately as user +
    /// "ToSAgreement".
    /// </summary>
    string user;

    string url;

    public GameObject webViewCanvas;
    public UnityEngine.UIElements.Button background;
    CanvasWebViewPrefab canvasWebViewPrefab;
    public GameObject webViewContainer;

    bool blockUrlChange;

    public override void OnEnable()
    {

        var root = GetComponent<UIDocument>().rootVisualElement;
        base.OnEnable();

        Terms = root.Q<Label>("Content");

        cont = root.Q<Button>("ToSModal_Agree");
        cont.clicked += ContinueAction;
        // Agree starts disabled; enableContinue copies the toggle value onto it, so unchecking the
        // toggle disables it again.
        cont.SetEnabled(false);

        accept = root.Q<Toggle>("ToSModal_SignToggle");
        accept.RegisterValueChangedCallback(enableContinue);

    }
    public override void closeModal()
    {
        CloseWebViewer();
    }

    public void CloseWebViewer()
    {
        // The web view is destroyed rather than hidden, so the next ShowToS starts from a new
        // instance.
        canvasWebViewPrefab?.Destroy();
        canvasWebViewPrefab= null;
        gameObject.SetActive(false);
    }


    private void CheckURL(object sender, UrlChangedEventArgs e)
    {
        if (!blockUrlChange)
        {
            url = e.Url;
            return;
        }
        canvasWebViewPrefab.WebView.StopLoad();
        canvasWebViewPrefab.WebView.LoadUrl(url);
        ToasterFactory.Instance().GlobalConfirm("Now leaving MeltaFen Toys Digital", "Would you like to continue?", delegate
        {
            NetworkManager.Instance()._analyticCRUD.ExternalPageEvent(e.Url);
            Application.OpenURL(e.Url);
        }, delegate { }, "Continue", "Cancel", "", null);
    }

    void ContinueAction()
    {
        // Any stored value counts as acceptance, because Configure and ConfigureLocal check only
        // HasKey. The web view is left in place here and is destroyed only through closeModal.
        PlayerPrefs.SetInt(user + "ToSAgreement", 1);
        continueAction?.Invoke();
        gameObject.SetActive(false);
    }
    public void Configure(string newUser, Action<Action<string>, Action<object>> GetToS, Action newContinueAction, bool ignorePrefs = false)
    {
        user = newUser;
        continueAction = newContinueAction;

        // ignorePrefs forces the terms to show even for a user who already accepted. GetToS gets
        // ShowToS as its success callback and a failure callback that continues without showing
        // anything.
        if (ignorePrefs || PlayerPrefs.HasKey(user + "ToSAgreement") == false)
        {
            GetToS(ShowToS, delegate (object resp){
                continueAction();
            });
        }
        else
        {
            continueAction?.Invoke();
        }
    }


    public void ConfigureLocal(string newUser, string ToS, Action newContinueAction, bool ignorePrefs = false)
    {
        user = newUser;
        continueAction = newContinueAction;

        // A null or empty text skips the modal and continues at once, the same as an existing
        // acceptance.
        if (ToS != null && ToS != "" && (ignorePrefs || PlayerPrefs.HasKey(user + "ToSAgreement") == false))
        {
            ShowToS(ToS);
        }
        else
        {
            continueAction?.Invoke();
        }
    }


    void enableContinue(ChangeEvent<bool> evt)
    {
        cont.SetEnabled(evt.newValue);
    }


    public async void ShowToS(string ToS)
    {
        blockUrlChange = false;
        gameObject.SetActive(true);
        // Each call builds a new web view under webViewContainer, and zeroing the offsets makes
        // its rect match the parent's anchors.
        canvasWebViewPrefab = CanvasWebViewPrefab.Instantiate();
        canvasWebViewPrefab.transform.parent = webViewContainer.transform;
        RectTransform rt = canvasWebViewPrefab.transform as RectTransform;
        rt.anchoredPosition3D = Vector3.zero;

        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        // Drag mode, pixel density and resolution are set only after initialization completes and
        // before any content loads. On mac the resolution is halved.
        await canvasWebViewPrefab.WaitUntilInitialized();
        canvasWebViewPrefab.DragMode = DragMode.DragWithinPage;
        canvasWebViewPrefab.PixelDensity = 2f;
        if (Configurations.platform == AssetBundleDto.Platforms.mac)
        {
            canvasWebViewPrefab.Resolution = .5f;
        }




        // Every 250 ms the script tags each link it has not handled yet with an 'overridden'
        // attribute, so each link is hooked only once. It skips links to the same host and path,
        // such as in-page anchors. For the rest, it replaces navigation with a 'link:'-prefixed
        // message to C#.
        canvasWebViewPrefab.WebView.PageLoadScripts.Add(@"
            // Use setInterval() to run this code every 250 ms.
            setInterval(() => {
                // Detect <a> tags that don't have our custom 'overridden' attribute
                // and update them to add the 'overridden' attribute and send the link
                // URL to the app's C# via window.vuplex.postMessage() when the link is clicked.
                const newLinks = document.querySelectorAll('a[href]:not([overridden])');
                for (const link of newLinks) {
                    if(link.host === window.location.host && link.pathname === window.location.pathname) continue;
                    link.setAttribute('overridden', true);
                    const linkUrl = link.href;
                    link.addEventListener('click', event => {
                        // Send the link URL to the C# script.
                        window.vuplex.postMessage('link:' + linkUrl);
                        // Call preventDefault() to prevent the webview from loading the URL.
                        event.preventDefault();
                    });
                }
            }, 250);
        ");

        canvasWebViewPrefab.WebView.MessageEmitted += (sender, eventArgs) => {

            string message = eventArgs.Value;
            string prefix = "link:";
            if (message.StartsWith(prefix))
            {
                string linkUrl = message.Substring(prefix.Length);

                ToasterFactory.Instance().GlobalConfirm("Now leaving MeltaFen Toys Digital", "Would you like to continue?", delegate
                {
                    NetworkManager.Instance()._analyticCRUD.ExternalPageEvent(linkUrl);
                    Application.OpenURL(linkUrl);
                }, delegate { }, "Continue", "Cancel", "", null);
            }
        };
        Uri uriResult;
        // Only absolute http or https strings are loaded as pages; anything else, including a
        // relative path, is treated as HTML markup.
        if (Uri.TryCreate(ToS, UriKind.Absolute, out uriResult) && (uriResult.Scheme == Uri.UriSchemeHttp  || uriResult.Scheme == Uri.UriSchemeHttps))
        {
            url = ToS;
            canvasWebViewPrefab.WebView.LoadUrl(ToS);
        }
        else
        {
            // Markup without any charset declaration gets a UTF-8 meta tag added in front, so the
            // page is decoded as UTF-8.
            if (!ToS.Contains("charset="))
            {
                ToS = "<head><meta charset=\"UTF-8\"></head>" + ToS;
            }
            canvasWebViewPrefab.WebView.LoadHtml(ToS);
            Debug.Log(ToS);
        }
        await canvasWebViewPrefab.WebView.WaitForNextPageLoadToFinish();
        blockUrlChange = true;
    }
}
