/*
 * The start: a console program that does the host's part and no more. It loads the plugin as the
 * mod loader does (a GameObject kept across scenes, AddComponent), puts the game's CursorHandler in
 * the scene, loads the Airport and then a level, spawns the local scout and one more, plays a few
 * game events through the stand-in game's own methods and one key press (F8), steps frames, and
 * prints the texts that the HUD's last Repaint drew, a line for each row. Settings come from
 * BepInEx/config/telridex.peakofdrinking.cfg under the current folder.
 */
using System;
using System.Linq;
using PeakOfDrinking;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

GameObject loader = new("BepInEx_Manager");
Object.DontDestroyOnLoad(loader);
loader.AddComponent<Plugin>();
Object.DontDestroyOnLoad(new GameObject("CursorHandler").AddComponent<CursorHandler>());

SceneManager.LoadScene("Airport");
SceneManager.LoadScene("Level_0");

Character you = Spawn("You", 1, 0f);
Character.localCharacter = you;
Character bob = Spawn("Bob", 2, 3f);
// The first poll only records where everyone stands.
Host.Frame();

Console.WriteLine("-- a campfire is lit");
new GameObject("Campfire").AddComponent<Campfire>().Light_Rpc(true);
Host.Frame();

Console.WriteLine("-- Bob is hurt");
bob.refs.afflictions!.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.25f);
Host.Frame();

Console.WriteLine("-- F8 is pressed");
Host.Press(Key.F8);
Host.Release(Key.F8);
Host.Frame();

Console.WriteLine("-- the HUD");
// Each label is drawn twice, first as a black shadow; the rows are the labels that share a top.
foreach (var row in Host.Drawn.Where(d => d.Text != null && d.Color.r + d.Color.g + d.Color.b > 0f).GroupBy(d => d.Rect.y))
{
    Console.WriteLine(string.Join("   ", row.Select(d => d.Text!.Replace("\n", " - "))));
}

static Character Spawn(string name, int viewId, float x)
{
    GameObject scout = new(name);
    PhotonView view = scout.AddComponent<PhotonView>();
    view.ViewID = viewId;
    view.Owner.UserId = "user-" + viewId;
    scout.transform.position = new Vector3(x, 10f, 0f);
    Character character = scout.AddComponent<Character>();
    character.characterName = name;
    character.data.isGrounded = true;
    return character;
}
