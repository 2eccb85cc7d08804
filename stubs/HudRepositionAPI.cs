// Stand-in for another mod's registry of movable HUD elements, which cannot be had here. It keeps
// the elements registered with it, for the host to read; it offers no editor of its own.
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

public static class HudRepositionAPI
{
    public sealed class Element
    {
        public string Name;
        public RectTransform Rect;
        public ConfigEntry<float> AnchorX;
        public ConfigEntry<float> AnchorY;
    }

    static readonly Dictionary<string, Element> Registered = new Dictionary<string, Element>();

    public static IReadOnlyDictionary<string, Element> Elements => Registered;

    public static void Register(string id, string name, RectTransform rect, ConfigEntry<float> anchorX, ConfigEntry<float> anchorY)
    {
        Registered[id] = new Element { Name = name, Rect = rect, AnchorX = anchorX, AnchorY = anchorY };
    }

    public static void Unregister(string id)
    {
        Registered.Remove(id);
    }
}
