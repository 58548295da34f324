/*
 * What the tests share: the plugin loaded once, as the loader loads it, into a temporary folder whose
 * config file already holds JacksPerFinish = 7; the console captured, for the log; and a fresh level
 * for each test, with the settings put back as they were loaded. xunit's parallel runs are off,
 * because the plugin's state is static.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using PeakOfDrinking;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

internal static class World
{
    internal static readonly string ConfigPath;
    private static readonly StringWriter Out = new();
    private static readonly Dictionary<FieldInfo, object> Loaded = new();
    private static int logStart, lastViewId;

    static World()
    {
        string folder = Path.Combine(Path.GetTempPath(), "peakofdrinking-tests");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        ConfigPath = Path.Combine(folder, "BepInEx", "config", Plugin.Guid + ".cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, "[0. Mode]\nJacksPerFinish = 7\n");
        Directory.SetCurrentDirectory(folder);
        Console.SetOut(Out);

        GameObject loader = new("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();
        Object.DontDestroyOnLoad(new GameObject("CursorHandler").AddComponent<CursorHandler>());
        foreach (FieldInfo field in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
        {
            if (field.GetValue(null) is ConfigEntryBase entry) Loaded[field] = Value(entry).GetValue(entry)!;
        }
    }

    internal static string AllLog => Out.ToString();
    internal static string Log => AllLog[logStart..];
    internal static string Config => File.ReadAllText(ConfigPath);

    /// <summary>
    /// A new run: the Airport, then a level, half a minute later than the last test, so that no
    /// guard of an earlier test is still running.
    /// </summary>
    internal static void Fresh()
    {
        foreach (var (field, value) in Loaded)
        {
            object entry = field.GetValue(null)!;
            Value(entry).SetValue(entry, value);
        }
        SceneManager.LoadScene("Airport");
        SceneManager.LoadScene("Level_0");
        Host.Frame(30f);
        logStart = Out.GetStringBuilder().Length;
    }

    private static PropertyInfo Value(object entry) => entry.GetType().GetProperty("Value")!;

    internal static Character Scout(string name, bool local = false, float x = 0f, float y = 10f)
    {
        GameObject scout = new(name);
        PhotonView view = scout.AddComponent<PhotonView>();
        view.ViewID = ++lastViewId;
        view.Owner.UserId = "user-" + lastViewId;
        scout.transform.position = new Vector3(x, y, 0f);
        Character character = scout.AddComponent<Character>();
        character.characterName = name;
        character.data.isGrounded = true;
        if (local) Character.localCharacter = character;
        return character;
    }

    internal static T Thing<T>(float x = 0f, float y = 10f) where T : Component
    {
        GameObject thing = new(typeof(T).Name);
        thing.transform.position = new Vector3(x, y, 0f);
        return thing.AddComponent<T>();
    }

    internal static CharacterGrabbing Scoutmaster()
    {
        Character master = Scout("Scoutmaster", x: 50f);
        master.isScoutmaster = true;
        return master.gameObject.AddComponent<CharacterGrabbing>();
    }

    internal static AnimatedMouth Mouth(Character c)
    {
        AnimatedMouth mouth = c.gameObject.AddComponent<AnimatedMouth>();
        mouth.character = c;
        return mouth;
    }

    internal static int Drinks(Character c) => Row(c)?.Drinks ?? 0;
    internal static int Finishes(Character c) => Row(c)?.Finishes ?? 0;
    private static Score? Row(Character c) => Tracker.Scores.SingleOrDefault(s => s.Name == c.characterName);

    internal static string LastFeed => Tracker.Feed.Last().Text;

    /// <summary>
    /// Frames of a tenth of a second each, for the given time, doing what the game does in each
    /// frame, if anything, before it.
    /// </summary>
    internal static void Wait(float seconds, Action? each = null)
    {
        for (int i = 0; i < Mathf.RoundToInt(seconds * 10f); i++)
        {
            each?.Invoke();
            Host.Frame(0.1f);
        }
    }

    internal static void Tap(Key key)
    {
        Host.Press(key);
        Host.Release(key);
        Host.Frame();
    }

    /// <summary>
    /// The label texts of the last Repaint, without their shadows.
    /// </summary>
    internal static List<string> Texts => Host.Drawn.Where(d => d.Text != null && d.Color.r + d.Color.g + d.Color.b > 0f).Select(d => d.Text!).ToList();
}
