using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class WindowTests
{
    /// <summary>
    /// Returns the transcript from the first "&gt; from" echo up to the next "&gt; to" after it; if
    /// either is missing, IndexOf gives -1 and Substring throws, failing the test.
    /// </summary>
    static string Between(string output, string from, string to)
    {
        int start = output.IndexOf("> " + from);
        return output.Substring(start, output.IndexOf("> " + to, start) - start);
    }

    [Fact]
    public void WindowButtonsMaximiseRestoreDragResizeMinimiseAndClose()
    {
        using var backend = new Backend();
        // Each press, mouse, release group drags a control from the last mouse position, and the
        // following "window" prints the result.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), "until LoginButton", "window",
            "click NavBar_Maximize", "wait 0.2", "window", "show", "click NavBar_Maximize", "wait 0.2", "window", "show",
            "mouse 100 500", "press NavBar_DragWindow", "mouse 150 450", "release NavBar_DragWindow", "window",
            "press ResizeBorder_Right", "mouse 250 450", "release ResizeBorder_Right", "window",
            "press ResizeBorder_Top", "mouse 250 500", "release ResizeBorder_Top", "window",
            "press ResizeBorder_Corner", "mouse 300 400", "release ResizeBorder_Corner", "window",
            "press ResizeBorder_Left", "mouse 200 400", "release ResizeBorder_Left", "window",
            "press ResizeBorder_Bottom", "mouse 200 300", "release ResizeBorder_Bottom", "window",
            "click NavBar_Minimize", "window", "click NavBar_Close", "show");

        Assert.DoesNotContain("[Exception]", output);
        string[] windows = output.Split('\n').Where(l => l.StartsWith("Window ")).ToArray();
        // 344,180 equals (1920 − 1232)/2 and (1080 − 720)/2. Mouse y and window y run opposite
        // ways: dragging the bar from (100,500) to (150,450) moves the window from 0,0 to 50,50.
        // Right border +100 x gives width 1332. Top border +50 mouse y moves y to 0 and height to
        // 770. Corner (+50, −100) gives 1382x870. Left border −100 moves x to −50 and width to
        // 1482. Bottom border −100 mouse y gives height 970.
        Assert.Equal(new[] { "Window 344,180 1232x720 min 1232x720 borderless", "Window 0,0 1920x1080 min 1232x720 maximized borderless",
            "Window 0,0 1232x720 min 1232x720 borderless", "Window 50,50 1232x720 min 1232x720 borderless",
            "Window 50,50 1332x720 min 1232x720 borderless", "Window 50,0 1332x770 min 1232x720 borderless",
            "Window 50,0 1382x870 min 1232x720 borderless", "Window -50,0 1482x870 min 1232x720 borderless",
            "Window -50,0 1482x970 min 1232x720 borderless", "Window -50,0 1482x970 min 1232x720 minimized borderless" }, windows);
        // The first show follows the first maximise click; while maximised the icon shows the
        // unmaximise image and there is no top resize border.
        string maximised = Between(output, "show", "click NavBar_Maximize\n");
        Assert.Contains("VisualElement #MaximizeIcon [image Unmaximize]", maximised);
        Assert.DoesNotContain("ResizeBorder_Top", maximised);
        // Searches backward from the first mouse command for the show after restoring, which must
        // show the maximise image again.
        Assert.Contains("VisualElement #MaximizeIcon [image Maximize]", output.Substring(output.LastIndexOf("> show", output.IndexOf("> mouse 100 500"))));
        Assert.DoesNotContain("UIDocument", output.Substring(output.IndexOf("> click NavBar_Close")));
    }

    [Fact]
    public void LinkBeforeLoginIsAppliedAfterItAndOpensTheCollectible()
    {
        using var backend = new Backend();
        // The link is a start argument, so it arrives before anyone is logged in.
        string output = ProgramSession.Run(backend.Url, ProgramSession.NewDataFolder(), "meltafentoysdigital://open?type=viewCollectible&id=col-robot",
            ProgramSession.Login("alice", "alice-pass1", "until NavPanel_Home", "until CollectibleDetailsModal_Close", "show"));

        Assert.DoesNotContain("[Exception]", output);
        Assert.DoesNotContain("CollectibleDetailsModal", output.Substring(0, output.IndexOf("> click LoginButton")));
        Assert.Contains("UIDocument #CollectibleDetailsModal", output.Substring(output.LastIndexOf("> show")));
        Assert.Contains("Label #Title \"Golden Robot\"", output.Substring(output.LastIndexOf("> show")));
    }

    [Fact]
    public void LinksOpenAUserOneselfANotificationTheWalletsAndACreation()
    {
        using var backend = new Backend();
        // The wallet link has nothing on screen to wait for, u-gone should end in a 404 toast, and
        // the scene link is checked only through the backend log.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("alice", "alice-pass1", "until NavPanel_Home", "wait 0.5",
            "link meltafentoysdigital://open?type=viewUser&id=u-bob", "until UserPanel", "show",
            "link meltafentoysdigital://open?type=viewUser&id=u-alice", "until EditProfilePanel", "show",
            "link meltafentoysdigital://open?type=viewNotif&id=gn-maint", "until Maintenance", "show",
            "link meltafentoysdigital://open?type=linkWallet", "wait 0.5",
            "link meltafentoysdigital://open?type=viewUser&id=u-gone", "until HTTP/1.1 404 Not Found", "wait 0.3", "show",
            "link meltafentoysdigital://open?type=viewScene&id=scene-gallery", "wait 1"));

        Assert.DoesNotContain("[Exception]", output);
        Assert.Contains("UIDocument #UserPanel\n  ", Between(output, "link meltafentoysdigital://open?type=viewUser&id=u-bob", "link meltafentoysdigital://open?type=viewUser&id=u-alice"));
        Assert.Contains("Label #Username \"bob\"", Between(output, "link meltafentoysdigital://open?type=viewUser&id=u-bob", "link meltafentoysdigital://open?type=viewUser&id=u-alice"));
        Assert.Contains("UIDocument #EditProfilePanel", Between(output, "link meltafentoysdigital://open?type=viewUser&id=u-alice", "link meltafentoysdigital://open?type=viewNotif"));
        Assert.Contains("Label #Title \"Maintenance\"", Between(output, "link meltafentoysdigital://open?type=viewNotif", "link meltafentoysdigital://open?type=linkWallet"));
        var log = JObject.Parse(backend.Get("debug/state"))["log"].Select(l => (string)l).ToList();
        // The whole run makes exactly one request for the wallet list.
        Assert.Single(log, l => l.StartsWith("GET /users/profile/wallets"));
        Assert.Contains("GET /Scenes/LoadScene/scene-gallery", log);
        // A user who is not there shows the error and leaves no loader over the page.
        Assert.DoesNotContain("LoadingOverlay", MenuTests.Doc(Between(output, "link meltafentoysdigital://open?type=viewUser&id=u-gone", "link meltafentoysdigital://open?type=viewScene"), "UserPanel"));
    }

    [Fact]
    public void LoginLinkAsksBeforeLoggingOutAnotherUserThenLogsInWithTheCode()
    {
        using var backend = new Backend();
        // Bob is logged in when a login link for alice arrives; after confirming, alice is logged
        // in with the link's code. A second link with a wrong code for carol is confirmed the same
        // way.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("bob", "bob-pass2", "until NavPanel_Home", "wait 0.5",
            "link meltafentoysdigital://open?user=alice&code=246810", "until ConfirmModal_Confirm", "show",
            "click ConfirmModal_Confirm", "until NavPanel_Home", "wait 0.5", "show",
            "link meltafentoysdigital://open?user=carol&code=000000", "until ConfirmModal_Confirm", "wait 0.5", "show",
            "click ConfirmModal_Confirm", "until Invalid verification code.", "show"));

        string asked = Between(output, "until ConfirmModal_Confirm", "click ConfirmModal_Confirm");
        Assert.Contains("Foldout #DropMenu \"bob\"", asked);
        Assert.Contains("Label #Header \"You are being logged out.\"", asked);
        Assert.Contains("Foldout #DropMenu \"alice\"", Between(output, "click ConfirmModal_Confirm", "link meltafentoysdigital://open?user=carol"));
        Assert.Contains("POST /users/verifyPreauthorizedLogin", backend.Get("debug/state"));
        // A wrong code is tried only once the user confirms; the login screen then holds the link's user.
        string failed = output.Substring(output.IndexOf("> link meltafentoysdigital://open?user=carol"));
        Assert.DoesNotContain("login Failed", failed.Substring(0, failed.IndexOf("> click ConfirmModal_Confirm")));
        Assert.Contains("Foldout #DropMenu \"alice\"", failed.Substring(0, failed.IndexOf("> click ConfirmModal_Confirm")));
        Assert.Contains("TextField #UsernameEntry = \"carol\"", failed.Substring(failed.LastIndexOf("> show")));
    }

    [Fact]
    public void ButtonToggleAndRadioPressesReachTheBackendWithSessionUserAndPage()
    {
        using var backend = new Backend();
        // Skip(1) drops the first command Login yields, so the list starts with the explicit wait
        // and the toggle click before login.
        ProgramSession.Run(backend, ProgramSession.NewDataFolder(), new[] { "until LoginButton", "click Login_RememberToggle" }
            .Concat(ProgramSession.Login("alice", "alice-pass1", "until NavPanel_Home", "click NavPanel_Leaderboard", "wait 0.5", "click NavPanel_Settings", "wait 0.5").Skip(1)).ToArray());

        var events = JObject.Parse(backend.Get("debug/state"))["analytics"].ToArray();
        // Every event carries the same Item1; each event's name and params sit in the first
        // element of Item2.
        Assert.Single(events.Select(e => (string)e["Item1"]).Distinct());
        var all = events.Select(e => e["Item2"][0]).ToArray();
        Assert.Contains(all, e => (string)e["name"] == "ApplicationLaunchEvent");
        JToken toggle = all.First(e => (string)e["params"]["button"] == "Login_RememberToggle");
        // Before login the toggle event has an empty uid and page Login, and its value is the
        // toggle's new state.
        Assert.Equal(new[] { "ButtonPress", "True", "", "Login" }, new[] { (string)toggle["name"], (string)toggle["params"]["value"], (string)toggle["params"]["uid"], (string)toggle["params"]["page"] });
        Assert.Contains(all, e => (string)e["name"] == "Login");
        JToken radio = all.First(e => (string)e["params"]["button"] == "NavPanel_Leaderboard");
        Assert.Equal("alice", (string)radio["params"]["uid"]);
        Assert.Contains(all, e => (string)e["name"] == "PageOpened" && (string)e["params"]["page"] != "Login");
        Assert.Contains(all, e => (string)e["name"] == "SettingsOpened" && (string)e["params"]["uid"] == "alice");
        Assert.Contains(all, e => (string)e["params"]["button"] == "NavPanel_Settings");
    }
}
