/*
 * Tests account creation, account recovery and the one-time password modal against a local backend
 * process, reading results from the program's printout and the backend's users, request log and
 * outbox. Most tests build a script with Signup and inspect parts of the output cut at a command's
 * echo with After. RunThen handles the case where later commands depend on data the backend
 * creates mid-run, such as an emailed code.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

public class SignupTests
{
    /// <summary>
    /// Every signup script starts by waiting for the login screen and moving to the account
    /// creation form.
    /// </summary>
    static readonly string[] SignupScreen = { "until LoginButton", "click CreateAccountButton" };

    /// <summary>
    /// The last argument is the submitting command, so a test can submit by button click or by
    /// Return in a field.
    /// </summary>
    static string[] Signup(string user, string password, string confirm, string email, string submit)
    {
        return SignupScreen.Concat(new[] { "type UsernameEntry " + user, "type PasswordEntry " + password,
            "type PasswordConfirm " + confirm, "type EmailEntry " + email, submit }).ToArray();
    }

    static string After(string output, string command)
    {
        // Cuts the output at the last echo of the command, so a repeated command like show picks
        // its final printout.
        return output.Substring(output.LastIndexOf("> " + command));
    }

    // As ProgramSession.Run, but once the program has printed `marker`, the commands that `then` makes
    // from what the backend holds at that time follow (e.g. a code the backend has just sent).
    static string RunThen(Backend backend, string[] commands, string marker, Func<string[]> then)
    {
        var output = new StringBuilder();
        using var process = ProgramSession.Start(backend.Url, ProgramSession.NewDataFolder(), "", output, commands);
        // Polls at most 600 times every 100 ms, so about 60 seconds; if the marker never comes, it
        // carries on and sends the then commands anyway.
        for (int i = 0; i < 600 && !output.ToString().Contains(marker); i++) Thread.Sleep(100);
        // then is invoked only here, after the marker, so any backend state it reads is already
        // current.
        foreach (var command in then()) process.StandardInput.WriteLine(command);
        return ProgramSession.Finish(process, output);
    }

    [Fact]
    public void CreateAccountRegistersReturnsToLoginAndTheNewUserCanLogIn()
    {
        using var backend = new Backend();
        // The email's underscore, hyphen and plus sign must be accepted and stored unchanged.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(),
            Signup("erin", "erin-pass5", "erin-pass5", "erin_e-s+1@my-example.org", "click SubmitNewAccount").Concat(new[] {
            "until ToasterMessage", "show", "type UsernameEntry erin", "type PasswordEntry erin-pass5", "click LoginButton",
            "until ToSModal_Agree", "click ToSModal_SignToggle", "click ToSModal_Agree", "until DropMenu", "show" }).ToArray());

        string back = After(output, "until ToasterMessage");
        Assert.Contains("Label #ToasterMessage \"Registration Successful!\"", back);
        Assert.Contains("Button #LoginButton", back);
        Assert.DoesNotContain("UIDocument #SignupUI", back);
        Assert.Contains("Foldout #DropMenu \"erin\"", After(output, "show"));
        // Single also checks that registering made exactly one user named erin.
        JToken erin = JObject.Parse(backend.Get("debug/state"))["users"].Single(u => (string)u["username"] == "erin");
        Assert.Equal("erin_e-s+1@my-example.org", (string)erin["email"]);
    }

    [Fact]
    public void WithoutEmailTheConsentModalAsksAndOnlyIAgreeRegisters()
    {
        using var backend = new Backend();
        // The email is typed as "" and the field later shows as empty, so no email is given.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(),
            Signup("fred", "fred-pass6", "fred-pass6", "\"\"", "click SubmitNewAccount").Concat(new[] {
            "until ConsentModal_Cancel", "show", "click ConsentModal_Cancel", "wait 0.5", "show" }).ToArray());

        Assert.Contains("Label #Header \"NO EMAIL\"", output);
        Assert.Contains("Button #ConsentModal_Confirm \"I Agree\"", output);
        string cancelled = After(output, "show");
        Assert.Contains("TextField #EmailEntry = \"\"\n        Label #DynamicErrorText \"Please enter a valid email\"", cancelled);
        Assert.DoesNotContain("UIDocument #ConsentModal", cancelled);
        // The raw state text is searched, so a signup request anywhere in it would fail the test.
        Assert.DoesNotContain("users/signup", backend.Get("debug/state"));

        // The same backend is reused with a new data folder, so fred still does not exist and this
        // time the confirm button registers him.
        output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(),
            Signup("fred", "fred-pass6", "fred-pass6", "\"\"", "click SubmitNewAccount").Concat(new[] {
            "until ConsentModal_Confirm", "click ConsentModal_Confirm", "until ToasterMessage", "show" }).ToArray());
        Assert.Contains("Label #ToasterMessage \"Registration Successful!\"", output);
        Assert.Contains(JObject.Parse(backend.Get("debug/state"))["users"], u => (string)u["username"] == "fred" && (string)u["email"] == "");
    }

    [Fact]
    public void FormErrorsSendNothingAndATakenUsernameShowsTheBackendsError()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(),
            Signup("gina", "gina-pass7", "gina-other", "gina@example.org", "click SubmitNewAccount").Concat(new[] {
            "wait 0.5", "show", "type PasswordConfirm gina-pass7", "type EmailEntry not-an-email", "key EmailEntry Return", "wait 0.5", "show" }).ToArray());

        // Ten asterisks match the ten characters of "gina-other", the mismatched confirmation.
        Assert.Contains("TextField #PasswordConfirm = \"**********\"\n        Label #DynamicErrorText \"Passwords Must Match.\"", output);
        Assert.Contains("Label #DynamicErrorText \"Please enter a valid email\"", After(output, "show"));
        Assert.DoesNotContain("users/signup", backend.Get("debug/state"));

        // Bob is expected to exist already, and submitting with Return in PasswordConfirm must
        // still send the signup.
        output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(),
            Signup("Bob", "x-pass", "x-pass", "bob2@example.org", "key PasswordConfirm Return").Concat(new[] {
            "until ToasterMessage", "show", "click ReturnToLogin", "show" }).ToArray());
        string taken = After(output, "until ToasterMessage");
        Assert.Contains("Label #ToasterMessage \"Username already taken.\"", taken);
        // Only the text before the return click is checked, showing the form stays open after the
        // error.
        Assert.Contains("UIDocument #SignupUI", taken.Substring(0, taken.IndexOf("> click ReturnToLogin")));
        Assert.Contains("Button #LoginButton", After(output, "show"));
        Assert.DoesNotContain("UIDocument #SignupUI", After(output, "show"));
    }

    [Fact]
    public void RecoverySendsResetAndUsernameForAValidEmailOnlyAndReturnsToLogin()
    {
        using var backend = new Backend();
        // "alice@" is refused before any request, then the valid address sends a reset; the
        // recovery screen is reopened for the username request and again for ReturnToLogin.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(),
            "until LoginButton", "click ForgotPasswordButton", "type EmailEntry alice@", "click RecoverPassword", "show",
            "type EmailEntry alice@example.com", "click RecoverPassword", "until sent 5", "show",
            "click ForgotPasswordButton", "type EmailEntry alice@example.com", "click RecoverUser", "until \"associated user\"", "click ForgotPasswordButton", "click ReturnToLogin", "wait 0.5", "show");

        Assert.Contains("TextField #EmailEntry = \"alice@\"\n      Label #DynamicErrorText \"Please enter a valid email\"", output);
        string reset = After(output, "until sent 5");
        Assert.Contains("Label #ToasterMessage \"An email containing a temporary password has been sent to alice@example.com\"", reset);
        Assert.Contains("Button #LoginButton", reset);
        Assert.Contains("Button #LoginButton", After(output, "show"));
        Assert.DoesNotContain("UIDocument #Recovery", After(output, "show"));
        JObject state = JObject.Parse(backend.Get("debug/state"));
        // The outbox holds one message per request, in the order sent, both addressed for alice.
        Assert.Equal(new[] { "Password reset", "Username recovery" }, state["outbox"].Select(m => (string)m["subject"]));
        Assert.All(state["outbox"], m => Assert.Equal("alice", (string)m["user"]));
        // One resetPassword post confirms the invalid address sent nothing.
        Assert.Single(state["log"], l => (string)l == "POST /users/resetPassword");
    }

    [Fact]
    public void OneTimePasswordModalSendsACodeRefusesAWrongOneAndClosesOnTheRightOne()
    {
        using var backend = new Backend();
        // The script stops at the printed OTP modal; the code is not known until the backend has
        // sent it.
        string output = RunThen(backend, new[] { "until LoginButton", "type UsernameEntry carol", "type PasswordEntry carol-pass3", "click LoginButton",
            "until ToSModal_Agree", "click ToSModal_SignToggle", "click ToSModal_Agree", "until DropMenu", "call OTPModal Configure",
            "until \"A one-time password\"", "show" }, "UIDocument #OTPModal",
            () => new[] { "type OTPEntry 000000", "click ConsentModal_Confirm", "until Invalid", "show",
                "type OTPEntry " + (string)JObject.Parse(backend.Get("debug/state"))["outbox"].Last["otp"], "click ConsentModal_Confirm", "until verified", "show" });

        Assert.Contains("Label #ToasterMessage \"A one-time password was sent to carol@example.com.\"", output);
        string wrong = After(output, "until Invalid");
        Assert.Contains("Label #ToasterMessage \"Invalid one-time password.\"", wrong);
        // The text between the Invalid wait and the next type command must still show the modal,
        // so a wrong code leaves it open.
        Assert.Contains("UIDocument #OTPModal", wrong.Substring(0, wrong.IndexOf("> type")));
        string right = After(output, "until verified");
        Assert.Contains("Label #ToasterMessage \"One-time password verified.\"", right);
        Assert.DoesNotContain("UIDocument #OTPModal", right);
    }
}
