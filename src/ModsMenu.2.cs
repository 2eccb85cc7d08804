using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Pigeon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Logger = BepInEx.Logging.Logger;

namespace MycopunkShared
{
    // Puts the mods' own settings into the game's Options menu: a MODS tab below
    // the Graphics tab, one title per mod, and below it the settings as rows
    // cloned from the game's own.
    //
    // A mod opts in: a setting appears only if its Description carries an "en"
    // tag with the label to show. Only bool and Color settings get a row.
    //
    // The tab button, the page and its rows are clones of objects the game
    // already has: the Graphics button, the Debug section and the Gameplay
    // section's HideHUD and UIColor rows. Their click and drag handlers are
    // replaced with ones that change the setting.
    //
    // When several mods carry this code, only the one whose Install ran first,
    // recorded in the AppDomain, patches the game.
    public static class ModsMenu
    {
        // Set by the builder that patched first, the GUID of that mod.
        private const string BuilderKey = "MycopunkShared.ModsMenu.v1.builder";

        // Name of the added tab button and page.
        private const string TabName = "Mods";

        // The height of one tab button.
        private const float Step = 70f;

        private static ManualLogSource _log;

        public static void Install(Harmony harmony, BaseUnityPlugin host)
        {
            try
            {
                // Process-wide, so that only the first mod carrying this code
                // patches the game.
                var process = AppDomain.CurrentDomain;
                // Any non-null value means some mod's copy already patched; the GUID stored is
                // only informative. A second Install in the same process returns here before
                // touching the log source, so _log stays null in that copy.
                if (process.GetData(BuilderKey) != null)
                    return;
                // Recorded before patching, so a copy whose patching then fails still blocks the
                // others; the key is never cleared.
                process.SetData(BuilderKey, host.Info.Metadata.GUID);

                _log = Logger.CreateLogSource("ModsMenu");
                var awake = AccessTools.Method(typeof(PlayerOptions), "Awake");
                var open = AccessTools.Method(typeof(PlayerOptions), "OnOpen");
                var refresh = AccessTools.Method(typeof(TextBlocks), "Initialize");
                // Only Awake is required: without OnOpen the rows are drawn once at build, and
                // without TextBlocks.Initialize the labels follow a language change only when the
                // page is opened again.
                if (awake == null)
                {
                    _log.LogWarning("PlayerOptions.Awake not found; no MODS tab.");
                    return;
                }

                // A Harmony instance of its own, not the host's, so the patches do not depend on
                // which mod's harmony got here first; the harmony argument is unused.
                var patched = new Harmony("MycopunkShared.ModsMenu");
                patched.Patch(awake, prefix: new HarmonyMethod(typeof(ModsMenu), nameof(AwakePrefix)));
                if (open != null)
                    patched.Patch(open, postfix: new HarmonyMethod(typeof(ModsMenu), nameof(OnOpenPostfix)));
                if (refresh != null)
                    patched.Patch(refresh, postfix: new HarmonyMethod(typeof(ModsMenu), nameof(RefreshLabels)));
            }
            catch (Exception e)
            {
                (_log ?? (_log = Logger.CreateLogSource("ModsMenu"))).LogWarning("MODS tab disabled: " + e);
            }
        }

        // One built row, kept to redraw its value and labels.
        private abstract class Row
        {
            public GameObject Go;
            public ConfigEntryBase Entry;

            // The GUID of the mod that owns the setting, used to find its
            // current entry.
            public string Owner;

            public TextMeshProUGUI Name;
            public HoverInfoText Hover;

            // Draws the row from the setting's value.
            public abstract void Refresh();
        }

        private sealed class ToggleRow : Row
        {
            public RectTransform Knob;
            public Image Icon;
            public float Thickness;

            public override void Refresh() { ShowToggle(this, (bool)Entry.BoxedValue); }
        }

        private sealed class ColorRow : Row
        {
            public ScrollBar Bar;
            public Graphic Fill;

            public override void Refresh() { ShowColor(this, (Color)Entry.BoxedValue); }
        }

        // The rows of every page built; those whose object is gone are dropped
        // at the next build.
        private static readonly List<Row> Rows = new List<Row>();

        /// <summary>
        /// Null when the game's HoverInfoText has no "text" field; then AddLabel never adds hover
        /// components and SetLabel never writes through it.
        /// </summary>
        private static readonly FieldInfo HoverText = AccessTools.Field(typeof(HoverInfoText), "text");

