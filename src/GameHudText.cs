/*
 * Builds plain HUD labels by cloning a game TextMeshPro label under a parent, stripping its
 * children, raycasting, rich text, auto-sizing and wrapping, so text simply overflows its rect.
 * SetText and SetActive write only when the value differs, so calling them every frame changes
 * nothing for an unchanged value.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MycopunkShared
{
    public static class GameHudText
    {
        public static TextMeshProUGUI Create(TextMeshProUGUI template, Transform parent, string name)
        {
            var label = Object.Instantiate(template, parent, false);
            label.name = name;
            // Object.Destroy takes effect at the end of the frame, so the children stay counted
            // while this loop runs.
            for (int i = label.transform.childCount - 1; i >= 0; i--)
                Object.Destroy(label.transform.GetChild(i).gameObject);
            label.raycastTarget = false;
            label.richText = false;
            label.enableAutoSizing = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            return label;
        }

        public static void SetText(TextMeshProUGUI label, string text)
        {
            if (label.text != text)
                label.text = text;
        }

        public static void SetActive(TextMeshProUGUI label, bool active)
        {
            if (label.gameObject.activeSelf != active)
                label.gameObject.SetActive(active);
        }
    }
}
