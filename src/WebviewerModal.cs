/*
 * Opens a web page inside a UI Toolkit modal and watches every navigation. Configure creates a
 * fresh web view for each page and subscribes CheckURL once the view is initialized. CheckURL
 * remembers the last allowed URL, so a cancelled external link can return to it. closeModal, the
 * background button and an accepted external link all go through CloseWebViewer, which destroys
 * the web view.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Vuplex.WebView;

/// <summary>
/// In-app browser: URLs starting with the app's own site prefix load inside; any other URL needs
/// confirmation and then opens in the system browser.
/// </summary>
public class WebViewerModal : ModalUI
{

    public GameObject webViewCanvas;
    public UnityEngine.UIElements.Button background;
    CanvasWebViewPrefab canvasWebViewPrefab;

    /// <summary>
    /// Last URL under the allowed prefix; it is reloaded when the user declines to leave.
    /// </summary>
    string lastURL;
    public override void OnEnable()
    {

        var root = GetComponent<UIDocument>().rootVisualElement;
        base.OnEnable();
        background = root.Q<Button>("MarketplaceModal_ClickOff");
        background.clicked += closeModal;

    }
    public override void closeModal()
    {
        CloseWebViewer();
    }
   
    public async void Configure(string url)
    {
        
        gameObject.SetActive(true);
        // A new web view for each call, stretched over webViewCanvas with zero offsets and scaled
        // to 0.7.
        canvasWebViewPrefab = CanvasWebViewPrefab.Instantiate();
        canvasWebViewPrefab.transform.parent = webViewCanvas.transform;
        RectTransform rt = canvasWebViewPrefab.transform as RectTransform;
        rt.anchoredPosition3D = Vector3.zero;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        if (Configurations.platform == AssetBundleDto.Platforms.windows)
        {
            canvasWebViewPrefab.transform.localScale = new Vector3(.7f, .7f, 1f);
        }
        else
        {
            canvasWebViewPrefab.transform.localScale = new Vector3(.7f, .7f, 1f);
        }


        await canvasWebViewPrefab.WaitUntilInitialized();
        canvasWebViewPrefab.DragMode = DragMode.DragWithinPage;
        // CheckURL is subscribed before the first LoadUrl, so the initial page also passes through
        // it.
        canvasWebViewPrefab.WebView.UrlChanged += CheckURL;
        canvasWebViewPrefab.PixelDensity = 2f;
        if (Configurations.platform == AssetBundleDto.Platforms.mac)
        {
            canvasWebViewPrefab.Resolution = .5f;
        }
        canvasWebViewPrefab.WebView.LoadUrl(url);

    }

    public void CloseWebViewer()
    {
        canvasWebViewPrefab?.Destroy();
        canvasWebViewPrefab = null;
        gameObject.SetActive(false);
    }

    private void CheckURL(object sender, UrlChangedEventArgs e)
    {
        if (e.Url.StartsWith("https://app.example/"))
        {
            lastURL = e.Url;
            return;
        }
        // Loading stops and the view is hidden while the confirmation is open. Continue opens the
        // system browser and closes the modal; Cancel reloads lastURL and shows the view again.
        canvasWebViewPrefab.WebView.StopLoad();
        canvasWebViewPrefab.gameObject.SetActive(false);
        ToasterFactory.Instance().GlobalConfirm("Now leaving MeltaFen Toys Digital", "Would you like to continue?", delegate
        {
            NetworkManager.Instance()._analyticCRUD.ExternalPageEvent(e.Url);
            Application.OpenURL(e.Url);
            CloseWebViewer();
        }, delegate
        {
            canvasWebViewPrefab.WebView.LoadUrl(lastURL);
            canvasWebViewPrefab.gameObject.SetActive(true);
        }, "Continue", "Cancel", "", null);
    }

}
