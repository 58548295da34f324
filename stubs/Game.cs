/*
 * Stand-in for the game itself (its classes are in the global namespace): each method is a plain
 * version of what the game does, keeping the parameter names that the plugin's hooks bind. The
 * game's own spawning is left to its callers, which add these components to GameObjects and set
 * their fields, Character.localCharacter among them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>
    /// Height of the summit: a living scout at or above it has won.
    /// </summary>
    public const float SummitHeight = 1000f;

    public static readonly List<Character> AllCharacters = new();
    public static Character? localCharacter;

    public string characterName = "";
    public bool isBot;
    public bool isZombie;
    public bool isScoutmaster;
    public CharacterData data = new();
    public CharacterRefs refs = new();

    public bool IsLocal => localCharacter == this;
    public PhotonView? photonView => GetComponent<PhotonView>();
    public Vector3 Center => transform.position;

    private void Awake()
    {
        AllCharacters.Add(this);
        refs.afflictions = gameObject.AddComponent<CharacterAfflictions>();
        refs.afflictions.character = this;
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    public static bool CheckWinCondition(Character character)
    {
        return !character.data.dead && !character.data.passedOut && character.Center.y >= SummitHeight;
    }

    /// <summary>
    /// The game shows its end screen here; there is none.
    /// </summary>
    public void RPCEndGame()
    {
    }
}

public class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool isRopeClimbing;
    public bool isVineClimbing;
    public bool isCarried;
    public bool isGrounded;
    public bool isClimbing;
}

public class CharacterRefs
{
    public CharacterAfflictions? afflictions;
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Poison }

    public Character character = null!;
    private readonly float[] status = new float[Enum.GetValues<STATUSTYPE>().Length];

    public float GetCurrentStatus(STATUSTYPE type) => status[(int)type];

    public void AddStatus(STATUSTYPE type, float amount)
    {
        status[(int)type] += amount;
    }
}

public class Campfire : MonoBehaviour
{
    public bool lit;

    public void Light_Rpc(bool updateSegment)
    {
        lit = true;
    }
}

public class Luggage : MonoBehaviour
{
    public enum LuggageState { Locked, Open }

    public LuggageState state;

    public void OpenLuggageRPC(bool spawnItems)
    {
        state = LuggageState.Open;
    }
}

public class RespawnChest : Luggage
{
}

public enum DataEntryKey { TotalUses, UsagePercentage, Fuel }

public class OptionableIntItemData
{
    public bool HasData;
    public int Value;
}

public class FloatItemData
{
    public float Value;
}

public class Item : MonoBehaviour
{
    public string itemName = "";
    public int totalUses;
    public Character? holderCharacter;
    public Character? lastHolderCharacter;
    private readonly Dictionary<DataEntryKey, object> entries = new();

    /// <summary>
    /// The item's stored entry for that key, made on first use; a new item has all its uses left.
    /// </summary>
    public T GetData<T>(DataEntryKey key) where T : new()
    {
        if (!entries.TryGetValue(key, out object? entry))
        {
            entry = new T();
            if (entry is OptionableIntItemData uses && totalUses > 0)
            {
                uses.HasData = true;
                uses.Value = totalUses;
            }
            entries[key] = entry;
        }
        return (T)entry;
    }

    public string GetItemName(object? data = null) => itemName;

    /// <summary>
    /// The item is eaten and leaves its holder's hands.
    /// </summary>
    public void Consume(int consumerID)
    {
        if (holderCharacter != null) lastHolderCharacter = holderCharacter;
        holderCharacter = null;
    }

    public void SetUseRemainingPercentage(float percentage)
    {
        GetData<FloatItemData>(DataEntryKey.UsagePercentage).Value = percentage;
    }
}

public class Action_ReduceUses : MonoBehaviour
{
    public void ReduceUsesRPC()
    {
        OptionableIntItemData uses = GetComponent<Item>()!.GetData<OptionableIntItemData>(DataEntryKey.TotalUses);
        if (uses.HasData && uses.Value > 0) uses.Value--;
    }
}

public class Action_RestoreHunger : MonoBehaviour
{
}

public class Action_ModifyStatus : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
}

public class CharacterGrabbing : MonoBehaviour
{
    public Character? grabbed;

    public void RPCA_GrabAttach(PhotonView view)
    {
        grabbed = view.GetComponent<Character>();
    }
}

public class VoiceHandler
{
    public float LastReadSquaredMax;
}

public class AnimatedMouth : MonoBehaviour
{
    public Character character = null!;
    public bool isGhost;
    public VoiceHandler? VoiceHandler;
    /// <summary>
    /// How far the mouth opens, from the loudest sample.
    /// </summary>
    public float amplitude;

    public void ProcessMicData(float[] buffer)
    {
        amplitude = buffer.Length == 0 ? 0f : buffer.Max(Math.Abs);
    }
}

public class CursorHandler : MonoBehaviour
{
    private void Update()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

/// <summary>
/// An explosion: every character within range takes injury.
/// </summary>
public class AOE : MonoBehaviour
{
    public float range = 5f;
    public float injury = 0.3f;

    public void Explode()
    {
        foreach (Character c in Character.AllCharacters.ToList())
        {
            if ((c.Center - transform.position).sqrMagnitude <= range * range)
                c.refs.afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, injury);
        }
    }
}
