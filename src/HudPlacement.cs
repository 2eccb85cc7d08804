/*
 * Stores one HUD element's position as two float config entries and keeps a RectTransform anchored
 * to it. Bind creates the entries, and Attach takes the element and its default anchor and applies
 * the position. Any later change to either entry, Reset included, reapplies it. An element
 * registry in another loaded assembly, found by type name through reflection, is offered the
 * element and its entries when present; Detach withdraws it and drops the element.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MycopunkShared
{
    // One repositionable element's stored position, with the rules for applying it. The
    // plugin owns only the element-specific work: making the rect, delivering the values.
    public sealed class HudPlacement
    {
        readonly string _id;
        readonly string _displayName;
        RectTransform _element;
        float _defaultX;
        float _defaultY;
        bool _registered;

        public ConfigEntry<float> AnchorX { get; }
        public ConfigEntry<float> AnchorY { get; }
        public bool IsCustom => HudAnchor.IsCustom(AnchorX.Value, AnchorY.Value);

        /// <summary>
        /// Each entry's SettingChanged calls Apply, so an outside edit or Reset moves the element
        /// at once; before Attach, Apply does nothing.
        /// </summary>
        HudPlacement(string id, string displayName, ConfigEntry<float> x, ConfigEntry<float> y)
        {
            _id = id;
            _displayName = displayName;
            AnchorX = x;
            AnchorY = y;
            x.SettingChanged += (_, __) => Apply();
            y.SettingChanged += (_, __) => Apply();
        }

        // One element, one stored position: two keys in the element's own section,
        // both unset by default.
        public static HudPlacement Bind(BaseUnityPlugin plugin, string name)
        {
            var section = "HUD Position: " + name;
            var x = plugin.Config.Bind(section, "AnchorX", HudAnchor.Unset,
                new ConfigDescription("Horizontal position as a fraction of the HUD area it belongs to " +
                    "(0 = left, 1 = right). Negative: the default position."));
            var y = plugin.Config.Bind(section, "AnchorY", HudAnchor.Unset,
                new ConfigDescription("Vertical position as a fraction of the HUD area it belongs to " +
                    "(0 = bottom, 1 = top). Negative: the default position."));
            // The id joins plugin GUID and name, so two plugins can use the same element name
            // without colliding in the registry.
            return new HudPlacement(plugin.Info.Metadata.GUID + "/" + name, name, x, y);
        }

        // Moves the element under the parent if needed, places it at the stored anchor
        // and offers it to the element registry.
        public void Attach(RectTransform element, RectTransform parent, Vector2 defaultAnchor)
        {
            if (element == null || parent == null)
                return;
            // SetParent with false keeps local values; Apply overwrites the anchors and position
            // right after.
            if (element.parent != parent)
                element.SetParent(parent, false);
            _element = element;
            _defaultX = defaultAnchor.x;
            _defaultY = defaultAnchor.y;
            Apply();
            Register();
        }

        // The game may rebuild the layout: keep the configured spot, refresh the default.
        public void SetDefault(Vector2 defaultAnchor)
        {
            // Approximately skips reapplying on float noise. A stored custom position wins, so
            // only an element at its default moves.
            if (Mathf.Approximately(_defaultX, defaultAnchor.x) && Mathf.Approximately(_defaultY, defaultAnchor.y))
                return;
            _defaultX = defaultAnchor.x;
            _defaultY = defaultAnchor.y;
            if (!IsCustom)
                Apply();
        }

        public void Reset()
        {
            // Each assignment fires SettingChanged: after the first, X is negative, so the element
            // already jumps to its default.
            AnchorX.Value = HudAnchor.Unset;
            AnchorY.Value = HudAnchor.Unset;
        }

        public void Detach()
        {
            if (_registered)
                ModSettingsMenuBridge.Unregister(_id);
            _registered = false;
            _element = null;
        }

        void Apply()
        {
            if (_element == null)
                return;
            float ax, ay;
            HudAnchor.Resolve(AnchorX.Value, AnchorY.Value, _defaultX, _defaultY, out ax, out ay);
            var anchor = new Vector2(ax, ay);
            _element.anchorMin = anchor;
            _element.anchorMax = anchor;
            // Equal min and max give a point anchor, and a zero anchored position puts the pivot
            // exactly on it. Example: stored (0.5, 2) anchors at (0.5, 1); stored (-1, 0.3) uses
            // the default.
            _element.anchoredPosition = Vector2.zero;
        }

        void Register()
        {
            // A repeat Attach first withdraws the earlier registration under the same id.
            if (_registered)
                ModSettingsMenuBridge.Unregister(_id);
            _registered = ModSettingsMenuBridge.Register(_id, _displayName, _element, AnchorX, AnchorY);
        }

        // Reflection bridge to an optional element registry. Quiet when it is absent,
        // and the lookup is cached so a later call costs nothing.
        static class ModSettingsMenuBridge
        {
            static bool _looked;
            static MethodInfo _register;
            static MethodInfo _unregister;

            static void Find()
            {
                if (_looked)
                    return;
                _looked = true;
                foreach (var assembly in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    System.Type type;
                    // GetType can throw for some assemblies, which are skipped. The first assembly
                    // with the type ends the search, even if a method is not found there.
                    try { type = assembly.GetType("HudRepositionAPI", false); }
                    catch { continue; }
                    if (type == null)
                        continue;
                    _register = type.GetMethod("Register", BindingFlags.Public | BindingFlags.Static,
                        null, new[] { typeof(string), typeof(string), typeof(RectTransform),
                                      typeof(ConfigEntry<float>), typeof(ConfigEntry<float>) }, null);
                    _unregister = type.GetMethod("Unregister", BindingFlags.Public | BindingFlags.Static,
                        null, new[] { typeof(string) }, null);
                    return;
                }
            }

            public static bool Register(string id, string name, RectTransform rect,
                ConfigEntry<float> x, ConfigEntry<float> y)
            {
                try
                {
                    Find();
                    // Returns false when no registry type or matching method exists, or when the
                    // call throws, so Detach then skips Unregister.
                    if (_register == null)
                        return false;
                    _register.Invoke(null, new object[] { id, name, rect, x, y });
                    return true;
                }
                catch { return false; }
            }

            public static void Unregister(string id)
            {
                try { _unregister?.Invoke(null, new object[] { id }); } catch { }
            }
        }
    }
}
