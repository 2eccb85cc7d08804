// BelmeLix - the shared base for mods:
//   * TeammateHudLines stacks mod lines below a player's character name;
//   * Hotkeys publishes every keyboard shortcut and warns when two overlap;
//   * HudVisibility lets an overlay hide during the results.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using KeyCode = UnityEngine.KeyCode;

namespace MycopunkShared
{
    [BepInPlugin("lorrorel_macaron.mycopunk.belmelix", "BelmeLix", "1.0.0")]
    [MycoMod(flags: ModFlags.ContentMod)]
    public class BelmeLixPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // The same Harmony id is used for the plugin GUID, so all patches from this plugin
            // share one owner.
            ModsMenu.Install(new Harmony("lorrorel_macaron.mycopunk.belmelix"), this);
            // Only the first caller of ReportConflicts in the process produces the report, so
            // later mods calling it again add nothing.
            Hotkeys.ReportConflicts(this);
            Logger.LogInfo("BelmeLix 1.0.0 loaded.");
        }
    }
}
