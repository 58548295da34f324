/*
 * The HUD and its keys: J15 (non-drinking mode), J16 (manual keys), J17 (show and hide), J18 (move
 * the board) and J19 (the HUD), through key presses, the mouse and what each Repaint drew.
 */
using System.Linq;
using PeakOfDrinking;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Tests.World;

namespace Tests;

/// <summary>
/// Tests the board and its keys by driving a simulated host: each test starts a fresh level with
/// Fresh and adds scouts. It then presses keys with Tap or drags the mouse, and advances time with
/// Host.Frame. Last, it checks the Tracker's scores and feed, the saved config text, and what the
/// last Repaint drew, read through Texts and Host.Drawn. Board takes the rectangle of the first
/// draw without text, so it is only meaningful after a frame has drawn the board.
/// </summary>
public class HudTests
{
    /// <summary>
    /// The board's panel, the first texture drawn.
    /// </summary>
    private static Rect Board => Host.Drawn.First(d => d.Text == null).Rect;

    /// <summary>
    /// Presses the left button where the mouse is, moves it to (x, y) and lets go, a frame each.
    /// </summary>
    private static void Drag(float x, float y)
    {
        // Press, move and release each get their own frame, so the plugin sees the three as
        // separate updates.
        Host.PressMouse();
        Host.Frame();
        Host.MoveMouse(x, y);
        Host.Frame();
        Host.ReleaseMouse();
        Host.Frame();
    }

    [Fact]
    public void F8_adds_a_drink_F9_removes_one_down_to_zero_and_F10_clears_the_board()
    {
        Fresh();
        Character you = Scout("You", local: true);
        Tap(Key.F8);
        Tap(Key.F8);
        Assert.Equal(2, Drinks(you));
        Assert.Equal("You: +1  manual", LastFeed);
        // Two F8 taps give 2 drinks; three F9 taps then stop at 0 rather than going below, and the
        // feed still records the last -1.
        Tap(Key.F9);
        Tap(Key.F9);
        Tap(Key.F9);
        Assert.Equal(0, Drinks(you));
        Assert.Equal("You: -1  manual", LastFeed);
        // F10 empties the scores, and the board then shows its empty-board line.
        Tap(Key.F10);
        Assert.Empty(Tracker.Scores);
        Assert.Contains("Scoreboard cleared", Texts);
        Assert.Contains("Nobody has to drink yet", Texts);
    }

    [Fact]
    public void F7_hides_the_board_as_a_kept_setting_and_shows_it_again()
    {
        Fresh();
        Scout("You", local: true);
        Tap(Key.F7);
        Assert.Contains("ShowScoreboard = False", Config);
        Assert.Equal(new[] { "Scoreboard hidden - F7 to show" }, Texts);
        // Four seconds later the hidden notice has expired and nothing is drawn.
        Host.Frame(4f);
        Assert.Empty(Texts);
        Tap(Key.F7);
        Assert.Contains("ShowScoreboard = True", Config);
        Assert.Contains("PEAK OF DRINKING", Texts);
    }

