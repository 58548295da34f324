/*
 * Rules counted through the hooks on the game's methods: J3-J7 and J11-J14.
 */
using PeakOfDrinking;
using UnityEngine;
using Xunit;
using static Tests.World;
using STATUSTYPE = CharacterAfflictions.STATUSTYPE;

namespace Tests;

/// <summary>
/// Each test calls Fresh() first, then reads its results through Drinks, Finishes, LastFeed and
/// Tracker, so each test's counts are expected to start from zero.
/// </summary>
public class EventTests
{
    /// <summary>
    /// A totalUses above zero makes the item's first GetData&lt;OptionableIntItemData&gt; start
    /// with that many uses; zero leaves HasData false, which is how the fuel tests build items
    /// without uses.
    /// </summary>
    private static Item NewItem(string name, int uses, Character? holder)
    {
        Item item = Thing<Item>();
        item.itemName = name;
        item.totalUses = uses;
        item.holderCharacter = holder;
        return item;
    }

    /// <summary>
    /// The game hands the mouth its microphone data every frame.
    /// </summary>
    private static void Speak(AnimatedMouth mouth, float seconds, params float[] buffer)
    {
        // Every callback hands in the same buffer, and ProcessMicData keeps the loudest absolute
        // sample: {0.1, -0.8, 0.3} gives 0.8, and an empty buffer gives 0.
        Wait(seconds, () => mouth.ProcessMicData(buffer));
    }

    [Fact]
    public void A_lit_campfire_gives_every_living_scout_a_drink()
    {
        Fresh();
        Character you = Scout("You", local: true), bob = Scout("Bob"), carl = Scout("Carl");
        carl.data.dead = true;
        Thing<Campfire>().Light_Rpc(true);
        // Carl is dead, so only the two living scouts are expected to get the checkpoint drink.
        Assert.Equal((1, 1, 0), (Drinks(you), Drinks(bob), Drinks(carl)));
        Assert.Equal("You: +1  reached a checkpoint", Tracker.Feed[0].Text);
        Assert.Equal("DRINK\nreached a checkpoint", Tracker.ToastText);
    }

    [Fact]
    public void A_campfire_counts_nothing_without_updateSegment_or_within_5_s()
    {
        Fresh();
        Character you = Scout("You", local: true);
        Campfire fire = Thing<Campfire>();
        // With updateSegment false the lighting must count nothing, even though the stub still
        // marks the fire lit.
        fire.Light_Rpc(false);
        Assert.Equal(0, Drinks(you));
        fire.Light_Rpc(true);
        // The frame moves Time.time on by 4.8 s, so the next lighting falls inside the 5 s window;
        // the 0.4 s frame below brings the gap to 5.2 s and lets the third lighting count.
        Host.Frame(4.8f);
        fire.Light_Rpc(true);
        Assert.Equal(1, Drinks(you));
        Host.Frame(0.4f);
        fire.Light_Rpc(true);
        Assert.Equal(2, Drinks(you));
    }

    [Fact]
    public void Opening_a_locked_bag_gives_the_nearest_scout_within_10_m_a_drink()
    {
        Fresh();
        Character you = Scout("You", local: true, x: 8f), bob = Scout("Bob", x: 3f);
        Thing<Luggage>().OpenLuggageRPC(true);
        // Bob at x 3 is expected to drink rather than You at x 8, so the drink goes to a single
        // scout.
        Assert.Equal((0, 1), (Drinks(you), Drinks(bob)));
        Assert.Equal("Bob: +1  opened luggage", LastFeed);
    }

    [Fact]
    public void Luggage_counts_nothing_for_a_respawn_chest_an_open_bag_no_items_or_nobody_near()
    {
        Fresh();
        Scout("You", local: true);
        // RespawnChest derives from Luggage and so reaches the same OpenLuggageRPC, yet it must
        // count nothing.
        Thing<RespawnChest>().OpenLuggageRPC(true);
        Luggage bag = Thing<Luggage>();
        bag.OpenLuggageRPC(false);
        // The first call already set the bag's state to Open, so this opening is the already-open
        // case.
        bag.OpenLuggageRPC(true);
        // A bag placed at x 10.5 is the nobody-near case.
        Thing<Luggage>(x: 10.5f).OpenLuggageRPC(true);
        Assert.Empty(Tracker.Scores);
    }

