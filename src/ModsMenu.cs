/*
 * Adds a MODS tab to the game's PlayerOptions screen that lists each loaded BepInEx plugin's bool
 * and Color config entries carrying a ModsMenuTag label, grouped under a heading per mod. Install
 * applies Harmony patches once per AppDomain. The Awake prefix clones the Graphics tab button and
 * the Debug section, then fills the copy through Populate with rows cloned from the Gameplay
 * HideHUD and UIColor rows. It keeps the container and templates in static fields, which Refresh
 * needs and uses on every OnOpen to rebind rows in place or rebuild them. Clicks and drags look
 * the entry up again through Rebind before writing BoxedValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Pigeon;
using Pigeon.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Button = Pigeon.UI.Button;
using Graphic = UnityEngine.UI.Graphic;
using Image = UnityEngine.UI.Image;
using Logger = BepInEx.Logging.Logger;

namespace MycopunkShared
{
    /// <summary>
    /// All state is static and shared by the patches; the container and template fields are set
    /// only by a successful Build, and until then Refresh returns at once.
    /// </summary>
    public static class ModsMenu
    {
        /// <summary>
        /// AppDomain data slot: the first Install stores its plugin GUID here, so any later Install
        /// call in the same domain returns before patching anything.
        /// </summary>
        private const string BuilderKey = "MycopunkShared.ModsMenu.v1.builder";
        /// <summary>
        /// Used as the name of both the new button and the new section, and by Build to detect a
        /// tab that is already present.
        /// </summary>
        private const string TabName = "Mods";

        // Vertical distance between two tab buttons.
        private const float Step = 70f;

        /// <summary>
        /// Created lazily, either in Install or in its catch block, so the warning paths always
        /// have a log source.
        /// </summary>
        private static ManualLogSource _log;
        private static Transform _items;
        private static Transform _toggleTemplate;
        private static Transform _colorTemplate;
        // Every row Populate() has put into a panel.
        private static readonly List<Row> Rows = new List<Row>();
        // The group names of the last populated panel, in order.
        private static string[] _groupNames = Array.Empty<string>();

        /// <summary>
        /// Uses its own Harmony id, so a failed install can unpatch exactly what it applied. The
        /// Awake patch is required; the other two patches are optional.
        /// </summary>
        public static void Install(Harmony harmony, BaseUnityPlugin host)
        {
            // Declared outside the try so the catch can undo any patches already applied.
            Harmony patched = null;
            try
            {
                var domain = AppDomain.CurrentDomain;
                if (domain.GetData(BuilderKey) != null) return;
                _log = Logger.CreateLogSource("ModsMenu");
                patched = new Harmony("MycopunkShared.ModsMenu");
                // Applied without TryPatch: if it throws, control reaches the catch, every patch
                // is removed and the key stays unset.
                patched.CreateClassProcessor(typeof(AwakePatch)).Patch();
                TryPatch(patched, typeof(OnOpenPatch));
                TryPatch(patched, typeof(LanguagePatch));
                // Set last, so only a complete install marks the domain.
                domain.SetData(BuilderKey, host.Info.Metadata.GUID);
            }
            catch (Exception ex)
            {
                // Undoing partial patches can itself fail; that is logged and does not hide the
                // original error.
                try { patched?.UnpatchSelf(); }
                catch (Exception cleanupEx) { (_log ?? (_log = Logger.CreateLogSource("ModsMenu"))).LogWarning("MODS tab patch cleanup failed: " + cleanupEx); }
                (_log ?? (_log = Logger.CreateLogSource("ModsMenu"))).LogWarning("MODS tab disabled: " + ex);
            }
        }

        /// <summary>
        /// A failure here is logged and installation continues; the tab still appears but is not
        /// refreshed on open or relabelled on a language change.
        /// </summary>
        private static void TryPatch(Harmony harmony, Type patch)
        {
            try { harmony.CreateClassProcessor(patch).Patch(); }
            catch (Exception ex) { _log.LogWarning("MODS tab: " + patch.Name + " not applied: " + ex.Message); }
        }

        /// <summary>
        /// Exceptions are swallowed so a refresh problem cannot break opening the options screen.
        /// </summary>
        private static void OnOpened()
        {
            try { Refresh(); }
            catch (Exception ex) { _log.LogWarning("MODS tab refresh failed: " + ex.Message); }
        }

        // The panel is built once. If the set of entries is unchanged the existing rows are rebound and redrawn, otherwise the rows are rebuilt.
        public static void Refresh()
        {
            // No tab was ever built, so there are no rows to update.
            if (_items == null || _toggleTemplate == null) return;
            var groups = CollectEntries();
            // Colour entries are dropped when there is no colour template, just as Populate skips
            // them, so the count and order here match the rows Populate would build.
            var entries = groups.SelectMany(g => g.Items)
                .Where(i => i.Entry.SettingType == typeof(bool) || _colorTemplate != null)
                .ToArray();
            // Unity's == treats destroyed objects as null, so only live rows still under the
            // current container count; their order is the order Populate built them in.
            var existing = Rows.Where(r => r.Go != null && r.Go.transform.parent == _items).ToArray();
            // For example, if a mod gains a new tagged bool, 5 entries meet 4 rows and the panel
            // is rebuilt. Otherwise each index must match on owner, section-and-key definition and
            // type.
            var unchanged = _groupNames.SequenceEqual(groups.Select(g => g.Mod)) && existing.Length == entries.Length;
            for (var i = 0; unchanged && i < existing.Length; i++)
                unchanged = existing[i].Owner == entries[i].Owner
                    && existing[i].Entry.Definition.Equals(entries[i].Entry.Definition)
                    && existing[i].Entry.SettingType == entries[i].Entry.SettingType;
            if (unchanged)
                for (var i = 0; i < existing.Length; i++)
                {
                    // The entry object may be a new instance with the same definition, so it is
                    // swapped in before redrawing.
                    existing[i].Entry = entries[i].Entry;
                    existing[i].Refresh();
                }
            else
                Populate(_items, _toggleTemplate, _colorTemplate, groups);
            // Covers every row, rebuilt or not, in the current language.
            RefreshLabels();
        }

        // Looks the row's entry up again in its owner's config. False when it is gone or has changed type.
        private static bool Rebind(Row row)
        {
            // Owner not loaded or without an instance: the caller does nothing.
            if (!Chainloader.PluginInfos.TryGetValue(row.Owner, out var info) || info.Instance == null) return false;
            // A default KeyValuePair has a null Value, so a missing key yields null.
            var entry = info.Instance.Config.FirstOrDefault(p => p.Key.Equals(row.Entry.Definition)).Value;
            if (entry == null || entry.SettingType != row.Entry.SettingType) return false;
            row.Entry = entry;
            return true;
        }

        // Every tagged bool or colour setting of every loaded mod, grouped by mod.
        private static List<Group> CollectEntries()
        {
            var groups = new List<Group>();
            // Sorted by name ignoring case, which fixes the group order that Refresh compares
            // against.
            foreach (var info in Chainloader.PluginInfos.Values.OrderBy(i => i.Metadata.Name, StringComparer.OrdinalIgnoreCase))
            {
                ConfigFile config;
                // The catch is for a Config getter that throws.
                try { config = info.Instance != null ? info.Instance.Config : null; }
                catch { continue; } // A mod still mid-load has no config yet.
                if (config == null) continue;
                // Removes the 9-character prefix, so "Mycopunk Foo" is shown as "Foo".
                var mod = info.Metadata.Name.StartsWith("Mycopunk ", StringComparison.Ordinal)
                    ? info.Metadata.Name.Substring(9) : info.Metadata.Name;
                var group = new Group { Mod = mod };
                foreach (var pair in config)
                {
                    var entry = pair.Value;
                    if (entry.SettingType != typeof(bool) && entry.SettingType != typeof(Color)) continue;
                    // Null means the entry is untagged and is skipped; an empty label means tagged
                    // without text, and the key is used instead.
                    var label = ModsMenuTag.Find(entry.Description?.Tags, "en");
                    if (label == null) continue;
                    group.Items.Add(new Item { Entry = entry, Label = label.Length > 0 ? label : pair.Key.Key, Owner = info.Metadata.GUID });
                }
                // Mods with no tagged entries get no heading at all.
                if (group.Items.Count > 0) groups.Add(group);
            }
            return groups;
        }

        private static void Build(PlayerOptions po)
        {
            var sections = po.sections;
            var buttons = po.sectionButtons;
            // The arrays may be missing when this runs as an Awake prefix.
            if (sections == null || buttons == null)
            {
                _log.LogWarning("PlayerOptions.sections / sectionButtons not found; no MODS tab.");
                return;
            }
            // A second Awake on a screen that already has the tab changes nothing.
            if (sections.Any(s => s != null && s.name == TabName)) return;

            var groups = CollectEntries();
            // With no tagged entries no tab is built, and because _items then stays null, later
            // Refresh calls cannot add one.
            if (groups.Count == 0)
            {
                _log.LogInfo("No config entries are marked for the MODS tab.");
                return;
            }

            var buttonList = buttons.ToList();
            var graphics = buttonList.FirstOrDefault(b => b != null && b.name == "Graphics");
            var debug = sections.FirstOrDefault(s => s != null && s.name == "Debug");
            var gameplay = sections.FirstOrDefault(s => s != null && s.name == "Gameplay");
            // The HideHUD row is the template for both toggle rows and headings.
            var toggle = gameplay != null ? gameplay.Find("Items/HideHUD") : null;
            // Optional: without it, colour settings are left out rather than the whole tab.
            var color = gameplay != null ? gameplay.Find("Items/UIColor") : null;
            if (graphics == null || debug == null || toggle == null)
            {
                _log.LogWarning("MODS tab: Graphics button, Debug section or Gameplay/Items/HideHUD not found; no MODS tab.");
                return;
            }
            if (color == null) _log.LogWarning("MODS tab: Gameplay/Items/UIColor not found; colour entries are left out.");

            // The original length is the index the new section gets once it is appended at the end
            // of Build; the click lambda captures it.
            var index = sections.Length;

            // A copy of the Graphics button, one row below it; the buttons from there down move one row lower.
            var top = (RectTransform)graphics.transform;
            var go = UnityEngine.Object.Instantiate(graphics.gameObject, top.parent, false);
            go.name = TabName;
            var rect = (RectTransform)go.transform;
            // The copy sits one Step below Graphics.
            rect.anchoredPosition = top.anchoredPosition + new Vector2(0f, -Step);
            var moved = new List<RectTransform>();
            foreach (var other in buttonList)
            {
                if (other == null || other == graphics) continue;
                var r = other.transform as RectTransform;
                // Buttons at or below the new position, with 0.5 of float tolerance, move down one
                // Step. For example, with Graphics at -70 the copy goes to -140; a button at -140
                // moves to -210, while one at 0 stays put.
                if (r != null && r.anchoredPosition.y <= rect.anchoredPosition.y + 0.5f)
                {
                    r.anchoredPosition += new Vector2(0f, -Step);
                    moved.Add(r);
                }
            }

            // The copied label would take its text from the translations; it is set directly instead.
            foreach (var block in go.GetComponentsInChildren<SetTextBlock>(true))
                if (block != null) UnityEngine.Object.DestroyImmediate(block);
            // The first text in the copy is assumed to be the label.
            var label = go.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null) label.text = "MODS";

            // Switch to our section.
            var tabButton = (DefaultButton)go.GetComponent(graphics.GetType());
            ReplaceEvent(tabButton, () => po.SetSection(index));

            // A copy of the Debug section, emptied and filled with our rows.
            var panel = UnityEngine.Object.Instantiate(debug.gameObject, debug.parent, false);
            panel.name = TabName;
            panel.SetActive(false);
            var items = panel.transform.Find("Items");
            if (items == null)
            {
                // Both copies are removed and the moved buttons go back up, so no button is left
                // pointing at a missing section and the tab bar keeps no gap.
                foreach (var r in moved) r.anchoredPosition += new Vector2(0f, Step);
                UnityEngine.Object.DestroyImmediate(panel);
                UnityEngine.Object.DestroyImmediate(go);
                _log.LogWarning("Debug/Items not found; no MODS tab.");
                return;
            }
            // Destroyed immediately so Populate starts from an empty container.
            for (var i = items.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(items.GetChild(i).gameObject);
            var added = Populate(items, toggle, color, groups);

            // New arrays are assigned, with the section and button appended last at the index
            // captured above.
            po.sections = sections.Concat(new RectTransform[] { (RectTransform)panel.transform }).ToArray();
            po.sectionButtons = buttons.Concat(new DefaultButton[] { tabButton }).ToArray();
            // Stored only after success; Refresh depends on these.
            _items = items;
            _toggleTemplate = toggle;
            _colorTemplate = color;
            _log.LogInfo("MODS tab added with " + added + " entries in " + groups.Count + " groups.");
        }

        // Builds the headings and rows in an inactive holder, then replaces the container's children with them.
        private static int Populate(Transform items, Transform toggleTemplate, Transform colorTemplate, List<Group> groups)
        {
            // Every row is built before the old ones are touched. If building throws, the finally
            // destroys the holder with the partial rows, while the container and Rows keep their
            // old contents.
            var holder = new GameObject("ModsMenu holder");
            holder.SetActive(false); // The copies stay inactive until they are placed.
            var built = new List<Row>();
            try
            {
                foreach (var group in groups)
                {
                    MakeHeading(toggleTemplate.gameObject, holder.transform, group.Mod);
                    foreach (var item in group.Items)
                    {
                        // Colour entries get a row only when a colour template exists.
                        Row row = item.Entry.SettingType == typeof(bool)
                            ? (Row)MakeToggleRow(toggleTemplate.gameObject, holder.transform, item)
                            : (colorTemplate != null ? (Row)MakeColorRow(colorTemplate.gameObject, holder.transform, item) : null);
                        // Rows whose template layout did not match come back null and are skipped;
                        // headings are never in the row list.
                        if (row != null) { built.Add(row); row.Refresh(); }
                    }
                }
                for (var i = items.childCount - 1; i >= 0; i--)
                {
                    var child = items.GetChild(i).gameObject;
                    // Destroy is deferred to the end of the frame, so the old children are hidden
                    // now.
                    child.SetActive(false);
                    UnityEngine.Object.Destroy(child);
                }
                // Drops the old rows of this container and any whose objects are already gone.
                Rows.RemoveAll(r => r.Go == null || r.Go.transform.parent == items);
                while (holder.transform.childCount > 0)
                    holder.transform.GetChild(0).SetParent(items, false);
                Rows.AddRange(built);
                _groupNames = groups.Select(g => g.Mod).ToArray();
                // Counts bound rows only, not headings.
                return built.Count;
            }
            finally { UnityEngine.Object.Destroy(holder); }
        }

        /// <summary>
        /// Reduces a copy of the toggle row to its Name text, restyled as a bold, 15 percent larger
        /// heading.
        /// </summary>
        private static GameObject MakeHeading(GameObject template, Transform holder, string mod)
        {
            var go = UnityEngine.Object.Instantiate(template, holder, false);
            go.name = "Mod heading " + mod;
            var text = go.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
            // Without a Name text no heading is made and the caller's list is unaffected.
            if (text == null) { UnityEngine.Object.DestroyImmediate(go); return null; }
            for (var i = go.transform.childCount - 1; i >= 0; i--)
                if (go.transform.GetChild(i) != text.transform) UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            // Other behaviours go first, then graphics, then the CanvasRenderer, because Unity
            // will not destroy a component that another one still requires, as a Graphic requires
            // its CanvasRenderer.
            foreach (var behaviour in go.GetComponents<Component>().Where(c => c is MonoBehaviour && !(c is Graphic) && !(c is LayoutElement)).ToList())
                UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var graphic in go.GetComponents<Graphic>().ToList()) UnityEngine.Object.DestroyImmediate(graphic);
            var canvas = go.GetComponent<CanvasRenderer>();
            if (canvas != null) UnityEngine.Object.DestroyImmediate(canvas);
            text.text = mod.ToUpperInvariant();
            text.fontStyle |= FontStyles.Bold;
            text.fontSize *= 1.15f;
            var layout = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            var rect = (RectTransform)go.transform;
            // The template height plus 20; a row 50 high gives a 70-high heading.
            layout.minHeight = layout.preferredHeight = rect.sizeDelta.y + 20f;
            return go;
        }

        // A copy of the game's toggle row, bound to a mod's bool setting.
        private static ToggleRow MakeToggleRow(GameObject template, Transform holder, Item item)
        {
            var go = UnityEngine.Object.Instantiate(template, holder, false);
            go.name = "Mod " + item.Label;
            // The copied option behaviour is removed, so the row is driven only by the click event
            // set below.
            foreach (var option in go.GetComponents<ToggleOption>())
                if (option != null) UnityEngine.Object.DestroyImmediate(option);
            var button = go.GetComponent<Button>();
            var name = go.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
            var color = button as ColorButton;
            // ColorButton exposes the knob directly; other button types are read through a field
            // named mainGraphic by reflection.
            Graphic knob = color != null ? color.mainGraphic
                : (button != null ? AccessTools.Field(button.GetType(), "mainGraphic")?.GetValue(button) as Graphic : null);
            var icon = go.transform.Find("Button/Icon")?.GetComponent<Image>();
            if (button == null || name == null || knob == null || icon == null)
            {
                _log.LogWarning("MODS tab: the toggle row layout is not as expected; skipping " + item.Label);
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
            // Falls back to 1.5 when the copy has no outline.
            var thickness = go.TryGetComponent<OutlineGraphic>(out var outline) ? outline.thickness : 1.5f;
            var row = new ToggleRow { Go = go, Entry = item.Entry, Owner = item.Owner, Knob = knob.rectTransform, Icon = icon, Thickness = thickness, Name = name };
            AddLabel(row);
            // A click flips the setting and redraws the row.
            ReplaceEvent(button, () =>
            {
                try
                {
                    // Looked up on every click, so a rebound entry is written and a vanished one
                    // is left alone.
                    if (!Rebind(row)) return;
                    // Flips the stored value, not what the row currently shows.
                    var on = !(bool)row.Entry.BoxedValue;
                    row.Entry.BoxedValue = on;
                    ShowToggle(row, on);
                }
                catch (Exception ex) { _log.LogWarning("MODS tab: could not change " + item.Label + ": " + ex.Message); }
            });
            return row;
        }

        // A copy of the game's colour row, bound to a mod's colour setting.
        private static ColorRow MakeColorRow(GameObject template, Transform holder, Item item)
        {
            var go = UnityEngine.Object.Instantiate(template, holder, false);
            go.name = "Mod " + item.Label;
            foreach (var option in go.GetComponents<ColorOption>())
                if (option != null) UnityEngine.Object.DestroyImmediate(option);
            var name = go.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
            var bar = go.GetComponentInChildren<ScrollBar>(true);
            // The fill is the bar's child named F.
            var fill = bar != null ? bar.transform.Find("F")?.GetComponent<Graphic>() : null;
            var onDrag = bar != null ? bar.OnDrag : null;
            if (name == null || bar == null || fill == null || onDrag == null)
            {
                _log.LogWarning("MODS tab: the colour row layout is not as expected; skipping " + item.Label);
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
            foreach (var cg in fill.GetComponents<CharacterGraphic>())
                if (cg != null) UnityEngine.Object.DestroyImmediate(cg);
            // Only persistent listeners are switched off; the listener added below is the one that
            // writes the setting.
            for (var i = 0; i < onDrag.GetPersistentEventCount(); i++)
                onDrag.SetPersistentListenerState(i, UnityEventCallState.Off); // Silence the bar's own listeners.
            var row = new ColorRow { Go = go, Entry = item.Entry, Owner = item.Owner, Bar = bar, Fill = fill, Name = name };
            AddLabel(row);
            onDrag.AddListener(v =>
            {
                try
                {
                    if (!Rebind(row)) return;
                    var was = (Color)row.Entry.BoxedValue;
                    // Bar x is hue and y is saturation, with brightness fixed at 1 and alpha kept
                    // from the old colour. For example, v = (0.5, 1) gives cyan (0, 1, 1).
                    var color = Color.HSVToRGB(Mathf.Clamp01(v.x), Mathf.Clamp01(v.y), 1f);
                    color.a = was.a;
                    row.Entry.BoxedValue = color;
                    // The fill is painted opaque whatever the setting's alpha is.
                    row.Fill.color = new Color(color.r, color.g, color.b, 1f);
                }
                catch (Exception ex) { _log.LogWarning("MODS tab: could not change " + item.Label + ": " + ex.Message); }
            });
            return row;
        }

        // Re-applies every row's label in the current language.
        private static void RefreshLabels()
        {
            foreach (var row in Rows)
                if (row.Go != null) SetLabel(row);
        }

        private static void AddLabel(Row row)
        {
            // A hover text is added only when the entry has a description.
            if (!string.IsNullOrEmpty(row.Entry.Description?.Description))
                row.Hover = row.Go.AddComponent<HoverInfoText>();
            SetLabel(row);
        }

        private static void SetLabel(Row row)
        {
            // The label follows the game's current language and falls back to the key when that
            // language has none.
            var lang = ModsMenuTag.Language(TextBlocks.LanguageIndex);
            var label = ModsMenuTag.Find(row.Entry.Description?.Tags, lang);
            row.Name.text = string.IsNullOrEmpty(label) ? row.Entry.Definition.Key : label;
            if (row.Hover != null)
                row.Hover.text = ModsMenuTag.Description(row.Entry.Description.Tags, lang, row.Entry.Description.Description);
        }

        // Moves the knob to the on or off side and shows the matching icon.
        private static void ShowToggle(ToggleRow row, bool on)
        {
            var frame = row.Knob.parent as RectTransform;
            if (frame == null) return;
            // Half the frame width minus half the knob width minus the outline. For a frame 60
            // wide, a knob 24 wide and thickness 1.5, that is 16.5; on puts the knob at +16.5 and
            // off at -16.5.
            var x = frame.rect.width * 0.5f - row.Knob.rect.width * 0.5f - row.Thickness;
            row.Knob.anchoredPosition = new Vector2(on ? x : -x, row.Knob.anchoredPosition.y);
            var global = Global.Instance;
            // Without Global, the icon keeps its current sprite.
            var sprite = global != null ? (on ? global.CheckmarkIcon : global.CrossIcon) : null;
            if (sprite != null) row.Icon.sprite = sprite;
        }

        // Sets the bar to the colour's hue and saturation without raising its event, and paints the fill.
        private static void ShowColor(ColorRow row, Color color)
        {
            // Brightness is dropped, the reverse of the drag mapping, so the bar shows only hue
            // and saturation.
            Color.RGBToHSV(color, out var hue, out var saturation, out _);
            // Setting the bar without invoking it keeps the drag listener from writing the value
            // back.
            row.Bar.SetScrollNoInvoke(new Vector2(hue, saturation));
            row.Fill.color = new Color(color.r, color.g, color.b, 1f);
        }

        // Replaces the button's click event with one that runs only the given action.
        private static void ReplaceEvent(Button target, Action action)
        {
            // A fresh event leaves out every listener the template carried, persistent ones
            // included.
            var onClick = new UnityEvent();
            onClick.AddListener(() => action());
            target.OnClickUp = onClick;
        }

        /// <summary>
        /// A drawn config entry; Owner is the plugin GUID used by Rebind, and Hover stays null when
        /// the entry has no description.
        /// </summary>
        private abstract class Row
        {
            public GameObject Go;
            public ConfigEntryBase Entry;
            public string Owner;
            public TextMeshProUGUI Name;
            public HoverInfoText Hover;
            public abstract void Refresh();
        }

        private sealed class ToggleRow : Row
        {
            /// <summary>
            /// Knob is moved left or right by ShowToggle; Thickness is the outline inset used in
            /// that offset.
            /// </summary>
            public RectTransform Knob;
            public Image Icon;
            public float Thickness;
            public override void Refresh() { ModsMenu.ShowToggle(this, (bool)Entry.BoxedValue); }
        }

        private sealed class ColorRow : Row
        {
            /// <summary>
            /// Bar holds hue and saturation; Fill shows the resulting colour.
            /// </summary>
            public ScrollBar Bar;
            public Graphic Fill;
            public override void Refresh() { ModsMenu.ShowColor(this, (Color)Entry.BoxedValue); }
        }

        /// <summary>
        /// If Build throws, the warning is logged and the game's own Awake still runs.
        /// </summary>
        [HarmonyPatch(typeof(PlayerOptions), "Awake")]
        private static class AwakePatch
        {
            // A prefix, so the tab is in place before PlayerOptions.Awake runs.
            [HarmonyPrefix]
            private static void Prefix(PlayerOptions __instance)
            {
                try { Build(__instance); }
                catch (Exception ex) { _log.LogWarning("MODS tab could not be built: " + ex); }
            }
        }

        // Brings the rows up to date each time the options are opened.
        [HarmonyPatch(typeof(PlayerOptions), "OnOpen")]
        private static class OnOpenPatch
        {
            /// <summary>
            /// Runs after the game's OnOpen, so rows reflect settings changed elsewhere.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix() { ModsMenu.OnOpened(); }
        }
        /// <summary>
        /// After the game reloads its texts, every label and hover text is set again in the new
        /// language.
        /// </summary>
        [HarmonyPatch(typeof(TextBlocks), "Initialize")]
        private static class LanguagePatch
        {
            [HarmonyPostfix]
            private static void Postfix() { ModsMenu.RefreshLabels(); }
        }

        /// <summary>
        /// One tagged entry before it becomes a row; Label here is the English text used as the
        /// object name and in warnings.
        /// </summary>
        private sealed class Item
        {
            public ConfigEntryBase Entry;
            public string Label;
            public string Owner;
        }

        /// <summary>
        /// Mod is the display name with any "Mycopunk " prefix removed.
        /// </summary>
        private sealed class Group
        {
            public string Mod;
            public readonly List<Item> Items = new List<Item>();
        }
    }
}
