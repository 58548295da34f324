/*
 * Rules counted from the per-frame poll: J8 (damage and poison), J9 (unconscious and revive) and
 * J10 (big fall).
 */
using UnityEngine;
using Xunit;
using static Tests.World;
using STATUSTYPE = CharacterAfflictions.STATUSTYPE;

namespace Tests;

/// <summary>
/// Drives the per-frame poll by changing a scout's afflictions, state flags and position between
/// frames, then checks the drinks and feed lines that result. Hurt and Move wrap the two common
/// changes, each followed by frames, so the poll compares one frame's state with the previous one.
/// </summary>
public class PollTests
{
    /// <summary>
    /// Adds 0.1 of a status and runs one frame, so the poll sees the rise.
    /// </summary>
    private static void Hurt(Character c, STATUSTYPE type = STATUSTYPE.Injury)
    {
        c.refs.afflictions!.AddStatus(type, 0.1f);
        Host.Frame();
    }

    /// <summary>
    /// Frames of a tenth of a second, moving the scout by the given height each frame.
    /// </summary>
    private static void Move(Character c, int frames, float dy)
    {
        // frames / 10 seconds turns back into the same number of tenth-second frames inside Wait,
        // with dy applied before each: 10 frames of -2 make a 20 m drop.
        Wait(frames / 10f, () =>
        {
            Vector3 p = c.transform.position;
            c.transform.position = new Vector3(p.x, p.y + dy, p.z);
        });
    }

    [Fact]
    public void Damage_counts_again_only_after_the_gap_and_poison_on_its_own()
    {
        Fresh();
        Character you = Scout("You", local: true);
        Host.Frame();
        // Hits 2 s and then 3 s after this one add nothing, while one 4.5 s after those counts
        // again.
        Hurt(you);
        Assert.Equal("You: +1  took damage", LastFeed);
        Wait(2f);
        Hurt(you);
        Wait(3f);
        Hurt(you);
        Assert.Equal(1, Drinks(you));
        Wait(4.5f);
        Hurt(you);
        Assert.Equal(2, Drinks(you));
        // Poison counts at once, even though damage just counted.
        Hurt(you, STATUSTYPE.Poison);
        Assert.Equal("You: +1  got poisoned", LastFeed);
    }

    [Fact]
    public void A_scout_already_hurt_or_down_when_first_seen_owes_nothing()
    {
        Fresh();
        Character you = Scout("You", local: true);
        you.refs.afflictions!.AddStatus(STATUSTYPE.Injury, 0.5f);
        you.data.passedOut = true;
        // The first frame sees the scout already hurt and passed out, and the second sees no
        // change, so nothing counts.
        Host.Frame();
        Host.Frame();
        Assert.Empty(PeakOfDrinking.Tracker.Scores);
    }

    [Fact]
    public void Falling_unconscious_going_down_and_coming_back_give_two_drinks_each()
    {
        Fresh();
        Character you = Scout("You", local: true), bob = Scout("Bob");
        Host.Frame();
        you.data.passedOut = true;
        bob.data.dead = true;
        Host.Frame();
        Assert.Contains(PeakOfDrinking.Tracker.Feed, f => f.Text == "You: +2  fell unconscious");
        Assert.Equal("Bob: +2  went down", LastFeed);
        // Going down while already unconscious adds nothing: You ends at 2 for passing out plus 2
        // for coming back.
        you.data.dead = true;
        Host.Frame();
        you.data.dead = you.data.passedOut = false;
        Host.Frame();
        Assert.Equal((4, 2), (Drinks(you), Drinks(bob)));
        Assert.Equal("You: +2  brought back to life", LastFeed);
    }

    [Fact]
    public void A_fall_of_20_m_that_lands_gives_two_drinks()
    {
        Fresh();
        Character you = Scout("You", local: true, y: 100f);
        Wait(1f);
        // A second on the ground first, then 10 frames of -2 in the air, a 20 m drop that counts
        // nothing until the landing.
        you.data.isGrounded = false;
        Move(you, 10, -2f);
        Assert.Equal(0, Drinks(you));
        you.data.isGrounded = true;
        Host.Frame();
        Assert.Equal(2, Drinks(you));
        Assert.Equal("You: +2  fell 20 m", LastFeed);
    }

    [Fact]
    public void A_rope_descent_or_a_jump_of_over_30_m_in_one_frame_counts_nothing()
    {
        Fresh();
        Character you = Scout("You", local: true, y: 100f);
        Wait(1f);
        // A 20 m descent on a rope counts nothing, and neither does a single-frame drop of 31 m
        // between still frames.
        you.data.isRopeClimbing = true;
        Move(you, 10, -2f);
        you.data.isRopeClimbing = false;
        Move(you, 1, 0f);
        Move(you, 1, -31f);
        Move(you, 1, 0f);
        Assert.Empty(PeakOfDrinking.Tracker.Scores);
    }
}
