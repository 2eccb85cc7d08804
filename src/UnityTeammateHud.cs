using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MycopunkShared
{
    // Extra text lines under a teammate's name on the TeammateHUD. The lines sit below the name
    // and the rest of the block (class, title, loading bar) is moved down to make room.
    //
    // The ONLY file that touches Unity/TMP/TeammateHUD: everything else takes ITeammateHud.
    public sealed class UnityTeammateHud : ITeammateHud
    {
        private readonly TeammateHUD hud;
        private readonly TextMeshProUGUI name;

        public static bool Available
        {
            get { return true; }
        }

        public static TextMeshProUGUI AddText(TeammateHUD hud, string id, int order)
        {
            UnityTeammateHud t = For(hud);
            if (t == null) return null;

            IHudLine line = TeammateHudLines.Add(t, id, order);
            // The cast requires the returned line to be this class's Line; any other IHudLine
            // throws InvalidCastException.
            return ((Line)line).Text;
        }

        public static void Remove(TeammateHUD hud, string id)
        {
            UnityTeammateHud t = For(hud);
            if (t != null) TeammateHudLines.Remove(t, id);
        }

        public static void Place(TeammateHUD hud)
        {
            UnityTeammateHud t = For(hud);
            if (t != null) TeammateHudLines.Place(t);
        }

        private static UnityTeammateHud For(TeammateHUD hud)
        {
            if (!Available || hud == null) return null;
            TextMeshProUGUI name = hud.nameText;
            // A fresh wrapper per call that holds only two references. All state lives on the HUD
            // itself: the marker child, the offset and the cloned lines.
            return name != null ? new UnityTeammateHud(hud, name) : null;
        }

        private UnityTeammateHud(TeammateHUD hud, TextMeshProUGUI name)
        {
            this.hud = hud;
            this.name = name;
        }

        public float NameFontSize { get { return name.fontSize; } }
        public bool HasPrevious
        {
            // Without a RectTransform root, MoveRoot does nothing.
            get { return hud.Previous != null && hud.transform is RectTransform; }
        }

        public float Offset
        {
            get { return hud.offset; }
            set { hud.offset = value; }
        }

        public string Marker
        {
            get
            {
                Transform t = FindMarker();
                return t != null ? t.name : null;
            }
            set
            {
                Transform existing = FindMarker();
                if (value == null)
                {
                    // Clearing an absent marker is a no-op.
                    if (existing == null) return;
                    // Rename first: Destroy only takes effect at end of frame, and until then
                    // FindMarker must no longer match this child.
                    existing.name = "MycoHudLines (removed)";
                    GameObject.Destroy(existing.gameObject);
                    return;
                }
                if (existing == null)
                {
                    // The marker's name is the stored value, and it must start with
                    // "MycoHudLines|". Otherwise FindMarker cannot see it, and each later set adds
                    // another child. It has no components and stays inactive.
                    GameObject go = new GameObject(value);
                    go.transform.SetParent(hud.transform, false);
                    go.SetActive(false);
                }
                else
                {
                    // Renaming reuses the single marker child, so repeated sets never stack
                    // markers.
                    existing.name = value;
                }
            }
        }

        // Any child carrying the prefix is the marker.
        private Transform FindMarker()
        {
            Transform root = hud.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                // Ordinal prefix match. The "(removed)" name lacks the '|' separator, so a marker
                // already queued for destruction no longer matches.
                if (child.name.StartsWith(TeammateHudLines.MarkerPrefix, System.StringComparison.Ordinal)) return child;
            }
            return null;
        }

        public IEnumerable<IHudLine> Siblings
        {
            get
            {
                Transform parent = name.transform.parent;
                for (int i = 0; i < parent.childCount; i++)
                {
                    TextMeshProUGUI text = parent.GetChild(i).GetComponent<TextMeshProUGUI>();
                    // Every TMP text beside the name counts, including clones from CreateLine,
                    // since they share the name's parent.
                    if (text != null && text != name) yield return new Line(text);
                }
            }
        }

        // A clone of the name text, so the line takes over its font and styling.
        public IHudLine CreateLine(string lineName)
        {
            TextMeshProUGUI clone = GameObject.Instantiate(name, name.transform.parent, false);
            clone.name = lineName;
            clone.text = "";
            clone.raycastTarget = false;
            clone.richText = false;            // our text never parses tags: '<' is literal
            clone.enableAutoSizing = false;    // fixed size, no shrink-to-fit
            clone.fontSize = name.fontSize;
            clone.textWrappingMode = TextWrappingModes.NoWrap;
            clone.overflowMode = TextOverflowModes.Overflow;

            // The width is fixed at 360. With NoWrap and Overflow, longer text runs past the edge
            // instead of wrapping or shrinking.
            clone.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 360f);
            return new Line(clone);
        }

        public void DestroyLine(IHudLine line)
        {
            // Deactivate it first: Destroy only takes effect at end of frame, and until then
            // the line would still render.
            TextMeshProUGUI text = ((Line)line).Text;
            text.gameObject.SetActive(false);
            GameObject.Destroy(text.gameObject);
        }

        // Only the block below the name (class, title, loading bar) moves, via direct
        // anchoredPosition writes; only the top-level entries are moved.
        public void MoveLower(float dy)
        {
            if (dy == 0f) return;

            List<RectTransform> below = new List<RectTransform>();
            Graphic[] graphics = { hud.classText, hud.titleText, hud.loadingBarParent };
            for (int i = 0; i < graphics.Length; i++)
                if (graphics[i] != null) below.Add(graphics[i].rectTransform);

            // Moving a nested entry as well as its ancestor would shift it by twice dy.
            foreach (RectTransform t in TeammateHudLines.TopLevel(below, name.rectTransform,
                (a, b) => a.IsChildOf(b)))
                t.anchoredPosition += new Vector2(0f, dy);
        }

        public void MoveRoot(float dy)
        {
            RectTransform rt = hud.transform as RectTransform;
            if (rt != null) rt.anchoredPosition += new Vector2(0f, dy);
        }

        public void PlaceLine(IHudLine line, float below)
        {
            TextMeshProUGUI t = ((Line)line).Text;
            // Clones share the name's parent and anchors, so offsets are relative to the name. A
            // name at y = -20 with below = 30 puts the line at y = -50.
            t.rectTransform.anchoredPosition = name.rectTransform.anchoredPosition + new Vector2(0f, -below);
        }

        private sealed class Line : IHudLine
        {
            public readonly TextMeshProUGUI Text;
            public Line(TextMeshProUGUI text) { Text = text; }
            public string Name
            {
                get { return Text.name; }
                set { Text.name = value; }
            }
        }
    }
}