    [Fact]
    public void F6_frees_the_cursor_and_a_drag_moves_the_board_saves_its_place_and_keeps_it_on_screen()
    {
        Fresh();
        Scout("You", local: true);
        Host.Frame();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Tap(Key.F6);
        Host.Frame();
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));

        // Input System coordinates count from the bottom of the 1080 pixel screen.
        Host.MoveMouse(Board.x + 10f, 1080f - Board.y - 10f);
        // The start point is 10 px inside the board's top-left corner, so ending at (110, 210)
        // from the top puts the board at (100, 200), and that place is saved.
        Drag(110f, 1080f - 210f);
        Assert.Equal((100f, 200f), (Board.x, Board.y));
        Assert.Contains("PositionX = 100\n", Config);
        Assert.Contains("PositionY = 200\n", Config);

        // A drag far past the bottom-right is clamped: the bottom edge stops at 1080 and the left
        // edge at 1620, and the clamped x is what gets saved.
        Drag(5000f, -500f);
        Assert.Equal((1620f, 1080f), (Board.x, Board.y + Board.height));
        Assert.Contains("PositionX = 1620\n", Config);

        // Once the local scout is gone and the board cleared, nothing is drawn, so a press where
        // the board stood drags nothing and saves no new place.
        Character.localCharacter = null;
        Tap(Key.F10);
        Host.MoveMouse(1630f, 10f);
        Drag(110f, 1080f - 210f);
        Assert.Empty(Host.Drawn);
        Assert.Contains("PositionX = 1620\n", Config);

        // A second F6 locks the cursor again.
        Tap(Key.F6);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void The_board_ranks_finishes_then_drinks_beside_the_feed_and_the_toast()
    {
        Fresh();
        Character you = Scout("You", local: true), bob = Scout("Bob"), carl = Scout("Carl");
        // This frame lets the poll see Bob unhurt first, so the injury added later counts as
        // damage.
        Host.Frame();
        Thing<Campfire>().Light_Rpc(true);
        bob.refs.afflictions!.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.2f);
        Host.Frame();
        Scoutmaster().RPCA_GrabAttach(you.photonView!);
        Host.Frame();

        // You ranks first with the finish from the Scoutmaster's grab, Bob second with the extra
        // drink from damage, and Carl last.
        Assert.Equal(new[] { "You", "Bob", "Carl" }, Texts.Where(t => t is "You" or "Bob" or "Carl"));
        // Last picks the coloured label over its black shadow, which Texts also leaves out.
        Assert.Equal(new Color(1f, 0.78f, 0.25f), Host.Drawn.Last(d => d.Text == "You").Color);
        Assert.Contains("Bob: +1  took damage", Texts);
        Assert.Contains("You: FINISH  caught by the Scoutmaster", Texts);
        Assert.Contains("FINISH YOUR DRINK", Texts);
        Assert.Contains("caught by the Scoutmaster", Texts);
        // At 4.6 s the finish toast is gone but the feed line stays; after 10 s more the feed line
        // is gone too and the key help shows.
        Host.Frame(4.6f);
        Assert.DoesNotContain("FINISH YOUR DRINK", Texts);
        Assert.Contains("Bob: +1  took damage", Texts);
        Host.Frame(10f);
        Assert.DoesNotContain("Bob: +1  took damage", Texts);
        Assert.Contains("F7 hide   F6 move   F8 +1   F9 -1   F10 clear", Texts);
    }

    [Fact]
    public void The_scream_meter_shows_the_local_level_and_the_hud_scales_with_the_screen()
    {
        Fresh();
        Plugin.ScreamMeter.Value = true;
        Character you = Scout("You", local: true);
        // One mic sample of 0.5 fills the meter bar to half of 276, that is 138 px.
        Mouth(you).ProcessMicData(new[] { 0.5f });
        Host.Frame();
        Assert.Contains(Host.Drawn, d => d.Text == null && d.Rect.width == 276f * 0.5f);
        try
        {
            // At a 2160-pixel screen the board is 600 wide; finally puts the height back, since
            // the screen is static and shared by later tests.
            Screen.height = 2160;
            Host.Frame();
            Assert.Equal(600f, Board.width);
        }
        finally
        {
            Screen.height = 1080;
        }
    }

    [Fact]
    public void Non_drinking_mode_counts_in_jacks()
    {
        Fresh();
        // Passing out asks for 2 jumping jacks, matching its two drinks, and a Scoutmaster catch
        // asks for 7, the JacksPerFinish value from the seeded file. With StepJacks, the one-drink
        // campfire reads in the singular.
        Plugin.NonDrinking.Value = true;
        Character you = Scout("You", local: true);
        Host.Frame();
        Assert.Contains("jacks   finish", Texts);
        Assert.Contains("Nobody has to jump yet", Texts);
        you.data.passedOut = true;
        Host.Frame();
        Assert.Contains("2 JUMPING JACKS", Texts);
        Scoutmaster().RPCA_GrabAttach(you.photonView!);
        Host.Frame();
        Assert.Contains("7 JUMPING JACKS", Texts);
        Plugin.Exercise.Value = ExerciseKind.StepJacks;
        Thing<Campfire>().Light_Rpc(true);
        Host.Frame();
        Assert.Contains("1 STEP JACK", Texts);
    }
}
