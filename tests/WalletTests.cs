/*
 * Covers wallet management and code redemption by running login-first command scripts through
 * ProgramSession against a fresh Backend per test. Each test then checks the printed screens and
 * the backend's "debug/state" JSON, whose users, redeem codes, asset owners and request log show
 * what changed. Wallets are stored as "chain:address" strings, while screens and selections use
 * only the part after the colon. One test runs the program twice against the same backend with
 * different arguments, so the second run sees the first run's state.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

public class WalletTests
{
    /// <summary>
    /// Full stored forms of alice's two wallets, used to match backend state and, prefix included,
    /// the names of the remove buttons.
    /// </summary>
    const string Eth = "eth:0xA11CE00000000000000000000000000000000001";
    const string Sol = "sol:7xKXtg2CW87d97TXJSDpbD5jBkheTqA83TZRuJosgAsU";

    /// <summary>
    /// Returns the first user with the given name as a JObject so "wallets" and "preferredWallet"
    /// can be indexed; First throws when none matches.
    /// </summary>
    static JObject User(Backend backend, string name)
    {
        return (JObject)JObject.Parse(backend.Get("debug/state"))["users"].First(u => (string)u["username"] == name);
    }

    [Fact]
    public void WalletListShowsTheWalletsAndChoosingAnotherMakesItPreferred()
    {
        using var backend = new Backend();
        // The wallet is selected by its bare address, and the run waits for the confirmation toast
        // before refreshing.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("alice", "alice-pass1", "until NavPanel_ManageWallets",
            "click NavPanel_ManageWallets", "until WalletListing_Remove_" + Sol, "show",
            "select WalletSelect 7xKXtg2CW87d97TXJSDpbD5jBkheTqA83TZRuJosgAsU", "until \"Preferred wallet updated.\" 10",
            "click WalletManagementModal_Refresh", "wait 1", "show", "click WalletModal_Close", "click NavPanel_Redeem", "until RedeemModal_WalletSelection_Continue", "show"));

        Assert.DoesNotContain("[Exception]", output);
        Assert.Contains("DropdownField #WalletSelect \"Preferred wallet\" = 0xA11CE00000000000000000000000000000000001", output);
        Assert.Contains("Label #Blockchain \"eth\"", output);
        Assert.Contains("Label #WalletId \"7xKXtg2CW87d97TXJSDpbD5jBkheTqA83TZRuJosgAsU\"", output);
        Assert.Contains("Label #ToasterMessage \"Preferred wallet updated.\"", output);
        // Only output after the refresh click counts, so the eth value printed earlier cannot
        // satisfy the check that the dropdown now holds the sol address.
        string afterRefresh = output.Substring(output.IndexOf("> click WalletManagementModal_Refresh"));
        Assert.Contains("DropdownField #WalletSelect \"Preferred wallet\" = 7xKXtg2CW87d97TXJSDpbD5jBkheTqA83TZRuJosgAsU", afterRefresh);
        Assert.Equal(Sol, (string)User(backend, "alice")["preferredWallet"]);
        // The last dump is the redeem modal, whose wallet dropdown starts on the new preferred
        // wallet.
        Assert.Contains("DropdownField #WalletSelect \"Wallet\" = 7xKXtg2CW87d97TXJSDpbD5jBkheTqA83TZRuJosgAsU", output.Substring(output.LastIndexOf("> show")));
        Assert.Contains("WalletListOpened", backend.Get("debug/state"));
    }

    [Fact]
    public void AddWalletConnectsThroughTheBrowserAndListsTheNewWallet()
    {
        using var backend = new Backend();
        // The first run passes no extra arguments; dave has no preferred wallet and is offered no
        // add-wallet button.
        string development = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("dave", "dave-pass4", "until NavPanel_ManageWallets",
            "click NavPanel_ManageWallets", "until WalletManagementModal_Refresh", "show", "click WalletModal_Close", "click NavPanel_Redeem",
            "until RedeemModal_WalletSelection_Continue", "show"));
        Assert.DoesNotContain("WalletManagmentModal_AddWallet", development);
        Assert.Contains("DropdownField #WalletSelect \"Wallet\" = 0xDA7E000000000000000000000000000000000004", development); // no preferred wallet: the first

        // The second run uses the same backend with "--network Backup", where the add button
        // appears and starts a browser connection.
        string output = ProgramSession.Run(backend.Url, ProgramSession.NewDataFolder(), "--network Backup", ProgramSession.Login("dave", "dave-pass4", "until NavPanel_ManageWallets",
            "click NavPanel_ManageWallets", "until WalletManagmentModal_AddWallet", "click WalletManagmentModal_AddWallet",
            "until ConnectWalletModal_Close", "show", "until \"Wallets Updated Successfully!\" 10", "wait 1", "show"));

        Assert.DoesNotContain("[Exception]", output);
        // Connecting prints an OpenURL line pointing at the backend with a token query, while the
        // modal shows scan instructions.
        Assert.Contains("OpenURL: " + backend.Url + "?token=", output);
        Assert.Contains("Label #Instruction \"Scan the QR code", output);
        var wallets = User(backend, "dave")["wallets"].Select(w => (string)w).ToList();
        // dave ends with two wallets; the new second one is listed by the address after its colon,
        // and the connect modal is gone.
        Assert.Equal(2, wallets.Count);
        string last = output.Substring(output.LastIndexOf("> show"));
        Assert.Contains("Label #WalletId \"" + wallets[1].Split(':')[1] + "\"", last);
        Assert.DoesNotContain("UIDocument #ConnectWalletModal", last);
    }

    [Fact]
    public void RedeemToAWalletShowsTheSentCollectible()
    {
        using var backend = new Backend();
        // Continues with the default wallet selection, submits a code and waits for the
        // collectible name, then half a second more before the dump.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("alice", "alice-pass1", "until NavPanel_ManageWallets",
            "click NavPanel_Redeem", "until RedeemModal_WalletSelection_Continue", "click RedeemModal_WalletSelection_Continue",
            "type CodeEntry TROPHY-2024", "click RedeemModal_Submit", "until CollectibleName 10", "wait 0.5", "show"));

        Assert.DoesNotContain("[Exception]", output);
        Assert.Contains("Label #SubHeader \" - Sent\"", output);
        Assert.Contains("Label #CollectibleName \"Silver Trophy\"", output);
        JObject state = JObject.Parse(backend.Get("debug/state"));
        // The first redeem code records the eth address as its redeemer, alice becomes an owner of
        // the collectible, and its image was requested.
        Assert.Equal("0xA11CE00000000000000000000000000000000001", (string)state["redeemCodes"][0]["redeemedBy"]);
        Assert.Contains("u-alice", state["assets"].First(a => (string)a["id"] == "col-trophy")["owners"].Select(o => (string)o));
        Assert.Contains("GET /images/col-trophy.png", state["log"].Select(l => (string)l));
    }

    [Fact]
    public void RedeemByEmailRefusesMismatchedEmailsAndAnUnknownCode()
    {
        using var backend = new Backend();
        // The confirm entry first gets a different address to raise the mismatch error, then the
        // matching one; the unknown code is then submitted.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("bob", "bob-pass2", "until NavPanel_ManageWallets",
            "click NavPanel_Redeem", "until RedeemModal_MethodSelect_Email", "click RedeemModal_MethodSelect_Email",
            "type EmailEntry bob@example.com", "type EmailConfirmEntry bob@example.org", "show",
            "type EmailConfirmEntry bob@example.com", "click RedeemModal_EmailConnection_Continue",
            "type CodeEntry NOPE-1", "click RedeemModal_Submit", "until \"Invalid code.\" 10", "show"));

        Assert.DoesNotContain("[Exception]", output);
        Assert.Contains("Label #DynamicErrorText \"Emails do not match\"", output);
        Assert.Contains("Button #RedeemModal_EmailConnection_Continue \"Continue\" [disabled]", output);
        string last = output.Substring(output.LastIndexOf("> show"));
        Assert.Contains("Label #ToasterMessage \"Invalid code.\"", last);
        Assert.Contains("Label #SubHeader \" - Enter Code\"", last);
        JObject state = JObject.Parse(backend.Get("debug/state"));
        // redeemedBy stays JSON null, so the rejected attempt redeemed nothing.
        Assert.Equal(JTokenType.Null, state["redeemCodes"][0]["redeemedBy"].Type);
    }

    [Fact]
    public void RemovingAWalletAsksThenRemovesIt()
    {
        using var backend = new Backend();
        // Removing the sol wallet goes through a confirm modal naming its address; afterwards only
        // the eth wallet remains, on screen and on the backend.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("alice", "alice-pass1", "until NavPanel_ManageWallets",
            "click NavPanel_ManageWallets", "until WalletListing_Remove_" + Sol, "click WalletListing_Remove_" + Sol,
            "until ConfirmModal_Confirm", "show", "click ConfirmModal_Confirm", "until \"Removed wallet.\" 10", "show"));

        Assert.DoesNotContain("[Exception]", output);
        Assert.Contains("Label #Header \"Are you sure you want to delete this wallet?\"", output);
        Assert.Contains("Label #Description \"Wallet Address: 7xKXtg2CW87d97TXJSDpbD5jBkheTqA83TZRuJosgAsU\"", output);
        string last = output.Substring(output.LastIndexOf("> show"));
        Assert.DoesNotContain("WalletListing_Remove_" + Sol, last);
        Assert.Contains("WalletListing_Remove_" + Eth, last);
        Assert.Equal(new[] { Eth }, User(backend, "alice")["wallets"].Select(w => (string)w));
    }
}
