/*
 * Tests the creation editor end to end by running the program with scripted commands. Every run
 * starts with Alice's login, followed by the step arrays a test passes, flattened in order, so
 * shared sequences such as choosing the cave, continuing to placement and placing the robot are
 * written once. Assertions read the echoed output through After, cut single scene listings out of
 * it with Scene, and check the backend's debug/state, PlayerPrefs.json and files on disk. Tests
 * that log in as Dave call ProgramSession directly, since Login is fixed to Alice.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// The creation editor: opening and leaving it, placing and editing items, saving and publishing.
public class EditorTests
{
    /// <summary>
    /// Waits for the home page's New Creation button, so each test's own steps start on a loaded
    /// home page.
    /// </summary>
    static readonly string[] Login = ProgramSession.Login("alice", "alice-pass1", "until Home_NewCreation 10");
    /// <summary>
    /// Waits until the cave's toggle reads True, then one more second, before later steps rely on
    /// the loaded space.
    /// </summary>
    static readonly string[] NewCreationInTheCave = { "click NavPanel_NewCreation", "until SpaceSelectionCard_Select_env-cave 5",
        "click SpaceSelectionCard_Select_env-cave", "until SpaceSelectionCard_Select_env-cave = True 10", "wait 1" };
    /// <summary>
    /// Waits for the robot's placement card, so PlaceRobot can click it at once.
    /// </summary>
    static readonly string[] Continue = { "click EnvironmentPanel_Continue", "until CollectiblePlacementCard_Select_col-robot 5" };
    /// <summary>
    /// The robot counts as placed once a "Used" label shows.
    /// </summary>
    static readonly string[] PlaceRobot = { "click CollectiblePlacementCard_Select_col-robot", "until \"Used\" 5" };

    /// <summary>
    /// Uses a fresh data folder; RunIn serves tests that must write into the folder before the run
    /// or read from it afterwards.
    /// </summary>
    static string Run(Backend backend, params string[][] parts) => RunIn(ProgramSession.NewDataFolder(), backend, parts);

    static string RunIn(string data, Backend backend, params string[][] parts) => ProgramSession.Run(backend, data, Login.Concat(parts.SelectMany(p => p)).ToArray());

    /// <summary>
    /// Fails on any logged exception or error line, not only on a crash.
    /// </summary>
    static void AssertNoFaults(string output)
    {
        Assert.DoesNotContain("[Exception]", output);
        Assert.DoesNotContain("[Error]", output);
    }

    static string After(string output, string command) => output.Substring(output.IndexOf("> " + command));

    // The objects that the first `scene` listing in text shows in the named scene.
    static string Scene(string text, string name)
    {
        // Cuts from the first "Scene name" header to the next echoed command: "Scene env-cave
        // (active)\n  Player...\n> show" gives the header and its object lines. A missing header
        // gives "", so Contains checks fail, and a header with no later command makes Substring
        // throw. The name matches as a prefix, so "env-cave" also finds "env-cave (active)", while
        // passing "(active)" also checks that the scene is active.
        int start = text.IndexOf("Scene " + name);
        return start < 0 ? "" : text.Substring(start, text.IndexOf("\n>", start) - start);
    }

    [Fact]
    public void NewCreationLoadsTheChosenSpaceContinueOpensPlacementAndLeavingUnloadsIt()
    {
        using var backend = new Backend();
        // Clicks First person before any space is chosen. NewCreationInTheCave then drops its
        // first step, because the New Creation click has already happened here.
        string[] firstPersonWithoutSpace = { "click NavPanel_NewCreation", "until SceneToolbar_PlayerMode 5", "click SceneToolbar_PlayerMode", "wait 0.5" };
        string output = Run(backend, firstPersonWithoutSpace, NewCreationInTheCave.Skip(1).ToArray(), new[] { "show", "scene" }, Continue,
            new[] { "show", "click NavBar_Home", "until Home_NewCreation 5", "wait 1", "scene", "show" });

        AssertNoFaults(output);
        // The first show follows the cave selection, so picker holds the toast, the mode buttons
        // and the space toggles.
        string picker = After(output, "show");
        // First person is refused without a space: Fly stays ticked.
        Assert.Contains("Label #ToasterMessage \"Please select an environment.\"", picker);
        Assert.Contains("RadioButton #SceneToolbar_EditorMode \"Fly\" = True", picker);
        Assert.Contains("RadioButton #SceneToolbar_PlayerMode \"First person\" = False", picker);
        Assert.Contains("Toggle #SpaceSelectionCard_Select_env-meadow = False", picker);
        Assert.Contains("Toggle #SpaceSelectionCard_Select_env-cave = True", picker);
        // Carriage returns are stripped so the newline can match. A newline right after the text
        // proves the button has no [disabled] marker.
        Assert.Contains("Button #EnvironmentPanel_Continue \"Continue\"\n", picker.Replace("\r", ""));
        Assert.DoesNotContain("Loading...", picker);
        // The cave's spawn stands at the origin, 1.5 up.
        Assert.Contains("PlayerSpawn (0.00, 1.50, 0.00)", Scene(After(output, "scene"), "env-cave (active)"));
        // Continue opens placement with the Collectibles foldout holding three entries.
        Assert.Contains("Foldout #Collectible \"Collectibles (3)\"", After(output, "click EnvironmentPanel_Continue"));
        // Nothing placed: leaving asks nothing, unloads the space and shows the menu again.
        string left = After(output, "click NavBar_Home");
        Assert.DoesNotContain("Leave Creation Editor?", left);
        Assert.Contains("Scene Menus (active)", left);
        // left runs to the end, including the final scene listing, so no cave scene may still be
        // loaded.
        Assert.DoesNotContain("env-cave", left);
        Assert.Contains("UIDocument #HomePanel", left);
        Assert.DoesNotContain("UIDocument #PlacementPanel", left);
    }

    [Fact]
    public void OwnSavedCreationOpensForEditingWithItsItemsAnotherUsersForViewing()
    {
        using var backend = new Backend();
        string output = Run(backend, new[] { "click CreationCard_Open_scene-garden", "until CollectiblePlacementCard_Select_col-robot 15", "wait 1", "scene", "show",
            "click NavBar_Home", "until CreationCard_Open_scene-gallery 5", "click CreationCard_Open_scene-gallery", "until CursorHint 15", "scene", "show" });

        AssertNoFaults(output);
        string own = After(output, "scene");
        // Alice's own garden opens in the editor with its saved robot at (1, 0, 2) in the meadow.
        Assert.Contains("col-robot(Clone)plinth (1.00, 0.00, 2.00)", Scene(own, "env-meadow (active)"));
        Assert.Contains("Label \"Used\"", own);
        // The newline after Save proves the button is enabled.
        Assert.Contains("Button #SceneToolbar_SaveScene \"Save\"\n", own.Replace("\r", ""));
        string other = After(output, "click CreationCard_Open_scene-gallery");
        // Bob's gallery opens only for viewing: first person, Save disabled, no placement panel,
        // and the meadow from the earlier creation unloaded.
        Assert.Contains("col-poster(Clone)plinth (0.00, 1.50, 3.00)", Scene(other, "env-city (active)"));
        Assert.DoesNotContain("env-meadow", other);
        Assert.Contains("RadioButton #SceneToolbar_PlayerMode \"First person\" = True", other);
        Assert.Contains("Button #SceneToolbar_SaveScene \"Save\" [disabled]", other);
        Assert.DoesNotContain("UIDocument #PlacementPanel", other);
    }

    // A collectible that the saved list holds twice is loaded once, and the load still finishes.
    [Fact]
    public void CollectibleListedTwiceInASavedCreationLoadsOnce()
    {
        // Copies the seed and adds a duplicate of garden entry sa-2 under a new sceneAssetId, so
        // the saved list names the same collectible twice.
        string seed = Path.Combine(ProgramSession.NewDataFolder(), "seed.json");
        var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        var items = (Newtonsoft.Json.Linq.JArray)json["scenes"].Single(t => (string)t["id"] == "scene-garden")["collectiblesList"];
        var copy = items.Single(t => (string)t["sceneAssetId"] == "sa-2").DeepClone();
        copy["sceneAssetId"] = "sa-2b";
        items.Add(copy);
        File.WriteAllText(seed, json.ToString());
        using var backend = new Backend(seed);
        string output = Run(backend, new[] { "click CreationCard_Open_scene-garden", "until CollectiblePlacementCard_Select_col-robot 15", "wait 1", "scene" });

        AssertNoFaults(output);
        // Exactly one robot plinth may be in the meadow; reaching the scene listing without faults
        // shows that the load finished.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(Scene(After(output, "scene"), "env-meadow (active)"), "col-robot\\(Clone\\)plinth"));
    }

    [Fact]
    public void LeavingWithUnsavedChangesAsksFirst()
    {
        using var backend = new Backend();
        string output = Run(backend, NewCreationInTheCave, Continue, PlaceRobot, new[] { "click NavBar_Home", "until ConfirmModal_Cancel 5", "show", "click ConfirmModal_Cancel",
            "wait 1", "scene", "click NavBar_Home", "until ConfirmModal_Confirm 5", "click ConfirmModal_Confirm", "until Home_NewCreation 5", "wait 1", "scene" });

        AssertNoFaults(output);
        Assert.Contains("Label #Header \"Leave Creation Editor?\"", After(output, "show"));
        // Cancel keeps the editor open with the robot still in the cave; only the later Confirm
        // leaves.
        Assert.Contains("col-robot(Clone)plinth", Scene(After(output, "click ConfirmModal_Cancel"), "env-cave (active)"));
        string left = After(output, "click ConfirmModal_Confirm");
        Assert.Contains("Scene Menus (active)", left);
        // After confirming, the robot is gone along with the space, and the menu scene is active.
        Assert.DoesNotContain("col-robot", left);
    }

    [Fact]
    public void PlacedItemIsHeldToolsSwitchGrabMovesItAndTheHoverCardDeletesIt()
    {
        using var backend = new Backend();
        string data = ProgramSession.NewDataFolder();
        string output = RunIn(data, backend, NewCreationInTheCave, Continue, PlaceRobot, new[] { "scene", "click SceneToolbar_RotateToolToggle", "show",
            "send SceneToolbar PlacementHold true", "mouse 616 300", "wait 1", "send SceneToolbar Grab", "wait 1", "send SceneToolbar PlacementHold false", "scene",
            "mouse 616 295", "until CollectibleName 5", "show", "click DeleteButton", "wait 1", "scene", "click SceneToolbar_HoverCardToggle" });

        AssertNoFaults(output);
        // Right after placement the robot sits at (0, 0, 0.33) in the cave.
        Assert.Contains("col-robot(Clone)plinth (0.00, 0.00, 0.33)", Scene(After(output, "scene"), "env-cave (active)"));
        // The show comes after the Rotate tool is picked, and the card's toggle is still on, so
        // the robot is still held.
        Assert.Contains("Toggle #CollectiblePlacementCard_Select_col-robot = True", After(output, "show"));
        Assert.Contains("RadioButton #SceneToolbar_RotateToolToggle \"Rotate\" = True", After(output, "show"));
        // PlacementHold, the mouse move and Grab carry the robot to (0, 0.12, 0.80), as shown by
        // the scene listing after the hold is released.
        Assert.Contains("col-robot(Clone)plinth (0.00, 0.12, 0.80)", After(output, "send SceneToolbar Grab"));
        Assert.Contains("Label #CollectibleName \"Golden Robot\"", After(output, "mouse 616 295"));
        Assert.Contains("Button #ResetButton \"Reset\" [disabled]", After(output, "mouse 616 295")); // not in the loaded creation
        // After Delete, no robot clone appears anywhere in the rest of the output.
        Assert.DoesNotContain("col-robot(Clone)", After(output, "click DeleteButton"));
        // Switching the hover card off at the end is stored in PlayerPrefs.json as 0.
        Assert.Contains("\"HoverCardEnabled\": 0", File.ReadAllText(Path.Combine(data, "PlayerPrefs.json")));
    }

    // Reset acts only on an item saved in the loaded creation, so it needs a saved one moved.
    [Fact]
    public void HoverCardResetPutsAMovedSavedItemBackAsLoaded()
    {
        using var backend = new Backend();
        string output = Run(backend, new[] { "click CreationCard_Open_scene-garden", "until CollectiblePlacementCard_Select_col-robot 15", "wait 1",
            "click CollectiblePlacementCard_Select_col-robot", "send SceneToolbar PlacementHold true", "mouse 616 300", "wait 1", "send SceneToolbar Grab", "wait 1",
            "send SceneToolbar PlacementHold false", "scene", "mouse 616 295", "until CollectibleName 5", "click ResetButton", "wait 1", "scene" });

        AssertNoFaults(output);
        // Grabbed in the meadow, the saved robot lands at (0, 0.25, 0.80); Reset then puts it back
        // at its loaded (1, 0, 2).
        Assert.Contains("col-robot(Clone)plinth (0.00, 0.25, 0.80)", Scene(After(output, "send SceneToolbar PlacementHold false"), "env-meadow (active)"));
        Assert.Contains("col-robot(Clone)plinth (1.00, 0.00, 2.00)", Scene(After(output, "click ResetButton"), "env-meadow (active)"));
    }

    // Dave's lamp is still downloading when he enters the editor: a click then does nothing, a click once it has arrived places it.
    [Fact]
    public void AnItemClickedWhileItsDownloadRunsIsPlacedByAClickOnceItArrives()
    {
        using var backend = new Backend();
        // The first click comes while the lamp is still downloading. wait 12 lets the download
        // finish before the second click, and until "Used" 10 waits for the placement.
        string output = ProgramSession.Run(backend, ProgramSession.NewDataFolder(), ProgramSession.Login("dave", "dave-pass4", "until Home_NewCreation 10",
            "click NavPanel_NewCreation", "until SpaceSelectionCard_Select_env-meadow 5", "click SpaceSelectionCard_Select_env-meadow",
            "until SpaceSelectionCard_Select_env-meadow = True 10", "wait 1", "click EnvironmentPanel_Continue", "until CollectiblePlacementCard_Select_col-lamp 5",
            "click CollectiblePlacementCard_Select_col-lamp", "wait 12", "click CollectiblePlacementCard_Select_col-lamp", "until \"Used\" 10", "scene"));

        AssertNoFaults(output);
        Assert.Contains("col-lamp(Clone)plinth", Scene(After(output, "scene"), "env-meadow (active)"));
    }

    [Fact]
    public void AccessoryPanelAddsRenamesAndRemovesCopies()
    {
        using var backend = new Backend();
        string output = Run(backend, NewCreationInTheCave, Continue, new[] { "click AccessoryPlacementCard_Select_acc-balloon", "click AccessoryPanel_Add",
            "until \"Placed (1)\" 5", "click AccessoryPanel_Add", "until \"Placed (2)\" 5", "click AccessoryInstance_Rename", "type RenameEntry Left balloon",
            "blur RenameEntry", "show", "click AccessoryInstance_Delete", "wait 1", "show", "scene", "click SceneToolbar_SaveScene", "until ConfirmModal_Cancel 5",
            "click ConfirmModal_Cancel", "until \"Creation Saved\" 5", "mouse 616 295", "until CollectibleName 5", "show" });

        AssertNoFaults(output);
        string two = After(output, "show");
        // With two copies placed and one renamed, the other copy keeps the entry name Red
        // Balloon:1.
        Assert.Contains("Label #ItemCount \"2\"", two);
        Assert.Contains("Label #EntryLabel \"Left balloon\"", two);
        Assert.Contains("Label #EntryLabel \"Red Balloon:1\"", two);
        // Delete removes the renamed copy, leaving one entry and one balloon plinth in the cave.
        string one = After(output, "click AccessoryInstance_Delete");
        Assert.Contains("Label #AccessoryEntriesLabel \"Placed (1)\"", one);
        Assert.DoesNotContain("Left balloon", one);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(Scene(one, "env-cave"), "acc-balloon\\(Clone\\)plinth"));
        // Saved with the first copy gone, the one left is the saved list's only entry, so it can be reset.
        Assert.Contains("Button #ResetButton \"Reset\"\n", After(output, "mouse 616 295").Replace("\r", ""));
    }

    [Fact]
    public void FirstPersonMovesThePlayerResetViewAndFlyModeBringTheCameraBack()
    {
        using var backend = new Backend();
        string output = Run(backend, NewCreationInTheCave, Continue, new[] { "click SceneToolbar_PlayerMode", "wait 2", "show", "send Player(Clone) Move 0,0,1", "wait 1",
            "send Player(Clone) Move 0,0,0", "scene", "click SceneToolbar_ResetView", "wait 1", "scene", "click SceneToolbar_EditorMode", "wait 1", "scene", "show" });

        AssertNoFaults(output);
        Assert.Contains("RadioButton #SceneToolbar_PlayerMode \"First person\" = True", After(output, "show"));
        // Only the first show up to the next send is checked, which proves the placement panel is
        // hidden in first person.
        Assert.DoesNotContain("UIDocument #PlacementPanel", After(output, "show").Split("> send")[0]);
        // After a second of walking forward the player stays at x 0, and the pattern's leading
        // digit 1 to 9 means z is at least 1.00.
        Assert.Matches(@"Player\(Clone\) \(0\.00, [0-9.]+, [1-9][0-9.]*\)", Scene(After(output, "send Player(Clone) Move 0,0,0"), "env-cave"));
        // Reset View returns the player to the spawn at (0, 1.50, 0.00).
        Assert.Contains("Player(Clone) (0.00, 1.50, 0.00)", After(output, "click SceneToolbar_ResetView"));
        string fly = After(output, "click SceneToolbar_EditorMode");
        // Back in Fly mode, the Main Camera, listed with two spaces of indent, is at the spawn
        // point and the placement panel is back.
        Assert.Contains("  Main Camera (0.00, 1.50, 0.00)", fly);
        Assert.Contains("UIDocument #PlacementPanel", fly);
    }

    [Fact]
    public void SavedCreationReopensWithItsItemsAndPublishes()
    {
        using var backend = new Backend();
        string output = Run(backend, NewCreationInTheCave, Continue, PlaceRobot, new[] { "click SceneToolbar_SaveScene", "until ConfirmModal_Cancel 5", "show",
            "click ConfirmModal_Cancel", "until \"Creation Saved\" 5", "click NavBar_Home", "until CreationCard_Open_scene-1000 10", "click CreationCard_Open_scene-1000",
            "until CollectiblePlacementCard_Select_col-robot 15", "wait 1", "scene", "click NavBar_Home", "until CreationCard_Open_scene-1000 10",
            "click CreationCard_Open_scene-1000", "until CollectiblePlacementCard_Select_col-robot 15", "click SceneToolbar_PublishScene", "until \"Creation Published\" 5" });

        AssertNoFaults(output);
        // Saving asks through a modal headed Saving Creation Changes; the script answers Cancel
        // and still waits for Creation Saved.
        Assert.Contains("Label #Header \"Saving Creation Changes\"", After(output, "show"));
        // The new creation is given id scene-1000 and reopens with the robot where it was placed.
        Assert.Contains("col-robot(Clone)plinth (0.00, 0.00, 0.33)", Scene(After(output, "click CreationCard_Open_scene-1000"), "env-cave (active)"));
        var saved = Newtonsoft.Json.Linq.JObject.Parse(backend.Get("debug/state"))["scenes"].Single(t => (string)t["id"] == "scene-1000");
        Assert.Equal("u-alice", (string)saved["creatorId"]);
        // Published is set by the Publish click after the second reopening.
        Assert.True((bool)saved["published"]);
        var items = saved["collectiblesList"];
        // The saved list has two entries: one names the cave as environment, and one holds the
        // robot, whose single metaData entry keeps z 0.33 to two decimals.
        Assert.Equal(2, items.Count());
        Assert.Contains(items, t => (string)t["environmentDto"]?["id"] == "env-cave");
        var robot = items.Single(t => (string)t["collectibleDto"]?["id"] == "col-robot")["metaData"].Single();
        Assert.Equal(0.33, (double)robot["position"]["z"], 2);
    }

    [Fact]
    public void DetailsThumbnailAndScreenshotUpdateTheCreationAndDeleteRemovesOne()
    {
        using var backend = new Backend();
        string data = ProgramSession.NewDataFolder(), png = Path.Combine(data, "thumb.png");
        // Writes the bytes as thumb.png; the file command given before SetThumbnail supplies this
        // path.
        File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg=="));
        // The screenshot folder sits under the user's Documents and may already hold files from
        // earlier runs.
        string shots = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "/MeltaFenToysDigital/Screenshots/";
        // One second before now, so a file stamped within the same second still counts as new.
        DateTime start = DateTime.Now.AddSeconds(-1);
        string output = RunIn(data, backend, new[] { "click CreationCard_Open_scene-draft", "until CollectiblePlacementCard_Select_col-robot 15", "file " + png,
            "click SceneToolbar_SetThumbnail", "until \"Thumbnail successfully\" 5", "click SceneToolbar_SceneInfo", "until CreationDetailsModal_SaveChanges 5",
            "type CreationTitle My Cave", "type CreationDescription A quiet cave.", "click CreationDetailsModal_PublishToggle", "show", "click CreationDetailsModal_SaveChanges",
            "until \"Creation Details Updated\" 5", "click SceneToolbar_Screenshot", "until ShareModal_TwitterPost 5", "show", "click ShareModal_Close", "click NavBar_Home",
            "until CreationCard_OpenDetails_scene-garden 10", "click CreationCard_OpenDetails_scene-garden", "until CreationDetailsModal_DeleteScene 5",
            "click CreationDetailsModal_DeleteScene", "until \"Delete this Creation?\" 5", "click ConfirmModal_Confirm", "until \"Creation Deleted\" 5" });

        AssertNoFaults(output);
        Assert.Contains("Toggle #CreationDetailsModal_PublishToggle \"Published\" = True", After(output, "show"));
        Assert.Contains("UIDocument #ShareModal", After(output, "click SceneToolbar_Screenshot"));
        // The screenshot's file name starts with the new title, because it is taken after the
        // details are saved.
        Assert.Contains(Directory.GetFiles(shots, "My Cave_*.png"), f => File.GetLastWriteTime(f) >= start);
        var state = Newtonsoft.Json.Linq.JObject.Parse(backend.Get("debug/state"));
        var draft = state["scenes"].Single(t => (string)t["id"] == "scene-draft");
        Assert.Equal("My Cave", (string)draft["title"]);
        Assert.Equal("A quiet cave.", (string)draft["description"]);
        Assert.True((bool)draft["published"]);
        // The backend holds two images, and the draft's thumbnail URL ends with the name read from
        // the first image entry.
        Assert.Equal(2, state["images"].Count());
        Assert.EndsWith((string)state["images"].First().First()["name"], (string)draft["thumbnailUrlS3"]);
        // Deleting from the garden's details modal removes scene-garden from the backend.
        Assert.DoesNotContain(state["scenes"], t => (string)t["id"] == "scene-garden");
    }

    [Fact]
    public void DetailsOfAnUnsavedCreationAreKeptUntilItIsSaved()
    {
        using var backend = new Backend();
        string output = Run(backend, NewCreationInTheCave, Continue, PlaceRobot, new[] { "click SceneToolbar_SceneInfo", "until CreationDetailsModal_SaveChanges 5",
            "type CreationTitle Fresh Cave", "click CreationDetailsModal_SaveChanges", "until \"Updated Locally\" 5", "click SceneToolbar_SaveScene",
            "until ConfirmModal_Cancel 5", "click ConfirmModal_Cancel", "until \"Creation Saved\" 5" });

        AssertNoFaults(output);
        var state = Newtonsoft.Json.Linq.JObject.Parse(backend.Get("debug/state"));
        // An unsaved creation's details are kept only locally, so no Scenes/update request reaches
        // the backend log; the later save still carries the title into scene-1000.
        Assert.DoesNotContain(state["log"], t => ((string)t).Contains("Scenes/update"));
        Assert.Equal("Fresh Cave", (string)state["scenes"].Single(t => (string)t["id"] == "scene-1000")["title"]);
    }

    // A space loaded from a local file keeps its path as id, so a quote in the path must reach the backend escaped.
    [Fact]
    public void ASpaceLoadedFromALocalFileIsSavedWithItsPath()
    {
        using var backend = new Backend();
        // The folder name contains a double quote, which the saved id must keep intact.
        string data = ProgramSession.NewDataFolder(), folder = Path.Combine(data, "my\"spaces"), space = Path.Combine(folder, "cave.bundle");
        Directory.CreateDirectory(folder);
        File.WriteAllText(space, "UnityFS placeholder\nscene Assets/Scenes/localspace.unity\n");
        // The settings switch on debug and local files, so the environment panel offers Load File;
        // the file command supplies the bundle's path.
        string output = RunIn(data, backend, new[] { "click NavPanel_Settings", "until SettingsModal_ResetAll", "click SettingsModal_DebugToggle",
            "click SettingsModal_LocalFilesToggle", "click SettingsModal_Close", "click NavPanel_NewCreation", "until EnvironmentPanel_LoadFile 5", "file " + space,
            "click EnvironmentPanel_LoadFile", "wait 4", "click SceneToolbar_SaveScene", "until ConfirmModal_Cancel 5", "click ConfirmModal_Cancel", "until \"Creation Saved\" 5" });

        Assert.DoesNotContain("[Exception]", output);
        var saved = Newtonsoft.Json.Linq.JObject.Parse(backend.Get("debug/state"))["scenes"].Single(t => (string)t["id"] == "scene-1000");
        // The only saved item is the environment, and its id must equal the full path, quote
        // included.
        Assert.Equal(space, (string)saved["collectiblesList"].Single()["environmentDto"]["id"]);
    }

    // An item whose stored file cannot be read and whose download fails reports it, instead of waiting for the file forever.
    [Fact]
    public void AnItemThatCannotBeOpenedOrDownloadedAgainIsReported()
    {
        using var backend = new Backend();
        // The vase bundle exists but holds only "broken", and version 1 is recorded for its path,
        // so the vase looks installed but cannot be opened.
        string data = ProgramSession.NewDataFolder(), vase = Path.Combine(data, "col-vase-windows-high", "high");
        Directory.CreateDirectory(Path.GetDirectoryName(vase));
        File.WriteAllText(vase, "broken");
        File.WriteAllText(Path.Combine(data, "PlayerPrefs.json"), new Newtonsoft.Json.Linq.JObject { ["ints"] = new Newtonsoft.Json.Linq.JObject { [vase] = 1 } }.ToString());
        // The user is Dave, so the login is built here directly instead of through Run.
        string output = ProgramSession.Run(backend, data, ProgramSession.Login("dave", "dave-pass4", "until Home_NewCreation 10").Concat(NewCreationInTheCave)
            .Concat(new[] { "click EnvironmentPanel_Continue", "until CollectiblePlacementCard_Select_col-vase 5", "click CollectiblePlacementCard_Select_col-vase",
            "until \"Failed To Open Asset Bundle\" 15" }).ToArray());

        Assert.DoesNotContain("[Exception]", output);
        // The fallback download answers 404, and the run ends once the failure message appears,
        // which shows it does not wait forever.
        Assert.Contains("[Warning] ProtocolError 404", After(output, "click CollectiblePlacementCard_Select_col-vase"));
    }
}