    [Fact]
    public void Spending_the_last_use_of_an_item_gives_its_holder_a_drink_once()
    {
        Fresh();
        Character you = Scout("You", local: true);
        Action_ReduceUses rope = NewItem("Rope Spool", 2, you).gameObject.AddComponent<Action_ReduceUses>();
        // The first call takes the rope from 2 uses to 1, so nothing counts yet.
        rope.ReduceUsesRPC();
        Assert.Equal(0, Drinks(you));
        rope.ReduceUsesRPC();
        // The second call above took the count from 1 to 0 and paid the drink; here the stub finds
        // Value 0 and leaves it, so the total stays 1.
        rope.ReduceUsesRPC();
        Assert.Equal(1, Drinks(you));
        Assert.Equal("You: +1  used up rope spool", LastFeed);
    }

    [Fact]
    public void A_spent_item_falls_back_to_its_last_holder_and_a_single_use_item_counts_nothing()
    {
        Fresh();
        Character you = Scout("You", local: true), bob = Scout("Bob");
        // A bandage with one use also reaches 0, but single-use items must give no drink.
        NewItem("Bandage", 1, you).gameObject.AddComponent<Action_ReduceUses>().ReduceUsesRPC();
        Item dropped = NewItem("Chalk", 2, null);
        // The chalk has no holder, so the spent-item drink is expected to fall back to this last
        // holder.
        dropped.lastHolderCharacter = bob;
        Action_ReduceUses chalk = dropped.gameObject.AddComponent<Action_ReduceUses>();
        chalk.ReduceUsesRPC();
        chalk.ReduceUsesRPC();
        Assert.Equal((0, 1), (Drinks(you), Drinks(bob)));
    }

    [Fact]
    public void A_fuel_item_run_empty_gives_its_holder_a_drink_after_1_5_s()
    {
        Fresh();
        Character you = Scout("You", local: true);
        // Zero uses keeps the lantern out of the uses rule, so only its usage percentage can
        // trigger a drink.
        Item lantern = NewItem("Lantern", 0, you);
        lantern.SetUseRemainingPercentage(0.3f);
        lantern.SetUseRemainingPercentage(0f);
        // At 1.3 s the 1.5 s delay has not run out; the next 0.4 s brings it to 1.7 s.
        Wait(1.3f);
        Assert.Equal(0, Drinks(you));
        Wait(0.4f);
        Assert.Equal(1, Drinks(you));
        Assert.Equal("You: +1  used up lantern", LastFeed);
    }

    [Fact]
    public void Fuel_counts_nothing_when_refilled_within_1_5_s_already_empty_or_on_an_item_with_uses()
    {
        Fresh();
        Character you = Scout("You", local: true);
        Item lantern = NewItem("Lantern", 0, you);
        lantern.SetUseRemainingPercentage(0.3f);
        lantern.SetUseRemainingPercentage(0f);
        // Setting fuel inside the 1.5 s delay is the refill case, which must cancel the pending
        // drink.
        lantern.GetData<FloatItemData>(DataEntryKey.Fuel).Value = 60f;
        // The torch goes straight to 0 with no earlier non-zero percentage: the already-empty
        // case.
        NewItem("Torch", 0, you).SetUseRemainingPercentage(0f);
        // Three uses make the flare an item with uses, so its percentage reaching 0 must count
        // nothing.
        Item flare = NewItem("Flare", 3, you);
        flare.SetUseRemainingPercentage(0.5f);
        flare.SetUseRemainingPercentage(0f);
        // Two seconds outlasts the 1.5 s delay, so any pending drink would have been paid by now.
        Wait(2f);
        Assert.Empty(Tracker.Scores);
    }

