using System;
using System.IO;
using System.Linq;
using Xunit;

// The creation editor: opening it (new creation, a space, a saved creation), leaving it; placing and editing items.
public class EditorTests
{
    static readonly string[] Login =
    {
        "until LoginButton", "type UsernameEntry alice", "type PasswordEntry alice-pass1", "click LoginButton",
        "until ToSModal_Agree 5", "click ToSModal_SignToggle", "click ToSModal_Agree", "until Home_NewCreation 10"
    };

    static readonly string[] NewCreationInTheCave =
    {
        "click NavPanel_NewCreation", "until SpaceSelectionCard_Select_env-cave 5", "click SpaceSelectionCard_Select_env-cave",
        "until SpaceSelectionCard_Select_env-cave = True 10", "wait 1"
    };

    static readonly string[] Continue = { "click EnvironmentPanel_Continue", "until CollectiblePlacementCard_Select_col-robot 5" };

    static string Run(Backend backend, params string[][] parts)
    {
        return RunIn(ProgramSession.NewDataFolder(), backend, parts);
    }

    static string RunIn(string data, Backend backend, params string[][] parts)
    {
        return ProgramSession.Run(backend, data, Login.Concat(parts.SelectMany(p => p)).ToArray());
    }

    // No fault other than the notification list's (another job's) empty trailing row.
    static void AssertNoFaults(string output)
    {
        foreach (string fault in output.Split("[Exception]").Skip(1))
        {
            Assert.Contains("InstantiateNotificationEntry", fault.Substring(0, Math.Min(300, fault.Length)));
        }
        Assert.DoesNotContain("[Error]", output);
    }

    static string After(string output, string command)
    {
        return output.Substring(output.IndexOf("> " + command));
    }

    // The objects that the first `scene` listing in text shows in the named scene.
    static string Scene(string text, string name)
    {
        int start = text.IndexOf("Scene " + name);
        return start < 0 ? "" : text.Substring(start, text.IndexOf("\n>", start) - start);
    }

    [Fact]
    public void NewCreationLoadsTheChosenSpaceContinueOpensPlacementAndLeavingUnloadsIt()
    {
        using var backend = new Backend();
        string output = Run(backend, NewCreationInTheCave,
            new[] { "show", "scene", "click EnvironmentPanel_Continue", "until CollectiblePlacementCard_Select_col-robot 5", "show", "click NavBar_Home", "until Home_NewCreation 5", "wait 1", "scene", "show" });

        AssertNoFaults(output);
        string picker = After(output, "show");
        Assert.Contains("Label #Title \"Choose a Space\"", picker);
        Assert.Contains("Toggle #SpaceSelectionCard_Select_env-meadow = False", picker);
        Assert.Contains("Toggle #SpaceSelectionCard_Select_env-cave = True", picker);
        Assert.Contains("Button #EnvironmentPanel_Continue \"Continue\"\n", picker.Replace("\r", ""));
        Assert.DoesNotContain("Loading...", picker);
        Assert.Contains("Scene env-cave (active)", After(output, "scene"));
        string placement = After(output, "click EnvironmentPanel_Continue");
        Assert.Contains("Foldout #Collectible \"Collectibles (3)\"", placement);
        Assert.Contains("Label #ItemTitle \"Golden Robot\"", placement);
        // Nothing placed: leaving asks nothing, unloads the space and shows the menu again.
        string left = After(output, "click NavBar_Home");
        Assert.DoesNotContain("Leave Creation Editor?", left);
        Assert.Contains("Scene Menus (active)", left);
        Assert.DoesNotContain("env-cave", left);
        Assert.Contains("UIDocument #HomePanel", left);
        Assert.DoesNotContain("UIDocument #PlacementPanel", left);
    }

    [Fact]
    public void OwnSavedCreationOpensForEditingWithItsItemsAnotherUsersForViewing()
    {
        using var backend = new Backend();
        string output = Run(backend, new[]
        {
            "click CreationCard_Open_scene-garden", "until CollectiblePlacementCard_Select_col-robot 15", "wait 1", "scene", "show",
            "click NavBar_Home", "until CreationCard_Open_scene-gallery 5", "click CreationCard_Open_scene-gallery", "until CursorHint 15", "scene", "show"
        });

        AssertNoFaults(output);
        string own = After(output, "scene");
        Assert.Contains("col-robot(Clone)plinth (1.00, 0.00, 2.00)", Scene(own, "env-meadow (active)"));
        Assert.Contains("Label \"Used\"", own);
        Assert.Contains("Button #SceneToolbar_SaveScene \"Save\"\n", own.Replace("\r", ""));
        string other = After(output, "click CreationCard_Open_scene-gallery");
        Assert.Contains("Scene env-city (active)", other);
        Assert.Contains("col-poster(Clone)plinth (0.00, 1.50, 3.00)", other);
        Assert.DoesNotContain("env-meadow", other);
        Assert.Contains("RadioButton #SceneToolbar_PlayerMode \"First person\" = True", other);
        Assert.Contains("Button #SceneToolbar_SaveScene \"Save\" [disabled]", other);
        Assert.DoesNotContain("UIDocument #PlacementPanel", other);
    }

