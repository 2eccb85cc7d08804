/*
 * Loads a client-side plugin that hands its Harmony instance to ModsMenu.Install and starts a
 * one-time hotkey conflict check. Mods share a list of hotkey records through AppDomain data, so
 * every copy of this code in the process reads and writes the same list. Only the first caller of
 * ReportConflicts runs the report. The report waits for the game's player controls, then gathers
 * three sources: the registered keys, every key-typed config entry of every loaded plugin, and the
 * game's keyboard bindings. It groups them by key and warns about each key where a mod binding
 * clashes with another binding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace MycopunkShared
{
    [MycoMod(null, ModFlags.IsClientSide)]
    [BepInPlugin(BelmeLix.Guid, BelmeLix.Name, "1.1.0")]
    public class BelmeLixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Created in Awake with the plugin's Guid as its id; OnDestroy removes the patches made
        /// under that id, and the ?. covers a destroy that happens before Awake ran.
        /// </summary>
        Harmony _harmony;

        void Awake()
        {
            _harmony = new Harmony(BelmeLix.Guid);
            ModsMenu.Install(_harmony, this);
            Hotkeys.ReportConflicts(this);
            Logger.LogInfo("BelmeLix 1.1.0 loaded.");
        }

        void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }

    // Answers one question: is another loaded mod using this key?
    public static class Hotkeys
    {
        /// <summary>
        /// Versioned keys into AppDomain data: every assembly carrying a copy of Hotkeys reads the
        /// same slots, so mods share one registry without referencing each other.
        /// </summary>
        const string RegistryKey = "MycopunkShared.Hotkeys.v1.registry";
        const string ReporterKey = "MycopunkShared.Hotkeys.v1.reporter";

        /// <summary>
        /// Seconds of real time to wait for the game's controls before reporting without game
        /// bindings.
        /// </summary>
        const float GameInputTimeout = 120f;

        /// <summary>
        /// One use of a key. Guid is null only for game bindings, which is how Clash and Report
        /// tell them from mod entries; an empty Modifiers means a bare key.
        /// </summary>
        sealed class Binding
        {
            public string Guid;
            public string Owner;
            public Key Key;
            public string Modifiers;
            public bool FromConfig;
            /// <summary>
            /// With Modifiers "LeftCtrl+LeftShift" and Key F this gives "LeftCtrl+LeftShift+F";
            /// with no modifiers it gives just "F".
            /// </summary>
            public string KeyText => Modifiers.Length > 0 ? Modifiers + "+" + Key : Key.ToString();
        }

        /// <summary>
        /// Records a bare key as a tab-separated line with these fields: GUID, name, key, empty
        /// modifiers, purpose. Key.None is ignored, an identical line is never added twice, and any
        /// exception is swallowed, so registering never breaks the caller.
        /// </summary>
        public static void Register(BaseUnityPlugin plugin, Key key, string purpose)
        {
            if (key == Key.None)
                return;
            try
            {
                var meta = plugin.Info.Metadata;
                var line = string.Join("\t", new[] { meta.GUID, meta.Name, key.ToString(), "", purpose ?? "" });
                if (!Registry().Contains(line))
                    Registry().Add(line);
            }
            catch { }
        }

        public static void ReportConflicts(BaseUnityPlugin host)
        {
            try
            {
                var domain = AppDomain.CurrentDomain;
                // A non-null value means another plugin already claimed the report; storing the
                // host's GUID keeps the claim for the rest of this AppDomain.
                if (domain.GetData(ReporterKey) != null)
                    return;
                domain.SetData(ReporterKey, host.Info.Metadata.GUID);
                host.StartCoroutine(ReportWhenReady());
            }
            catch { }
        }

        static List<string> Registry()
        {
            var domain = AppDomain.CurrentDomain;
            // Creates and stores the list on first use; a value of any other type under the key is
            // replaced by a fresh list.
            if (!(domain.GetData(RegistryKey) is List<string> list))
            {
                list = new List<string>();
                domain.SetData(RegistryKey, list);
            }
            return list;
        }

        static IEnumerator ReportWhenReady()
        {
            // Waits one frame, then checks once per real-time second until the controls exist or
            // 120 seconds pass; WaitForSecondsRealtime keeps counting while game time is scaled or
            // paused.
            yield return null;

            var start = Time.realtimeSinceStartup;
            while (PlayerInput._controls == null && Time.realtimeSinceStartup - start < GameInputTimeout)
                yield return new WaitForSecondsRealtime(1f);

            var log = BepInEx.Logging.Logger.CreateLogSource("Hotkeys");
            try
            {
                // Controls may still be null after the timeout; GameBindings then returns no game
                // bindings and a note for the summary.
                Report(log, PlayerInput._controls);
            }
            catch (Exception e)
            {
                log.LogWarning("Hotkey check failed: " + e);
            }
        }

        static void Report(ManualLogSource log, Pigeon.Movement.PlayerControls controls)
        {
            var mods = new List<Binding>();
            foreach (var line in Registry())
            {
                var f = line.Split('\t');
                // Lines with fewer than five fields, or whose key name is not a Key value, are
                // skipped. A non-empty purpose is appended to the owner as "Name (purpose)".
                if (f.Length >= 5 && Enum.TryParse(f[2], out Key k))
                {
                    mods.Add(new Binding
                    {
                        Guid = f[0],
                        Owner = f[1] + (f[4].Length > 0 ? " (" + f[4] + ")" : ""),
                        Key = k,
                        Modifiers = f[3]
                    });
                }
            }

            // Config entries come after the registry, so AddConfigEntries can skip one that
            // repeats a registered key of the same plugin with the same modifiers.
            AddConfigEntries(mods);
            var gameBindings = GameBindings(controls, out var note);

            var listed = mods.OrderBy(b => b.Key.ToString()).Select(b => b.KeyText + " " + b.Owner);
            log.LogInfo("Mod hotkeys: " + (mods.Count == 0 ? "none" : string.Join(", ", listed)) +
                ". Game keyboard bindings checked: " + gameBindings.Count + note + ".");

            var conflicts = 0;
            // Grouping is by main key only, so F and LeftCtrl+F land in one group and Clash
            // decides between them.
            foreach (var group in mods.Concat(gameBindings).GroupBy(b => b.Key))
            {
                var users = group.ToList();
                // A conflict needs at least one mod among the users of the key.
                if (!users.Any(b => b.Guid != null))
                    continue;
                var clashing = new List<Binding>();
                // Each pair is tested once. A binding that clashes with several others is listed
                // once, and the key counts as one conflict however many pairs clash.
                for (int i = 0; i < users.Count; i++)
                {
                    for (int j = i + 1; j < users.Count; j++)
                    {
                        if (!Clash(users[i], users[j]))
                            continue;
                        if (!clashing.Contains(users[i]))
                            clashing.Add(users[i]);
                        if (!clashing.Contains(users[j]))
                            clashing.Add(users[j]);
                    }
                }
                if (clashing.Count == 0)
                    continue;
                conflicts++;
                log.LogWarning("Hotkey conflict on " + group.Key + ": " + string.Join(", ",
                    clashing.Select(b => (b.Modifiers.Length > 0 ? "[" + b.KeyText + "] " : "") + b.Owner)));
            }
            if (conflicts == 0)
                log.LogInfo("No hotkey conflicts found.");
        }

        // Two game bindings never clash, nor does one entry of a mod with itself. A bare key
        // clashes with every combination on it; two combinations only when they match.
        static bool Clash(Binding a, Binding b)
        {
            if (a.Guid == null && b.Guid == null)
                return false;
            // Entries are the same only when both GUID and owner text match. Owner text carries
            // the purpose or config section, so two different entries of one mod on a key still
            // clash.
            if (a.Guid != null && a.Guid == b.Guid && a.Owner == b.Owner)
                return false;
            // Example: "" against "LeftCtrl" clashes, "LeftCtrl" against "LeftCtrl" clashes, and
            // "LeftCtrl" against "LeftShift" does not.
            return a.Modifiers.Length == 0 || b.Modifiers.Length == 0 || a.Modifiers == b.Modifiers;
        }

        static void AddConfigEntries(List<Binding> into)
        {
            foreach (var owner in Chainloader.PluginInfos.Values)
            {
                ConfigFile config;
                try
                {
                    // Reading a plugin's instance or config may throw; such a plugin is skipped.
                    config = owner.Instance != null ? owner.Instance.Config : null;
                }
                catch
                {
                    continue;
                }
                if (config == null)
                    continue;
                foreach (var pair in config)
                {
                    var entry = pair.Value;
                    Key key = Key.None;
                    var modifiers = "";
                    // Only Key, KeyCode and KeyboardShortcut values count as keys. Any other entry
                    // keeps Key.None and is skipped below, as is a KeyCode with no Key equivalent.
                    object value = entry.BoxedValue;
                    if (value is Key k)
                        key = k;
                    else if (value is KeyCode code)
                        key = FromKeyCode(code);
                    else if (value is KeyboardShortcut shortcut)
                    {
                        key = FromKeyCode(shortcut.MainKey);
                        // Modifiers are mapped, unmappable ones dropped, and the rest sorted
                        // ordinally, so Shift+Ctrl and Ctrl+Shift both become "LeftCtrl+LeftShift"
                        // and compare equal in Clash.
                        modifiers = string.Join("+", shortcut.Modifiers.Select(FromKeyCode)
                            .Where(m => m != Key.None).OrderBy(m => m.ToString(), StringComparer.Ordinal));
                    }
                    if (key == Key.None)
                        continue;
                    var guid = owner.Metadata.GUID;
                    if (into.Any(b => b.Guid == guid && b.Key == key && b.Modifiers == modifiers))
                        continue;
                    into.Add(new Binding
                    {
                        Guid = guid,
                        Owner = owner.Metadata.Name + " [" + pair.Key.Section + "." + pair.Key.Key + "]",
                        Key = key,
                        Modifiers = modifiers,
                        FromConfig = true
                    });
                }
            }
        }

        static List<Binding> GameBindings(Pigeon.Movement.PlayerControls controls, out string note)
        {
            var result = new List<Binding>();
            note = "";
            var keyboard = Keyboard.current;
            // Each missing piece ends the walk with an empty list and a note that Report appends
            // to its summary line.
            if (controls == null)
            {
                note = " (the game's input was not created yet)";
                return result;
            }
            if (keyboard == null)
            {
                note = " (no keyboard)";
                return result;
            }
            var asset = controls.asset;
            if (asset == null)
            {
                note = " (PlayerControls.asset not found)";
                return result;
            }
            foreach (var map in asset.actionMaps)
            {
                foreach (var action in map.actions)
                {
                    foreach (var binding in action.bindings)
                    {
                        var path = binding.effectivePath;
                        // Composite parent entries carry no key of their own and are skipped. Only
                        // keyboard paths are kept, and each is resolved against the current
                        // keyboard device to get its KeyControl.
                        if (binding.isComposite || string.IsNullOrEmpty(path) || !path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase))
                            continue;
                        var control = InputControlPath.TryFindControl(keyboard, path) as KeyControl;
                        if (control == null)
                            continue;
                        var owner = "game " + map.name + "/" + action.name;
                        // Game bindings get no Guid and empty modifiers, so any mod binding on the
                        // same key clashes with them; one action listing a key twice is kept once.
                        if (!result.Any(b => b.Key == control.keyCode && b.Owner == owner))
                            result.Add(new Binding { Owner = owner, Key = control.keyCode, Modifiers = "" });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Maps a legacy KeyCode to an Input System Key by name: Alpha1 becomes Digit1 and Keypad5
        /// becomes Numpad5. The switch covers names that differ in other ways, and the rest are
        /// parsed ignoring case, giving Key.None when no Key has that name, as for mouse buttons.
        /// </summary>
        static Key FromKeyCode(KeyCode code)
        {
            var name = code.ToString();
            if (name.StartsWith("Alpha"))
                name = "Digit" + name.Substring(5);
            else if (name.StartsWith("Keypad"))
                name = "Numpad" + name.Substring(6);
            switch (code)
            {
                case KeyCode.Return: return Key.Enter;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.BackQuote: return Key.Backquote;
                case KeyCode.LeftCommand: case KeyCode.LeftWindows: return Key.LeftMeta;
                case KeyCode.RightCommand: case KeyCode.RightWindows: return Key.RightMeta;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.KeypadPlus: return Key.NumpadPlus;
                case KeyCode.KeypadMinus: return Key.NumpadMinus;
                case KeyCode.KeypadMultiply: return Key.NumpadMultiply;
                case KeyCode.KeypadDivide: return Key.NumpadDivide;
                case KeyCode.KeypadPeriod: return Key.NumpadPeriod;
                default:
                    return Enum.TryParse(name, true, out Key result) ? result : Key.None;
            }
        }
    }
}
