// Stand-in for the game that loads the plugin, which cannot be had here: the types the plugin
// names, holding the members it uses, and GameUi, which builds in code (there are no scenes) the
// plainest form of the game's Options menu and teammate HUD that the plugin's lookups need.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pigeon;
using Pigeon.Movement;
using Pigeon.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Button = Pigeon.UI.Button;

[Flags]
public enum ModFlags
{
    None = 0,
    IsClientSide = 1
}

// Marks a plugin as a mod of this game; the loader's checks of it are not modelled.
[AttributeUsage(AttributeTargets.Class)]
public sealed class MycoModAttribute : Attribute
{
    public MycoModAttribute(string name, ModFlags flags) { }
}

public class Window : MonoBehaviour
{
    public virtual void OnOpen() { gameObject.SetActive(true); }
}

public sealed class MissionRewardsWindow : Window
{
}

public sealed class MissionStatsWindow : Window
{
}

// The windows the game has open, in the order opened.
public sealed class WindowSystem
{
    readonly List<Window> _open = new List<Window>();

    public int Count => _open.Count;
    public Window this[int index] => _open[index];

    public void Open(Window window)
    {
        if (!_open.Contains(window))
            _open.Add(window);
        window.OnOpen();
    }
}

public sealed class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }

    public WindowSystem WindowSystem { get; } = new WindowSystem();

    void Awake() { Instance = this; }
}

// The Options menu: a tab button per section, and SetSection shows one section.
public sealed class PlayerOptions : Window
{
    public RectTransform[] sections;
    public DefaultButton[] sectionButtons;

    void Awake() { SetSection(0); }

    public void SetSection(int index)
    {
        for (var i = 0; i < sections.Length; i++)
            sections[i].gameObject.SetActive(i == index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnOpen() { gameObject.SetActive(true); }
}

// The game's texts; LanguageIndex 8 is Japanese.
public static class TextBlocks
{
    public static int LanguageIndex;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize(int language) { LanguageIndex = language; }
}

public sealed class TeammateHUD : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI classText;
    public TextMeshProUGUI titleText;
    public Image loadingBarParent;
    public float offset;
    public TeammateHUD Previous;
}

public sealed class PlayerInput : MonoBehaviour
{
    // Set when the game creates its input.
    public static PlayerControls _controls;
}

public static class GameUi
{
    const float TabStep = 70f;

    // The Options menu, inactive as the game keeps it until it first opens; Awake runs then.
    public static PlayerOptions BuildOptions()
    {
        if (Global.Instance == null)
        {
            var global = new GameObject("Global").AddComponent<Global>();
            global.CheckmarkIcon = new Sprite { name = "Checkmark" };
            global.CrossIcon = new Sprite { name = "Cross" };
        }
        var root = new GameObject("Options", typeof(RectTransform));
        root.SetActive(false);
        var options = root.AddComponent<PlayerOptions>();
        var tabs = Node("Tabs", root.transform, 200f, 400f);
        var pages = Node("Sections", root.transform, 600f, 800f);
        var names = new[] { "Gameplay", "Graphics", "Controls", "Debug" };
        options.sections = new RectTransform[names.Length];
        options.sectionButtons = new DefaultButton[names.Length];
        for (var i = 0; i < names.Length; i++)
        {
            var button = Add<DefaultButton>(names[i], tabs, 200f, 60f);
            ((RectTransform)button.transform).anchoredPosition = new Vector2(0f, 0f - TabStep * i);
            Text("Text", button.transform, names[i].ToUpperInvariant(), 28f).gameObject.AddComponent<SetTextBlock>();
            button.OnClickUp.AddPersistentListener(new UnityAction<int>(options.SetSection), i);
            options.sectionButtons[i] = button;
            options.sections[i] = Node(names[i], pages, 600f, 800f);
            Node("Items", options.sections[i], 600f, 800f);
        }

        var gameplay = options.sections[0].Find("Items");
        var toggle = Node("HideHUD", gameplay, 600f, 50f);
        Text("Name", toggle, "Hide HUD", 24f);
        var frame = Add<Image>("Button", toggle, 100f, 40f);
        var knob = Add<Image>("Knob", frame.transform, 40f, 40f);
        Add<Image>("Icon", frame.transform, 24f, 24f).sprite = Global.Instance.CrossIcon;
        toggle.gameObject.AddComponent<ColorButton>().mainGraphic = knob;
        toggle.gameObject.AddComponent<ToggleOption>();
        toggle.gameObject.AddComponent<OutlineGraphic>().thickness = 2f;

        var color = Node("UIColor", gameplay, 600f, 50f);
        Text("Name", color, "UI Color", 24f);
        var option = color.gameObject.AddComponent<ColorOption>();
        var bar = Add<ScrollBar>("Bar", color, 300f, 40f);
        Add<Image>("F", bar.transform, 300f, 40f).gameObject.AddComponent<CharacterGraphic>();
        bar.OnDrag.AddPersistentListener(new UnityAction<Vector2>(option.SetColor));

        var debug = options.sections[3].Find("Items");
        Text("Name", Node("ShowFps", debug, 600f, 50f), "Show FPS", 24f);
        Text("Name", Node("FreeCamera", debug, 600f, 50f), "Free camera", 24f);
        return options;
    }

