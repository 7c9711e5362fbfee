/*
 * Runs the program against a fresh Backend and data folder, waits for the login button, prints the
 * screen, types a username and prints again. The assertions check the login screen's labels,
 * fields and buttons, and that the typed name appears in the username entry.
 */
using Xunit;

public class StartTests
{
    [Fact]
    public void StartShowsTheLoginScreenAndTypingShowsInTheUsernameEntry()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(),
            "until LoginButton", "show", "type UsernameEntry alice", "show");

        Assert.DoesNotContain("[Exception]", output);
        Assert.Contains("Label #Environment \"Development\"", output);
        Assert.Contains("Label #Version", output);
        Assert.Contains("TextField #PasswordEntry", output);
        Assert.Contains("Toggle #Login_RememberToggle \"Remember me\"", output);
        Assert.Contains("Button #LoginButton \"Login\"", output);
        Assert.Contains("Button #CreateAccountButton \"Create account\"", output);
        Assert.Contains("Button #ForgotPasswordButton \"Forgot password\"", output);
        Assert.Contains("TextField #UsernameEntry = \"alice\"", output);
    }
}
