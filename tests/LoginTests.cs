/*
 * End-to-end tests run the program with ProgramSession.Run. Each run gets scripted commands, a
 * Backend and a data folder, and the tests check the printed UI tree and the backend's debug/state
 * JSON. They cover the terms prompt, the home page and logout, field validation and a rejected
 * password, and the Remember me toggle across logouts and restarts. Runs that reuse one backend
 * and data folder see what earlier runs left behind.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class LoginTests
{
    /// <summary>
    /// Waits for the login button and types both credentials but does not submit, so callers add
    /// either a LoginButton click or a Return key in the password entry.
    /// </summary>
    static string[] Login(string user, string password, params string[] then)
    {
        return new[] { "until LoginButton", "type UsernameEntry " + user, "type PasswordEntry " + password }.Concat(then).ToArray();
    }

    /// <summary>
    /// Prints the terms modal before the sign toggle is ticked, which is where the disabled Agree
    /// button is captured.
    /// </summary>
    static readonly string[] AgreeToTerms = { "until ToSModal_Agree", "show", "click ToSModal_SignToggle", "click ToSModal_Agree" };

    [Fact]
    public void LoginShowsTermsThenHomeWithNameXpAndDownloadsAndLogoutReturnsToLogin()
    {
        using var backend = new Backend();
        string data = ProgramSession.NewDataFolder();
        string output = ProgramSession.Run(backend, data, Login("alice", "alice-pass1",
            new[] { "click LoginButton" }.Concat(AgreeToTerms).Concat(new[] {
            "until DropMenu", "show", "hover DropMenu", "click UserDrop_LogoutButton", "until LoginSplash", "show", "click ForgotPasswordButton", "wait 0.5" }).ToArray()));

        JObject state = JObject.Parse(backend.Get("debug/state"));
        Assert.Contains("WebView #ToSWebView \"<head><meta charset=\"UTF-8\"></head>" + (string)state["tos"] + "\"", output);
        Assert.Contains("Button #ToSModal_Agree \"Agree\" [disabled]", output);
        // Slices the output from the wait for the home page up to the hover, so these checks see
        // only the show taken after login and not the one after logout.
        string home = output.Substring(output.IndexOf("> until DropMenu"), output.IndexOf("> hover DropMenu") - output.IndexOf("> until DropMenu"));
        Assert.Contains("Foldout #DropMenu \"alice\"", home);
        Assert.Contains("UIDocument #XPModal", home);
        Assert.Contains("UIDocument #HomePanel", home);
        Assert.DoesNotContain("UIDocument #LoginUI", home);
        // A request under /files/bundles/ in the backend's log shows the downloads were made.
        Assert.Contains(state["log"], l => ((string)l).StartsWith("GET /files/bundles/"));
        // The last show is the one taken after logout.
        string after = output.Substring(output.LastIndexOf("> show"));
        Assert.Contains("UIDocument #LoginSplash", after);
        Assert.Contains("Button #LoginButton", after);
        Assert.DoesNotContain("DropMenu", after);
        // Takes the last analytics event for the forgot-password click; its empty uid shows that
        // events sent after logout carry no user.
        JToken next = state["analytics"].Select(a => a["Item2"][0]).Last(e => (string)e["params"]["button"] == "ForgotPasswordButton");
        Assert.Equal("", (string)next["params"]["uid"]);

        // The same user again, with Return in the password entry: the terms are not asked again.
        output = ProgramSession.Run(backend, data, Login("alice", "alice-pass1", "key PasswordEntry Return", "until DropMenu", "show"));
        Assert.Contains("Foldout #DropMenu \"alice\"", output);
        Assert.DoesNotContain("ToSModal_Agree", output);
    }

    [Fact]
    public void EmptyFieldIsRequiredAndSendsNothingAndWrongPasswordShowsTheBackendsError()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(),
            "until LoginButton", "type UsernameEntry bob", "click LoginButton", "wait 0.5", "show");

        // The newline and indent tie each error label to the entry printed just above it: the
        // empty password gets the message, and the filled username gets an error label with no
        // text.
        Assert.Contains("TextField #PasswordEntry = \"\"\n        Label #DynamicErrorText \"This field is required.\"", output);
        Assert.Contains("TextField #UsernameEntry = \"bob\"\n        Label #DynamicErrorText\n", output);
        Assert.DoesNotContain("ToSModal_Agree", output);
        string log = backend.Get("debug/state");
        // Validation stopped the submit before any login or terms request reached the backend.
        Assert.DoesNotContain("/users/login", log);
        Assert.DoesNotContain("/preferences/tos", log);

        output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), Login("bob", "wrong-pass",
            new[] { "click LoginButton" }.Concat(AgreeToTerms).Concat(new[] { "until ToasterMessage", "show" }).ToArray()));
        // Only the last show, taken once the toast appears, is checked.
        string shown = output.Substring(output.LastIndexOf("> show"));
        Assert.Contains("Label #ToasterType \"Error\"", shown);
        Assert.Contains("Label #ToasterMessage \"Incorrect password.\"", shown);
        Assert.Contains("Button #LoginButton", shown);
        Assert.DoesNotContain("HomePanel", shown);
        JObject state = JObject.Parse(backend.Get("debug/state"));
        Assert.Contains(state["analytics"], a => (string)a["Item2"][0]["name"] == "LoginFailure");
        // No token was stored for the failed login.
        Assert.Empty(state["tokens"]);
    }

    [Fact]
    public void RememberMeFillsTheEntriesAfterLogoutAndRestartAndUntickedLeavesThemEmpty()
    {
        using var backend = new Backend();
        string data = ProgramSession.NewDataFolder();
        string[] logout = { "hover DropMenu", "click UserDrop_LogoutButton", "until LoginSplash", "show" };
        string output = ProgramSession.Run(backend, data, Login("carol", "carol-pass3", new[] { "click Login_RememberToggle", "click LoginButton" }
            .Concat(AgreeToTerms).Concat(new[] { "until DropMenu" }).Concat(logout).Concat(new[] { "key PasswordEntry Return", "until DropMenu" }).ToArray()));
        // This show followed the logout, before Return logged in again with the remembered
        // entries.
        string loggedOut = output.Substring(output.LastIndexOf("> show"));
        Assert.Contains("TextField #UsernameEntry = \"carol\"", loggedOut);
        // Eleven asterisks, one per character of carol-pass3.
        Assert.Contains("TextField #PasswordEntry = \"***********\"", loggedOut);

        // On the same data folder the entries start filled; clicking the toggle unticks it before
        // login, so after logout they are empty.
        output = ProgramSession.Run(backend, data, new[] { "until LoginButton", "show", "click Login_RememberToggle", "click LoginButton", "until DropMenu" }.Concat(logout).ToArray());
        Assert.Contains("TextField #UsernameEntry = \"carol\"", output);
        Assert.Contains("TextField #PasswordEntry = \"***********\"", output);
        Assert.Contains("Toggle #Login_RememberToggle \"Remember me\" = True", output);
        loggedOut = output.Substring(output.LastIndexOf("> show"));
        Assert.Contains("TextField #UsernameEntry = \"\"", loggedOut);
        Assert.Contains("TextField #PasswordEntry = \"\"", loggedOut);

        // A third start with nothing remembered shows empty entries and the toggle off.
        output = ProgramSession.Run(backend, data, "until LoginButton", "show");
        Assert.Contains("TextField #UsernameEntry = \"\"", output);
        Assert.Contains("TextField #PasswordEntry = \"\"", output);
        Assert.Contains("Toggle #Login_RememberToggle \"Remember me\" = False", output);
    }
}
