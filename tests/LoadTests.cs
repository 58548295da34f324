/*
 * J1 (load and settings), J2 (runs and scenes) and J20 (errors contained).
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using PeakOfDrinking;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Tests.World;

namespace Tests;

/// <summary>
/// Tests loading, run and scene handling, and how errors in hooks are contained. They check the
/// config's sections and keys, the number of patched methods, and the warning for a missing game
/// method. They also check that lighting a second campfire counts nothing, when the board is
/// cleared or kept across scenes, and that a throwing hook is logged only once while the game
/// method still finishes its work.
/// </summary>
public class LoadTests
{
    [Fact]
    public void Load_binds_every_setting_from_the_file_and_applies_the_hooks()
    {
        Fresh();
        Assert.Contains("[Info: PeakOfDrinking] PeakOfDrinking 1.5.2 loaded", AllLog);
        // 35 key lines across six numbered sections are written, and the seeded JacksPerFinish = 7
        // is kept instead of being replaced.
        Assert.Equal(35, Regex.Matches(Config, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Equal(new[] { "[0. Mode]", "[1. Drink once]", "[2. Drink twice]", "[3. Finish your drink]", "[4. Tuning]", "[5. HUD]" },
            Regex.Matches(Config, @"^\[.*\]$", RegexOptions.Multiline).Select(m => m.Value));
        Assert.Equal(7, Plugin.JacksPerFinish.Value);
        Assert.Contains("JacksPerFinish = 7", Config);
        Assert.Contains("ScreamLevel = 0.55", Config);
        // Try is called by reflection with a method name Campfire lacks; it logs a warning instead
        // of throwing.
        Assert.Equal(11, Harmony.GetAllPatchedMethods().Count());
        typeof(PeakOfDrinking.Patches).GetMethod("Try", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object?[] { new Harmony("missing"), typeof(Campfire), "Light", null, "CampfireLitPostfix" });
        Assert.Contains("[Warning: PeakOfDrinking] Campfire.Light not found - that rule will not be counted", Log);

        Character you = Scout("You", local: true);
        Thing<Campfire>().Light_Rpc(true);
        Assert.Equal(1, Drinks(you));
        // With Checkpoint set to 0 and ten seconds passed, a second campfire still adds nothing.
        Plugin.Checkpoint.Value = 0;
        Host.Frame(10f);
        Thing<Campfire>().Light_Rpc(true);
        Assert.Equal(1, Drinks(you));
    }

    [Fact]
    public void Airport_then_a_level_clears_the_board_and_level_to_level_keeps_it()
    {
        Fresh();
        // With no local scout, lighting a campfire records nothing for Bob.
        Scout("Bob");
        Thing<Campfire>().Light_Rpc(true);
        Assert.Empty(Tracker.Scores);

        Character you = Scout("You", local: true);
        Thing<Campfire>().Light_Rpc(true);
        // Going from one level to the next keeps the board, while the Airport followed by a level
        // clears scores and feed.
        SceneManager.LoadScene("Level_1");
        Assert.Equal(1, Drinks(you));

        SceneManager.LoadScene("Airport");
        you = Scout("You", local: true);
        Host.Frame(10f);
        Thing<Campfire>().Light_Rpc(true);
        Assert.Equal(1, Drinks(you));

        SceneManager.LoadScene("Level_2");
        Assert.Empty(Tracker.Scores);
        Assert.Empty(Tracker.Feed);

        // With ResetOnNewRun off, the Airport followed by a level keeps the board.
        Plugin.ResetOnNewRun.Value = false;
        Scout("You", local: true);
        Host.Frame(10f);
        Thing<Campfire>().Light_Rpc(true);
        SceneManager.LoadScene("Airport");
        SceneManager.LoadScene("Level_3");
        Assert.NotEmpty(Tracker.Scores);
    }

    [Fact]
    public void An_exception_in_a_hook_is_logged_once_and_the_game_method_still_runs()
    {
        Fresh();
        Character you = Scout("You", local: true);
        // An item on no GameObject makes the plugin's food check throw.
        Item loose = new() { holderCharacter = you };
        // The first Consume throws inside the plugin, yet the game method still moves the holder
        // into lastHolderCharacter; the repeat with the same error is not logged again, and the
        // next campfire still counts.
        loose.Consume(-1);
        loose.holderCharacter = you;
        loose.Consume(-1);

        Assert.Single(Regex.Matches(Log, @"\[Error: PeakOfDrinking\] \[Consume\] System.NullReferenceException"));
        Assert.Null(loose.holderCharacter);
        Assert.Same(you, loose.lastHolderCharacter);
        Thing<Campfire>().Light_Rpc(true);
        Assert.Equal(1, Drinks(you));
    }
}
