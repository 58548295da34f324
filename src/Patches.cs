/*
 * Hooks game methods with Harmony so that each counted event reaches a Tracker handler. Apply
 * registers every hook through Try, which logs and skips a target that is missing or fails to
 * patch, and Guard sends exceptions in handlers to Tracker.ReportOnce. Several rules pair a prefix
 * that stores a value in __state before the game method changes it with a postfix that checks the
 * result. Explosions use a frame marker set around AOE.Explode, so AddStatus calls during it count
 * as blast hits. CursorPrefix lets the HUD's move mode override the game's cursor locking.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakOfDrinking;

// Every hook goes through Try(), so a missing method drops just that rule.
internal static class Patches
{
    internal static void Apply(Harmony harmony)
    {
        // A prefix, so the tracker sees the end before the game handles it.
        Try(harmony, typeof(Character), "RPCEndGame", prefix: nameof(EndGamePrefix));

        Try(harmony, typeof(Campfire), "Light_Rpc", postfix: nameof(CampfireLitPostfix));

        Try(harmony, typeof(Luggage), "OpenLuggageRPC", prefix: nameof(LuggagePrefix), postfix: nameof(LuggagePostfix));
        Try(harmony, typeof(Action_ReduceUses), "ReduceUsesRPC", prefix: nameof(ReduceUsesPrefix), postfix: nameof(ReduceUsesPostfix));

        Try(harmony, typeof(Item), "Consume", prefix: nameof(ConsumePrefix));
        Try(harmony, typeof(Item), "SetUseRemainingPercentage", prefix: nameof(UsePercentagePrefix));

        Try(harmony, typeof(CharacterGrabbing), "RPCA_GrabAttach", postfix: nameof(GrabAttachPostfix));

        Try(harmony, typeof(AnimatedMouth), "ProcessMicData", postfix: nameof(MouthPostfix));

        // Move mode needs to reach the cursor
        Try(harmony, typeof(CursorHandler), "Update", prefix: nameof(CursorPrefix));

        // Damage from an explosion arrives through AddStatus during Explode
        Try(harmony, typeof(AOE), "Explode", prefix: nameof(ExplodePrefix), postfix: nameof(ExplodePostfix));
        Try(harmony, typeof(CharacterAfflictions), "AddStatus", prefix: nameof(AddStatusPrefix));
    }

    /// <summary>
    /// AccessTools.Method also finds non-public methods; overload ambiguity or a bad patch name
    /// throws, which is logged so the other hooks still apply.
    /// </summary>
    private static void Try(Harmony harmony, Type type, string method, string prefix = null, string postfix = null)
    {
        try
        {
            MethodInfo info = AccessTools.Method(type, method);
            if (info == null)
            {
                Plugin.Log.LogWarning(type.Name + "." + method + " not found - that rule will not be counted");
                return;
            }
            harmony.Patch(info,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not hook " + type.Name + "." + method + ": " + e.Message);
        }
    }

    // An exception in a patch would reach the game's own method. Catching it here
    // keeps the game running and the error still shows up in the log
    private static void Guard(string where, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            Tracker.ReportOnce(where, e);
        }
    }

    private static void EndGamePrefix()
    {
        Guard("EndGame", Tracker.OnEndGame);
    }

    /// <summary>
    /// Counts only when the game passes updateSegment as true.
    /// </summary>
    private static void CampfireLitPostfix(bool updateSegment)
    {
        if (updateSegment)
        {
            Guard("Campfire", Tracker.OnCampfireLit);
        }
    }

    /// <summary>
    /// Records whether items are spawned from a still-locked bag before the game changes its state,
    /// so reopening or a non-spawning call counts nothing; the out parameter cannot be captured in
    /// a lambda, hence an inline try instead of Guard.
    /// </summary>
    private static void LuggagePrefix(Luggage __instance, bool spawnItems, out bool __state)
    {
        __state = false;
        try
        {
            __state = spawnItems && __instance.state == Luggage.LuggageState.Locked;
        }
        catch (Exception e)
        {
            Tracker.ReportOnce("LuggagePrefix", e);
        }
    }

    private static void LuggagePostfix(Luggage __instance, bool __state)
    {
        if (__state)
        {
            Guard("Luggage", () => Tracker.OnLuggageOpened(__instance));
        }
    }

    /// <summary>
    /// Stores the uses left before the reduction, or -1 to skip items with one use or fewer, or
    /// without stored uses.
    /// </summary>
    private static void ReduceUsesPrefix(Action_ReduceUses __instance, out int __state)
    {
        __state = -1;
        try
        {
            Item item = __instance.GetComponent<Item>();
            if (item == null || item.totalUses <= 1)
            {
                return;
            }

            OptionableIntItemData uses = item.GetData<OptionableIntItemData>(DataEntryKey.TotalUses);
            if (uses.HasData)
            {
                __state = uses.Value;
            }
        }
        catch (Exception e)
        {
            Tracker.ReportOnce("ReduceUsesPrefix", e);
        }
    }

    private static void ReduceUsesPostfix(Action_ReduceUses __instance, int __state)
    {
        // Skipped when not tracked or already at zero before the call.
        if (__state <= 0)
        {
            return;
        }
        Guard("ReduceUses", () =>
        {
            Item item = __instance.GetComponent<Item>();
            if (item == null)
            {
                return;
            }

            OptionableIntItemData uses = item.GetData<OptionableIntItemData>(DataEntryKey.TotalUses);
            // Only a drop from a positive count to 0 counts, e.g. 1 to 0; later calls at 0 were
            // stopped by the prefix.
            if (uses.HasData && uses.Value == 0)
            {
                Tracker.OnItemUsesSpent(item);
            }
        });
    }

    /// <summary>
    /// Running before the setter means the stored value is still the old one, so only a change from
    /// above the threshold to at or below it counts as running empty; setting zero again does
    /// nothing.
    /// </summary>
    private static void UsePercentagePrefix(Item __instance, float percentage)
    {
        if (percentage > 0.0005f)
        {
            return;
        }
        Guard("UsePercentage", () =>
        {
            // Items with uses are counted through ReduceUses
            if (__instance.totalUses > 0)
            {
                return;
            }
            if (__instance.GetData<FloatItemData>(DataEntryKey.UsagePercentage).Value > 0.0005f)
            {
                Tracker.OnItemFuelEmpty(__instance);
            }
        });
    }

    // consumerID says who ate; the holder is the fallback
    private static void ConsumePrefix(Item __instance, int consumerID)
    {
        Guard("Consume", () =>
        {
            Character who = null;
            // Falls back to the holder when the ID has no view or the view has no Character.
            PhotonView view = PhotonNetwork.GetPhotonView(consumerID);
            if (view != null)
            {
                who = view.GetComponent<Character>();
            }
            if (who == null)
            {
                who = __instance.holderCharacter;
            }
            Tracker.OnItemConsumed(__instance, who);
        });
    }

    private static void GrabAttachPostfix(CharacterGrabbing __instance, PhotonView view)
    {
        Guard("GrabAttach", () =>
        {
            Character grabber = __instance.GetComponent<Character>();
            // Only grabs by the Scoutmaster count; view belongs to the character being grabbed.
            if (grabber == null || !grabber.isScoutmaster || view == null)
            {
                return;
            }
            Tracker.OnScoutmasterGrab(view.GetComponent<Character>());
        });
    }

    // CursorHandler locks the cursor every frame, so it is skipped while the board is moved
    private static bool CursorPrefix()
    {
        // Returning false skips the game's Update, so it cannot lock the cursor again this frame.
        if (!Hud.MoveMode)
        {
            return true;
        }
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        return false;
    }

    /// <summary>
    /// -1 outside Explode; the frame check also makes a mark left by an Explode that threw before
    /// its postfix stop matching after that frame.
    /// </summary>
    private static int explodeFrame = -1;

    private static void ExplodePrefix()
    {
        explodeFrame = Time.frameCount;
    }

    private static void ExplodePostfix()
    {
        explodeFrame = -1;
    }

    private static void AddStatusPrefix(CharacterAfflictions __instance, float amount)
    {
        // Positive amounts only, so zero or negative changes during a blast are not counted as
        // hits.
        if (explodeFrame != Time.frameCount || amount <= 0f)
        {
            return;
        }

        Guard("Explosion", () => Tracker.OnExplosionHit(__instance.character));
    }

    private static void MouthPostfix(AnimatedMouth __instance, float[] buffer)
    {
        try
        {
            Tracker.OnMouth(__instance, buffer);
        }
        catch (Exception e)
        {
            Tracker.ReportOnce("Mouth", e);
        }
    }
}
