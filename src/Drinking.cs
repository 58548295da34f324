/*
 * Keeps the scoreboard and decides when each scout owes drinks or a finish. Score holds one
 * scout's totals, FeedEntry one line of the recent-events feed, and CharState the per-character
 * history that change detection needs. Poll compares every player character with the state stored
 * on the previous frame to catch revives, knockouts, damage, poison and falls, while the On...
 * methods handle single game events. Every path ends in Award or Finish, which update Scores, the
 * six-line Feed and, for the local scout, the toast fields. Scene loads wipe character and item
 * state.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace PeakOfDrinking;

/// <summary>
/// One scoreboard row, matched by Key: the Photon user id, or the display name when there is no id.
/// LastChange is unscaled time, and -999 means the row has never changed.
/// </summary>
internal class Score
{
    public string Key = "";
    public string Name = "";
    public int Drinks;
    public int Finishes;
    public bool IsLocal;
    public float LastChange = -999f;
}

/// <summary>
/// Time is the unscaled time of the event. Finish marks a finish line as opposed to a drink line.
/// </summary>
internal class FeedEntry
{
    public string Text = "";
    public float Time;
    public bool Finish;
}

/// <summary>
/// Values from the last poll of one character plus timestamps used for debouncing. The timestamps
/// start at -999, so the first event passes any gap check. LoudSince is -1 while no loud stretch is
/// running, and Heights holds (time, y) samples.
/// </summary>
internal class CharState
{
    public bool Init;
    public bool PassedOut;
    public bool Dead;
    public float Injury;
    public float Poison;
    public Vector3 LastPos;
    public float LastInjuryUp = -999f;
    public float LastPoisonUp = -999f;
    public readonly List<Vector2> Heights = new();
    public float LastHeightSample = -999f;
    public float LastFall = -999f;
    public float LoudSince = -1f;
    public float LastLoud = -999f;
    public float LastScream = -999f;
    public float LastGrabbed = -999f;
    public float LastBlast = -999f;
}

internal static class Tracker
{
    internal static readonly List<Score> Scores = new();
    internal static readonly List<FeedEntry> Feed = new();
    internal static string? ToastText;
    internal static float ToastTime = -999f;
    internal static bool ToastFinish;
    /// <summary>
    /// Peak microphone level of the local scout, decaying by 0.6 per second, for the ScreamMeter
    /// setting.
    /// </summary>
    internal static float LocalMicLevel;

    /// <summary>
    /// Keyed by Character object and cleared on every scene load.
    /// </summary>
    private static readonly Dictionary<Character, CharState> States = new();
    /// <summary>
    /// Instance ids of items already awarded. The used-up, eaten and fuel paths share it, so one
    /// item is counted at most once per scene across all three.
    /// </summary>
    private static readonly HashSet<int> SpentItems = new();
    /// <summary>
    /// Fuel-empty reports that PollPendingItems confirms after 1.5 seconds.
    /// </summary>
    private static readonly List<PendingItem> PendingItems = new();
    private static string sceneName = "";
    private static float lastEndGame = -999f;
    private static float lastCheckpoint = -999f;
    private static readonly HashSet<string> Reported = new();

    private struct PendingItem
    {
        public Item Item;
        public int Id;
        public Character Holder;
        public float Time;
    }

    /// <summary>
    /// False in the Airport scene, before the first scene load and while there is no local
    /// character. Award and Finish both check it, so it gates every automatic count.
    /// </summary>
    internal static bool InRun => sceneName != "Airport" && sceneName != "" && Character.localCharacter != null;

    /// <summary>
    /// Deduplicates by place plus exception type name, so another exception type at the same place
    /// is still logged once.
    /// </summary>
    internal static void ReportOnce(string where, Exception e)
    {
        if (Reported.Add(where + e.GetType().Name))
            Plugin.Log.LogError($"[{where}] {e}");
    }

    /// <summary>
    /// Null counts as not a player, which lets callers pass nullable characters straight in.
    /// </summary>
    internal static bool IsPlayer(Character? c)
    {
        return c != null && !c.isBot && !c.isZombie && !c.isScoutmaster;
    }

    /// <summary>
    /// Only a move from the Airport into another scene clears the scoreboard. Moving between run
    /// scenes keeps the scores but drops character and item state.
    /// </summary>
    internal static void OnSceneLoaded(string name)
    {
        string previous = sceneName;
        sceneName = name ?? "";
        States.Clear();
        PendingItems.Clear();
        SpentItems.Clear();
        if (Plugin.ResetOnNewRun.Value && previous == "Airport" && sceneName != "Airport")
            Reset(null);
    }

    /// <summary>
    /// Setting ToastTime to -999 marks the toast as long expired. A null message clears everything
    /// without adding a feed line.
    /// </summary>
    internal static void Reset(string? message)
    {
        Scores.Clear();
        Feed.Clear();
        ToastTime = -999f;
        if (message != null) AddFeed(message, false);
    }

    /// <summary>
    /// A failing Photon lookup is swallowed and treated as no id. The name and local flag are
    /// refreshed on every lookup. For example, two unnamed remote scouts without ids both get the
    /// key Scout and share one row.
    /// </summary>
    private static Score GetScore(Character c)
    {
        string? account = null;
        try
        {
            if (c.photonView != null && c.photonView.Owner != null)
                account = c.photonView.Owner.UserId;
        }
        catch
        {
        }
        string name = c.characterName;
        if (string.IsNullOrEmpty(name)) name = c.IsLocal ? "You" : "Scout";
        if (string.IsNullOrEmpty(account)) account = name;
        foreach (Score existing in Scores)
        {
            if (existing.Key == account)
            {
                existing.Name = name;
                existing.IsLocal = c.IsLocal;
                return existing;
            }
        }
        Score created = new() { Key = account, Name = name, IsLocal = c.IsLocal };
        Scores.Add(created);
        return created;
    }

    /// <summary>
    /// Keeps only the newest six entries: adding a seventh drops the oldest.
    /// </summary>
    private static void AddFeed(string text, bool finish)
    {
        Feed.Add(new FeedEntry { Text = text, Time = Time.unscaledTime, Finish = finish });
        if (Feed.Count > 6) Feed.RemoveAt(0);
    }

    /// <summary>
    /// Example: Scream set to 2 for the local scout adds 2 drinks, adds the feed line "Name: +2
    /// screamed" and sets the toast to "DRINK x2", or to "2 JUMPING JACKS" in non-drinking mode.
    /// </summary>
    internal static void Award(Character c, int drinks, string reason)
    {
        if (drinks <= 0 || !IsPlayer(c) || !InRun) return;
        Score score = GetScore(c);
        score.Drinks += drinks;
        score.LastChange = Time.unscaledTime;
        AddFeed($"{score.Name}: +{drinks}  {reason}", false);
        if (c.IsLocal)
        {
            string headline;
            if (Plugin.NonDrinking.Value)
            {
                headline = Plugin.JacksText(drinks);
            }
            else
            {
                headline = drinks == 1 ? "DRINK" : $"DRINK x{drinks}";
            }
            ToastText = headline + "\n" + reason;
            ToastTime = Time.unscaledTime;
            ToastFinish = false;
        }
        Plugin.Log.LogInfo($"{score.Name} +{drinks} ({reason})");
    }

    /// <summary>
    /// The non-drinking toast uses JacksPerFinish raised to at least 1, so a setting of 0 shows "1
    /// JUMPING JACK".
    /// </summary>
    internal static void Finish(Character c, string reason)
    {
        if (!IsPlayer(c) || !InRun) return;
        Score score = GetScore(c);
        score.Finishes++;
        score.LastChange = Time.unscaledTime;
        AddFeed($"{score.Name}: FINISH  {reason}", true);
        if (c.IsLocal)
        {
            ToastText = (Plugin.NonDrinking.Value
                ? Plugin.JacksText(Mathf.Max(1, Plugin.JacksPerFinish.Value))
                : "FINISH YOUR DRINK") + "\n" + reason;
            ToastTime = Time.unscaledTime;
            ToastFinish = true;
        }
        Plugin.Log.LogInfo($"{score.Name} FINISH ({reason})");
    }

    /// <summary>
    /// Skips the InRun and IsPlayer checks, so it works in the Airport as long as a local character
    /// exists. The total stops at zero, but the feed still shows the requested delta, for example
    /// -1 at zero drinks.
    /// </summary>
    internal static void ManualAdjust(int delta)
    {
        Character? c = Character.localCharacter;
        if (c == null) return;
        Score score = GetScore(c);
        score.Drinks = Mathf.Max(0, score.Drinks + delta);
        score.LastChange = Time.unscaledTime;
        AddFeed($"{score.Name}: {(delta > 0 ? "+" : "")}{delta}  manual", false);
    }

    /// <summary>
    /// Each character is polled inside its own try, so one failing character does not stop the
    /// others. Pending items are settled after all characters.
    /// </summary>
    internal static void Poll()
    {
        if (!InRun) return;
        IReadOnlyList<Character> all = Character.AllCharacters;
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (!IsPlayer(c) || c.data == null || c.refs == null) continue;
            try
            {
                PollCharacter(c);
            }
            catch (Exception e)
            {
                ReportOnce("PollCharacter", e);
            }
        }
        PollPendingItems();
    }

    private static CharState GetState(Character c)
    {
        if (!States.TryGetValue(c, out CharState? state))
        {
            state = new CharState();
            States[c] = state;
        }
        return state;
    }

    /// <summary>
    /// Compares this frame's values with the stored ones, then stores the new values at the end, so
    /// each change is seen once. Death counts as passed out: dying straight from conscious awards
    /// Unconscious with the reason "went down".
    /// </summary>
    private static void PollCharacter(Character c)
    {
        CharState st = GetState(c);
        CharacterData data = c.data;
        CharacterAfflictions? afflictions = c.refs.afflictions;
        float now = Time.time;
        bool dead = data.dead;
        bool passedOut = data.passedOut || dead;
        float injury = afflictions != null ? afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) : 0f;
        float poison = afflictions != null ? afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison) : 0f;
        Vector3 pos = c.Center;

        // The first poll only records a baseline, so a scout who is already hurt or down when
        // first seen owes nothing.
        if (!st.Init)
        {
            st.Init = true;
            st.PassedOut = passedOut;
            st.Dead = dead;
            st.Injury = injury;
            st.Poison = poison;
            st.LastPos = pos;
            return;
        }

        if (st.Dead && !dead) Award(c, Plugin.Revived.Value, "brought back to life");
        if (!st.PassedOut && passedOut) Award(c, Plugin.Unconscious.Value, dead ? "went down" : "fell unconscious");

        // Damage while dead is ignored, but the stored values are still updated below.
        if (!dead)
        {
            // Rises under 0.01 are ignored. Every rise refreshes the timestamp, so with a gap of
            // 4, hits at 0, 2 and 5 seconds award once and a hit at 10 awards again.
            if (injury - st.Injury > 0.01f)
            {
                if (now - st.LastInjuryUp > Plugin.DamageGap.Value) Award(c, Plugin.Damage.Value, "took damage");
                st.LastInjuryUp = now;
            }
            if (poison - st.Poison > 0.01f)
            {
                if (now - st.LastPoisonUp > Plugin.DamageGap.Value) Award(c, Plugin.Damage.Value, "got poisoned");
                st.LastPoisonUp = now;
            }
        }

        PollFall(c, st, pos, dead, now);

        st.PassedOut = passedOut;
        st.Dead = dead;
        st.Injury = injury;
        st.Poison = poison;
        st.LastPos = pos;
    }

    /// <summary>
    /// The height history is cleared while the scout is dead, on a rope or vine, carried, or has
    /// moved more than 30 m in one frame, so teleports and assisted descents never count. Samples
    /// are taken at most every 0.2 seconds.
    /// </summary>
    private static void PollFall(Character c, CharState st, Vector3 pos, bool dead, float now)
    {
        CharacterData data = c.data;
        bool moved = (pos - st.LastPos).sqrMagnitude > 30f * 30f;
        if (dead || moved || data.isRopeClimbing || data.isVineClimbing || data.isCarried)
        {
            st.Heights.Clear();
            return;
        }
        if (now - st.LastHeightSample >= 0.2f)
        {
            st.LastHeightSample = now;
            st.Heights.Add(new Vector2(now, pos.y));
        }
        float window = Mathf.Max(1f, Plugin.FallWindow.Value);
        while (st.Heights.Count > 0 && now - st.Heights[0].x > window) st.Heights.RemoveAt(0);
        // A drop is measured only once the scout is grounded or climbing. Example: a highest
        // sample of 120 m and a landing at 103 m with FallHeight 15 gives a 17 m drop and the
        // reason "fell 17 m".
        if (!(data.isGrounded || data.isClimbing) || st.Heights.Count == 0) return;
        float highest = pos.y;
        for (int i = 0; i < st.Heights.Count; i++)
            if (st.Heights[i].y > highest) highest = st.Heights[i].y;
        float drop = highest - pos.y;
        if (drop >= Plugin.FallHeight.Value)
        {
            // Clearing the samples keeps the same fall from counting again, and the 3-second guard
            // blocks a second award right after.
            st.Heights.Clear();
            if (now - st.LastFall > 3f)
            {
                st.LastFall = now;
                Award(c, Plugin.BigFall.Value, $"fell {Mathf.RoundToInt(drop)} m");
            }
        }
    }

    /// <summary>
    /// The local level is the peak absolute value of up to the first 512 buffer samples. For remote
    /// scouts it is the square root of the voice handler's last squared maximum. A scream needs the
    /// level to stay at or above ScreamLevel for ScreamHold seconds, with more than ScreamCooldown
    /// seconds since the last counted scream.
    /// </summary>
    internal static void OnMouth(AnimatedMouth mouth, float[]? buffer)
    {
        Character c = mouth.character;
        if (mouth.isGhost || !IsPlayer(c) || !InRun || c.data == null) return;
        float level;
        if (c.IsLocal)
        {
            if (buffer == null) return;
            float peak = 0f;
            int count = Mathf.Min(buffer.Length, 512);
            for (int i = 0; i < count; i++)
            {
                float v = Mathf.Abs(buffer[i]);
                if (v > peak) peak = v;
            }
            level = peak;
            // Updated before the Scream rule is checked, so the meter works with the rule off. A
            // short peak fades at 0.6 per second instead of vanishing.
            LocalMicLevel = Mathf.Max(level, LocalMicLevel - Time.deltaTime * 0.6f);
        }
        else
        {
            if (mouth.VoiceHandler == null) return;
            level = Mathf.Sqrt(Mathf.Max(0f, mouth.VoiceHandler.LastReadSquaredMax));
        }
        if (Plugin.Scream.Value <= 0 || c.data.dead || c.data.passedOut) return;
        CharState st = GetState(c);
        float now = Time.time;
        if (level >= Plugin.ScreamLevel.Value)
        {
            if (st.LoudSince < 0f) st.LoudSince = now;
            st.LastLoud = now;
            if (now - st.LoudSince >= Plugin.ScreamHold.Value && now - st.LastScream > Plugin.ScreamCooldown.Value)
            {
                st.LastScream = now;
                Award(c, Plugin.Scream.Value, "screamed");
            }
        }
        else if (now - st.LastLoud > 0.15f)
        {
            st.LoudSince = -1f;
        }
    }

    /// <summary>
    /// Moving both damage timestamps to now keeps the damage poll from adding its own drink for the
    /// blast's damage. Blasts within 2 seconds of a counted one are ignored.
    /// </summary>
    internal static void OnExplosionHit(Character c)
    {
        if (Plugin.Explosion.Value <= 0 || !InRun || !IsPlayer(c) || c.data == null || c.data.dead) return;
        CharState st = GetState(c);
        float now = Time.time;
        st.LastInjuryUp = now;
        st.LastPoisonUp = now;
        if (now - st.LastBlast < 2f) return;
        st.LastBlast = now;
        Award(c, Plugin.Explosion.Value, "caught in an explosion");
    }

    /// <summary>
    /// The 5-second guard keeps repeated reports of one lighting from awarding twice. Every living
    /// player scout drinks, not only the one who lit it.
    /// </summary>
    internal static void OnCampfireLit()
    {
        if (!InRun || Time.time - lastCheckpoint < 5f) return;
        lastCheckpoint = Time.time;
        IReadOnlyList<Character> all = Character.AllCharacters;
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (IsPlayer(c) && c.data != null && !c.data.dead)
                Award(c, Plugin.Checkpoint.Value, "reached a checkpoint");
        }
    }

    /// <summary>
    /// Credits the nearest living player within 10 m; best starts at 100, which is a squared
    /// distance. If nobody is that close, nobody drinks. Respawn chests are skipped.
    /// </summary>
    internal static void OnLuggageOpened(Luggage? luggage)
    {
        if (!InRun || luggage == null || luggage is RespawnChest) return;
        Vector3 chest = luggage.transform.position;
        Character? nearest = null;
        float best = 100f;
        IReadOnlyList<Character> all = Character.AllCharacters;
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (!IsPlayer(c) || c.data == null || c.data.dead) continue;
            float d = (c.Center - chest).sqrMagnitude;
            if (d < best)
            {
                best = d;
                nearest = c;
            }
        }
        if (nearest != null) Award(nearest, Plugin.LuggageOpened.Value, "opened luggage");
    }

    internal static void OnItemUsesSpent(Item item)
    {
        if (item == null || !InRun) return;
        // Falls back to the last holder when nobody holds the item any more.
        Character? holder = item.holderCharacter != null ? item.holderCharacter : item.lastHolderCharacter;
        if (holder == null) return;
        if (!SpentItems.Add(item.GetInstanceID())) return;
        Award(holder, Plugin.ItemUsedUp.Value, "used up " + ItemName(item));
    }

    internal static void OnItemConsumed(Item? item, Character? eater)
    {
        if (item == null || eater == null || !InRun) return;
        // Only single-use items count here. SpentItems also blocks a second award for the same
        // item from any path.
        if (item.totalUses > 1) return;
        if (!ChangesHunger(item)) return;
        if (!SpentItems.Add(item.GetInstanceID())) return;
        Award(eater, Plugin.FoodEaten.Value, "ate " + ItemName(item));
    }

    /// <summary>
    /// True for a hunger-restoring action or any status action aimed at Hunger, in either
    /// direction.
    /// </summary>
    private static bool ChangesHunger(Item item)
    {
        if (item.GetComponent<Action_RestoreHunger>() != null) return true;
        Action_ModifyStatus[] statuses = item.GetComponents<Action_ModifyStatus>();
        for (int i = 0; i < statuses.Length; i++)
            if (statuses[i].statusType == CharacterAfflictions.STATUSTYPE.Hunger) return true;
        return false;
    }

    /// <summary>
    /// Does not award right away. The item is queued unless it was already awarded or queued, and
    /// PollPendingItems checks 1.5 seconds later that the fuel is still empty.
    /// </summary>
    internal static void OnItemFuelEmpty(Item item)
    {
        if (item == null || !InRun) return;
        int id = item.GetInstanceID();
        if (SpentItems.Contains(id)) return;
        for (int i = 0; i < PendingItems.Count; i++)
            if (PendingItems[i].Id == id) return;
        Character? holder = item.holderCharacter != null ? item.holderCharacter : item.lastHolderCharacter;
        if (holder == null) return;
        PendingItems.Add(new PendingItem { Item = item, Id = id, Holder = holder, Time = Time.time });
    }

    private static void PollPendingItems()
    {
        // Walks backwards so that RemoveAt leaves the indices still to visit valid.
        for (int i = PendingItems.Count - 1; i >= 0; i--)
        {
            PendingItem pending = PendingItems[i];
            if (Time.time - pending.Time < 1.5f) continue;
            PendingItems.RemoveAt(i);
            // A destroyed item or a failing fuel read counts as empty, so the award still goes
            // through with the generic name.
            bool empty = true;
            string name = "an item";
            if (pending.Item != null)
            {
                name = ItemName(pending.Item);
                try
                {
                    empty = pending.Item.GetData<FloatItemData>(DataEntryKey.Fuel).Value <= 0.0005f;
                }
                catch
                {
                }
            }
            if (empty && pending.Holder != null && SpentItems.Add(pending.Id))
                Award(pending.Holder, Plugin.ItemUsedUp.Value, "used up " + name);
        }
    }

    private static string ItemName(Item item)
    {
        try
        {
            string name = item.GetItemName(null);
            if (!string.IsNullOrEmpty(name)) return name.ToLowerInvariant();
        }
        catch
        {
        }
        return "an item";
    }

    /// <summary>
    /// At most one finish per scout every 20 seconds. The InRun check happens inside Finish.
    /// </summary>
    internal static void OnScoutmasterGrab(Character? victim)
    {
        if (!Plugin.FinishScoutmaster.Value || !IsPlayer(victim)) return;
        CharState st = GetState(victim);
        if (Time.time - st.LastGrabbed < 20f) return;
        st.LastGrabbed = Time.time;
        Finish(victim, "caught by the Scoutmaster");
    }

    /// <summary>
    /// Runs at most once every 10 seconds. If any player meets the win condition, only those
    /// players finish. Only when none does is the run treated as everyone dying, and then every
    /// player finishes, living or dead. Turning off the matching option ends the call without
    /// falling through to the other case.
    /// </summary>
    internal static void OnEndGame()
    {
        if (!InRun || Time.time - lastEndGame < 10f) return;
        lastEndGame = Time.time;
        List<Character> peaked = new();
        List<Character> allPlayers = new();
        IReadOnlyList<Character> all = Character.AllCharacters;
        for (int i = 0; i < all.Count; i++)
        {
            Character c = all[i];
            if (!IsPlayer(c)) continue;
            allPlayers.Add(c);
            bool win = false;
            try
            {
                win = Character.CheckWinCondition(c);
            }
            catch (Exception e)
            {
                ReportOnce("CheckWinCondition", e);
            }
            if (win) peaked.Add(c);
        }
        if (peaked.Count > 0)
        {
            if (!Plugin.FinishPeak.Value) return;
            foreach (Character c in peaked) Finish(c, "you PEAKED!");
        }
        else
        {
            if (!Plugin.FinishEveryoneDies.Value) return;
            foreach (Character c in allPlayers) Finish(c, "everyone died");
        }
    }
}
