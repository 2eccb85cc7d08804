/*
 * Awake binds four settings and two shortcuts in the plugin's config and registers one hotkey with
 * the library. The settings meant for the MODS tab carry translated names from two language
 * tables. The other public methods do nothing on their own: the host calls them later with a HUD
 * or template it has built, and each one passes its work to library calls.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MycopunkShared;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

// A mod of the game that uses the library: settings on the MODS tab, hotkeys, teammate HUD lines,
// a movable HUD element, a cross-mod channel and a session log.
[BepInPlugin("example.mycopunk.examplemod", "Mycopunk Example Mod", "1.0.0")]
public class ExampleMod : BaseUnityPlugin
{
    /// <summary>
    /// These are public fields so the host can read and write them after Awake: it toggles ShowDps
    /// and LineColor through the menu and sets CompactLines directly.
    /// </summary>
    public ConfigEntry<bool> ShowDps;
    public ConfigEntry<bool> CompactLines;
    public ConfigEntry<Color> LineColor;
    public ConfigEntry<bool> Verbose;

    void Awake()
    {
        // The tables are keyed first by language code and then by setting key, so each inner key
        // must match the key string passed to that setting's Label call.
        var names = new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string> { ["ShowDps"] = "Show DPS meter", ["CompactLines"] = "Compact lines", ["LineColor"] = "Line colour" },
            ["ja"] = new Dictionary<string, string> { ["ShowDps"] = "DPSメーターを表示", ["CompactLines"] = "行を詰める", ["LineColor"] = "行の色" }
        };
        var descriptions = new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string> { ["ShowDps"] = "Shows the damage per second under each teammate." },
            ["ja"] = new Dictionary<string, string> { ["ShowDps"] = "各チームメイトの下に毎秒ダメージを表示します。" }
        };
        // Only ShowDps is given the descriptions table, so it alone gets a translated description;
        // CompactLines and LineColor pass names only.
        ShowDps = Config.Bind("Display", "ShowDps", true,
            new ConfigDescription("Shows the damage per second under each teammate.", null, ModsMenuTag.Label("ShowDps", names, descriptions)));
        CompactLines = Config.Bind("Display", "CompactLines", false,
            new ConfigDescription("Puts the lines closer together.", null, ModsMenuTag.Label("CompactLines", names)));
        LineColor = Config.Bind("Display", "LineColor", new Color(1f, 0.5f, 0f, 0.8f),
            new ConfigDescription("Colour of the lines.", null, ModsMenuTag.Label("LineColor", names)));
        // Verbose carries no ModsMenuTag, unlike the three Display settings.
        Verbose = Config.Bind("Debug", "Verbose", false, new ConfigDescription("Logs every hit."));

        // The entries returned for ResetMeter and ToggleOverlay are not kept, so they can be
        // reached only by enumerating Config.
        Config.Bind("Hotkeys", "ResetMeter", new KeyboardShortcut(KeyCode.R, KeyCode.LeftControl));
        Config.Bind("Hotkeys", "ToggleOverlay", Key.F9);
        Hotkeys.Register(this, Key.E, "Mark target");
    }

    /// <summary>
    /// Exposes the protected Logger so the host can hand it to SessionLogFile.Open and log through
    /// it.
    /// </summary>
    public ManualLogSource Log => Logger;

    public void AddTeammateLines(TeammateHUD hud)
    {
        // The "example.dps" and "example.kills" strings identify the lines, and RemoveKillsLine
        // must pass the same key to take its line away; each returned text component is filled at
        // once with fixed values.
        UnityTeammateHud.AddText(hud, "example.dps", 20).text = "DPS 412";
        UnityTeammateHud.AddText(hud, "example.kills", 10).text = "Kills 7";
    }

    public void RemoveKillsLine(TeammateHUD hud)
    {
        UnityTeammateHud.Remove(hud, "example.kills");
    }

    public TextMeshProUGUI MakeLabel(TextMeshProUGUI template, Transform parent)
    {
        var label = GameHudText.Create(template, parent, "Example overheat label");
        GameHudText.SetText(label, "<b>Overheat</b> 80%");
        return label;
    }

    public void PublishDps()
    {
        // Publishes fixed numbers; the host reads the text back with TryParseDps and gets max
        // 412.5, kills 7 and estimated false.
        ModChannels.Publish(ModChannels.DpsStatsKey, ModChannels.FormatDps(412.5f, 7, false));
    }
}