    [Fact]
    public void Eating_food_gives_the_eater_a_drink()
    {
        Fresh();
        Character you = Scout("You", local: true), bob = Scout("Bob");
        Item apple = NewItem("Red Apple", 1, bob);
        apple.gameObject.AddComponent<Action_RestoreHunger>();
        // Bob holds the apple but You eats it, and the drink is expected to go to the eater.
        apple.Consume(you.photonView!.ViewID);
        Assert.Equal((1, 0), (Drinks(you), Drinks(bob)));
        Assert.Equal("You: +1  ate red apple", LastFeed);
        Assert.Equal("DRINK\nate red apple", Tracker.ToastText);
    }

    [Fact]
    public void Food_falls_back_to_the_holder_and_counts_only_single_use_hunger_items()
    {
        Fresh();
        Character you = Scout("You", local: true), bob = Scout("Bob");
        Item berry = NewItem("Berry", 1, bob);
        berry.gameObject.AddComponent<Action_ModifyStatus>().statusType = STATUSTYPE.Hunger;
        // With consumer id -1 the drink is expected to fall back to Bob, the holder.
        berry.Consume(-1);
        Item shroom = NewItem("Shroom", 1, you);
        // A Poison status is not hunger, so the shroom must count nothing.
        shroom.gameObject.AddComponent<Action_ModifyStatus>().statusType = STATUSTYPE.Poison;
        shroom.Consume(you.photonView!.ViewID);
        Item soup = NewItem("Soup", 3, you);
        soup.gameObject.AddComponent<Action_RestoreHunger>();
        // The soup has three uses, so it is not single-use and must count nothing.
        soup.Consume(you.photonView!.ViewID);
        Assert.Equal((0, 1), (Drinks(you), Drinks(bob)));
    }

    [Fact]
    public void A_scream_held_for_0_4_s_gives_two_drinks_then_cools_down_for_8_s()
    {
        Fresh();
        Character you = Scout("You", local: true);
        AnimatedMouth mouth = Mouth(you);
        Speak(mouth, 0.6f, 0.1f, -0.8f, 0.3f);
        Assert.Equal(2, Drinks(you));
        Assert.Equal("DRINK x2\nscreamed", Tracker.ToastText);
        // The local level is the 0.8 peak of the buffer, compared to three decimals.
        Assert.Equal(0.8f, Tracker.LocalMicLevel, 3);
        Speak(mouth, 6f, 0.8f);
        // Speaking loud for 6 s and then silent for 1 s stays inside the 8 s cooldown, so the
        // count stays at 2.
        Speak(mouth, 1f, 0f);
        Assert.Equal(2, Drinks(you));
        // This scream starts 7.6 s after the first and runs to 9.1 s, beyond the cooldown, so it
        // pays two more.
        Speak(mouth, 1.5f, 0.8f);
        Assert.Equal(4, Drinks(you));
    }

    [Fact]
    public void A_remote_scream_is_read_from_the_voice_handler_and_a_short_one_counts_nothing()
    {
        Fresh();
        Scout("You", local: true);
        Character bob = Scout("Bob");
        AnimatedMouth mouth = Mouth(bob);
        mouth.VoiceHandler = new VoiceHandler { LastReadSquaredMax = 0.36f };
        // Speak with no samples keeps the mouth's amplitude at 0, so only the voice handler's
        // value can make this scream loud.
        Speak(mouth, 0.3f);
        mouth.VoiceHandler.LastReadSquaredMax = 0.01f;
        // The quiet reading splits the loud time into two 0.3 s stretches, each too short to
        // count.
        Speak(mouth, 0.3f);
        mouth.VoiceHandler.LastReadSquaredMax = 0.36f;
        Speak(mouth, 0.3f);
        Assert.Equal(0, Drinks(bob));
        // Two loud 0.3 s stretches in a row make 0.6 s, past the 0.4 s hold.
        Speak(mouth, 0.3f);
        Assert.Equal(2, Drinks(bob));
    }