        // One mod's settings, a heading over toggle and colour rows.
        private sealed class Group
        {
            public string Mod;
            public readonly List<Item> Items = new List<Item>();
        }

        private sealed class Item
        {
            public ConfigEntryBase Entry;
            public string Label;
            public string Owner;
        }

        private static void AwakePrefix(PlayerOptions __instance)
        {
            try
            {
                Build(__instance);
            }
            catch (Exception e)
            {
                _log.LogWarning("MODS tab could not be built: " + e);
            }
        }

        // Every time the page opens, each row picks up its setting's current
        // entry from the owner's config and is drawn again.
        private static void OnOpenPostfix()
        {
            try
            {
                foreach (var row in Rows)
                {
                    if (row.Go == null)
                        continue;

                    // Each open looks the entry up again by its definition in the owner's config,
                    // so a row follows a replaced entry object; if the owner or entry is gone, the
                    // old entry is kept and still drawn.
                    if (Chainloader.PluginInfos.TryGetValue(row.Owner, out var info) && info.Instance != null)
                    {
                        var entry = info.Instance.Config
                            .FirstOrDefault(p => p.Key.Equals(row.Entry.Definition)).Value;
                        if (entry != null)
                            row.Entry = entry;
                    }
                    row.Refresh();
                }
                // Labels are redrawn on every open as well, so a language switch while the menu
                // was closed is picked up.
                RefreshLabels();
            }
            catch (Exception e)
            {
                // Only the message is logged; one failing row stops the rest of the rows and the
                // labels for this open.
                _log.LogWarning("MODS tab refresh failed: " + e.Message);
            }
        }

        // Every loaded mod's on/off and colour settings marked for the tab,
        // grouped per mod, ordered by mod name.
        private static List<Group> CollectEntries()
        {
            var groups = new List<Group>();
            // Case-insensitive by display name, so group order does not depend on load order;
            // equal names keep PluginInfos order.
            foreach (var info in Chainloader.PluginInfos.Values.OrderBy(i => i.Metadata.Name, StringComparer.OrdinalIgnoreCase))
            {
                ConfigFile config;
                // Reading Config can throw for some plugins; such a mod is skipped rather than
                // ending the whole collection.
                try { config = info.Instance != null ? info.Instance.Config : null; }
                catch { continue; }
                if (config == null)
                    continue;

                // A leading "Mycopunk " is cut off the heading, e.g. "Mycopunk Better HUD" shows
                // as "BETTER HUD"; the match is case-sensitive and needs the space.
                var name = info.Metadata.Name.StartsWith("Mycopunk ", StringComparison.Ordinal)
                    ? info.Metadata.Name.Substring("Mycopunk ".Length)
                    : info.Metadata.Name;
                var group = new Group { Mod = name };

                foreach (var property in config)
                {
                    var entry = property.Value;
                    // Other setting types are never collected, tagged or not.
                    if (entry.SettingType != typeof(bool) && entry.SettingType != typeof(Color))
                        continue;

                    var tag = ModsMenuTag.Find(entry.Description?.Tags, "en");
                    // A null tag means the setting did not opt in; an empty one opts in and falls
                    // back to the config key as label.
                    if (tag == null)
                        continue;
                    group.Items.Add(new Item
                    {
                        Entry = entry,
                        Label = tag.Length > 0 ? tag : property.Key.Key,
                        Owner = info.Metadata.GUID,
                    });
                }

                // A mod with no marked entries gets no heading.
                if (group.Items.Count > 0)
                    groups.Add(group);
            }
            return groups;
        }

