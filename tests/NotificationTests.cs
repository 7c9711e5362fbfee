/*
 * End-to-end tests run the program through ProgramSession.Run with scripted commands against a
 * Backend and a new data folder. They check the printed UI tree and the backend's debug/state JSON
 * of requests, analytics and stored records. The tests cover user notifications shown as toasts
 * and marked read, important general notifications in a paging modal and the alerts dropdown, and
 * the consent modal shown when signing up without an email. After cuts the output at a command's
 * echo so each check sees only what followed that command.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class NotificationTests
{
    // Logs a user in on a new data folder (agreeing to the terms), then the given commands.
    static string After(string output, string command) => output.Substring(output.IndexOf("> " + command + "\n"));

    [Fact]
    public void UnreadUserNotificationsArriveAsToastsOneAfterAnotherAndAreMarkedRead()
    {
        using var backend = new Backend();
        // ProgramSession.Login supplies the login commands; the rest wait for the first toast,
        // close it and wait for the second.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("alice", "alice-pass1", "until DropMenu",
            "until bob started following you 75", "show", "click CloseButton", "until Alice's Garden was featured 2", "show"));

        Assert.DoesNotContain("[Exception]", output);
        // After returns the output from the first echo of the given command to the end, so later
        // output is included unless it is cut off.
        string first = After(output, "until bob started following you 75");
        Assert.Contains("VisualElement #ToasterBackground .Toaster-message\n        VisualElement #ToasterIcon\n        Label #ToasterType \"Message\"\n"
            + "        Label #ToasterMessage \"bob started following you\"\n        Button #ToasterLink \"Open\"\n        Button #CloseButton .Toaster-message \"Close\"", first);
        // Up to the close click the second toast has not appeared, so the toasts come one at a
        // time.
        Assert.DoesNotContain("ToasterMessage \"Your creation", first.Substring(0, first.IndexOf("> click CloseButton")));
        Assert.Contains("Label #ToasterType \"Success\"\n        Label #ToasterMessage \"Your creation Alice's Garden was featured\"\n        Button #ToasterLink \"Open\"",
            After(output, "click CloseButton"));
        JObject state = JObject.Parse(backend.Get("debug/state"));
        // Marking the notifications read took a single request.
        Assert.Equal(new[] { "PUT /users/notifications/isRead" }, state["log"].Values<string>().Where(l => l.Contains("isRead")).ToArray());
        var read = state["userNotifications"].ToDictionary(n => (string)n["id"], n => (bool)n["isRead"]);
        // Entries un-1 and un-2 are stored as read.
        Assert.True(read["un-1"] && read["un-2"]);
        Assert.False(read["un-4"]); // bob's stays unread
    }

    [Fact]
    public void ImportantNotificationOpensItselfAndTheDropdownListOpensEntriesInThePagingModal()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("alice", "alice-pass1", "until DropMenu",
            "until XPModal_Close", "show", "click XPModal_Close", "until NotificationModal_Close", "show", "click NotificationModal_ImageLink",
            "click NotificationModal_Close", "hover AlertsIcon", "show", "click Notification_gn-maint", "wait 0.3", "show",
            "click NotificationModal_Previous", "wait 0.3", "show"));

        Assert.DoesNotContain("[Exception]", output);
        // While the XP modal is open, the notification modal is not yet shown.
        Assert.DoesNotContain("UIDocument #NotificationModal", After(output, "until XPModal_Close").Substring(0, After(output, "until XPModal_Close").IndexOf("> click XPModal_Close")));
        // The alerts badge reads 2 before any notification is opened.
        Assert.Contains("Label #NewAlertsMiniLabel \"2\"", After(output, "until XPModal_Close"));
        // The first page shows a Next button and no Previous button.
        string season = "Label #Title \"Season 2 has started\"\n    Button #NotificationModal_ImageLink\n      VisualElement #Image\n    ScrollView #NotificationScroll\n"
            + "      GroupBox #TextArea\n        Label #Content \"New collectibles and a new leaderboard are live.\"\n    VisualElement #NextNotif\n      Button #NotificationModal_Next \"Next\"\n"
            + "    Button #NotificationModal_Close .modalCloser \"Close\"";
        Assert.Contains(season, After(output, "until NotificationModal_Close"));
        // Clicking the image link opens the notification's address, which the output records as an
        // OpenURL line and analytics as an ExternalPageView event.
        Assert.Contains("OpenURL: https://example.com/season-2", output);
        string list = After(output, "hover AlertsIcon");
        // Opening the season notification brought the badge down to 1.
        Assert.Contains("Label #NewAlertsMiniLabel \"1\"", list);
        Assert.Contains("Button #Notification_gn-season .PrimaryCTABorder\n            Label #CondensedNotif \"Season 2 has started\"", list);
        Assert.Contains("Button #Notification_gn-maint .PrimaryCTABorder\n            Label #CondensedNotif \"Maintenance\"", list);
        string maint = After(output, "click Notification_gn-maint");
        // The maintenance page's image button is disabled, and it shows Previous instead of Next.
        Assert.Contains("Label #Title \"Maintenance\"\n    Button #NotificationModal_ImageLink [disabled]", maint);
        Assert.Contains("Label #Content \"Short maintenance on Sunday.\"\n    VisualElement #PrevNotif\n      Button #NotificationModal_Previous \"Previous\"\n    Button #NotificationModal_Close", maint);
        // With both opened, the badge is no longer printed.
        Assert.DoesNotContain("NewAlertsMiniLabel", maint.Substring(0, maint.IndexOf("> click NotificationModal_Previous")));
        // Previous goes back to the season page.
        Assert.Contains(season, After(output, "click NotificationModal_Previous"));
        JObject state = JObject.Parse(backend.Get("debug/state"));
        Assert.Contains(state["analytics"], a => (string)a["Item2"][0]["name"] == "ExternalPageView"
            && a["Item2"][0]["params"].ToString().Contains("https://example.com/season-2"));
    }

    [Fact]
    public void ConsentAsksWithItsTextsAndClickingOffOnlyClosesCancelRunsTheOtherAndConfirmTheAction()
    {
        using var backend = new Backend();
        // Submits the signup without an email three times: first clicking off the consent modal,
        // then pressing Cancel, then pressing Confirm.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(),
            "until LoginButton", "click CreateAccountButton", "until SubmitNewAccount", "type UsernameEntry newbie", "type PasswordEntry pw-12345",
            "type PasswordConfirm pw-12345", "click SubmitNewAccount", "until ConsentModal_Confirm", "show", "click ConsentModal_ClickOff", "wait 0.3", "show",
            "click SubmitNewAccount", "until ConsentModal_Cancel", "click ConsentModal_Cancel", "wait 0.5", "show",
            "click SubmitNewAccount", "until ConsentModal_Confirm", "click ConsentModal_Confirm", "until Registration Successful", "show");

        Assert.DoesNotContain("[Exception]", output);
        Assert.Contains("Label #Header \"NO EMAIL\"\n    Label #Description \"By creating an account without an email you will be unable to recover it", output);
        Assert.Contains("Button #ConsentModal_Confirm \"I Agree\"\n    Button #ConsentModal_Cancel \"Nevermind, I want to add an email\"", output);
        string clickedOff = After(output, "click ConsentModal_ClickOff");
        // Clicking off only closes the modal; no email error is set.
        Assert.DoesNotContain("UIDocument #ConsentModal", clickedOff.Substring(0, clickedOff.IndexOf("> click SubmitNewAccount")));
        Assert.DoesNotContain("Please enter a valid email", clickedOff.Substring(0, clickedOff.IndexOf("> click SubmitNewAccount")));
        string cancelled = After(output, "click ConsentModal_Cancel");
        // Cancel runs the other choice: the empty email entry gets its error.
        Assert.Contains("TextField #EmailEntry = \"\"\n        Label #DynamicErrorText \"Please enter a valid email\"", cancelled);
        Assert.DoesNotContain("UIDocument #ConsentModal", cancelled.Substring(0, cancelled.IndexOf("> click SubmitNewAccount")));
        Assert.Contains("Label #ToasterType \"Success\"\n        Label #ToasterMessage \"Registration Successful!\"", After(output, "click ConsentModal_Confirm"));
        Assert.DoesNotContain("UIDocument #ConsentModal", After(output, "click ConsentModal_Confirm"));
        JObject state = JObject.Parse(backend.Get("debug/state"));
        // Only Confirm sent the signup, and only once.
        Assert.Single(state["log"].Values<string>().Where(l => l == "POST /users/signup"));
        // The new account is stored on the backend.
        Assert.Contains(state["users"], u => (string)u["username"] == "newbie");
    }
}
