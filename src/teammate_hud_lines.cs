/*
 * Stacks mod-owned text lines under a teammate's character name and shifts the other HUD elements
 * to make room. TeammateHudLines does the layout arithmetic and sees the HUD only through
 * ITeammateHud, while UnityTeammateHud adapts one TeammateHUD by reflecting on its fields. Add and
 * Remove change the set of lines and then run Layout. Layout undoes the shift recorded on the HUD,
 * recomputes it from the current lines and records it again. Place only repositions the existing
 * lines, using the line height stored by an earlier Layout. No state lives in memory: line names
 * hold order and id, and a marker child's name holds the applied shift.
 */
namespace MycopunkShared
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public sealed class UnityTeammateHud : ITeammateHud
    {
        /// <summary>
        /// These lookups yield null when a field is absent. Only the name and offset fields are
        /// required (see Available); the class, title and loading fields are checked one by one in
        /// MoveLower.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private static readonly FieldInfo NameField = typeof(TeammateHUD).GetField("nameText", Fields);
        private static readonly FieldInfo ClassField = typeof(TeammateHUD).GetField("classText", Fields);
        private static readonly FieldInfo TitleField = typeof(TeammateHUD).GetField("titleText", Fields);
        private static readonly FieldInfo LoadingField = typeof(TeammateHUD).GetField("loadingBarParent", Fields);
        private static readonly FieldInfo OffsetField = typeof(TeammateHUD).GetField("offset", Fields);
        private readonly TeammateHUD hud;
        private readonly TextMeshProUGUI name;

        public static bool Available => NameField != null && OffsetField != null;

        /// <summary>
        /// Returns null when the HUD cannot be adapted. The cast holds because this adapter creates
        /// and enumerates its lines only as Line.
        /// </summary>
        public static TextMeshProUGUI AddText(TeammateHUD hud, string id, int order)
        {
            UnityTeammateHud hosted = For(hud);
            return hosted == null ? null : ((Line)TeammateHudLines.Add(hosted, id, order)).Text;
        }

        public static void Remove(TeammateHUD hud, string id)
        {
            UnityTeammateHud hosted = For(hud);
            if (hosted != null)
            {
                TeammateHudLines.Remove(hosted, id);
            }
        }

        public static void Place(TeammateHUD hud)
        {
            UnityTeammateHud hosted = For(hud);
            if (hosted != null)
            {
                TeammateHudLines.Place(hosted);
            }
        }

        /// <summary>
        /// A new wrapper is built on every call and holds only references, so nothing is cached
        /// between calls.
        /// </summary>
        private static UnityTeammateHud For(TeammateHUD hud)
        {
            if (!Available || hud == null)
            {
                return null;
            }

            var name = NameField.GetValue(hud) as TextMeshProUGUI;
            return name == null ? null : new UnityTeammateHud(hud, name);
        }

        private UnityTeammateHud(TeammateHUD hud, TextMeshProUGUI name)
        {
            this.hud = hud;
            this.name = name;
        }

        public float NameFontSize => this.name.fontSize;
        /// <summary>
        /// Layout moves the root only when this is true, so both of its root moves either happen or
        /// are both skipped.
        /// </summary>
        public bool HasPrevious => this.hud.Previous != null && this.hud.transform is RectTransform;

        public float Offset
        {
            // The unboxing cast assumes the reflected field holds a float.
            get => (float)OffsetField.GetValue(this.hud);
            set => OffsetField.SetValue(this.hud, value);
        }

        public string Marker
        {
            get
            {
                Transform transform = this.FindMarker();
                return transform == null ? null : transform.name;
            }
            set
            {
                Transform transform = this.FindMarker();
                if (value == null)
                {
                    if (transform == null)
                    {
                        return;
                    }

                    // Destroy is deferred, so the rename drops the prefix at once and FindMarker
                    // stops finding this child within the same frame.
                    transform.name = "MycoHudLines (removed)";
                    UnityEngine.Object.Destroy(transform.gameObject);
                    return;
                }

                // The marker is an inactive child of the HUD; its name carries the state.
                if (transform == null)
                {
                    // The marker is kept inactive so it is never drawn; only its name matters.
                    var created = new GameObject(value);
                    created.transform.SetParent(this.hud.transform, false);
                    created.SetActive(false);
                }
                else
                {
                    transform.name = value;
                }
            }
        }

        private Transform FindMarker()
        {
            Transform parent = this.hud.transform;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                // The first child whose name starts with the prefix wins.
                if (child.name.StartsWith(TeammateHudLines.MarkerPrefix, StringComparison.Ordinal))
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Yields every text beside the name, game texts included; Lines filters them by prefix. It
        /// is lazy and rereads the children each time it is enumerated.
        /// </summary>
        public IEnumerable<IHudLine> Siblings
        {
            get
            {
                var parent = this.name.transform.parent;
                for (var i = 0; i < parent.childCount; i++)
                {
                    TextMeshProUGUI text = parent.GetChild(i).GetComponent<TextMeshProUGUI>();
                    if (text != null && text != this.name)
                    {
                        yield return new Line(text);
                    }
                }
            }
        }

        public IHudLine CreateLine(string lineName)
        {
            // Cloning the name carries over its font, colour and anchors, and the settings below
            // clear what would make the copy behave like the name: its text, auto sizing, wrapping
            // and raycasts.
            TextMeshProUGUI line = UnityEngine.Object.Instantiate(this.name, this.name.transform.parent, false);
            line.name = lineName;
            line.text = "";
            line.raycastTarget = false;
            line.richText = false;
            line.enableAutoSizing = false;
            line.fontSize = this.name.fontSize;
            line.textWrappingMode = TextWrappingModes.NoWrap;
            line.overflowMode = TextOverflowModes.Overflow;
            line.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 360f);
            return new Line(line);
        }

        public void DestroyLine(IHudLine line)
        {
            var text = ((Line)line).Text;
            // Hidden at once, because the object only goes away at the end of the frame.
            text.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(text.gameObject);
        }

        public void MoveLower(float dy)
        {
            if (dy == 0f)
            {
                return;
            }

            var moved = new List<RectTransform>();
            foreach (FieldInfo field in new[] { ClassField, TitleField, LoadingField })
            {
                if (field != null && field.GetValue(this.hud) is Graphic graphic && graphic != null)
                {
                    moved.Add(graphic.rectTransform);
                }
            }
            // TopLevel drops a moved element that sits inside another moved one, and any element
            // that holds the name, so nothing is shifted twice and the name stays put.
            foreach (RectTransform rect in TeammateHudLines.TopLevel(
                         moved, this.name.rectTransform, (a, b) => a.IsChildOf(b)))
            {
                rect.anchoredPosition += new Vector2(0f, dy);
            }
        }

        public void MoveRoot(float dy)
        {
            if (this.hud.transform is RectTransform root)
            {
                root.anchoredPosition += new Vector2(0f, dy);
            }
        }

        public void PlaceLine(IHudLine line, float below)
        {
            ((Line)line).Text.rectTransform.anchoredPosition = this.name.rectTransform.anchoredPosition + new Vector2(0f, -below);
        }

        private sealed class Line : IHudLine
        {
            public readonly TextMeshProUGUI Text;
            public Line(TextMeshProUGUI text) { Text = text; }
            public string Name { get => Text.name; set => Text.name = value; }
        }
    }

    // One place for a player's mods to put their lines, in a fixed order, under
    // the character name, so the lines do not fight over the same spot.
    //
    // Each mod owns a line, keyed by its own id and sorted by its order number.
    // There is no global registry: the lines are found among the name's siblings,
    // and the spacing already applied is kept in the name of a marker child of
    // the HUD.
    //
    // Everything that touches a concrete UI type is behind ITeammateHud, so the
    // dimension arithmetic lives here once.
    public static class TeammateHudLines
    {
        /// <summary>
        /// A line name looks like MycoLine|0010|ammo. The four-digit padding makes ordinal sorting
        /// follow numeric order for orders 0 to 9999.
        /// </summary>
        public const string LinePrefix = "MycoLine|";
        public const string MarkerPrefix = "MycoHudLines|";
        public const string RemovedName = "MycoLine (removed)";

        // `order` makes lines appear in that order down the HUD
        public static IHudLine Add(ITeammateHud hud, string id, int order)
        {
            // An existing id keeps its first order number, but the layout is still refreshed.
            IHudLine existing = Find(hud, id);
            if (existing != null)
            {
                Layout(hud);
                return existing;
            }

            var line = hud.CreateLine(LinePrefix + order.ToString("D4", CultureInfo.InvariantCulture) + "|" + id);
            Layout(hud);
            return line;
        }

        public static void Remove(ITeammateHud hud, string id)
        {
            IHudLine line = Find(hud, id);
            if (line == null)
            {
                return;
            }

            // Destroying is deferred, so rename the line first so the layout no
            // longer counts it, then destroy it and lay out the rest.
            line.Name = RemovedName;
            hud.DestroyLine(line);
            Layout(hud);
        }

        // Run after the native code has laid out the HUD, so the lines go under
        // whatever is actually there.
        public static void Place(ITeammateHud hud)
        {
            State carried;
            // Without a marker there are no lines, or Layout has never run, so there is nothing to
            // place.
            if (!TryParse(hud.Marker, out carried))
            {
                return;
            }

            PlaceLines(hud, Lines(hud), carried.LineHeight);
        }

        // The subset of candidates that are not already carried inside another candidate.
        public static List<T> TopLevel<T>(IList<T> candidates, T name, Func<T, T, bool> isInside) where T : class
        {
            var result = new List<T>();
            foreach (T candidate in candidates)
            {
                if (candidate == null || candidate == name || isInside(name, candidate) || result.Contains(candidate))
                {
                    continue;
                }

                var carriedInsideAnother = false;
                foreach (T other in candidates)
                {
                    if (other != null && other != candidate && other != name && !isInside(name, other) && isInside(candidate, other))
                    {
                        carriedInsideAnother = true;
                    }
                }

                if (!carriedInsideAnother)
                {
                    result.Add(candidate);
                }
            }
            return result;
        }

        private static IHudLine Find(ITeammateHud hud, string id)
        {
            foreach (IHudLine child in Lines(hud))
            {
                // The id is matched as a suffix after the final separator, so the order part does
                // not matter.
                if (child.Name.EndsWith("|" + id, StringComparison.Ordinal))
                {
                    return child;
                }
            }

            return null;
        }

        private static List<IHudLine> Lines(ITeammateHud hud)
        {
            var result = new List<IHudLine>();
            foreach (IHudLine child in hud.Siblings)
            {
                if (child != null && child.Name != null && child.Name.StartsWith(LinePrefix, StringComparison.Ordinal))
                {
                    result.Add(child);
                }
            }

            // Ordinal sorting by full name orders lines by padded order number, then by id.
            result.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return result;
        }

        private static void PlaceLines(ITeammateHud hud, List<IHudLine> lines, float lineHeight)
        {
            for (var index = 0; index < lines.Count; index++)
            {
                // The first line (index 0) sits one line height below the name, and each later
                // line sits one more below.
                hud.PlaceLine(lines[index], (index + 1) * lineHeight);
            }
        }

        // Undo the shift applied last time, then recompute the spacing from the
        // current line set and apply it again.
        private static void Layout(ITeammateHud hud)
        {
            State carried;
            // The result is ignored on purpose. A missing or bad marker leaves a zero state, so
            // the first layout has nothing to undo.
            TryParse(hud.Marker, out carried);

            float self = hud.Offset;
            // The undo must come first, or each call would add the new shift on top of the old
            // one. For example, a marker of -46|46|23 moves the lower elements back up by 46 and
            // takes 46 off the offset.
            hud.MoveLower(-carried.Lower);
            self -= carried.Offset;
            if (hud.HasPrevious)
            {
                hud.MoveRoot(-carried.Offset);
            }

            var lines = Lines(hud);
            // A 20-point name gives a line height of 23, so two lines need a total of 46.
            float lineHeight = LineHeight(hud.NameFontSize);
            float total = lines.Count * lineHeight;
            PlaceLines(hud, lines, lineHeight);

            // A negative y moves the elements down by the total. The offset grows by the total in
            // whichever direction it already points: with self at -5 it becomes -51, and with self
            // at 5 it becomes 51.
            carried.Lower = -total;
            carried.Offset = self < 0f ? -total : total;
            carried.LineHeight = lineHeight;
            hud.MoveLower(carried.Lower);
            hud.Offset = self + carried.Offset;
            if (hud.HasPrevious)
            {
                hud.MoveRoot(carried.Offset);
            }

            // With no lines left, the total is 0 and the marker is removed, so the HUD returns to
            // its native layout.
            hud.Marker = lines.Count == 0
                ? null
                : MarkerPrefix + Format(carried.Lower) + "|" + Format(carried.Offset) + "|" + Format(carried.LineHeight);
        }

        /// <summary>
        /// A 12-point font gives 13.8, which is raised to the 18 floor; a 20-point font gives 23.
        /// </summary>
        public static float LineHeight(float nameFontSize)
        {
            return Math.Max(nameFontSize * 1.15f, 18f);
        }

        private struct State
        {
            public float Lower;
            public float Offset;
            public float LineHeight;
        }

        private static bool TryParse(string marker, out State state)
        {
            state = new State();
            if (marker == null || !marker.StartsWith(MarkerPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            // A valid marker splits into the prefix text plus three numbers, hence at least four
            // parts.
            var parts = marker.Split('|');
            if (parts.Length < 4)
            {
                return false;
            }

            state.Lower = Parse(parts[1]);
            state.Offset = Parse(parts[2]);
            state.LineHeight = Parse(parts[3]);
            return true;
        }

        private static string Format(float v)
        {
            // Round-trip formatting gives back exactly the same float on parsing, so the undo in
            // Layout cancels the earlier shift exactly.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        private static float Parse(string s)
        {
            float result;
            // Unparsable text reads as 0, so a damaged field undoes nothing.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0f;
        }
    }
}