        private static void Build(PlayerOptions po)
        {
            // The sections and buttons arrays are read and later replaced whole; the new page is
            // reached by its index in them.
            var sectionsField = AccessTools.Field(typeof(PlayerOptions), "sections");
            var buttonsField = AccessTools.Field(typeof(PlayerOptions), "sectionButtons");
            var sections = sectionsField?.GetValue(po) as RectTransform[];
            var buttons = buttonsField?.GetValue(po) as Array;
            if (sections == null || buttons == null)
            {
                _log.LogWarning("PlayerOptions.sections / sectionButtons not found; no MODS tab.");
                return;
            }

            // This page already has its MODS tab.
            if (sections.Any(s => s != null && s.name == TabName))
                return;

            // Entries are collected once per build, so a mod loaded later appears only on a
            // PlayerOptions built after it.
            var entries = CollectEntries();
            if (entries.Count == 0)
            {
                _log.LogInfo("No config entries are marked for the MODS tab.");
                return;
            }

            // Everything else moves down to make room for the new tab.
            var tabs = buttons.Cast<Component>().ToList();

            // The template to clone the tab off: the game's own Graphics button.
            var template = tabs.FirstOrDefault(b => b != null && b.name == "Graphics");
            var debugPanel = sections.FirstOrDefault(s => s != null && s.name == "Debug");
            var gameplayPanel = sections.FirstOrDefault(s => s != null && s.name == "Gameplay");
            var hideHud = gameplayPanel != null ? gameplayPanel.Find("Items/HideHUD") : null;
            // The game's own colour row, the template for colour settings.
            var uiColor = gameplayPanel != null ? gameplayPanel.Find("Items/UIColor") : null;
            if (template == null || debugPanel == null || hideHud == null)
            {
                _log.LogWarning("MODS tab: Graphics button, Debug section or Gameplay/Items/HideHUD not found; no MODS tab.");
                return;
            }
            // Without it the colour settings get no row; the toggle rows are
            // still built.
            if (uiColor == null)
                _log.LogWarning("MODS tab: Gameplay/Items/UIColor not found; colour entries are left out.");
            // The index the new page will take once appended to sections; SetSection is called
            // with it on click.
            var index = sections.Length;
            var setSection = AccessTools.Method(typeof(PlayerOptions), "SetSection", new[] { typeof(int) });
            if (setSection == null)
            {
                _log.LogWarning("PlayerOptions.SetSection(int) not found; no MODS tab.");
                return;
            }

            var templateRt = (RectTransform)template.transform;
            var tab = UnityEngine.Object.Instantiate(template.gameObject, templateRt.parent, false);
            tab.name = TabName;
            var tabRt = (RectTransform)tab.transform;
            // Directly below the Graphics button; the tabs at or below that
            // spot move down one step.
            tabRt.anchoredPosition = templateRt.anchoredPosition + new Vector2(0f, -Step);
            var moved = new List<RectTransform>();
            foreach (var other in tabs)
            {
                if (other == null || other == template)
                    continue;
                var rt = other.transform as RectTransform;
                // Half a unit of slack absorbs float error in the tab positions; the Graphics
                // template itself is skipped and stays where it is.
                if (rt != null && rt.anchoredPosition.y <= tabRt.anchoredPosition.y + 0.5f)
                {
                    rt.anchoredPosition += new Vector2(0f, -Step);
                    moved.Add(rt);
                }
            }

            // The label is set here, not from the game's text blocks.
            foreach (var cmp in tab.GetComponentsInChildren<Component>(true))
            {
                // Matched by type name, since SetTextBlock would overwrite "MODS" with the
                // Graphics label.
                if (cmp != null && cmp.GetType().Name == "SetTextBlock")
                    UnityEngine.Object.DestroyImmediate(cmp);
            }
            var text = tab.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
                text.text = "MODS";
            var tabButton = tab.GetComponent(template.GetType());
            // Throws if the button type has no UnityEvent named OnClickUp; the clone is then left
            // in the menu without a click handler and nothing else is added.
            ReplaceEvent(tabButton, "OnClickUp", () => setSection.Invoke(po, new object[] { index }));

            // The page: a clone of the Debug panel with its Items list emptied,
            // then filled with each mod's settings under a title of its own.
            var page = UnityEngine.Object.Instantiate(debugPanel.gameObject, debugPanel.parent, false);
            page.name = TabName;
            // Hidden until SetSection selects it, like the game's other sections.
            page.SetActive(false);
            var items = page.transform.Find("Items");
            if (items == null)
            {
                // The moved tabs go back up, so the tab bar keeps no gap.
                foreach (var rt in moved)
                    rt.anchoredPosition += new Vector2(0f, Step);
                UnityEngine.Object.DestroyImmediate(page);
                UnityEngine.Object.DestroyImmediate(tab);
                _log.LogWarning("Debug/Items not found; no MODS tab.");
                return;
            }
            // Backwards, since DestroyImmediate removes the child at once and shifts the indices
            // after it.
            for (var c = items.childCount - 1; c >= 0; c--)
                UnityEngine.Object.DestroyImmediate(items.GetChild(c).gameObject);

            // Rows of a destroyed options menu are dropped here; their objects report null through
            // Unity's equality.
            Rows.RemoveAll(r => r.Go == null);
            var count = 0;

            // Cloned under an inactive holder and moved into place once the row is
            // fully built.
            var holder = new GameObject("ModsMenu holder");
            holder.SetActive(false);
            try
            {
                foreach (var group in entries)
                {
                    var title = MakeHeading(hideHud.gameObject, holder.transform, group.Mod);
                    if (title != null)
                        title.transform.SetParent(items, false);

                    foreach (var item in group.Items)
                    {
                        Row row;
                        if (item.Entry.SettingType == typeof(bool))
                            row = MakeToggleRow(hideHud.gameObject, holder.transform, item);
                        else row = uiColor != null ? MakeColorRow(uiColor.gameObject, holder.transform, item) : null;

                        if (row != null)
                        {
                            row.Go.transform.SetParent(items, false);
                            Rows.Add(row);
                            count++;
                            // Drawn only after reparenting, when the knob's parent has its final
                            // rect width.
                            row.Refresh();
                        }
                    }
                }
            }
            finally
            {
                // Destroy, not DestroyImmediate: the holder is empty by now, every row having been
                // moved under Items or destroyed.
                UnityEngine.Object.Destroy(holder);
            }

            // Appended last, so the existing section indices keep their meaning and index points
            // at the page.
            sectionsField.SetValue(po, sections.Concat(new[] { page.transform as RectTransform }).ToArray());
            // Rebuilt with the array's own element type, so the game's typed field accepts it.
            var grown = Array.CreateInstance(buttons.GetType().GetElementType(), buttons.Length + 1);
            Array.Copy(buttons, grown, buttons.Length);
            grown.SetValue(tabButton, buttons.Length);
            buttonsField.SetValue(po, grown);
            _log.LogInfo("MODS tab added with " + count + " entries in " + entries.Count + " groups.");
        }

