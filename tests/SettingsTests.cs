/*
 * Tests the program's settings screen and its startup version check, each against its own local
 * backend process. Settings tests log in through Login, act on the settings modal and compare the
 * last show printout, the PlayerPrefs.json the program writes to its data folder and the analytics
 * the backend recorded. Version tests vary the backend instead: one started from a seed copy with
 * a higher required version, and one already disposed so nothing answers.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class SettingsTests
{
    /// <summary>
    /// firstTime adds the terms of use steps; a second run on the same data folder must pass false
    /// because the agreement was already made there.
    /// </summary>
    static string[] Login(bool firstTime, params string[] then)
    {
        var login = new[] { "until LoginButton", "type UsernameEntry alice", "type PasswordEntry alice-pass1", "click LoginButton" };
        var tos = firstTime ? new[] { "until ToSModal_Agree", "click ToSModal_SignToggle", "click ToSModal_Agree" } : new string[0];
        return login.Concat(tos).Concat(new[] { "until NavPanel_Settings" }).Concat(then).ToArray();
    }

    static string LastShow(string output)
    {
        // Starts at the last echoed show command, so earlier printouts cannot satisfy an
        // assertion; with no show in the output, LastIndexOf gives -1 and Substring throws.
        return output.Substring(output.LastIndexOf("> show"));
    }

    // The backend stand-in started from a copy of its seed that asks for a newer app than this one (1.0.0).
    static string RunAgainstNewerAppVersion(params string[] commands)
    {
        string seed = Path.Combine(ProgramSession.NewDataFolder(), "seed.json");
        // Replace only matches that exact text, so the copy asks for 2.0.0 only if the seed file
        // contains it as written.
        File.WriteAllText(seed, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")).Replace("\"appVersion\": \"0.1.0\"", "\"appVersion\": \"2.0.0\""));
        using var backend = new Backend(seed);
        return ProgramSession.Run(backend, ProgramSession.NewDataFolder(), commands);
    }

    [Fact]
    public void SettingsAreKeptAcrossARestart()
    {
        using var backend = new Backend();
        string data = ProgramSession.NewDataFolder();
        // The walk speed is typed as 25 and the flight speed as a non-number, and the assertions
        // expect them to end at 20 and 1.
        string first = ProgramSession.Run(backend, data, Login(true, "click NavPanel_Settings", "until SettingsModal_ResetAll",
            "click Increment", "click Increment", "type WalkSpeed 25", "blur WalkSpeed", "type FlightSpeed fast", "blur FlightSpeed",
            "select SettingsModal_QualityLevelSelection Low", "click SettingsModal_MotionBlurToggle", "show"));
        // The second run opens settings from the user menu rather than the nav panel, so both ways
        // of opening are exercised.
        string second = ProgramSession.Run(backend, data, Login(false, "hover DropMenu", "click UserDrop_SettingsButton",
            "until SettingsModal_ResetAll", "wait 0.5", "show"));

        Assert.DoesNotContain("[Exception]", first + second);
        // Both runs must show the same values, so they must be kept in the data folder rather than
        // reset on restart.
        foreach (string shown in new[] { LastShow(first), LastShow(second) })
        {
            Assert.Contains("DropdownField #SettingsModal_QualityLevelSelection \"Quality\" = Low", shown);
            Assert.Contains("Toggle #SettingsModal_MotionBlurToggle \"Motion blur\" = False", shown);
            Assert.Contains("Slider #SliderBar = 0.6\n        Button #Increment \"+\"\n        TextField #SliderValue = \"0.6\"", shown);
            Assert.Contains("Label #SliderLabel \"Walk speed\"\n        Button #Decrement \"-\"\n        Slider #SliderBar = 20\n", shown);
            Assert.Contains("Label #SliderLabel \"Flight speed\"\n        Button #Decrement \"-\"\n        Slider #SliderBar = 1\n", shown);
        }
        JObject prefs = JObject.Parse(File.ReadAllText(Path.Combine(data, "PlayerPrefs.json")));
        Assert.Equal(20f, (float)prefs["floats"]["walkSpeed"]);
        Assert.Equal(0, (int)prefs["ints"]["MotionBlur"]);
        // Two SettingsOpened events are expected, one for each run that opened the modal.
        Assert.Equal(2, JObject.Parse(backend.Get("debug/state"))["analytics"].Count(e => e.ToString().Contains("SettingsOpened")));
    }

    [Fact]
    public void ACurrentAppClosesTheVersionCheck()
    {
        using var backend = new Backend();
        // The one-second wait gives the version check time to finish and close its modal before
        // the login screen is printed.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), "until LoginButton", "wait 1", "show");

        Assert.DoesNotContain("[Exception]", output);
        Assert.DoesNotContain("UIDocument #VersionModal", LastShow(output));
        Assert.Contains("Button #LoginButton", LastShow(output));
    }

    [Fact]
    public void AnOlderAppShowsTheUpdateMessageAndItsDownloadLink()
    {
        string output = RunAgainstNewerAppVersion("until BadVersion", "wait 0.5", "show", "click VersionModal_DownloadLink",
            "wait 0.5", "click VersionModal_CloseApplication", "show");

        Assert.DoesNotContain("[Exception]", output);
        Assert.Contains("Label #NoConnect \"A newer version of the app is required.\"", output);
        Assert.Contains("Label #BadVersion \"Minimum app version is 2.0.0.", output);
        Assert.Matches("OpenURL: http://localhost:[0-9]+/install/windows\n", output);
        // No show is echoed after the close click, so the program stops taking commands there,
        // while Finish still expects exit code 0.
        Assert.DoesNotContain("> show", output.Substring(output.IndexOf("> click VersionModal_CloseApplication")));
    }

    [Fact]
    public void ABackendThatDoesNotAnswerShowsTheNoConnectionMessage()
    {
        // Starting and then disposing a backend yields a URL on a port where nothing answers
        // anymore.
        var backend = new Backend();
        backend.Dispose();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), "until BadVersion", "show");

        Assert.DoesNotContain("[Exception]", output);
        Assert.Contains("Label #BadVersion \"Could not connect to the server. Please check your connection and try again.\"", output);
        Assert.DoesNotContain("Label #NoConnect", output);
        Assert.Contains("Button #VersionModal_DownloadLink", output);
    }

    [Fact]
    public void ResetAllRestoresTheDefaultsAndClearCacheAsksThenDeletesTheDownloads()
    {
        using var backend = new Backend();
        string data = ProgramSession.NewDataFolder();
        string output = ProgramSession.Run(backend, data, Login(true, "click NavPanel_Settings", "until SettingsModal_ResetAll",
            "type WalkSpeed 9", "blur WalkSpeed", "click SettingsModal_ResetAll", "wait 0.5", "click SettingsModal_ResetAll", "wait 0.5", "show",
            "click SettingsModal_ClearCache", "until ConfirmModal_Confirm", "show", "click ConfirmModal_Confirm", "wait 0.5"));

        Assert.DoesNotContain("[Exception]", output);
        // The typed walk speed of 9 appears in the log before the reset.
        Assert.Contains("[Log] 9", output);
        Assert.Contains("Label #SliderLabel \"Walk speed\"\n        Button #Decrement \"-\"\n        Slider #SliderBar = 5\n", output);
        Assert.Contains("Label #Header \"Are you sure you want to delete your Asset Cache?\"", LastShow(output));
        Assert.Contains("Asset URL Obtained", output);
        // Opening, then each reset once.
        Assert.Equal(3, JObject.Parse(backend.Get("debug/state"))["analytics"].Count(e => e.ToString().Contains("SettingsOpened")));
        // After the cache is cleared, only the preferences file is left in the data folder.
        Assert.Equal(new[] { "PlayerPrefs.json" }, Directory.GetFileSystemEntries(data).Select(Path.GetFileName));
    }
}
