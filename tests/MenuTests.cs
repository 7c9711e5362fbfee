using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class MenuTests
{
    // Logs in as a user who has not agreed to the terms in this backend yet, closes what opens on
    // the first login (the XP gained, if any, then the important news), then runs the commands.
    internal static string[] LoggedIn(string user, string password, params string[] then)
    {
        return new[] { "until LoginButton", "type UsernameEntry " + user, "type PasswordEntry " + password, "click LoginButton",
            "until ToSModal_Agree", "click ToSModal_SignToggle", "click ToSModal_Agree", "until Home_MyCreations", "wait 0.5",
            "click XPModal_Close", "until NotificationModal_Close", "click NotificationModal_Close" }.Concat(then).ToArray();
    }

    // What each `show` printed, in order.
    internal static string[] Shows(string output)
    {
        return output.Split("> show\n").Skip(1).Select(s => s.Contains("\n> ") ? s.Substring(0, s.IndexOf("\n> ")) : s).ToArray();
    }

    // What one document printed in a `show`.
    internal static string Doc(string show, string name)
    {
        string start = show.Substring(show.IndexOf("UIDocument #" + name + "\n"));
        int end = start.IndexOf("\nUIDocument #", 1);
        return end < 0 ? start : start.Substring(0, end);
    }

    [Fact]
    public void HomeShowsTheBackendsCardsAndEachTabOpensItsList()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), LoggedIn("alice", "alice-pass1",
            "show", "click NavPanel_MyCollectibles", "until MY COLLECTIBLES (", "show", "click NavPanel_Home", "click Home_PopularCreations", "until ALL CREATIONS (", "show"));

        string[] shows = Shows(output);
        string home = shows[0];
        Assert.Contains("Button #FeaturedCard_Space_Open_env-meadow", home);
        Assert.Contains("Label #CardTitle \"Night City\"", home);
        Assert.Contains("Label #CardTitle .SceneCardMiniTitle \"Bob's Gallery\"", home);
        Assert.Contains("Label #CardTitle .SceneCardMiniTitle \"Work in progress\"", home);
        Assert.Contains("RadioButton #NavPanel_Home \"Home\" = True", home);
        // Three spaces on the backend: the spaces tab stays hidden.
        Assert.DoesNotContain("NavPanel_MySpaces", home);
        string collectibles = shows[1];
        Assert.Contains("Label #PageWords \"MY COLLECTIBLES (3)\"", collectibles);
        Assert.Contains("RadioButton #NavPanel_MyCollectibles \"My Collectibles\" = True", collectibles);
        Assert.Contains("Label #CollectibleTitle \"Golden Robot\"", collectibles);
        string all = shows[2];
        Assert.Contains("Label #PageWords \"ALL CREATIONS (3)\"", all);
        Assert.Contains("RadioButton #NavPanel_PopularScenes \"All Creations\" = True", all);
        Assert.DoesNotContain("Work in progress", Doc(all, "SearchPanel"));

        // A user with no creations sees the empty display on the home page.
        output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), LoggedIn("dave", "dave-pass4", "show"));
        home = Shows(output)[0];
        Assert.Contains("GroupBox #NoMyScenesDisplay", home);
        Assert.DoesNotContain("GroupBox #MySceneDisplay", home);
    }

    [Fact]
    public void SearchingAListRefetchesWithTheNameFilterAndAnEmptyResultShowsTheEmptyDisplay()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), LoggedIn("alice", "alice-pass1",
            "click NavPanel_MyCreations", "until MY CREATIONS (2)", "type SearchBar garden", "blur SearchBar", "until MY CREATIONS (1)", "show",
            "type SearchBar zzz", "blur SearchBar", "until MY CREATIONS (0)", "show"));

        string[] shows = Shows(output);
        string found = Doc(shows[0], "SearchPanel");
        Assert.Contains("Label #CardTitle .SceneCardMiniTitle \"Alice's Garden\"", found);
        Assert.DoesNotContain("Work in progress", found);
        string none = shows[1];
        Assert.Contains("Label #SearchEmpty \"No results from search\"", none);
        Assert.DoesNotContain("ListView #SearchList", none);
        // The user's own filter stays in the request beside the name.
        var log = JObject.Parse(backend.Get("debug/state"))["log"].Select(l => (string)l).ToList();
        Assert.Contains("GET /gallery?type=Scene&limit=21&offset=0&associated_user_id=u-alice&content_name=garden", log);
        Assert.Contains("GET /gallery?type=Scene&limit=21&offset=0&associated_user_id=u-alice&content_name=zzz", log);
    }

    [Fact]
    public void BackAndForwardMoveThroughThePagesAndLoginClearsTheHistory()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), LoggedIn("alice", "alice-pass1",
            "click NavPanel_MyCreations", "until MY CREATIONS (", "click NavPanel_Leaderboard", "until Leaderboard_UserLink_u-bob",
            "click NavBar_Back", "until MY CREATIONS (", "show", "click NavBar_Back", "until Home_MyCreations", "show",
            "click NavBar_Forward", "until MY CREATIONS (", "click NavBar_Refresh", "wait 0.5",
            "click NavBar_Home", "until Home_MyCreations", "click NavBar_Home", "wait 0.3", "show",
            "hover DropMenu", "click UserDrop_LogoutButton", "until LoginButton", "type UsernameEntry alice", "type PasswordEntry alice-pass1", "click LoginButton", "until Home_MyCreations", "show"));

        string[] shows = Shows(output);
        Assert.Contains("Label #PageWords \"MY CREATIONS (2)\"", shows[0]);
        Assert.Contains("Button #NavBar_Forward .tooltipholder \"Forward\"\n", shows[0]);
        string home = shows[1];
        Assert.Contains("Button #NavBar_Back .tooltipholder \"Back\" [disabled]", home);
        Assert.Contains("Button #NavBar_Forward .tooltipholder \"Forward\"\n", home);
        // The logo opens home as a new page: the forward pages are dropped; home twice is one page.
        string logo = shows[2];
        Assert.Contains("Button #NavBar_Back .tooltipholder \"Back\"\n", logo);
        Assert.Contains("Button #NavBar_Forward .tooltipholder \"Forward\" [disabled]", logo);
        Assert.Contains("UIDocument #HomePanel", shows[3]);

        // My Creations was fetched when opened, on Back, on Forward and on Refresh.
        var state = JObject.Parse(backend.Get("debug/state"));
        Assert.Equal(4, state["log"].Count(l => (string)l == "GET /gallery?type=Scene&limit=21&offset=0&associated_user_id=u-alice"));
        // Each recorded page is sent with its text; consecutive equal pages are recorded once, and
        // home is recorded again after the new login because the history was cleared.
        var pages = state["analytics"].Select(a => a["Item2"][0])
            .Where(e => (string)e["name"] == "PageOpened").Select(e => (string)e["params"]["page"]).ToList();
        Assert.Equal(new[] { "Home", "Searching My Creations", "Leaderboard", "Home", "Home" }, pages);
    }
}