        // A title row cut out of the game's own toggle row: only its Name text
        // is kept, in bold capitals.
        private static GameObject MakeHeading(GameObject template, Transform holder, string mod)
        {
            // The Name child is found before the others are cut, so the loop below keeps exactly
            // that one.
            var go = UnityEngine.Object.Instantiate(template, holder, false);
            go.name = "Mod heading " + mod;
            var name = go.transform.Find("Name");
            var text = name != null ? name.GetComponent<TextMeshProUGUI>() : null;
            if (text == null)
            {
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }

            // A title has no buttons or option behaviour.
            for (var c = go.transform.childCount - 1; c >= 0; c--)
                if (go.transform.GetChild(c) != name)
                    UnityEngine.Object.DestroyImmediate(go.transform.GetChild(c).gameObject);
            // Layout elements and graphics are spared here; graphics go in the next step, and the
            // LayoutElement is reused for the height.
            foreach (var cmp in go.GetComponents<Component>().Where(c => c is MonoBehaviour && !(c is Graphic) && !(c is LayoutElement)).ToList())
                UnityEngine.Object.DestroyImmediate(cmp);
            foreach (var graphic in go.GetComponents<Graphic>().ToList())
                UnityEngine.Object.DestroyImmediate(graphic);
            var background = go.GetComponent<CanvasRenderer>();
            if (background != null)
                UnityEngine.Object.DestroyImmediate(background);

            text.text = mod.ToUpperInvariant();
            text.fontStyle |= FontStyles.Bold;
            text.fontSize *= 1.15f;
            // The row's own height plus a margin.
            var sizing = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            var rt = (RectTransform)go.transform;
            // Fixed once from the template's height, e.g. a 60-unit row gives a 80-unit heading.
            sizing.minHeight = sizing.preferredHeight = rt.sizeDelta.y + 20f;
            return go;
        }

