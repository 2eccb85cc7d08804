using System;
using System.Collections.Generic;
using System.Globalization;

namespace MycopunkShared
{
    // A mod's lines under a teammate's health bar. Each mod adds its own extra lines
    // without a shared layout file, and finds its own lines on any later pass. The
    // game's labels sit behind these interfaces.
    public interface IHudLine
    {
        string Name { get; set; }
    }

    public interface ITeammateHud
    {
        string Marker { get; set; }
        IList<IHudLine> Siblings { get; }
        float Offset { get; set; }
        bool HasPrevious { get; }
        float NameFontSize { get; }
        IHudLine CreateLine(string name);
        void DestroyLine(IHudLine line);
        void PlaceLine(IHudLine line, float y);
        void MoveRoot(float y);
        void MoveLower(float delta);
    }

    public static class TeammateHudLines
    {
        /// <summary>
        /// Other mods' copies search for these same prefixes, so changing one hides lines they
        /// already made.
        /// </summary>
        public const string LinePrefix = "MycoLine|";
        public const string MarkerPrefix = "MycoHudLines|";
        // Set before a line is destroyed, so a line whose destroy is still pending no
        // longer matches LinePrefix.
        public const string RemovedName = "MycoLine (removed)";

        // A line for the mod, made once and found again on every later pass. The name
        // carries the line's sort order.
        public static IHudLine Add(ITeammateHud hud, string id, int order)
        {
            var line = Find(hud, id);
            if (line == null)
                line = hud.CreateLine(LinePrefix + order.ToString("D4", CultureInfo.InvariantCulture) + "|" + id);
            // Runs even for an existing line, so a changed font size is picked up.
            Layout(hud);
            return line;
        }

        public static void Remove(ITeammateHud hud, string id)
        {
            var line = Find(hud, id);
            if (line == null)
                return;
            // Layout then sees one line fewer even if the destroy has not happened yet.
            line.Name = RemovedName;
            hud.DestroyLine(line);
            Layout(hud);
        }

        // Places the lines again from the marker's stored line height, for instance after
        // the game moved them back.
        public static void Place(ITeammateHud hud)
        {
            State s;
            // No marker means no lines were laid out, so nothing is placed.
            if (!TryParse(hud.Marker, out s))
                return;
            PlaceLines(hud, Lines(hud), s.LineHeight);
        }

        // Keep only the outermost candidates, leaving out the named element and anything
        // inside it.
        public static List<T> TopLevel<T>(IList<T> candidates, T name, Func<T, T, bool> isInside) where T : class
        {
            var kept = new List<T>();
            foreach (var candidate in candidates)
            {
                if (candidate == null || candidate == name || isInside(name, candidate))
                    continue;
                // A candidate appearing twice in the list is kept once.
                if (kept.Contains(candidate))
                    continue;
                bool nested = false;
                foreach (var other in candidates)
                {
                    // A null entry never counts as an enclosing element.
                    if (other == null)
                        continue;
                    if (other == candidate || other == name)
                        continue;
                    if (!isInside(name, other) && isInside(candidate, other))
                        nested = true;
                }
                if (!nested)
                    kept.Add(candidate);
            }
            return kept;
        }

        // Scales with the font size of the name the lines drop under, with a floor.
        public static float LineHeight(float nameFontSize)
        {
            // A font size of 20 gives 23. A size of 12 gives 13.8, which is raised to 18.
            return Math.Max(nameFontSize * 1.15f, 18f);
        }

        static IHudLine Find(ITeammateHud hud, string id)
        {
            foreach (var line in Lines(hud))
                if (line.Name.EndsWith("|" + id, StringComparison.Ordinal))
                    return line;
            return null;
        }

        static List<IHudLine> Lines(ITeammateHud hud)
        {
            var lines = new List<IHudLine>();
            foreach (var sibling in hud.Siblings)
                if (sibling != null && sibling.Name != null && sibling.Name.StartsWith(LinePrefix, StringComparison.Ordinal))
                    lines.Add(sibling);
            // Ordinal sorting puts lines by order first, then by id.
            lines.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return lines;
        }

        static void PlaceLines(ITeammateHud hud, IList<IHudLine> lines, float lineHeight)
        {
            for (int i = 0; i < lines.Count; i++)
                hud.PlaceLine(lines[i], (i + 1) * lineHeight);
        }

        // Everything the previous settings did is undone first, so the layout is the same
        // whatever order the mods ran in and wherever repeat passes leave the values.
        static void Layout(ITeammateHud hud)
        {
            State s;
            TryParse(hud.Marker, out s);

            float original = hud.Offset;

            // Undoing with the values stored in the marker makes repeated passes idempotent.
            hud.MoveLower(-s.Lower);
            original -= s.Offset;

            if (hud.HasPrevious)
                hud.MoveRoot(-s.Offset);

            var lines = Lines(hud);
            float lineHeight = LineHeight(hud.NameFontSize);
            float lower = lines.Count * lineHeight;
            PlaceLines(hud, lines, lineHeight);

            s.Lower = -lower;
            // The added offset takes the sign of the game's own offset. For two lines of height 23
            // with an original offset of -10, the offset becomes -56 and everything below moves by
            // -46.
            s.Offset = original < 0 ? -lower : lower;
            s.LineHeight = lineHeight;

            hud.MoveLower(s.Lower);
            hud.Offset = original + s.Offset;
            if (hud.HasPrevious)
                hud.MoveRoot(s.Offset);

            // With no lines the marker is cleared, so the next pass undoes nothing.
            hud.Marker = lines.Count == 0 ? null : MarkerPrefix + Format(s.Lower) + "|" + Format(s.Offset) + "|" + Format(s.LineHeight);
        }

        static bool TryParse(string marker, out State state)
        {
            // A missing or foreign marker gives all zeros, so Layout undoes nothing.
            state = new State();
            if (marker == null || !marker.StartsWith(MarkerPrefix, StringComparison.Ordinal))
                return false;
            var p = marker.Split('|');
            if (p.Length < 4)
                return false;
            state.Lower = Parse(p[1]);
            state.Offset = Parse(p[2]);
            state.LineHeight = Parse(p[3]);
            return true;
        }

        static string Format(float v)
        {
            // Round-trip format with invariant culture, so the exact value stored is the value
            // undone.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        static float Parse(string s)
        {
            float v;
            // An unreadable field reads as 0.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        struct State
        {
            public float Lower;
            public float Offset;
            public float LineHeight;
        }
    }
}
