/*
 * Exercises user pages, following, the friends list and the leaderboard by driving the program
 * through ProgramSession with text commands. Each test then checks two things. The first is the
 * dumps printed by each "show" command, split with MenuTests.Shows and narrowed to one document
 * with MenuTests.Doc. The second is the Backend's "debug/state" JSON, whose "users", "log" and
 * "tokens" record what the program sent. Each test builds its own Backend and data folder. One
 * test stops the backend mid-run and starts another on the same port, and another changes backend
 * state from a parallel HTTP client while the session waits.
 */
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

public class UserTests
{
    /// <summary>
    /// Reads the backend's current state and returns the first user whose username matches; First
    /// throws InvalidOperationException when no user has that name, so the test fails there.
    /// </summary>
    static JToken User(Backend backend, string name)
    {
        return JObject.Parse(backend.Get("debug/state"))["users"].First(u => (string)u["username"] == name);
    }

    [Fact]
    public void AUsersPageShowsTheirStatsAndContentAndSeeAllOpensTheirList()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), MenuTests.LoggedIn("alice", "alice-pass1",
            "click CreationCard_UserLink_u-bob", "until See all of bob's creations", "show",
            "click UserPage_SearchCollectibles", "until BOB'S COLLECTIBLES (", "show"));

        // Each element is the dump from one "show" command, in order: index 0 is bob's page and
        // index 1 the collectibles list opened from it.
        string[] shows = MenuTests.Shows(output);
        string page = MenuTests.Doc(shows[0], "UserPanel");
        Assert.Contains("Label #Username \"bob\"", page);
        Assert.Contains("Label #UserSince \"Member since February 2024\"", page);
        Assert.Contains("Label #SeasonalExperience \"800\"", page);
        Assert.Contains("Label #WeeklyXP \"80\"", page);
        Assert.Contains("Label #UserFollowers \"1\"", page);
        Assert.Contains("Toggle #UserPage_Follow \"Followed\" = True", page);
        Assert.Contains("Label #CardTitle .SceneCardMiniTitle \"Bob's Gallery\"", page);
        Assert.Contains("Label #CollectibleTitle \"Retro Poster\"", page);
        Assert.DoesNotContain("Golden Robot", page);
        string list = MenuTests.Doc(shows[1], "SearchPanel");
        Assert.Contains("Label #CollectibleTitle \"Retro Poster\"", list);
        Assert.DoesNotContain("Golden Robot", list);
        // The log holds one "METHOD path?query" string per request; the list must be fetched from
        // offset 0 with limit 21 and filtered by bob's id.
        Assert.Contains("GET /gallery?type=Collectible&limit=21&offset=0&associated_user_id=u-bob",
            JObject.Parse(backend.Get("debug/state"))["log"].Select(l => (string)l));
    }

    [Fact]
    public void FollowAndUnfollowGoToTheBackendAndTheFriendsListShowsItsAnswer()
    {
        using var backend = new Backend();
        // Following carol is awaited until her card shows in the friends list, but the unfollow
        // has no new element to wait for, so a fixed "wait 1" comes before the last dump.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), MenuTests.LoggedIn("alice", "alice-pass1",
            "click CreationCard_UserLink_u-carol", "until See all of carol's creations", "show",
            "click UserPage_Follow", "until UserCard_OpenProfile_u-carol", "show", "click UserPage_Follow", "wait 1", "show"));

        string[] shows = MenuTests.Shows(output);
        Assert.Contains("Toggle #UserPage_Follow \"Follow\" = False", shows[0]);
        Assert.Contains("VisualElement #NoUserCollectiblesDisplay", shows[0]);
        Assert.Contains("Toggle #UserPage_Follow \"Followed\" = True", shows[1]);
        Assert.Contains("Button #UserCard_OpenProfile_u-bob", shows[1]);
        Assert.Contains("Toggle #UserPage_Follow \"Follow\" = False", shows[2]);
        Assert.DoesNotContain("UserCard_OpenProfile_u-carol", shows[2]);
        Assert.Contains("Button #UserCard_OpenProfile_u-bob", shows[2]);
        // After following and then unfollowing carol, alice's following list on the backend holds
        // only bob again.
        Assert.Equal(new[] { "u-bob" }, User(backend, "alice")["following"].Select(f => (string)f));
        var log = JObject.Parse(backend.Get("debug/state"))["log"].Select(l => (string)l).ToList();
        Assert.Contains("PUT /friends/request?username=carol", log);
        Assert.Contains("DELETE /friends/unfriend?username=carol", log);
    }

    [Fact]
    public void TheFriendsListSwitchesToFollowersAndASearchShowsTheMatchingUsers()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), MenuTests.LoggedIn("alice", "alice-pass1",
            "show", "click FriendsPanel_DisplayFollowers", "until UserCard_OpenProfile_u-dave", "show", "click FriendsPanel_DisplayFriends",
            "type SearchBar car", "blur SearchBar", "until UserCard_OpenProfile_u-carol", "show", "type SearchBar zz", "blur SearchBar", "wait 1", "show"));

        // shows[0] is the default friends view, shows[1] the followers view, shows[2] the search
        // for "car" and shows[3] the search for "zz", which matches nobody.
        string[] shows = MenuTests.Shows(output).Select(s => MenuTests.Doc(s, "FriendsListUI")).ToArray();
        Assert.Contains("Label #UserTier \"Tier: gold\"", shows[0]);
        Assert.Contains("Label #UserRank \"Rank: #1\"", shows[0]);
        Assert.Contains("Label #UserExp \"Exp: 1,200\"", shows[0]);
        Assert.Contains("Label #Username \"bob\"", shows[0]);
        // dave is awaited only in the followers view, so his absence here shows that the first
        // view lists the followed users.
        Assert.DoesNotContain("u-dave", shows[0]);
        // The button of the mode currently shown is rendered disabled.
        Assert.Contains("Button #FriendsPanel_DisplayFollowers \"Followers\" [disabled]", shows[1]);
        Assert.Contains("Button #UserCard_OpenProfile_u-bob", shows[1]);
        // The search replaces the friends by the users whose name matches.
        Assert.DoesNotContain("u-bob", shows[2]);
        Assert.Contains("Label #Username \"carol\"", shows[2]);
        Assert.Contains("Label \"No results from search\"", shows[3]);
        Assert.DoesNotContain("UserCard_OpenProfile", shows[3]);
    }

    [Fact]
    public void WhileTheBackendIsDownTheLeaderboardDropsItsLoaderAndTheFriendsListsFetchAgainOnceItIsBack()
    {
        // Not in a using block because the test disposes it halfway through to take the backend
        // down; the port is kept so a second Backend can answer at the same URL.
        var backend = new Backend();
        int port = new System.Uri(backend.Url).Port;
        var output = new System.Text.StringBuilder();
        // Start returns the running process and fills the StringBuilder with its output while it
        // runs, so the test can keep writing commands to standard input.
        using var process = ProgramSession.Start(backend.Url, ProgramSession.NewDataFolder(), "", output, MenuTests.LoggedIn("alice", "alice-pass1", "wait 1"));
        // Polls up to 600 times at 100 ms, about a minute, for the echo of the last login command;
        // the extra 1.5 s lets that wait finish before the backend stops.
        for (int i = 0; i < 600 && !output.ToString().Contains("> wait 1\n"); i++) Thread.Sleep(100);
        Thread.Sleep(1500);
        backend.Dispose();
        // These commands run while nothing listens on the port: the leaderboard refresh and a
        // friends search must fail without throwing or leaving a loader.
        foreach (var command in new[] { "click NavPanel_Leaderboard", "click NavBar_Refresh", "wait 2", "show", "type SearchBar car", "blur SearchBar", "wait 2" })
            process.StandardInput.WriteLine(command);
        // Stops at the first "wait 2" echo, the one after the refresh, then sleeps 3 s so the
        // failed search and its own wait finish before the backend returns.
        for (int i = 0; i < 600 && !output.ToString().Contains("> wait 2\n"); i++) Thread.Sleep(100);
        Thread.Sleep(3000);
        // A second Backend on the saved port takes over the same URL; its own log is read below,
        // so the followers request must be sent after it started.
        using var again = new Backend(null, port);
        foreach (var command in new[] { "click FriendsPanel_DisplayFollowers", "wait 1", "type SearchBar carol", "blur SearchBar", "until UserCard_OpenProfile_u-carol", "show" })
            process.StandardInput.WriteLine(command);
        string done = ProgramSession.Finish(process, output);

        Assert.DoesNotContain("[Exception]", done);
        Assert.Contains("Cannot connect to destination host", done);
        Assert.DoesNotContain("LoadingOverlay", MenuTests.Doc(MenuTests.Shows(done)[0], "LeaderboardPanel"));
        // Split('?')[0] drops the query string, so the match ignores any paging parameters.
        Assert.Contains("GET /users/u-alice/followers", JObject.Parse(again.Get("debug/state"))["log"].Select(l => (string)l).Select(l => l.Split('?')[0]));
        Assert.Contains("Button #UserCard_OpenProfile_u-carol", MenuTests.Doc(MenuTests.Shows(done)[1], "FriendsListUI"));
    }

    [Fact]
    public void TheLeaderboardOrdersUsersByXpAndACardOpensThatUsersPage()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), MenuTests.LoggedIn("alice", "alice-pass1",
            "click NavPanel_Leaderboard", "until Leaderboard_UserLink_u-dave", "show", "click Leaderboard_UserLink_u-carol", "until See all of carol's creations", "show"));

        string[] shows = MenuTests.Shows(output);
        string board = MenuTests.Doc(shows[0], "LeaderboardPanel");
        string[] order = { "u-alice", "u-bob", "u-carol", "u-dave" };
        // The ids' positions in the dump, taken in the expected ranking, must already be in
        // ascending order, so the rows run alice, bob, carol, dave from top to bottom.
        Assert.True(order.Select(id => board.IndexOf("Leaderboard_UserLink_" + id)).SequenceEqual(order.Select(id => board.IndexOf("Leaderboard_UserLink_" + id)).OrderBy(i => i)));
        // Matches one whole row; the newlines and indentation must equal the dump exactly, tying
        // place 1 to alice with her join date and 1200 XP.
        Assert.Contains("Label #Place \"1\"\n              VisualElement #ProfileIconImage\n              Label #Username \"alice\"\n              Label #UserSince \"Member since January 2024\"\n              Label #UserExperience \"1200 XP\"", board);
        Assert.Contains("Label #Place \"4\"", board);
        Assert.Contains("Label #Username \"carol\"", MenuTests.Doc(shows[1], "UserPanel"));
    }

    [Fact]
    public void AFailedUserPageFetchShowsTheErrorToast()
    {
        using var backend = new Backend();
        // Bob leaves while alice's friends list still shows him.
        var run = Task.Run(() => ProgramSession.Run(backend, ProgramSession.NewDataFolder(), MenuTests.LoggedIn("alice", "alice-pass1",
            "until UserCard_OpenProfile_u-bob", "wait 2", "click UserCard_OpenProfile_u-bob", "wait 1", "show")));
        // Polls every 50 ms until some token in the backend maps to u-alice, meaning her login
        // went through, before bob's account is removed.
        while (!JObject.Parse(backend.Get("debug/state"))["tokens"].Children<JProperty>().Any(t => (string)t.Value == "u-alice"))
        {
            Thread.Sleep(50);
        }
        using var http = new HttpClient();
        // Logs in as bob with a form post and sends the returned auth.authToken as a bearer token
        // on the profile delete.
        var login = http.PostAsync(backend.Url + "users/login", new FormUrlEncodedContent(new[] {
            new System.Collections.Generic.KeyValuePair<string, string>("username", "bob"), new System.Collections.Generic.KeyValuePair<string, string>("password", "bob-pass2") })).Result;
        var delete = new HttpRequestMessage(HttpMethod.Delete, backend.Url + "users/profile/delete");
        delete.Headers.Add("Authorization", "Bearer " + (string)JObject.Parse(login.Content.ReadAsStringAsync().Result)["auth"]["authToken"]);
        Assert.True(http.SendAsync(delete).Result.IsSuccessStatusCode);
        // Blocks until the session ends and returns its whole transcript.
        string output = run.Result;

        string shown = MenuTests.Shows(output)[0];
        // The toast shows the HTTP status line, and the user page must not show bob's name after
        // the failed fetch.
        Assert.Contains("Label #ToasterMessage \"HTTP/1.1 404 Not Found\"", shown);
        Assert.DoesNotContain("Label #Username \"bob\"", MenuTests.Doc(shown, "UserPanel"));
    }
}