    // A teammate's HUD: the name, class, title and loading bar under one parent.
    public static TeammateHUD BuildTeammateHud(string player, TeammateHUD previous = null)
    {
        var root = new GameObject("TeammateHUD", typeof(RectTransform));
        var hud = root.AddComponent<TeammateHUD>();
        var info = Node("Info", root.transform, 360f, 120f);
        hud.nameText = Text("Name", info, player, 20f);
        hud.classText = Text("Class", info, "Scout", 16f);
        hud.classText.rectTransform.anchoredPosition = new Vector2(0f, -24f);
        hud.titleText = Text("Title", info, "Newcomer", 14f);
        hud.titleText.rectTransform.anchoredPosition = new Vector2(0f, -44f);
        hud.loadingBarParent = Add<Image>("LoadingBar", info, 200f, 8f);
        hud.loadingBarParent.rectTransform.anchoredPosition = new Vector2(0f, -62f);
        hud.offset = 80f;
        hud.Previous = previous;
        return hud;
    }

    static RectTransform Node(string name, Transform parent, float width, float height)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    static T Add<T>(string name, Transform parent, float width, float height) where T : Component
    {
        return Node(name, parent, width, height).gameObject.AddComponent<T>();
    }

    static TextMeshProUGUI Text(string name, Transform parent, string text, float fontSize)
    {
        var label = Add<TextMeshProUGUI>(name, parent, 360f, fontSize * 1.2f);
        label.text = text;
        label.fontSize = fontSize;
        return label;
    }
}

namespace Pigeon
{
    public sealed class Global : MonoBehaviour
    {
        public static Global Instance { get; private set; }

        public Sprite CheckmarkIcon;
        public Sprite CrossIcon;

        void Awake() { Instance = this; }
    }
}

namespace Pigeon.UI
{
    // Clicks are the OnClickUp event.
    public class Button : MonoBehaviour
    {
        public UnityEvent OnClickUp = new UnityEvent();
    }

    public class DefaultButton : Button
    {
    }

    public class ColorButton : Button
    {
        public Graphic mainGraphic;
    }

    // Puts the label in the game's language; the texts themselves are not modelled.
    public sealed class SetTextBlock : MonoBehaviour
    {
    }

    public sealed class HoverInfoText : MonoBehaviour
    {
        public string text;
    }

    // A drag raises OnDrag with the bar position; SetScrollNoInvoke moves the bar silently.
    public sealed class ScrollBar : MonoBehaviour
    {
        public UnityEvent<Vector2> OnDrag = new UnityEvent<Vector2>();

        public Vector2 Scroll { get; private set; }

        public void SetScrollNoInvoke(Vector2 scroll) { Scroll = scroll; }
    }

    // Binds a toggle row to one of the game's settings.
    public sealed class ToggleOption : MonoBehaviour
    {
    }

    // Binds a colour row to one of the game's colours, set from the bar's hue and saturation.
    public sealed class ColorOption : MonoBehaviour
    {
        public Color value = Color.white;

        public void SetColor(Vector2 scroll) { value = Color.HSVToRGB(scroll.x, scroll.y, 1f); }
    }

    public sealed class OutlineGraphic : Graphic
    {
        public float thickness;
    }

    // Tints a graphic with the player's character colour; the tint is not modelled.
    public sealed class CharacterGraphic : MonoBehaviour
    {
    }
}

namespace Pigeon.Movement
{
    public sealed class Player : MonoBehaviour
    {
        public bool IsAlive { get; set; } = true;
    }

    // The game's generated input wrapper around its action asset.
    public sealed class PlayerControls
    {
        public PlayerControls(InputActionAsset asset) { this.asset = asset; }

        public InputActionAsset asset { get; }
    }
}