        // A clone of the game's own HideHUD row (toggle, icon and label): its
        // ToggleOption is removed, and the OnClickUp handler of the component
        // that has one is replaced with one that flips the setting.
        private static ToggleRow MakeToggleRow(GameObject template, Transform holder, Item item)
        {
            var go = UnityEngine.Object.Instantiate(template, holder, false);
            go.name = "Mod " + item.Label;
            foreach (var cmp in go.GetComponents<Component>())
            {
                // Removed so the game's toggle does not also react to the click or redraw the knob
                // from its own setting.
                if (cmp != null && cmp.GetType().Name == "ToggleOption")
                    UnityEngine.Object.DestroyImmediate(cmp);
            }

            // The first component on the row with an OnClickUp field, searched through base types;
            // its mainGraphic is the knob.
            var row = go.GetComponents<Component>().FirstOrDefault(c => c != null && FindField(c.GetType(), "OnClickUp") != null);
            var label = go.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
            var knob = row != null ? FindField(row.GetType(), "mainGraphic")?.GetValue(row) as Graphic : null;
            var icon = go.transform.Find("Button/Icon")?.GetComponent<Image>();
            if (row == null || label == null || knob == null || icon == null)
            {
                _log.LogWarning("MODS tab: the toggle row layout is not as expected; skipping " + item.Label);
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }

            // Used when no component has a float "thickness" field; it sets the knob's inset from
            // the track edge.
            var thickness = 1.5f;
            foreach (var cmp in go.GetComponents<Component>())
            {
                if (cmp == null)
                    continue;
                var value = FindField(cmp.GetType(), "thickness")?.GetValue(cmp);
                if (value is float number)
                {
                    thickness = number;
                    break;
                }
            }
            var state = new ToggleRow { Go = go, Entry = item.Entry, Owner = item.Owner, Knob = knob.rectTransform, Icon = icon, Thickness = thickness, Name = label };
            AddLabel(state);
            ReplaceEvent(row, "OnClickUp", () =>
            {
                try
                {
                    // Reads the current entry each click, so a value changed by the mod or another
                    // row is flipped, not a stale copy.
                    var enabled = !(bool)state.Entry.BoxedValue;
                    state.Entry.BoxedValue = enabled;
                    ShowToggle(state, enabled);
                }
                catch (Exception e)
                {
                    _log.LogWarning("MODS tab: could not change " + item.Label + ": " + e.Message);
                }
            });
            return state;
        }

        // A clone of the game's own UIColor row: its ColorOption is removed, the
        // bar's saved drag listeners are switched off, and a drag sets the
        // setting's colour from the bar position.
        private static ColorRow MakeColorRow(GameObject template, Transform holder, Item item)
        {
            var go = UnityEngine.Object.Instantiate(template, holder, false);
            go.name = "Mod " + item.Label;
            foreach (var cmp in go.GetComponents<Component>())
            {
                if (cmp != null && cmp.GetType().Name == "ColorOption")
                    UnityEngine.Object.DestroyImmediate(cmp);
            }

            var label = go.transform.Find("Name")?.GetComponent<TextMeshProUGUI>();
            var bar = go.GetComponentInChildren<ScrollBar>(true);
            // The fill is the bar's "F" child; any other layout skips the row.
            var fill = bar != null ? bar.transform.Find("F")?.GetComponent<Graphic>() : null;
            var drag = bar != null
                ? FindField(bar.GetType(), "OnDrag")?.GetValue(bar) as UnityEvent<Vector2>
                : null;
            if (label == null || bar == null || fill == null || drag == null)
            {
                _log.LogWarning("MODS tab: the colour row layout is not as expected; skipping " + item.Label);
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }

            // The fill shows the setting's colour only.
            foreach (var cmp in fill.GetComponents<Component>().ToList())
            {
                // Removed so it does not recolour the fill from the game's own colour.
                if (cmp != null && cmp.GetType().Name == "CharacterGraphic")
                    UnityEngine.Object.DestroyImmediate(cmp);
            }

            // The clone's saved listeners are switched off; the one added below
            // changes the setting.
            for (var i = 0; i < drag.GetPersistentEventCount(); i++)
                drag.SetPersistentListenerState(i, UnityEventCallState.Off);

            var state = new ColorRow { Go = go, Entry = item.Entry, Owner = item.Owner, Bar = bar, Fill = fill, Name = label };
            AddLabel(state);

            drag.AddListener(v =>
            {
                try
                {
                    // The bar's x and y as hue and saturation; the value stays 1
                    // and the alpha is kept.
                    var current = (Color)state.Entry.BoxedValue;
                    // HSV value is always 1, so dark colours cannot be picked; a setting's stored
                    // dark colour becomes full brightness once dragged.
                    var color = Color.HSVToRGB(Mathf.Clamp01(v.x), Mathf.Clamp01(v.y), 1f);
                    color.a = current.a;
                    state.Entry.BoxedValue = color;
                    // The fill is always drawn opaque, whatever the setting's alpha.
                    state.Fill.color = new Color(color.r, color.g, color.b, 1f);
                }
                catch (Exception e)
                {
                    _log.LogWarning("MODS tab: could not change " + item.Label + ": " + e.Message);
                }
            });

            return state;
        }

