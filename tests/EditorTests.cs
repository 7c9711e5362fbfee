using System;
using System.Linq;
using Xunit;

// The creation editor: opening it (new creation, a space, a saved creation), leaving it.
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

    static string Run(Backend backend, params string[][] parts)
    {
        return ProgramSession.Run(backend, ProgramSession.NewDataFolder(), Login.Concat(parts.SelectMany(p => p)).ToArray());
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
        Assert.Contains("Scene env-meadow (active)\n  col-robot(Clone)plinth (1.00, 0.00, 2.00)", own.Replace("\r", ""));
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
        Assert.Contains("Scene env-cave (active)\n  col-robot(Clone)plinth", stayed.Replace("\r", ""));
        string left = After(output, "click ConfirmModal_Confirm");
        Assert.Contains("Scene Menus (active)", left);
        Assert.DoesNotContain("col-robot", left);
    }
}
