/*
 * Runs the whole example in one fixed order and prints a heading before each step. First the
 * plugins are created on a loader object; then the game's input, options menu, teammate HUD,
 * results screen and canvas are built, and the mod and the library are driven through them. Later
 * steps depend on earlier ones: the GameManager must exist before any window opens, the HUD from
 * the teammate step gives the label step its template and parent, and the canvas from the results
 * step is reused by the camera and placement steps. Frames run only where EngineLoop.RunFrame is
 * called, so deferred work such as coroutines and destroys happens nowhere else.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using MycopunkShared;
using Pigeon.Movement;
using Pigeon.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// Plays the host's part: the mod loader loads the plugins, the game builds its screens and input,
// and frames run. Everything printed is read back from what the plugin and the library did.
public static class Program
{
    public static void Main()
    {
        // The invariant culture makes every float, vector and colour print with a dot whatever the
        // machine's settings, and UTF-8 output lets the Japanese setting names show.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // Set before any plugin exists; the last step assumes the session file lies under this
        // root when it cuts the prefix off its path.
        Paths.BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        // The listener is added before the plugins, so messages logged during their Awake are
        // printed too.
        BepInEx.Logging.Logger.Listeners.Add(new ConsoleListener());

        Console.WriteLine("== Start");
        var loader = new GameObject("BepInEx_Manager");
        // AddComponent on an active object runs Awake at once, so the library's plugin has
        // finished its Awake before ExampleMod binds its settings and registers its hotkey.
        loader.AddComponent<BelmeLixPlugin>();
        var mod = loader.AddComponent<ExampleMod>();

        Console.WriteLine("== Hotkey report");
        var asset = new InputActionAsset();
        var player = asset.AddActionMap("Player");
        // Move gets a 2D composite of four keys, Jump gets a keyboard and a gamepad binding, and
        // Reload gets an override from R to T, so the asset holds a composite, a second binding
        // and an override.
        player.AddAction("Move").AddCompositeBinding("2DVector")
            .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
        var jump = player.AddAction("Jump", "<Keyboard>/space");
        jump.AddBinding("<Gamepad>/buttonSouth");
        player.AddAction("Interact", "<Keyboard>/e");
        player.AddAction("Reload", "<Keyboard>/r").ApplyBindingOverride(0, "<Keyboard>/t");
        PlayerInput._controls = new PlayerControls(asset);
        // Two frames run so that coroutines started during Awake are resumed: in this engine a
        // coroutine runs to its first yield when it starts and continues only inside RunFrame, one
        // step per frame for a plain yield.
        EngineLoop.RunFrame();
        EngineLoop.RunFrame();

        Console.WriteLine("== MODS tab");
        // GameManager.Instance is used from here on, so the manager is created first; adding it
        // runs its Awake straight away.
        new GameObject("GameManager").AddComponent<GameManager>();
        var options = GameUi.BuildOptions();
        GameManager.Instance.WindowSystem.Open(options);
        foreach (var button in options.sectionButtons)
            Console.WriteLine("tab " + button.name + " \"" + button.GetComponentInChildren<TextMeshProUGUI>(true).text + "\" at " + ((RectTransform)button.transform).anchoredPosition);
        // The last section is taken as the mods page, and its Items child holds one row per
        // setting or heading.
        var page = options.sections.Last().Find("Items");
        PrintRows(page);
        // The next line prints which sections are active after the last tab is clicked.
        options.sectionButtons.Last().OnClickUp.Invoke();
        Console.WriteLine("shown: " + string.Join(", ", options.sections.Where(s => s.gameObject.activeSelf).Select(s => s.name)));

        // Rows are looked up as "Mod " plus the English name from ExampleMod's en table. The click
        // is expected to flip ShowDps, and the drag lands on the scroll bar of the colour row.
        page.Find("Mod Show DPS meter").GetComponent<Button>().OnClickUp.Invoke();
        page.Find("Mod Line colour").GetComponentInChildren<ScrollBar>(true).OnDrag.Invoke(new Vector2(0.5f, 0.6f));
        Console.WriteLine("after a click and a drag: ShowDps = " + mod.ShowDps.Value + ", LineColor = " + mod.LineColor.Value);
        // CompactLines changes only in the config here, and the window is opened again before the
        // rows are printed, so they show what the menu reads when it opens.
        mod.CompactLines.Value = true;
        GameManager.Instance.WindowSystem.Open(options);
        Console.WriteLine("CompactLines set in the config, menu opened again:");
        PrintRows(page);
        // The rows and the hover text are printed again after the language is set to 8, to show
        // which names the labels use then.
        TextBlocks.Initialize(8);
        Console.WriteLine("language 8:");
        PrintRows(page);
        Console.WriteLine("hover: " + page.Find("Mod Show DPS meter").GetComponent<HoverInfoText>().text);

        Console.WriteLine("== Teammate HUD lines");
        // The HUD is printed three times: as built, after the lines are added, and after one is
        // removed; each print gives every child's y and the HUD's offset.
        var hud = GameUi.BuildTeammateHud("Kestrel");
        PrintHud(hud);
        mod.AddTeammateLines(hud);
        PrintHud(hud);
        mod.RemoveKillsLine(hud);
        // Destroy takes effect only at the end of a frame in this engine, so a frame runs before
        // the last print.
        EngineLoop.RunFrame();
        PrintHud(hud);

        Console.WriteLine("== Results screen");
        var self = new GameObject("Player").AddComponent<Player>();
        var canvas = new GameObject("HUD Canvas", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
        var bar = new GameObject("Health bar", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        bar.transform.SetParent(canvas.transform, false);
        // The health bar's visibility is read once with no results window open and again after the
        // MissionRewardsWindow is opened.
        Console.WriteLine("ResultsOpen " + HudVisibility.ResultsOpen() + ", HealthBarVisible " + HudVisibility.HealthBarVisible(self, bar, canvas));
        GameManager.Instance.WindowSystem.Open(new GameObject("Mission rewards").AddComponent<MissionRewardsWindow>());
        Console.WriteLine("rewards window opened: ResultsOpen " + HudVisibility.ResultsOpen() + ", HealthBarVisible " + HudVisibility.HealthBarVisible(self, bar, canvas));

        Console.WriteLine("== Label and camera");
        // The label is made from the teammate HUD's name text and placed under the HUD; each
        // printed setting shows what GameHudText left on the copy.
        var label = mod.MakeLabel(hud.nameText, hud.transform);
        Console.WriteLine(label.name + ": \"" + label.text + "\" size " + label.fontSize + ", style " + label.fontStyle + ", rich text " + label.richText
            + ", auto size " + label.enableAutoSizing + ", wrapping " + label.textWrappingMode + ", overflow " + label.overflowMode + ", raycast " + label.raycastTarget);
        // The camera is tagged MainCamera before CameraFor runs, so Camera.main can find it; the
        // canvas is then switched to ScreenSpaceCamera with no worldCamera set.
        var mainCamera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        Console.WriteLine("CameraFor overlay canvas: " + Name(HudCoordinates.CameraFor(canvas)));
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        Console.WriteLine("CameraFor camera canvas without a camera: " + Name(HudCoordinates.CameraFor(canvas)));

        Console.WriteLine("== HUD placement");
        var element = (RectTransform)new GameObject("DPS meter", typeof(RectTransform)).transform;
        var placement = HudPlacement.Bind(mod, "DPS meter");
        // Attach is given (0.9, 0.1) as the default anchor.
        placement.Attach(element, (RectTransform)canvas.transform, new Vector2(0.9f, 0.1f));
        Console.WriteLine("attached: anchor " + element.anchorMin + ", custom " + placement.IsCustom);
        // Every entry in the placement's section other than AnchorX gets 0.5f, and BoxedValue
        // casts to the entry's type, so each of them must be a float entry; AnchorX 1.4 lies
        // outside 0..1.
        foreach (var pair in mod.Config.Where(p => p.Key.Section == "HUD Position: DPS meter"))
            pair.Value.BoxedValue = pair.Key.Key == "AnchorX" ? 1.4f : 0.5f;
        Console.WriteLine("AnchorX 1.4, AnchorY 0.5 in the config: anchor " + element.anchorMin + ", custom " + placement.IsCustom);
        placement.Reset();
        Console.WriteLine("reset: anchor " + element.anchorMin + ", custom " + placement.IsCustom);
        // Lists every element in the registry together with the config definitions of its two
        // anchor entries.
        foreach (var pair in HudRepositionAPI.Elements)
            Console.WriteLine("registry: " + pair.Key + " \"" + pair.Value.Name + "\" " + pair.Value.Rect.name + " " + pair.Value.AnchorX.Definition + " " + pair.Value.AnchorY.Definition);

        Console.WriteLine("== DPS channel");
        mod.PublishDps();
        // The published text is read back as a string and parsed; tabs in it are printed as \t so
        // they can be seen.
        var text = ModChannels.Get<string>(ModChannels.DpsStatsKey);
        var parsed = ModChannels.TryParseDps(text, out var max, out var kills, out var estimated);
        Console.WriteLine("read " + text.Replace("\t", "\\t") + ": parsed " + parsed + ", max " + max + ", kills " + kills + ", estimated " + estimated);

        Console.WriteLine("== Session log");
        // Of the four log calls that follow, two go through the mod's source while the session is
        // open, one comes from another source and one is made after Dispose; the file printed at
        // the end shows which of them it kept.
        var session = SessionLogFile.Open(mod.Log, "ExampleMod", "session");
        mod.Log.LogInfo("Session started.");
        BepInEx.Logging.Logger.CreateLogSource("Other mod").LogInfo("Not for the session file.");
        mod.Log.LogWarning("Meter reset.");
        session.Dispose();
        mod.Log.LogInfo("After the session ended.");
        // The + 1 also drops the separator after the root, so the path prints relative to the
        // BepInEx folder.
        Console.WriteLine(session.FilePath.Substring(Paths.BepInExRootPath.Length + 1) + ":");
        Console.Write(File.ReadAllText(session.FilePath));
    }

    /// <summary>
    /// Classifies each row by what it holds. A ColorButton makes it a toggle, whose knob counts as
    /// right when its x is above 0; a Bar/F graphic makes it a colour row printed with that fill's
    /// colour; anything else is printed as a heading. Every row needs a Name child with text, or
    /// the lookup throws.
    /// </summary>
    static void PrintRows(Transform page)
    {
        for (var i = 0; i < page.childCount; i++)
        {
            var row = page.GetChild(i);
            var name = row.Find("Name").GetComponent<TextMeshProUGUI>();
            var knob = row.GetComponent<ColorButton>()?.mainGraphic.rectTransform;
            var fill = row.Find("Bar/F")?.GetComponent<Graphic>();
            Console.WriteLine("  " + (knob != null ? "toggle \"" + name.text + "\" knob " + (knob.anchoredPosition.x > 0f ? "right" : "left") + ", icon " + row.Find("Button/Icon").GetComponent<Image>().sprite
                : fill != null ? "colour \"" + name.text + "\" fill " + fill.color
                : "heading \"" + name.text + "\""));
        }
    }

    /// <summary>
    /// Lists every child of the panel that holds the name text, adding the text only for children
    /// whose names start with MycoLine, then each child's y and the HUD's offset.
    /// </summary>
    static void PrintHud(TeammateHUD hud)
    {
        var info = hud.nameText.transform.parent;
        var parts = Enumerable.Range(0, info.childCount).Select(i => info.GetChild(i))
            .Select(t => t.name + (t.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI text && t.name.StartsWith("MycoLine") ? " \"" + text.text + "\"" : "") + " y " + ((RectTransform)t).anchoredPosition.y);
        Console.WriteLine("  " + string.Join(", ", parts) + "; offset " + hud.offset);
    }

    /// <summary>
    /// Uses the engine's ==, so a destroyed camera also prints as none.
    /// </summary>
    static string Name(Camera camera) => camera == null ? "none" : camera.name;

    /// <summary>
    /// Prints every log event as [level:source] message; this is how the log lines of every step
    /// reach the console.
    /// </summary>
    sealed class ConsoleListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            Console.WriteLine("[" + eventArgs.Level + ":" + eventArgs.Source.SourceName + "] " + eventArgs.Data);
        }
    }
}
