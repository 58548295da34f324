/*
 * Draws the scoreboard, event feed, scream meter and centre-screen announcement with IMGUI,
 * reading scores, feed entries, mic level and announcement text from Tracker and settings from
 * Plugin. Draw paints only on Repaint, builds its styles on first use, then scales everything
 * through GUI.matrix so layout is written in units of a 1080-pixel-high screen. DrawBoard and
 * DrawToast work in those units. UpdateDrag reads the mouse through the Input System and maps it
 * back using the lastScale and boardRect left by the previous Draw. A drag moves pos, and
 * releasing the button saves pos to HudX/HudY.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakOfDrinking;

internal static class Hud
{
    /// <summary>
    /// Board width in scaled units; the hardcoded inner widths come from it, e.g. 276 = 300 - 2 *
    /// 12 margins.
    /// </summary>
    private const float Width = 300f;
    private const float Row = 26f;
    /// <summary>
    /// Feed entries older than this are left out of both the height count and the drawing, and they
    /// fade over their last 3 seconds.
    /// </summary>
    private const float FeedSeconds = 14f;
    private const float ToastSeconds = 4.5f;
    private const float HiddenNoticeSeconds = 4f;

    /// <summary>
    /// Patches.CursorPrefix reads this to keep the cursor free, and UpdateDrag allows dragging
    /// while it is set.
    /// </summary>
    internal static bool MoveMode;

    private static GUIStyle title, row, rowRight, feed, toast, toastSub, hint, hintRight, hintCenter;
    /// <summary>
    /// Scale used by the last Draw; UpdateDrag needs it to turn mouse pixels into board units.
    /// </summary>
    private static float lastScale = 1f;
    /// <summary>
    /// Starting far in the past keeps the hidden notice from showing before OnHidden is ever
    /// called.
    /// </summary>
    private static float hiddenTime = -999f;

    // Area of the board, used to pick it up with the mouse
    private static Rect boardRect;

    // Position you drag into. Saved between sessions
    private static bool posLoaded, dragging;
    /// <summary>
    /// Negative saved coordinates mean no custom spot, so DrawBoard falls back to top right;
    /// dragOffset is where inside the board the cursor grabbed it, so the board does not jump to
    /// the cursor.
    /// </summary>
    private static Vector2 pos, dragOffset;

    /// <summary>
    /// Cleared and refilled on every repaint instead of being recreated.
    /// </summary>
    private static readonly List<Score> Sorted = new();

    private static readonly Color Panel = new(0.07f, 0.09f, 0.12f, 0.82f);
    private static readonly Color Accent = new(1.00f, 0.78f, 0.25f);
    private static readonly Color FinishColor = new(1.00f, 0.38f, 0.33f);
    private static readonly Color Soft = new(0.86f, 0.88f, 0.92f);

    /// <summary>
    /// A 1x1 white texture that Fill tints through GUI.color.
    /// </summary>
    private static Texture2D pixel;

    /// <summary>
    /// A non-null title means everything is built; it must run inside OnGUI, because GUI.skin is
    /// only available there.
    /// </summary>
    private static void Init()
    {
        if (title != null)
        {
            return;
        }

        pixel = new Texture2D(1, 1);
        pixel.SetPixel(0, 0, Color.white);
        pixel.Apply();
        // The styles stay built across scene loads and Init will not make the texture again, so it
        // must survive them too.
        Object.DontDestroyOnLoad(pixel);

        title = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        row = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, wordWrap = false };
        rowRight = new GUIStyle(row) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold };
        feed = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip, wordWrap = false };
        hint = new GUIStyle(feed) { fontSize = 11 };
        hintRight = new GUIStyle(hint) { alignment = TextAnchor.MiddleRight };
        hintCenter = new GUIStyle(hint) { alignment = TextAnchor.MiddleCenter };
        toast = new GUIStyle(GUI.skin.label) { fontSize = 54, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        toastSub = new GUIStyle(GUI.skin.label) { fontSize = 24, alignment = TextAnchor.MiddleCenter };
    }

    /// <summary>
    /// Restores GUI.color so later draws keep their own tint.
    /// </summary>
    private static void Fill(Rect r, Color c)
    {
        Color old = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, pixel);
        GUI.color = old;
    }

    /// <summary>
    /// Draws a black shadow 1.5 units down-right, then the text; alpha scales both, e.g. alpha 0.5
    /// gives a shadow at 0.375 opacity.
    /// </summary>
    private static void Label(Rect r, string text, GUIStyle style, Color c, float alpha = 1f)
    {
        Color old = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.75f * alpha);
        GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, style);
        GUI.color = new Color(c.r, c.g, c.b, c.a * alpha);
        GUI.Label(r, text, style);
        GUI.color = old;
    }

    /// <summary>
    /// Clears dragging directly instead of through EndDrag, so a drag under way when the board is
    /// hidden is not saved.
    /// </summary>
    internal static void OnHidden()
    {
        hiddenTime = Time.unscaledTime;
        MoveMode = false;
        dragging = false;
    }

    private static string KeyName(BepInEx.Configuration.ConfigEntry<Key> entry)
    {
        return entry.Value.ToString();
    }

    internal static void UpdateDrag()
    {
        Mouse mouse = Mouse.current;
        // Dragging is allowed in move mode or whenever the game has the cursor unlocked.
        bool active = MoveMode || Cursor.lockState != CursorLockMode.Locked;
        // boardRect has zero width while the board is hidden, because Draw resets it.
        if (mouse == null || !active || !Plugin.ShowHud.Value || boardRect.width <= 0f)
        {
            EndDrag();
            return;
        }

        Vector2 screen = mouse.position.ReadValue();
        // Flips y, because Input System mouse coordinates start bottom-left and IMGUI starts
        // top-left, then divides by the scale; at scale 2 on a 2160 high screen, mouse (1000,
        // 2000) becomes (500, 80).
        Vector2 point = new(screen.x / lastScale, (Screen.height - screen.y) / lastScale);
        if (dragging)
        {
            if (mouse.leftButton.isPressed)
            {
                // This may leave the screen; DrawBoard clamps it and writes the clamped value
                // back.
                pos = point - dragOffset;
            }
            else
            {
                EndDrag();
            }
            return;
        }

        // Only a fresh press inside the board starts a drag, so holding the button and sweeping
        // onto the board does nothing.
        if (mouse.leftButton.wasPressedThisFrame && boardRect.Contains(point))
        {
            dragging = true;
            dragOffset = point - boardRect.position;
            pos = boardRect.position;
        }
    }

    /// <summary>
    /// Saves only when a drag was in progress, so the inactive paths in UpdateDrag can call it
    /// every frame without rewriting config.
    /// </summary>
    private static void EndDrag()
    {
        if (!dragging)
        {
            return;
        }
        dragging = false;
        Plugin.HudX.Value = pos.x;
        Plugin.HudY.Value = pos.y;
    }

    internal static void Draw()
    {
        // IMGUI calls OnGUI several times a frame for layout and input; drawing only on Repaint
        // avoids duplicate work, and mouse input is handled by UpdateDrag instead.
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }
        if (!Tracker.InRun && Tracker.Scores.Count == 0)
        {
            boardRect = default;
            return;
        }

        Init();

        // Height relative to 1080 times the user scale, never below 0.5; at 2560x1440 with
        // HudScale 1 the scale is 1.333, giving a 1920x1080 layout space.
        float scale = Mathf.Max(0.5f, Screen.height / 1080f * Plugin.HudScale.Value);
        Matrix4x4 old = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        float w = Screen.width / scale;
        float h = Screen.height / scale;
        lastScale = scale;

        if (Plugin.ShowHud.Value)
        {
            DrawBoard(w, h);
        }
        else
        {
            boardRect = default;
            float hidden = Time.unscaledTime - hiddenTime;
            // The alpha is 4 - hidden clamped, so the notice stays solid for 3 seconds and fades
            // out over the last one.
            if (hidden >= 0f && hidden < HiddenNoticeSeconds)
            {
                Label(new Rect(w - Width - 18f, 18f, Width, 20f),
                    "Scoreboard hidden - " + KeyName(Plugin.ToggleKey) + " to show", hintRight, Soft, Mathf.Clamp01(HiddenNoticeSeconds - hidden));
            }
        }

        if (Plugin.ShowToasts.Value)
        {
            DrawToast(w, h);
        }

        // Restores the matrix so other mods' GUI is not scaled.
        GUI.matrix = old;
    }

    private static void DrawBoard(float screenW, float screenH)
    {
        float now = Time.unscaledTime;

        Sorted.Clear();
        Sorted.AddRange(Tracker.Scores);
        // Most finishes first, then most drinks; a player with 1 finish and 0 drinks ranks above
        // one with 0 finishes and 5 drinks, and List.Sort may reorder exact ties between repaints.
        Sorted.Sort((a, b) =>
        {
            int byFinish = b.Finishes.CompareTo(a.Finishes);
            return byFinish != 0 ? byFinish : b.Drinks.CompareTo(a.Drinks);
        });

        int liveEntries = 0;
        foreach (FeedEntry entry in Tracker.Feed)
        {
            if (now - entry.Time < FeedSeconds)
            {
                liveEntries++;
            }
        }

        bool showScream = Plugin.ScreamMeter.Value;
        // At least one row, for the "nobody yet" line.
        int rows = Mathf.Max(1, Sorted.Count);
        bool showHints = Plugin.ShowKeyHint.Value || MoveMode;
        // 40 for the header, 26 per player, then 8 plus 20 per live feed entry, 24 for the scream
        // bar, 20 for hints and 8 of padding; 3 players, 2 entries, scream on and hints off give
        // 40 + 78 + 48 + 24 + 8 = 198.
        float height = 40f + rows * Row
             + (liveEntries > 0 ? 8f + liveEntries * 20f : 0f)
             + (showScream ? 24f : 0f)
             + (showHints ? 20f : 0f) + 8f;

        // Load the saved spot once; without one the board sits top right
        if (!posLoaded)
        {
            posLoaded = true;
            pos = new Vector2(Plugin.HudX.Value, Plugin.HudY.Value);
        }
        // During a drag the dragged position is used even before any spot was saved.
        bool custom = (pos.x >= 0f && pos.y >= 0f) || dragging;
        float x = custom ? pos.x : screenW - Width - 18f;
        float y = custom ? pos.y : 18f;
        // Keep it on screen so it can always be moved again
        x = Mathf.Clamp(x, 0f, Mathf.Max(0f, screenW - Width));
        // Max(0, ...) keeps Clamp valid when the board is taller or wider than the screen.
        y = Mathf.Clamp(y, 0f, Mathf.Max(0f, screenH - height));
        if (dragging)
        {
            // Writing the clamped value back makes the saved position an on-screen one.
            pos = new Vector2(x, y);
        }

        boardRect = new Rect(x, y, Width, height);
        Fill(boardRect, Panel);
        Fill(new Rect(x, y, Width, 3f), Accent);
        if (MoveMode)
        {
            Fill(new Rect(x, y + height - 2f, Width, 2f), Accent);
            Fill(new Rect(x, y, 2f, height), Accent);
            Fill(new Rect(x + Width - 2f, y, 2f, height), Accent);
        }

        Label(new Rect(x + 12f, y + 6f, 276f, 28f), "PEAK OF DRINKING", title, Accent);
        // The column headers share the title's rect and are right-aligned over the two number
        // columns.
        Label(new Rect(x + 12f, y + 6f, 276f, 28f), Plugin.NonDrinking.Value ? "jacks   finish" : "drinks   finish", hintRight, Soft, 0.7f);

        float rowY = y + 38f;
        if (Sorted.Count == 0)
        {
            Label(new Rect(x + 12f, rowY, 276f, Row), Plugin.NonDrinking.Value ? "Nobody has to jump yet" : "Nobody has to drink yet", row, Soft, 0.7f);
            rowY += Row;
        }

        foreach (Score score in Sorted)
        {
            float age = now - score.LastChange;
            // The row glow fades from full to nothing over 1.5 seconds after LastChange; at 0.75 s
            // it is 0.5, a fill alpha of 0.14.
            float highlight = Mathf.Clamp01(1f - age / 1.5f);
            if (highlight > 0f)
            {
                Fill(new Rect(x + 4f, rowY + 1f, 292f, 24f), new Color(Accent.r, Accent.g, Accent.b, 0.28f * highlight));
            }

            Label(new Rect(x + 12f, rowY, 180f, Row), score.Name, row, score.IsLocal ? Accent : Color.white);
            // The drinks column ends 68 units from the right edge and the finishes column 12 units
            // from it.
            Label(new Rect(x + Width - 118f, rowY, 50f, Row), score.Drinks.ToString(), rowRight, Color.white);
            Label(new Rect(x + Width - 62f, rowY, 50f, Row), score.Finishes > 0 ? score.Finishes.ToString() : "-", rowRight, score.Finishes > 0 ? FinishColor : Soft, score.Finishes > 0 ? 1f : 0.5f);
            rowY += Row;
        }

        if (liveEntries > 0)
        {
            rowY += 4f;
            Fill(new Rect(x + 12f, rowY, 276f, 1f), new Color(1f, 1f, 1f, 0.15f));
            rowY += 4f;
            foreach (FeedEntry entry in Tracker.Feed)
            {
                float age = now - entry.Time;
                if (age >= FeedSeconds)
                {
                    continue;
                }
                // Solid until the last 3 seconds; at age 12.5 the alpha is 0.5.
                float fade = Mathf.Clamp01((FeedSeconds - age) / 3f);
                Label(new Rect(x + 12f, rowY, 276f, 20f), entry.Text, feed, entry.Finish ? FinishColor : Soft, fade);
                rowY += 20f;
            }
        }

        // Screaming meter sits under the feed.
        // The line is the level a scream has to reach
        if (showScream)
        {
            rowY += 6f;
            float barW = 276f;
            Fill(new Rect(x + 12f, rowY, barW, 12f), new Color(1f, 1f, 1f, 0.12f));

            float level = Mathf.Clamp01(Tracker.LocalMicLevel);
            // The bar turns FinishColor once the clamped mic level reaches ScreamLevel.
            bool over = level >= Plugin.ScreamLevel.Value;
            Fill(new Rect(x + 12f, rowY, barW * level, 12f), over ? FinishColor : Accent);

            // White marker at the threshold, clamped so a threshold above 1 sits at the bar's end.
            float lineX = x + 12f + barW * Mathf.Clamp01(Plugin.ScreamLevel.Value);
            Fill(new Rect(lineX - 1f, rowY - 2f, 2f, 16f), Color.white);
            rowY += 18f;
        }

        if (showHints)
        {
            string keys = MoveMode
                ? "Drag with the mouse - " + KeyName(Plugin.MoveKey) + " when done"
                : KeyName(Plugin.ToggleKey) + " hide   " + KeyName(Plugin.MoveKey) + " move   " + KeyName(Plugin.AddKey) + " +1   " + KeyName(Plugin.RemoveKey) + " -1   " + KeyName(Plugin.ResetKey) + " clear";
            // Placed from the bottom of the computed height, not from rowY.
            Label(new Rect(x + 6f, y + height - 24f, 288f, 20f), keys, hintCenter, MoveMode ? Accent : Soft, MoveMode ? 1f : 0.6f);
        }
    }

    private static void DrawToast(float w, float h)
    {
        float age = Time.unscaledTime - Tracker.ToastTime;
        // A negative age, i.e. a ToastTime ahead of now, shows nothing.
        if (age < 0f || age > ToastSeconds || string.IsNullOrEmpty(Tracker.ToastText))
        {
            return;
        }

        // Fades over the last 0.8 s; pop starts 18% larger and shrinks to normal in 0.25 s, so at
        // age 0.1 the font is round(54 * 1.108) = 60.
        float fade = Mathf.Clamp01((ToastSeconds - age) / 0.8f);
        float pop = 1f + 0.18f * Mathf.Clamp01(1f - age / 0.25f);

        string text = Tracker.ToastText;
        string main = text;
        string sub = "";
        // The text before the first newline is the headline; the rest goes underneath in the
        // smaller style.
        int split = text.IndexOf('\n');
        if (split >= 0)
        {
            main = text.Substring(0, split);
            sub = text.Substring(split + 1);
        }

        Color c = Tracker.ToastFinish ? FinishColor : Accent;
        float top = h * 0.2f;

        // The shared style's size is put back so the pop does not accumulate.
        int size = toast.fontSize;
        toast.fontSize = Mathf.RoundToInt(size * pop);
        Label(new Rect(0f, top, w, 80f), main, toast, c, fade);
        toast.fontSize = size;

        Label(new Rect(0f, top + 72f, w, 36f), sub, toastSub, Color.white, fade);
    }
}
