namespace MycopunkShared
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using BepInEx;
    using BepInEx.Bootstrap;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.Controls;

    public static class Hotkeys
    {
        /// <summary>
        /// Both keys are AppDomain data slots shared by every loaded copy of this helper, so they
        /// must stay identical across mods for the registry and the single-report rule to work.
        /// </summary>
        private const string RegistryKey = "MycopunkShared.Hotkeys.v1.registry";
        private const string ReporterKey = "MycopunkShared.Hotkeys.v1.reporter";

        // time for the game to create its keyboard controls; after this the report
        // is produced either way, listing whatever could be found
        private const float GameInputTimeout = 120f;

        // Record a mod action's key at startup. The list is shared through the
        // AppDomain, so the report sees the keys of every mod.
        public static void Register(BaseUnityPlugin plugin, Key key, string purpose)
        {
            // Key.None is never recorded, so it can never show up in a clash.
            if (key == Key.None)
            {
                return;
            }

            try
            {
                var metadata = plugin.Info.Metadata;
                // Entries are tab-joined as GUID, name, key, modifiers, purpose; the modifiers
                // field is always empty here, so a registered key clashes with any chord on that
                // key. Tabs inside a name or purpose would shift the fields.
                var entry = string.Join("\t",
                    new[] { metadata.GUID, metadata.Name, key.ToString(), "", purpose ?? "" });
                // A mod registering the same key and purpose twice keeps one entry.
                if (!Registry().Contains(entry))
                {
                    Registry().Add(entry);
                }
            }
            catch (Exception)
            {
                // recording a binding must never break the mod
            }
        }

        // BelmeLix calls this once it is installed. Every mod that references
        // us may run it, but only the first one produces the report, covering them all.
        public static void ReportConflicts(BaseUnityPlugin host)
        {
            try
            {
                var domain = AppDomain.CurrentDomain;
                // The slot holds the first host's GUID; any non-null value stops later callers,
                // and it is never cleared.
                if (domain.GetData(ReporterKey) != null)
                {
                    return;
                }

                domain.SetData(ReporterKey, host.Info.Metadata.GUID);
                host.StartCoroutine(ReportWhenReady());
            }
            catch (Exception)
            {
                // the report is a bonus extra, it should never break a mod
            }
        }

        private static List<string> Registry()
        {
            var domain = AppDomain.CurrentDomain;
            // A plain List is stored, so every mod appends to the same instance; the check and add
            // are not locked.
            var registry = domain.GetData(RegistryKey) as List<string>;
            if (registry == null)
            {
                registry = new List<string>();
                domain.SetData(RegistryKey, registry);
            }
            return registry;
        }

        // The game creates its input controls late, so wait for the control list
        // to exist before looking for clashes.
        private static IEnumerator ReportWhenReady()
        {
            // let every mod finish registering first
            yield return null;

            var controlsField = typeof(global::PlayerInput).GetField(
                "_controls", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var start = Time.realtimeSinceStartup;
            // If the field is missing the loop ends at once and the report runs with no game
            // bindings; otherwise it polls once a second for up to 120 seconds of real time.
            while (controlsField != null
                   && controlsField.GetValue(null) == null
                   && Time.realtimeSinceStartup - start < GameInputTimeout)
            {
                yield return new WaitForSecondsRealtime(1f);
            }

            var log = BepInEx.Logging.Logger.CreateLogSource("Hotkeys");
            try
            {
                // A null controls object is passed on and yields an empty game list with a note
                // instead of an exception.
                Report(log, controlsField == null ? null : controlsField.GetValue(null));
            }
            catch (Exception exception)
            {
                log.LogWarning("Hotkey check failed: " + exception);
            }
        }

        private static void Report(ManualLogSource log, object controls)
        {
            var bindings = new List<Binding>();
            foreach (var entry in Registry())
            {
                var fields = entry.Split('\t');
                Key key;
                // Entries with fewer than five fields or an unknown key name are dropped silently.
                if (fields.Length < 5 || !Enum.TryParse(fields[2], out key))
                {
                    continue;
                }

                bindings.Add(new Binding
                {
                    Guid = fields[0],
                    Owner = fields[1] + (fields[4].Length > 0 ? " (" + fields[4] + ")" : ""),
                    Key = key,
                    Modifiers = fields[3]
                });
            }

            // keys the user changed in the mods' own configuration files
            AddConfigEntries(bindings);

            string note;
            var built = GameBindings(controls, out note);
            var builtInCount = built.Count;

            // Ordering by the key's name keeps the log line stable between runs.
            var keyText = bindings.OrderBy(b => b.Key.ToString()).Select(b => b.KeyText + " " + b.Owner);
            log.LogInfo("Mod hotkeys: " + (bindings.Count == 0 ? "none" : string.Join(", ", keyText))
                        + ". Game keyboard bindings checked: " + builtInCount + note + ".");

            var conflicts = 0;
            // Grouping is by main key only; modifiers are judged pairwise inside the group by
            // Clash.
            foreach (var group in bindings.Concat(built).GroupBy(b => b.Key))
            {
                var members = group.ToList();
                // a key used only by the game is not checked
                if (!members.Any(b => b.Guid != null))
                {
                    continue;
                }

                // report only the members that actually overlap, so one modifier
                // variant of a key does not get blamed for another's clash
                var overlapping = new List<Binding>();
                // Every pair is tested once; a member joins the list at most once even if it
                // clashes with several others.
                for (int a = 0; a < members.Count; a++)
                {
                    for (int c = a + 1; c < members.Count; c++)
                    {
                        if (Clash(members[a], members[c]))
                        {
                            if (!overlapping.Contains(members[a]))
                            {
                                overlapping.Add(members[a]);
                            }

                            if (!overlapping.Contains(members[c]))
                            {
                                overlapping.Add(members[c]);
                            }
                        }
                    }
                }

                if (overlapping.Count == 0)
                {
                    continue;
                }

                conflicts++;
                // One warning per key, however many pairs clash on it.
                log.LogWarning("Hotkey conflict on " + group.Key + ": "
                               + string.Join(", ", overlapping.Select(
                                     b => (b.Modifiers.Length > 0 ? "[" + b.KeyText + "] " : "") + b.Owner)));
            }

            if (conflicts == 0)
            {
                log.LogInfo("No hotkey conflicts found.");
            }
        }

        // Does pressing one binding also trigger the other? Game bindings among
        // themselves are not checked; a binding without modifiers fires on every
        // chord of its key, otherwise only the same modifiers overlap.
        private static bool Clash(Binding a, Binding b)
        {
            // Game bindings never clash with each other, only with a mod's.
            if (a.Guid == null && b.Guid == null)
            {
                return false;
            }

            // the same entry of one mod listed twice is not a clash
            if (a.Guid != null && a.Guid == b.Guid && a.Owner == b.Owner)
            {
                return false;
            }

            // Modifiers are compared as exact strings, which is why the config path sorts them
            // ordinally: "LeftCtrl+LeftShift" must match whatever order they were declared in.
            return a.Modifiers.Length == 0 || b.Modifiers.Length == 0 || a.Modifiers == b.Modifiers;
        }

        // Keys, key codes and shortcuts from every plugin's configuration, so keys a
        // user rebound are checked too.
        private static void AddConfigEntries(List<Binding> into)
        {
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                ConfigFile config;
                try
                {
                    // Reading Instance or Config can throw for a plugin that failed to load; that
                    // plugin is skipped.
                    config = info.Instance == null ? null : info.Instance.Config;
                }
                catch (Exception)
                {
                    continue;
                }

                if (config == null)
                {
                    continue;
                }

                foreach (var setting in config)
                {
                    var entry = setting.Value;
                    var key = Key.None;
                    var modifiers = "";

                    var boxed = entry.BoxedValue;
                    // Key, KeyCode and KeyboardShortcut values are recognised; any other setting
                    // type leaves key at None and is skipped.
                    if (boxed is Key direct)
                    {
                        key = direct;
                    }
                    else if (boxed is KeyCode code)
                    {
                        key = FromKeyCode(code);
                    }
                    else if (boxed is KeyboardShortcut chord)
                    {
                        key = FromKeyCode(chord.MainKey);
                        modifiers = string.Join("+",
                            chord.Modifiers.Select(FromKeyCode).Where(m => m != Key.None)
                                .Select(m => m.ToString()).OrderBy(s => s, StringComparer.Ordinal));
                    }
                    if (key == Key.None)
                    {
                        continue;
                    }

                    var guid = info.Metadata.GUID;
                    // A rebinding already present for this mod with the same key and modifiers is
                    // not added twice.
                    if (into.Any(b => b.Guid == guid && b.Key == key && b.Modifiers == modifiers))
                    {
                        continue;
                    }

                    into.Add(new Binding
                    {
                        Guid = guid,
                        Owner = info.Metadata.Name + " [" + setting.Key.Section + "." + setting.Key.Key + "]",
                        Key = key,
                        Modifiers = modifiers,
                        FromConfig = true
                    });
                }
            }
        }

        // Every keyboard binding the game ships, taken from its own input actions.
        // Composite headers carry no key of their own and are skipped.
        private static List<Binding> GameBindings(object controls, out string note)
        {
            var bindings = new List<Binding>();

            note = "";
            var keyboard = Keyboard.current;
            // The missing-input note wins over the no-keyboard note, since it is checked first.
            if (controls == null)
            {
                note = " (the game's input was not created yet)";
                return bindings;
            }
            if (keyboard == null)
            {
                note = " (no keyboard)";
                return bindings;
            }

            // The asset is read through reflection by property name; if it is missing the report
            // names it in the note.
            var asset = controls.GetType().GetProperty("asset")?.GetValue(controls) as InputActionAsset;
            if (asset == null)
            {
                note = " (PlayerControls.asset not found)";
                return bindings;
            }

            foreach (var map in asset.actionMaps)
            {
                foreach (var action in map.actions)
                {
                    foreach (var groupBinding in action.bindings)
                    {
                        var path = groupBinding.effectivePath;
                        // Composite headers have no key path of their own; their parts are
                        // separate bindings and are still checked.
                        if (groupBinding.isComposite || string.IsNullOrEmpty(path)
                            || !path.StartsWith("<Keyboard>", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Resolving the path against the current keyboard yields the physical key,
                        // and paths that match no key control are skipped.
                        var control = InputControlPath.TryFindControl(keyboard, path) as KeyControl;
                        if (control == null)
                        {
                            continue;
                        }

                        var owner = "game " + map.name + "/" + action.name;
                        // Several bindings of one action to the same key are listed once;
                        // different actions on a key stay separate.
                        if (bindings.Any(b => b.Key == control.keyCode && b.Owner == owner))
                        {
                            continue;
                        }

                        bindings.Add(new Binding { Owner = owner, Key = control.keyCode, Modifiers = "" });
                    }
                }
            }
            return bindings;
        }

        // KeyCode to Key, including the keys whose names are spelled differently
        private static Key FromKeyCode(KeyCode code)
        {
            var name = code.ToString();
            // Alpha1 becomes Digit1 and Keypad1 becomes Numpad1 before the name lookup.
            if (name.StartsWith("Alpha"))
            {
                name = "Digit" + name.Substring(5);
            }
            else if (name.StartsWith("Keypad"))
            {
                name = "Numpad" + name.Substring(6);
            }

            // The explicit cases run first because their names differ beyond the prefix rename,
            // for example Return to Enter.
            switch (code)
            {
                case KeyCode.Return: return Key.Enter;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.BackQuote: return Key.Backquote;
                case KeyCode.LeftCommand: case KeyCode.LeftWindows: return Key.LeftMeta;
                case KeyCode.RightCommand: case KeyCode.RightWindows: return Key.RightMeta;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.KeypadDivide: return Key.NumpadDivide;
                case KeyCode.KeypadMultiply: return Key.NumpadMultiply;
                case KeyCode.KeypadMinus: return Key.NumpadMinus;
                case KeyCode.KeypadPlus: return Key.NumpadPlus;
                case KeyCode.KeypadPeriod: return Key.NumpadPeriod;
            }

            Key key;
            // Case-insensitive parse; codes with no Key counterpart, such as mouse buttons, give
            // None and are skipped by callers.
            return Enum.TryParse(name, true, out key) ? key : Key.None;
        }

        private sealed class Binding
        {
            public string Guid;
            public string Owner;
            public Key Key;
            public string Modifiers;
            public bool FromConfig;

            /// <summary>
            /// LeftShift with A reads "LeftShift+A"; without modifiers it is just "A".
            /// </summary>
            public string KeyText => Modifiers.Length == 0 ? Key.ToString() : Modifiers + "+" + Key;
        }
    }
}
