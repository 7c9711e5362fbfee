/*
 * Drives the whole program through scripted sessions and checks what it did. Each test starts its
 * own Backend, which the using declaration disposes when the test ends, and runs ProgramSession on
 * a fresh data folder with a command list that logs in first. It then checks three things: the
 * console output, where each command is echoed as "> command" and each show prints the UI tree;
 * files the program left in the data folder, such as bundles and PlayerPrefs.json; and analytics
 * events the backend recorded, read from its debug/state endpoint. After cuts the output at a
 * command so that an assertion sees only what followed it.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class ContentTests
{
    // Logs in (agreeing to the terms on a fresh data folder), waits for the home page, then runs the rest.
    static JToken[] Events(Backend backend, string name)
    {
        // Reads the backend's debug state and takes each entry of its analytics array, using the
        // first element of that entry's Item2 array as the event. It returns the events whose name
        // matches, in the order the array lists them, which matters to tests that compare status
        // sequences.
        return JObject.Parse(backend.Get("debug/state"))["analytics"].Select(a => a["Item2"][0]).Where(e => (string)e["name"] == name).ToArray();
    }

    static string After(string output, string command)
    {
        // Returns the output from the first echo of the command onward, so a command used twice is
        // found at its first use. A command absent from the output gives IndexOf -1, which makes
        // Substring throw and fails the test.
        return output.Substring(output.IndexOf("> " + command));
    }

    [Fact]
    public void UninstallDeletesASpaceAndInstallDownloadsItKeepsItsVersionAndReportsIt()
    {
        using var backend = new Backend();
        string data = ProgramSession.NewDataFolder();
        // The high-quality env-city bundle lives at data/env-city-windows-high/high, and that same
        // full path is the key of its version in PlayerPrefs.json.
        string bundle = Path.Combine(data, "env-city-windows-high", "high");
        string output = ProgramSession.Run(backend, data, ProgramSession.Login("alice", "alice-pass1", "until NavPanel_Home",
            "until SpaceCard_Uninstall_env-city", "click SpaceCard_Uninstall_env-city", "wait 0.3", "show",
            "click SpaceCard_Install_env-city", "until Successfully", "wait 0.3", "show"));

        Assert.DoesNotContain("[Exception]", output);
        string uninstalled = After(output, "click SpaceCard_Uninstall_env-city");
        // The uninstalled segment is cut at the Install click, so this proves the card offered
        // Install after the uninstall and before anything reinstalled it.
        Assert.Contains("Button #SpaceCard_Install_env-city", uninstalled.Substring(0, uninstalled.IndexOf("> click SpaceCard_Install")));
        string installed = After(output, "click SpaceCard_Install_env-city");
        Assert.Contains("Label #ToasterMessage \"Successfully installed Night City.\"", installed);
        Assert.Contains("Button #SpaceCard_Uninstall_env-city", installed);
        // A downloaded bundle begins with the UnityFS signature, so this shows the file was
        // written again after the uninstall.
        Assert.StartsWith("UnityFS", File.ReadAllText(bundle));
        // The reinstall keeps the bundle's version: the int stored under its full path in
        // PlayerPrefs.json must read 2.
        Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(Path.Combine(data, "PlayerPrefs.json")))["ints"][bundle]);
        var downloads = Events(backend, "DownloadEvent").Where(e => (string)e["params"]["assetId"] == "env-city" && (string)e["params"]["quality"] == "high");
        // Exactly two Begin/Complete pairs must be logged for the high-quality env-city bundle, in
        // this order; an extra or failed download changes the sequence.
        Assert.Equal(new[] { "Begin", "Complete", "Begin", "Complete" }, downloads.Select(e => (string)e["params"]["status"]));
    }

    [Fact]
    public void CollectibleDetailsShowItsInfoWithReadMoreAndSendTheViewEvent()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("alice", "alice-pass1", "until NavPanel_Home",
            "click NavPanel_MyCollectibles", "until CollectibleCard_OpenDetails_col-robot", "click CollectibleCard_OpenDetails_col-robot",
            "until ReadMore", "show", "click ReadMore", "show", "click CollectibleDetailsModal_Close", "click CollectibleCard_OpenDetails_col-cube", "wait 0.5"));

        Assert.DoesNotContain("[Exception]", output);
        string details = After(output, "click CollectibleCard_OpenDetails_col-robot");
        Assert.Contains("Label #Title \"Golden Robot\"", details);
        Assert.Contains("Label #RarityLabel \"Legendary\"", details);
        Assert.Contains("Label #Description \"A shiny robot figure. Cast in gold-coloured metal", details);
        // The description is cut with an ellipsis and followed directly by the Read more button,
        // which holds only for the first show, before ReadMore is clicked.
        Assert.Contains("Its chest p...\"\n    Button #ReadMore \"Read more\"", details);
        Assert.Contains("Label #MintId \"05/02/2024\"", details);
        Assert.Contains("Label #Blockchain \"eth\"\n      Label #Address \"0xC011EC7AB1E0000000000000000000000000000A\"", details);
        string full = After(output, "click ReadMore");
        // After Read more, the full text ends the label and the button under it becomes Show less.
        Assert.Contains("Place it anywhere in your creations.\"\n    Button #ShowLess \"Show less\"", full);
        // The second card is opened after the first modal is closed. The closing wait 0.5 gives
        // its ViewCollectible event time to reach the backend before debug/state is read.
        Assert.Contains(Events(backend, "ViewCollectible"), e => (string)e["params"]["assetId"] == "col-robot");
        Assert.Contains(Events(backend, "ViewCollectible"), e => (string)e["params"]["assetId"] == "col-cube");
    }

    [Fact]
    public void ExportShowsTheModelsTermsThenOpensTheFbxLink()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("alice", "alice-pass1", "until NavPanel_Home",
            "click NavPanel_MyCollectibles", "until ExportButton", "click ExportButton", "until ToSModal_Agree", "show",
            "click ToSModal_SignToggle", "click ToSModal_Agree", "wait 3"));

        string terms = After(output, "click ExportButton");
        // The terms arrive as HTML and the label's printed value keeps the paragraph tags.
        Assert.Contains("<p>The model is for personal use only.</p>\"", terms);
        // The script ticks ToSModal_SignToggle before Agree. The export then opens col-robot's FBX
        // file under the test backend's own URL.
        Assert.Contains("OpenURL: " + backend.Url + "files/fbx/col-robot.fbx", After(output, "click ToSModal_Agree"));
    }

    [Fact]
    public void ShareShowsTheCreationAndPostsTheTweetIntent()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("alice", "alice-pass1", "until NavPanel_Home",
            "until CreationCard_Share_scene-gallery", "click CreationCard_Share_scene-gallery", "until ShareModal_TwitterPost", "show",
            "click ShareModal_TwitterPost", "wait 0.3"));

        // The share text must begin with the creation's title and creator; the part after "on " is
        // not checked.
        Assert.Contains("TextField #ShareText = \"Bob's Gallery by bob on ", output);
        // Single requires exactly one OpenURL line to the tweet intent. Its text is form-encoded,
        // so the apostrophe becomes %27 and spaces become +.
        string url = output.Split('\n').Single(l => l.StartsWith("OpenURL: http://twitter.com/intent/tweet?text=Bob%27s+Gallery+by+bob+on+")).Substring("OpenURL: ".Length);
        Assert.Contains("scene-gallery.png&hashtags=", url);
        // The ExternalPageView event must carry the very URL that was opened, compared as a whole
        // string.
        Assert.Contains(Events(backend, "ExternalPageView"), e => (string)e["params"]["url"] == url);
    }

    [Fact]
    public void MarketplaceOpensTheWebViewerWhichAsksBeforeLeavingAndClosesOnClickOff()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("alice", "alice-pass1", "until NavPanel_Home",
            "click NavPanel_MarketPlace", "until ConfirmModal_Confirm", "show", "click ConfirmModal_Confirm", "wait 0.3", "show",
            "click NavPanel_MarketPlace", "until ConfirmModal_Confirm", "click MarketplaceModal_ClickOff", "wait 0.3", "show"));

        string asked = After(output, "click NavPanel_MarketPlace");
        // Up to the first Confirm click, the web viewer is shown together with a leaving prompt.
        Assert.Contains("UIDocument #WebViewerModal", asked.Substring(0, asked.IndexOf("> click ConfirmModal_Confirm")));
        Assert.Contains("Label #Header \"Now leaving ", asked);
        string left = After(output, "click ConfirmModal_Confirm");
        Assert.Contains("OpenURL: https://collectibles-market.example/", left);
        // left starts at the Confirm click and is cut at the second Marketplace click, so the
        // viewer must have closed in between.
        Assert.DoesNotContain("UIDocument #WebViewerModal", left.Substring(0, left.IndexOf("> click NavPanel_MarketPlace")));
        Assert.Contains(Events(backend, "ExternalPageView"), e => (string)e["params"]["url"] == "https://collectibles-market.example/");
        // The second time, the prompt is dismissed by clicking off the modal, and no web viewer
        // may appear anywhere in the rest of the output.
        Assert.DoesNotContain("UIDocument #WebViewerModal", After(output, "click MarketplaceModal_ClickOff"));
    }

    [Fact]
    public void CancelDuringADownloadAbortsItAndLeavesNoFileAndAFailedDownloadKeepsNoVersion()
    {
        using var backend = new Backend();
        string data = ProgramSession.NewDataFolder();
        string output = ProgramSession.Run(backend, data, ProgramSession.Login("dave", "dave-pass4", "until NavPanel_Home",
            "click NavPanel_MyCollectibles", "until CollectibleCard_CancelInstall_col-lamp", "until Updating Assets", "show",
            "click CollectibleCard_CancelInstall_col-lamp", "wait 0.5",
            "click CollectibleCard_Uninstall_col-vase", "wait 0.3", "click CollectibleCard_Install_col-vase", "wait 1"));

        // until Updating Assets waits for the download to appear, so the show after it catches the
        // lamp card mid-download.
        string downloading = After(output, "until Updating Assets");
        Assert.Contains("ProgressBar #DownloadProgress \"Updating Assets", downloading);
        // The cancel button holds the Downloading title and the progress bar nested under it,
        // checked through their indentation.
        Assert.Contains("Button #CollectibleCard_CancelInstall_col-lamp .tooltipholder\n            Label #ActionTitle \"Downloading\"\n            ProgressBar #DownloadProgress", downloading);
        // No bundle file may remain for the cancelled lamp.
        Assert.False(File.Exists(Path.Combine(data, "col-lamp-windows-high", "high")));
        var prefs = JObject.Parse(File.ReadAllText(Path.Combine(data, "PlayerPrefs.json")))["ints"];
        // A missing key counts as 0, so either no stored version or version 0 passes.
        Assert.Equal(0, (int?)prefs[Path.Combine(data, "col-lamp-windows-high", "high")] ?? 0);
        // Reinstalling the vase gets a 404 from the backend, which is logged as a warning.
        Assert.Contains("[Warning] HTTP/1.1 404 Not Found", After(output, "click CollectibleCard_Install_col-vase"));
        // Unlike the lamp check, this non-nullable cast needs the key to exist, so a version of 0
        // must actually be stored for the vase.
        Assert.Equal(0, (int)prefs[Path.Combine(data, "col-vase-windows-high", "high")]);
        var vase = Events(backend, "DownloadEvent").Where(e => (string)e["params"]["assetId"] == "col-vase" && (string)e["params"]["quality"] == "high");
        // The vase's high-quality bundle logs two Begin events and no Complete.
        Assert.Equal(new[] { "Begin", "Begin" }, vase.Select(e => (string)e["params"]["status"]));
    }

    [Fact]
    public void AHoverCardsStoreLinkInAViewedCreationOpensTheWebViewerOnTheTokensPage()
    {
        // The poster comes without a rarity or a mint date.
        string seed = Path.Combine(ProgramSession.NewDataFolder(), "seed.json");
        // The two Replace calls blank the poster's rarity and mint date in a copy of the seed,
        // which lives in its own folder; the program itself gets a second fresh data folder.
        File.WriteAllText(seed, File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "seed.json"))
            .Replace("\"rare\", \"rarityColor\": \"#00FF00\", \"urlIconS3\": \"{base}images/col-poster.png\"", "\"\", \"rarityColor\": \"#00FF00\", \"urlIconS3\": \"{base}images/col-poster.png\"")
            .Replace("\"mintedDate\": \"2024-05-03T00:00:00Z\"", "\"mintedDate\": \"\""));
        using var backend = new Backend(seed);
        // Bob's Gallery opens in first person facing the spawn's heading, the poster; free the cursor and point at it.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("alice", "alice-pass1", "until CreationCard_Open_scene-gallery",
            "click CreationCard_Open_scene-gallery", "until CursorHint 15", "wait 1", "send Player(Clone) CursorToggle",
            "mouse 616 360", "until StoreButton 3", "show", "click StoreButton", "until ConfirmModal_Confirm", "show", "click ConfirmModal_Confirm", "wait 0.3"));

        Assert.DoesNotContain("[Exception]", output);
        Assert.Contains("Label #CollectibleName \"Retro Poster\"", After(output, "mouse 616 360"));
        Assert.Contains("Button #StoreButton \"View in store\"", After(output, "mouse 616 360"));
        // MintInfo prints with nothing after its name, so an empty mint date leaves the label
        // blank rather than failing the card.
        Assert.Contains("Label #MintInfo\n", After(output, "mouse 616 360"));
        Assert.Contains("UIDocument #WebViewerModal", After(output, "click StoreButton"));
        // Confirming the leaving prompt opens the poster's token page on the store.
        Assert.Contains("OpenURL: https://collectibles.example/token/eth:0xC011EC7AB1E0000000000000000000000000000B:2", After(output, "click ConfirmModal_Confirm"));
    }
}