    [Fact]
    public void LeavingWithUnsavedChangesAsksFirst()
    {
        using var backend = new Backend();
        string output = Run(backend, NewCreationInTheCave, new[]
        {
            "click EnvironmentPanel_Continue", "until CollectiblePlacementCard_Select_col-robot 5", "click CollectiblePlacementCard_Select_col-robot", "until \"Used\" 5",
            "click NavBar_Home", "until ConfirmModal_Cancel 5", "show", "click ConfirmModal_Cancel", "wait 1", "scene",
            "click NavBar_Home", "until ConfirmModal_Confirm 5", "click ConfirmModal_Confirm", "until Home_NewCreation 5", "wait 1", "scene"
        });

        AssertNoFaults(output);
        string asked = After(output, "show");
        Assert.Contains("Label #Header \"Leave Creation Editor?\"", asked);
        string stayed = After(output, "click ConfirmModal_Cancel");
        Assert.Contains("col-robot(Clone)plinth", Scene(stayed, "env-cave (active)"));
        string left = After(output, "click ConfirmModal_Confirm");
        Assert.Contains("Scene Menus (active)", left);
        Assert.DoesNotContain("col-robot", left);
    }

    [Fact]
    public void PlacedItemIsHeldToolsSwitchGrabMovesItAndTheHoverCardDeletesIt()
    {
        using var backend = new Backend();
        string data = ProgramSession.NewDataFolder();
        string output = RunIn(data, backend, NewCreationInTheCave, Continue, new[]
        {
            "click CollectiblePlacementCard_Select_col-robot", "until \"Used\" 5", "scene", "click SceneToolbar_RotateToolToggle", "show",
            "send SceneToolbar PlacementHold true", "mouse 616 300", "wait 1", "send SceneToolbar Grab", "wait 1", "send SceneToolbar PlacementHold false", "scene",
            "mouse 616 295", "until CollectibleName 5", "show", "click DeleteButton", "wait 1", "scene", "click SceneToolbar_HoverCardToggle"
        });

        AssertNoFaults(output);
        Assert.Contains("col-robot(Clone)plinth (0.00, 0.00, 0.33)", Scene(After(output, "scene"), "env-cave (active)"));
        Assert.Contains("Toggle #CollectiblePlacementCard_Select_col-robot = True", After(output, "show"));
        Assert.Contains("RadioButton #SceneToolbar_RotateToolToggle \"Rotate\" = True", After(output, "show"));
        Assert.Contains("col-robot(Clone)plinth (0.00, -0.03, 0.80)", After(output, "send SceneToolbar Grab"));
        string card = After(output, "mouse 616 295");
        Assert.Contains("Label #CollectibleName \"Golden Robot\"", card);
        Assert.Contains("Button #DeleteButton \"Delete\"", card);
        Assert.DoesNotContain("col-robot(Clone)", After(output, "click DeleteButton"));
        Assert.Contains("\"HoverCardEnabled\": 0", File.ReadAllText(Path.Combine(data, "PlayerPrefs.json")));
    }

    [Fact]
    public void AccessoryPanelAddsRenamesAndRemovesCopies()
    {
        using var backend = new Backend();
        string output = Run(backend, NewCreationInTheCave, Continue, new[]
        {
            "click AccessoryPlacementCard_Select_acc-balloon", "click AccessoryPanel_Add", "until \"Placed (1)\" 5", "click AccessoryPanel_Add", "until \"Placed (2)\" 5",
            "click AccessoryInstance_Rename", "type RenameEntry Left balloon", "blur RenameEntry", "show", "click AccessoryInstance_Delete", "wait 1", "show", "scene"
        });

        AssertNoFaults(output);
        Assert.Contains("Foldout #asset \"Accessories (3)\"", output);
        string two = After(output, "show");
        Assert.Contains("Label #ItemCount \"2\"", two);
        Assert.Contains("Label #EntryLabel \"Left balloon\"", two);
        Assert.Contains("Label #EntryLabel \"Red Balloon:1\"", two);
        string one = After(output, "click AccessoryInstance_Delete");
        Assert.Contains("Label #AccessoryEntriesLabel \"Placed (1)\"", one);
        Assert.DoesNotContain("Left balloon", one);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(After(one, "scene"), "acc-balloon\\(Clone\\)plinth"));
    }

    [Fact]
    public void FirstPersonMovesThePlayerResetViewAndFlyModeBringTheCameraBack()
    {
        using var backend = new Backend();
        string output = Run(backend, NewCreationInTheCave, Continue, new[]
        {
            "click SceneToolbar_PlayerMode", "wait 2", "show", "send Player(Clone) Move 0,0,1", "wait 1", "send Player(Clone) Move 0,0,0", "scene",
            "click SceneToolbar_ResetView", "wait 1", "scene", "click SceneToolbar_EditorMode", "wait 1", "scene", "show"
        });

        AssertNoFaults(output);
        Assert.Contains("RadioButton #SceneToolbar_PlayerMode \"First person\" = True", After(output, "show"));
        Assert.DoesNotContain("UIDocument #PlacementPanel", After(output, "show").Split("> send")[0]);
        Assert.Matches(@"Player\(Clone\) \(0\.00, [0-9.]+, [1-9][0-9.]*\)", After(output, "send Player(Clone) Move 0,0,1").Split("> click")[0]);
        Assert.Contains("Player(Clone) (0.00, 1.50, 0.00)", After(output, "click SceneToolbar_ResetView"));
        string fly = After(output, "click SceneToolbar_EditorMode");
        Assert.Contains("  Main Camera (0.00, 1.50, 0.00)", fly);
        Assert.Contains("RadioButton #SceneToolbar_EditorMode \"Fly\" = True", fly);
        Assert.Contains("UIDocument #PlacementPanel", fly);
    }
}
