/*
 * Registers the add-on with BepInEx, binds every rule, tuning value, HUD setting and key to the
 * config file, and drives the rest of the add-on from Unity's callbacks. Awake stores the entries
 * in static fields that Tracker reads at each use, then subscribes to scene loads and hands a
 * Harmony instance named after the plugin id to Patches. Each frame, Update handles key presses,
 * lets Hud process dragging and asks Tracker to poll all characters, while OnGUI draws the HUD.
 * Each callback catches its own exceptions, so a failure is logged instead of escaping into
 * Unity's loop.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace PeakOfDrinking;

/// <summary>
/// Changes only the label that JacksText builds in non-drinking mode; the counts are the same for
/// both values.
/// </summary>
public enum ExerciseKind
{
    JumpingJacks,
    StepJacks
}

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "telridex.peakofdrinking";
    public const string Name = "PeakOfDrinking";
    public const string Version = "1.5.2";

    /// <summary>
    /// Assigned in Awake, like every field below: the null-forgiving initializers mean nothing may
    /// read them before Awake has run.
    /// </summary>
    internal static ManualLogSource Log = null!;

    /// <summary>
    /// Drinks per event. Tracker.Award returns without counting when the value is 0 or negative,
    /// which is how a rule is switched off.
    /// </summary>
    internal static ConfigEntry<int> ItemUsedUp = null!;
    internal static ConfigEntry<int> FoodEaten = null!;
    internal static ConfigEntry<int> Damage = null!;
    internal static ConfigEntry<int> LuggageOpened = null!;
    internal static ConfigEntry<int> Checkpoint = null!;
    internal static ConfigEntry<int> BigFall = null!;
    internal static ConfigEntry<int> Unconscious = null!;
    internal static ConfigEntry<int> Revived = null!;
    internal static ConfigEntry<int> Scream = null!;
    internal static ConfigEntry<int> Explosion = null!;

    /// <summary>
    /// Run-ending rules. Tracker.Finish counts these as finishes, separately from drinks.
    /// </summary>
    internal static ConfigEntry<bool> FinishScoutmaster = null!;
    internal static ConfigEntry<bool> FinishEveryoneDies = null!;
    internal static ConfigEntry<bool> FinishPeak = null!;

    internal static ConfigEntry<bool> NonDrinking = null!;
    internal static ConfigEntry<int> JacksPerFinish = null!;
    internal static ConfigEntry<ExerciseKind> Exercise = null!;

    /// <summary>
    /// Tuning for Tracker, read through .Value at every use rather than cached.
    /// </summary>
    internal static ConfigEntry<float> FallHeight = null!;
    /// <summary>
    /// Tracker raises it to at least one second when it trims old height samples.
    /// </summary>
    internal static ConfigEntry<float> FallWindow = null!; 
    internal static ConfigEntry<float> DamageGap = null!;
    internal static ConfigEntry<float> ScreamLevel = null!;
    internal static ConfigEntry<float> ScreamHold = null!;
    internal static ConfigEntry<float> ScreamCooldown = null!;
    internal static ConfigEntry<bool> ScreamMeter = null!;
    internal static ConfigEntry<bool> ResetOnNewRun = null!;

    internal static ConfigEntry<bool> ShowHud = null!;
    internal static ConfigEntry<bool> ShowToasts = null!;
    internal static ConfigEntry<bool> ShowKeyHint = null!;
    internal static ConfigEntry<float> HudScale = null!;
    internal static ConfigEntry<float> HudX = null!;
    internal static ConfigEntry<float> HudY = null!;

    /// <summary>
    /// Input System keys. A binding set to Key.None never fires, because Pressed returns false for
    /// it.
    /// </summary>
    internal static ConfigEntry<Key> ToggleKey = null!;
    internal static ConfigEntry<Key> ResetKey = null!;
    internal static ConfigEntry<Key> AddKey = null!;
    internal static ConfigEntry<Key> RemoveKey = null!;
    internal static ConfigEntry<Key> MoveKey = null!;

    /// <summary>
    /// Builds the non-drinking headline, plural with a trailing S: 1 gives "1 JUMPING JACK" and 3
    /// with StepJacks gives "3 STEP JACKS". A count of 0 also takes the plural form.
    /// </summary>
    internal static string JacksText(int count)
    {
        string what = Exercise.Value == ExerciseKind.StepJacks ? "STEP JACK" : "JUMPING JACK";
        return count == 1 ? "1 " + what : $"{count} {what}S";
    }

    /// <summary>
    /// The entries are bound before the scene hook is added, because OnSceneLoaded reaches Tracker
    /// code that reads ResetOnNewRun.
    /// </summary>
    private void Awake()
    {
        Log = Logger;

        NonDrinking = Config.Bind("0. Mode", "NonDrinkingMode", false,
            new ConfigDescription("Count jacks instead of drinks. Every drink becomes one jumping jack or step jack, so the numbers are the same in both modes."));
        Exercise = Config.Bind("0. Mode", "Exercise", ExerciseKind.JumpingJacks,
            new ConfigDescription("Non-drinking mode: which exercise to show, JumpingJacks or StepJacks."));
        JacksPerFinish = Config.Bind("0. Mode", "JacksPerFinish", 10,
            new ConfigDescription("Non-drinking mode: jacks instead of finishing your drink."));

        ItemUsedUp = Config.Bind("1. Drink once", "ItemUsedUp", 1, "Drinks when you use all the durability on an item. 0 = off.");
        FoodEaten = Config.Bind("1. Drink once", "FoodEaten", 1, "Drinks when you eat or drink a single-use item that changes your hunger. 0 = off.");
        Damage = Config.Bind("1. Drink once", "HealthOrPoisonDamage", 1, "Drinks when you take health (injury) or poison damage. 0 = off.");
        LuggageOpened = Config.Bind("1. Drink once", "LuggageOpened", 1, "Drinks when you open luggage. 0 = off.");
        Checkpoint = Config.Bind("1. Drink once", "Checkpoint", 1, "Drinks for every living scout when a campfire checkpoint is lit. 0 = off.");

        BigFall = Config.Bind("2. Drink twice", "BigFall", 2, "Drinks when you fall and lose a significant amount of progress. 0 = off.");
        Unconscious = Config.Bind("2. Drink twice", "Unconscious", 2, "Drinks when you fall unconscious. 0 = off.");
        Revived = Config.Bind("2. Drink twice", "Revived", 2, "Drinks when you are brought back to life. 0 = off.");
        Explosion = Config.Bind("2. Drink twice", "Explosion", 2,
            "Drinks when you are caught in a blast that hurts you (exploding spore pods, dynamite and the other biomes' explosives). Replaces the damage / poison drink for that hit. 0 = off.");
        Scream = Config.Bind("2. Drink twice", "Scream", 2, "Drinks when you audibly scream in game. 0 = off.");

        FinishScoutmaster = Config.Bind("3. Finish your drink", "CaughtByScoutmaster", true,
            new ConfigDescription("Finish your drink when the Scoutmaster catches you."));
        FinishEveryoneDies = Config.Bind("3. Finish your drink", "EveryoneDies", true,
            new ConfigDescription("Everyone finishes their drink when the whole party dies."));
        FinishPeak = Config.Bind("3. Finish your drink", "ReachThePeak", true,
            new ConfigDescription("Finish your drink when you climb the mountain and PEAK."));

        FallHeight = Config.Bind("4. Tuning", "FallHeightMeters", 15f,
            new ConfigDescription("How many metres of height you must lose for a fall to count as 'significant'."));
        FallWindow = Config.Bind("4. Tuning", "FallWindowSeconds", 8f,
            new ConfigDescription("The height must be lost within this many seconds."));
        DamageGap = Config.Bind("4. Tuning", "DamageGapSeconds", 4f,
            new ConfigDescription("Damage that keeps ticking (poison, repeated hits) only counts again after this many seconds without new damage of that kind."));
        ScreamLevel = Config.Bind("4. Tuning", "ScreamLevel", 0.55f,
            new ConfigDescription("Microphone loudness (0-1) that counts as a scream. Turn on ScreamMeter to find a good value."));
        ScreamHold = Config.Bind("4. Tuning", "ScreamHoldSeconds", 0.4f,
            new ConfigDescription("How long the loudness must stay above ScreamLevel."));
        ScreamCooldown = Config.Bind("4. Tuning", "ScreamCooldownSeconds", 8f,
            new ConfigDescription("Minimum time between two counted screams from the same scout."));
        ScreamMeter = Config.Bind("4. Tuning", "ScreamMeter", false,
            new ConfigDescription("Show your live microphone loudness on the HUD, for tuning ScreamLevel."));
        ResetOnNewRun = Config.Bind("4. Tuning", "ResetOnNewRun", true,
            new ConfigDescription("Clear the scoreboard when a new expedition starts."));

        ShowHud = Config.Bind("5. HUD", "ShowScoreboard", true, "Show the scoreboard.");
        ShowToasts = Config.Bind("5. HUD", "ShowToasts", true, "Show a big DRINK message when you have to drink.");
        HudScale = Config.Bind("5. HUD", "Scale", 1f, "HUD size multiplier.");
        ShowKeyHint = Config.Bind("5. HUD", "ShowKeyHint", true, "Show a small line with the keys at the bottom of the scoreboard.");
        HudX = Config.Bind("5. HUD", "PositionX", -1f, "Scoreboard position from the left. Set by dragging it. -1 = default (top right).");
        HudY = Config.Bind("5. HUD", "PositionY", -1f, "Scoreboard position from the top. Set by dragging it. -1 = default (top right).");
        MoveKey = Config.Bind("5. HUD", "MoveKey", Key.F6, "Free the mouse so you can drag the scoreboard. Press again when done.");
        ToggleKey = Config.Bind("5. HUD", "ToggleKey", Key.F7, "Show / hide the scoreboard.");
        AddKey = Config.Bind("5. HUD", "AddDrinkKey", Key.F8, "Manually add one drink to yourself (for rules the game cannot see).");
        RemoveKey = Config.Bind("5. HUD", "RemoveDrinkKey", Key.F9, "Remove one drink from yourself (to undo a wrong count).");
        ResetKey = Config.Bind("5. HUD", "ResetKey", Key.F10, "Clear the scoreboard.");

        SceneManager.sceneLoaded += OnSceneLoaded;
        Patches.Apply(new Harmony(Guid));
        Log.LogInfo($"{Name} {Version} loaded");
    }

    private void OnDestroy()
    {
        // Removing the handler from the static sceneLoaded event keeps a destroyed plugin object
        // from being called on later loads.
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    /// <summary>
    /// Additive loads are ignored because they add to the current scene rather than replace it. A
    /// single load turns drag mode off, so a new scene never starts with the mouse freed, and then
    /// passes the scene name to Tracker.
    /// </summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Additive) return;
        Hud.MoveMode = false;
        try
        {
            Tracker.OnSceneLoaded(scene.name);
        }
        catch (Exception e)
        {
            // Errors here are logged on every occurrence, not deduplicated through ReportOnce.
            Log.LogError(e);
        }
    }

    /// <summary>
    /// Runs in a fixed order: keys first, then dragging, then polling. An exception in one step
    /// skips the remaining steps for that frame, and ReportOnce logs it once for each place and
    /// exception type.
    /// </summary>
    private void Update()
    {
        try
        {
            HandleKeys();
            Hud.UpdateDrag();
            Tracker.Poll();
        }
        catch (Exception e)
        {
            Tracker.ReportOnce("Update", e);
        }
    }

    /// <summary>
    /// True only on the frame the key goes down, so holding a key acts once. Returns false when no
    /// keyboard is present.
    /// </summary>
    private static bool Pressed(ConfigEntry<Key> entry)
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || entry.Value == Key.None) return false;
        return keyboard[entry.Value].wasPressedThisFrame;
    }

    /// <summary>
    /// Each key is checked on its own, so several actions can happen in the same frame.
    /// </summary>
    private static void HandleKeys()
    {
        if (Pressed(ToggleKey))
        {
            // Writes the config entry itself, so the visibility is kept as a setting.
            ShowHud.Value = !ShowHud.Value;
            if (!ShowHud.Value) Hud.OnHidden();
        }
        if (Pressed(MoveKey))
        {
            Hud.MoveMode = !Hud.MoveMode;
            // Entering drag mode forces the scoreboard visible, so there is something to drag.
            // Hud.OnHidden above runs only when the toggle hides the board.
            if (Hud.MoveMode) ShowHud.Value = true;
        }
        // Because a message is passed, the cleared feed immediately shows one entry about the
        // reset.
        if (Pressed(ResetKey)) Tracker.Reset("Scoreboard cleared");
        // Manual changes apply only to the local scout. Removing a drink stops at zero.
        if (Pressed(AddKey)) Tracker.ManualAdjust(1);
        if (Pressed(RemoveKey)) Tracker.ManualAdjust(-1);
    }

    /// <summary>
    /// Unity can call OnGUI several times per frame, so ReportOnce keeps a repeating draw error
    /// from flooding the log.
    /// </summary>
    private void OnGUI()
    {
        try
        {
            Hud.Draw();
        }
        catch (Exception e)
        {
            Tracker.ReportOnce("OnGUI", e);
        }
    }
}
