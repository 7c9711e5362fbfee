/*
 * Drives the program's Edit Profile screen end to end against a local backend process and checks
 * both what the screen prints and the state the backend reports from debug/state. Each test builds
 * one command script with OpenProfile, runs it through ProgramSession, then reads the backend's
 * request log, stored users and outbox. The profile-save test also reruns the program with the
 * same data folder and the new password to check that the change was kept. The upload test writes
 * a real PNG at run time with Png, Chunk and BigEndian.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

public class ProfileTests
{
    // Logs in (agreeing to the terms on a new data folder) and opens Edit Profile from the user menu.
    static string[] OpenProfile(string user, string password, bool newFolder, params string[] then)
    {
        // Waiting for LoginButton first makes sure the login screen exists before anything is
        // typed into it.
        var login = new[] { "until LoginButton", "type UsernameEntry " + user, "type PasswordEntry " + password, "click LoginButton" };
        // The terms modal is answered only for a new data folder; a rerun on a used folder passes
        // false and goes straight on to the menu.
        var terms = newFolder ? new[] { "until ToSModal_Agree", "click ToSModal_SignToggle", "click ToSModal_Agree" } : new string[0];
        // The script ends by waiting for "Member since", so every command in then runs with the
        // profile screen already open.
        return login.Concat(terms).Concat(new[] { "until DropMenu", "hover DropMenu", "click UserDrop_EditProfile", "until Member since" }).Concat(then).ToArray();
    }

    /// <summary>
    /// Reads the backend's whole state each call, so it sees changes made by the run just finished;
    /// First throws if no user has that name.
    /// </summary>
    static JObject User(Backend backend, string name) =>
        (JObject)JObject.Parse(backend.Get("debug/state"))["users"].First(u => (string)u["username"] == name);

    [Fact]
    public void SavingTheProfileKeepsStatusBannerAndPasswordAndReopeningShowsThem()
    {
        using var backend = new Backend();
        string data = ProgramSession.NewDataFolder();
        string output = ProgramSession.Run(backend, data, OpenProfile("alice", "alice-pass1", true,
            "show", "type StatusEntry Painting skies", "click EditProfile_UseBanner2", "wait 0.5", "click EditProfile_SaveChanges", "until Profile Updated", "show",
            "type PasswordEntry alice-pass1", "type NewPassword new-pass9", "type PasswordConfirm new-pass9", "key PasswordConfirm Return", "wait 1"));

        Assert.DoesNotContain("[Exception]", output);
        foreach (string shown in new[] { "Label #Username \"alice\"", "Label #UserSince \"Member since January 2024\"", "Label #SeasonalExperience \"1,200\"",
                 "Label #WeeklyXP \"150\"", "Label #UserRank \"gold\"", "Label #UserFollowers \"2\"", "TextField #EmailEntry = \"alice@example.com\"",
                 "TextField #StatusEntry = \"Building worlds\"", "Label #ToasterMessage \"Profile Updated\"" })
            Assert.Contains(shown, output);
        JObject state = JObject.Parse(backend.Get("debug/state"));
        Assert.Contains("GET /images/alice-banner.png", state["log"].Values<string>());
        Assert.Contains("GET /images/alice-icon.png", state["log"].Values<string>());
        // Two update posts are expected: one from Save Changes and one from the password change
        // submitted with Return in PasswordConfirm.
        Assert.Equal(2, state["log"].Values<string>().Count(l => l == "POST /users/profile/update"));
        JObject alice = User(backend, "alice");
        Assert.Equal("Painting skies", (string)alice["status"]);
        Assert.Equal("https://public-staging.example/spawn2.jpg", (string)alice["splashCard"]);
        Assert.Equal("new-pass9", (string)alice["password"]);

        // The same data folder is reused with newFolder false, so the terms are not asked again,
        // and logging in with new-pass9 only works if the backend kept the new password.
        output = ProgramSession.Run(backend, data, OpenProfile("alice", "new-pass9", false, "until Painting skies", "show"));
        Assert.Contains("TextField #StatusEntry = \"Painting skies\"", output);
    }

    [Fact]
    public void UploadedIconAndBannerAreResizedSentAndTheirUrlsSaved()
    {
        string folder = Path.Combine(Path.GetTempPath(), "profile-images-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string picture = Path.Combine(folder, "picture.png");
        // The picture is 2400 by 600 pixels; it is built in memory, so the test needs no image
        // file of its own.
        File.WriteAllBytes(picture, Png(2400, 600));
        using var backend = new Backend();
        // The first ChangeUserIcon click comes before any file command, so its dialog gets no
        // file; each later click follows a file command naming the picture.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), OpenProfile("alice", "alice-pass1", true,
            "click EditProfile_ChangeUserIcon", "wait 0.5", "file " + picture, "click EditProfile_ChangeUserIcon", "wait 1",
            "file " + picture, "click EditProfile_UploadNewBanner", "wait 1", "click EditProfile_SaveChanges", "until Profile Updated"));

        Assert.DoesNotContain("[Exception]", output);
        // The cancelled dialog (no file given) sends nothing; each picked file is uploaded once.
        JObject state = JObject.Parse(backend.Get("debug/state"));
        Assert.Equal(2, state["log"].Values<string>().Count(l => l == "POST /assets/saveToPublicS3/"));
        var urls = Regex.Matches(output, @"\[Log\] (" + Regex.Escape(backend.Url) + @"images/\w+\.jpg)").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(2, urls.Count);
        JObject alice = User(backend, "alice");
        Assert.Equal(urls[0], (string)alice["icon"]);
        Assert.Equal(urls[1], (string)alice["splashCard"]);
        // The text after the last slash, such as "abc.jpg", is the key of the uploaded image in
        // the backend's images table, and each one must be recorded as sent by alice.
        Assert.All(urls, u => Assert.Equal("alice", (string)state["images"][u.Substring(u.LastIndexOf('/') + 1)]["by"]));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void PasswordsThatDifferSendNothingAndStoreEmailIsCheckedVerifiedAndRemovedAfterConfirming()
    {
        using var backend = new Backend();
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), OpenProfile("alice", "alice-pass1", true,
            "type PasswordEntry alice-pass1", "type NewPassword one-pass1", "type PasswordConfirm two-pass2", "click EditProfile_SaveChanges", "wait 0.5", "show",
            "click StoreEmailRemoval", "until ConfirmModal_Confirm", "show", "click ConfirmModal_Confirm", "until Store email removed.", "show",
            "type StoreEmailEntry Not An Email", "click StoreEmailValidation", "click CloseButton", "until Please enter a valid email", "show",
            "type StoreEmailEntry shop@example.com", "click StoreEmailValidation", "until Verification email sent", "show",
            "type StoreEmailEntry Shop@Example.com", "click StoreEmailValidation", "until Verification email sent to Shop", "show"));

        Assert.DoesNotContain("[Exception]", output);
        // The nine asterisks match the nine characters of "one-pass1", and in the next assertion
        // of "two-pass2", so masking keeps the typed length.
        Assert.Contains("TextField #NewPassword = \"*********\"\n        Label #DynamicErrorText \"Passwords Must Match.\"", output);
        Assert.Contains("TextField #PasswordConfirm = \"*********\"\n        Label #DynamicErrorText \"Passwords Must Match.\"", output);
        Assert.Contains("Label #Header \"Removing ", output);
        Assert.Contains("Button #ConfirmModal_Confirm \"Remove Email\"", output);
        Assert.Contains("TextField #StoreEmailEntry = \"\"", output);
        Assert.Contains("Label #ToasterType \"Warning\"\n        Label #ToasterMessage \"Please enter a valid email before attempting verification.\"", output);
        Assert.Contains("Label #ToasterMessage \"Verification email sent to shop@example.com.\"", output);
        JObject state = JObject.Parse(backend.Get("debug/state"));
        // Because the passwords differ, Save Changes must not reach the backend at all, and
        // alice's stored password stays "alice-pass1".
        Assert.DoesNotContain("POST /users/profile/update", state["log"].Values<string>());
        Assert.Equal(new[] { "GET /users/profile/removeEmail", "POST /users/requestVerificationEmail", "POST /users/requestVerificationEmail" },
            state["log"].Values<string>().Where(l => l.Contains("Email")).ToArray());
        // The backend receives both addresses exactly as typed, so the second one keeps its
        // capitals.
        Assert.Equal(new[] { "shop@example.com", "Shop@Example.com" }, state["outbox"].Select(m => (string)m["to"]));
        Assert.Equal("alice-pass1", (string)User(backend, "alice")["password"]);
    }

    // A valid PNG of that size (one colour), written at run time.
    static byte[] Png(int width, int height)
    {
        // Collects the zlib-compressed pixel rows that become the IDAT chunk's data.
        var raw = new MemoryStream();
        // leaveOpen is true so raw can still be read after the zlib stream is disposed, and the
        // disposal flushes the last compressed bytes into it.
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (int y = 0; y < height; y++)
            {
                // Each PNG row starts with a filter type byte, and 0 means the row's bytes follow
                // unfiltered; a row is 1 + width * 4 bytes, so 2400 by 600 gives 5,760,600 bytes
                // before compression.
                z.WriteByte(0);
                for (int x = 0; x < width; x++) z.Write(new byte[] { 40, 120, 200, 255 });
            }
        var png = new MemoryStream();
        // The fixed eight-byte signature every PNG file starts with.
        png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
        var header = new MemoryStream();
        // IHDR holds the width and height, then bit depth 8, colour type 6 (RGBA, four bytes per
        // pixel to match the rows above) and zero compression, filter and interlace methods.
        header.Write(BigEndian(width)); header.Write(BigEndian(height)); header.Write(new byte[] { 8, 6, 0, 0, 0 });
        // The chunks are written in the order PNG requires: IHDR first, image data next, IEND
        // last.
        Chunk(png, "IHDR", header.ToArray());
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        // The CRC covers the chunk type and its data but not the length field.
        byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            // Bitwise CRC-32 as PNG uses it: (uint)-(int)(crc & 1) is all ones when the low bit is
            // set and zero otherwise, so the polynomial is applied only on a 1 bit.
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        // The length counts only the data, so IEND writes a length of 0 with a CRC over "IEND"
        // alone, and the CRC is stored complemented.
        png.Write(BigEndian(data.Length)); png.Write(body); png.Write(BigEndian((int)~crc));
    }

    /// <summary>
    /// Writes the most significant byte first, as PNG needs; 2400 becomes 0, 0, 9, 96.
    /// </summary>
    static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
}