        // Keeps the rows' labels in the game's own language.
        private static void RefreshLabels()
        {
            foreach (var row in Rows)
            {
                if (row.Go != null)
                    SetLabel(row);
            }
        }

        private static void AddLabel(Row row)
        {
            if (HoverText != null)
            {
                // A hover is added only when the setting has a description; the label alone is
                // shown otherwise.
                var description = row.Entry.Description?.Description;
                if (!string.IsNullOrEmpty(description))
                    row.Hover = row.Go.AddComponent<HoverInfoText>();
            }
            SetLabel(row);
        }

        // The label and hover text in the current language, from the setting's
        // tags.
        private static void SetLabel(Row row)
        {
            // The game's current language index mapped to a tag key; a missing tag falls back to
            // the config key, not to the "en" label.
            var language = ModsMenuTag.Language(TextBlocks.LanguageIndex);

            var name = ModsMenuTag.Find(row.Entry.Description?.Tags, language);
            row.Name.text = string.IsNullOrEmpty(name) ? row.Entry.Definition.Key : name;

            if (row.Hover != null)
                HoverText.SetValue(row.Hover,
                    ModsMenuTag.Description(row.Entry.Description.Tags, language,
                        row.Entry.Description.Description));
        }

        // Moves the knob to its side and shows the check or cross icon.
        private static void ShowToggle(ToggleRow row, bool on)
        {
            var parent = row.Knob.parent as RectTransform;
            if (parent == null)
                return;

            // Offset from the track centre to each side, e.g. a 100-wide track, 40-wide knob and
            // 1.5 thickness give ±28.5.
            var half = parent.rect.width * 0.5f - row.Knob.rect.width * 0.5f - row.Thickness;
            row.Knob.anchoredPosition = new Vector2(on ? half : -half, row.Knob.anchoredPosition.y);

            // Global.Instance is looked up as a property, then as a field; without it or the
            // sprite the icon is left as it was.
            var instance = AccessTools.Property(typeof(Global), "Instance")?.GetValue(null)
                ?? AccessTools.Field(typeof(Global), "Instance")?.GetValue(null);
            var sprite = instance != null
                ? AccessTools.Field(typeof(Global), on ? "CheckmarkIcon" : "CrossIcon")?.GetValue(instance) as Sprite
                : null;
            if (sprite != null)
                row.Icon.sprite = sprite;
        }

        // Hue and saturation as the bar position, the opaque colour on the fill.
        private static void ShowColor(ColorRow row, Color color)
        {
            Color.RGBToHSV(color, out var h, out var s, out _);
            // Sets the bar without invoking OnDrag, so drawing the row does not write the setting
            // back.
            row.Bar.SetScrollNoInvoke(new Vector2(h, s));
            row.Fill.color = new Color(color.r, color.g, color.b, 1f);
        }

        private static FieldInfo FindField(Type type, string name)
        {
            // Walks base types because DeclaredOnly with non-public fields does not reach private
            // fields of base classes.
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                var field = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field;
            }
            return null;
        }

        // Swaps the named UnityEvent field for a new event that only runs the
        // action.
        private static void ReplaceEvent(Component target, string field, Action action)
        {
            var f = FindField(target.GetType(), field);
            // Only UnityEvent (no argument) fields can be swapped; anything else throws.
            if (f == null || !typeof(UnityEvent).IsAssignableFrom(f.FieldType))
                throw new MissingFieldException(target.GetType().Name, field);

            var handler = new UnityEvent();
            handler.AddListener(action.Invoke);
            // The old event object is discarded with all its listeners, persistent and runtime.
            f.SetValue(target, handler);
        }
    }
}