    [Fact]
    public void An_explosion_gives_two_drinks_instead_of_the_damage_drink_once_in_2_s()
    {
        Fresh();
        Character you = Scout("You", local: true), bob = Scout("Bob", x: 20f);
        Host.Frame();
        AOE blast = Thing<AOE>();
        blast.Explode();
        Wait(1f);
        // Each Explode adds 0.3 injury, and this second blast comes 1 s after the first, inside
        // the 2 s window, so it adds injury but no drinks.
        blast.Explode();
        Wait(1f);
        Assert.Equal((2, 0), (Drinks(you), Drinks(bob)));
        Assert.Equal("You: +2  caught in an explosion", LastFeed);
        // Injury above 0.5 can only come from both 0.3 blasts, which shows the damage still
        // landed.
        Assert.True(you.refs.afflictions!.GetCurrentStatus(STATUSTYPE.Injury) > 0.5f);
    }

    [Fact]
    public void The_Scoutmaster_catching_a_scout_makes_them_finish()
    {
        Fresh();
        Character you = Scout("You", local: true);
        // RPCA_GrabAttach takes the Character from the view's GameObject, so You is the grabbed
        // scout.
        Scoutmaster().RPCA_GrabAttach(you.photonView!);
        Assert.Equal((1, 0), (Finishes(you), Drinks(you)));
        Assert.Equal("You: FINISH  caught by the Scoutmaster", LastFeed);
        Assert.Equal("FINISH YOUR DRINK\ncaught by the Scoutmaster", Tracker.ToastText);
    }

    [Fact]
    public void The_Scoutmaster_counts_once_in_20_s_and_other_grabs_count_nothing()
    {
        Fresh();
        Character you = Scout("You", local: true), bob = Scout("Bob");
        CharacterGrabbing hands = Scoutmaster();
        hands.RPCA_GrabAttach(you.photonView!);
        Host.Frame(19f);
        // This grab comes 19 s after the first, inside the 20 s window.
        hands.RPCA_GrabAttach(you.photonView!);
        Host.Frame(2f);
        // Bob's hands are a plain CharacterGrabbing, not the Scoutmaster's, so this grab must not
        // count even 21 s on.
        bob.gameObject.AddComponent<CharacterGrabbing>().RPCA_GrabAttach(you.photonView!);
        Assert.Equal(1, Finishes(you));
        hands.RPCA_GrabAttach(you.photonView!);
        Assert.Equal(2, Finishes(you));
    }

    [Fact]
    public void The_end_of_the_game_finishes_those_who_peaked_else_everyone()
    {
        Fresh();
        // CheckWinCondition uses >=, so a living scout standing exactly at SummitHeight has
        // peaked.
        Character you = Scout("You", local: true, y: Character.SummitHeight), bob = Scout("Bob");
        you.RPCEndGame();
        Assert.Equal((1, 0), (Finishes(you), Finishes(bob)));
        Assert.Equal("You: FINISH  you PEAKED!", LastFeed);
        Host.Frame(11f);
        you.data.dead = true;
        // Eleven seconds clears the 10 s window, and with You dead no one passes
        // CheckWinCondition, so everyone finishes.
        you.RPCEndGame();
        Assert.Equal((2, 1), (Finishes(you), Finishes(bob)));
        Assert.Equal("Bob: FINISH  everyone died", LastFeed);
    }

    [Fact]
    public void The_end_of_the_game_counts_once_in_10_s_and_each_finish_can_be_switched_off()
    {
        Fresh();
        Character you = Scout("You", local: true, y: Character.SummitHeight);
        // Setting Value also writes the config file through ConfigFile.Save.
        Plugin.FinishPeak.Value = false;
        you.RPCEndGame();
        Plugin.FinishPeak.Value = true;
        Host.Frame(9f);
        // This call comes 9 s after the switched-off one, and it is expected to count nothing.
        you.RPCEndGame();
        Assert.Equal(0, Finishes(you));
        Host.Frame(2f);
        you.RPCEndGame();
        Assert.Equal(1, Finishes(you));
        Host.Frame(11f);
        you.data.dead = true;
        // With the everyone-dies finish off, You's death must add no finish.
        Plugin.FinishEveryoneDies.Value = false;
        you.RPCEndGame();
        Assert.Equal(1, Finishes(you));
    }
}
