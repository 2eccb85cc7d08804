/*
 * Checks the MODS tab that opening the game's options menu adds. Open builds the options window,
 * can first delete some of the game's rows, and then calls OnOpen. The helpers read the visible
 * row names, the toggle knob's x position, the icon sprite and a colour row's fill. Only config
 * entries tagged through ModsMenuTag get rows. They are grouped under one heading per plugin, in
 * load order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MycopunkShared;
using Pigeon.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ModsMenuTests
{
    /// <summary>
    /// Kept so the tests can read the values after clicks, drags and reopening.
    /// </summary>
    ConfigEntry<bool> _toggle;
    ConfigEntry<Color> _tint;
    ModOne _one;
    ModTwo _two;

    // "Mycopunk One" has a labelled toggle with a description, a colour, an untagged bool and a
    // tagged float; "Two" has a tagged toggle without a label.
    public ModsMenuTests()
    {
        Host.Start();
        _one = Host.Load<ModOne>();
        // Names are keyed by language, then by label id. The ja set gives only Toggle, so Tint and
        // Scale stay English in every language.
        var names = new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string> { ["Toggle"] = "Toggle it", ["Tint"] = "Tint", ["Scale"] = "Scale" },
            ["ja"] = new Dictionary<string, string> { ["Toggle"] = "切り替え" }
        };
        // Descriptions exist only for ja. In English the hover text comes from the
        // ConfigDescription text.
        var descriptions = new Dictionary<string, Dictionary<string, string>>
        {
            ["ja"] = new Dictionary<string, string> { ["Toggle"] = "切り替えます。" }
        };
        _toggle = _one.Config.Bind("General", "Toggle", false, new ConfigDescription("Flips it.", null, ModsMenuTag.Label("Toggle", names, descriptions)));
        _tint = _one.Config.Bind("General", "Tint", new Color(1f, 0f, 0f, 0.5f), new ConfigDescription("", null, ModsMenuTag.Label("Tint", names)));
        // Without a tag this entry never gets a row.
        _one.Config.Bind("General", "Plain", true, new ConfigDescription("Not on the tab."));
        // A float setting is tagged here, but no test expects a row for it.
        _one.Config.Bind("General", "Scale", 1f, new ConfigDescription("", null, ModsMenuTag.Label("Scale", names)));
        _two = Host.Load<ModTwo>();
        // No label is given, so the row shows the key, "Enabled".
        _two.Config.Bind("General", "Enabled", true, new ConfigDescription("", null, ModsMenuTag.Tag));
    }

    /// <summary>
    /// The paths are deleted under the first section before OnOpen runs, which simulates game rows
    /// the tab depends on being absent.
    /// </summary>
    static PlayerOptions Open(params string[] removed)
    {
        var options = GameUi.BuildOptions();
        foreach (var path in removed)
            UnityEngine.Object.DestroyImmediate(options.sections[0].Find(path).gameObject);
        options.OnOpen();
        return options;
    }

    /// <summary>
    /// The Mods section is appended last, and its rows sit under its Items child.
    /// </summary>
    static Transform Page(PlayerOptions options) => options.sections.Last().Find("Items");

    /// <summary>
    /// Inactive rows are skipped, so rows replaced by a rebuild are not counted.
    /// </summary>
    static string[] Texts(PlayerOptions options)
    {
        var page = Page(options);
        return Enumerable.Range(0, page.childCount).Select(i => page.GetChild(i))
            .Where(row => row.gameObject.activeSelf)
            .Select(row => row.Find("Name").GetComponent<TextMeshProUGUI>().text).ToArray();
    }

    /// <summary>
    /// Rows are named from the English label, so "Toggle it" finds the row in any language.
    /// </summary>
    static Transform Row(PlayerOptions options, string label) => Page(options).Find("Mod " + label);

    static float Knob(Transform row) => row.GetComponent<ColorButton>().mainGraphic.rectTransform.anchoredPosition.x;

    static string Icon(Transform row) => row.Find("Button/Icon").GetComponent<Image>().sprite.name;

    static Color Fill(Transform row) => row.Find("Bar/F").GetComponent<Graphic>().color;

    [Fact]
    public void OpeningTheMenuAddsAModsTabWithAHeadingPerModAndARowPerTaggedSetting()
    {
        var options = Open();

        var tab = options.sectionButtons.Last();
        Assert.Equal("Mods", tab.name);
        Assert.Equal("MODS", tab.GetComponentInChildren<TextMeshProUGUI>(true).text);
        // The new button is last in sectionButtons but sits at -140, between the buttons at -70
        // and -210.
        Assert.Equal(new[] { 0f, -70f, -210f, -280f, -140f }, options.sectionButtons.Select(b => ((RectTransform)b.transform).anchoredPosition.y));
        Assert.Equal(new[] { "ONE", "Toggle it", "Tint", "TWO", "Enabled" }, Texts(options));
        tab.OnClickUp.Invoke();
        Assert.Equal(new[] { "Mods" }, options.sections.Where(s => s.gameObject.activeSelf).Select(s => s.name));
    }

    [Fact]
    public void NoTabWithoutATaggedSettingOrTheGamesToggleRow()
    {
        // A missing HideHUD row means no tab is added, and a message is logged instead.
        Assert.Equal(4, Open("Items/HideHUD").sections.Length);
        Assert.Contains(Host.Lines("ModsMenu"), l => l.Contains("HideHUD not found"));

        // Host.Start drops both plugins and their tagged entries, so nothing is marked for the
        // second Open.
        Host.Start();
        Assert.Equal(4, Open().sections.Length);
        Assert.Contains("No config entries are marked for the MODS tab.", Host.Lines("ModsMenu"));
    }

    [Fact]
    public void WithoutTheGamesColourRowTheColourSettingsAreLeftOut()
    {
        // Without the game's colour row, Tint is left out while the toggles remain.
        Assert.Equal(new[] { "ONE", "Toggle it", "TWO", "Enabled" }, Texts(Open("Items/UIColor")));
    }

    [Fact]
    public void AMenuThatAlreadyHasTheTabGetsNoSecondOne()
    {
        // The copy already carries the tab, and the test expects it not to add a second one.
        var copy = UnityEngine.Object.Instantiate(Open().gameObject).GetComponent<PlayerOptions>();

        Assert.Equal(5, copy.sections.Length);
        Assert.Single(copy.sections, s => s.name == "Mods");
    }

    [Fact]
    public void AClickOnAToggleRowFlipsTheSettingAndRedrawsTheRow()
    {
        var row = Row(Open(), "Toggle it");
        // Off shows the knob at -28 with a cross. On shows it at 28 with a checkmark.
        Assert.Equal((-28f, "Cross"), (Knob(row), Icon(row)));

        row.GetComponent<Pigeon.UI.Button>().OnClickUp.Invoke();

        Assert.True(_toggle.Value);
        Assert.Equal((28f, "Checkmark"), (Knob(row), Icon(row)));
    }

    [Fact]
    public void AClickOnARowWhoseSettingOrModIsGoneChangesNothing()
    {
        var row = Row(Open(), "Toggle it");
        var click = row.GetComponent<Pigeon.UI.Button>().OnClickUp;

        // The clicks try three cases in turn: the key rebound as an int, the entry removed, and
        // the plugin gone from the loader's table. None of them may change the old entry or the
        // row.
        _one.Config.Remove(_toggle.Definition);
        _one.Config.Bind("General", "Toggle", 1);
        click.Invoke();
        _one.Config.Remove(_toggle.Definition);
        click.Invoke();
        Chainloader.PluginInfos.Remove("test.one");
        click.Invoke();

        Assert.False(_toggle.Value);
        Assert.Equal(-28f, Knob(row));
    }

    [Fact]
    public void ADragOnAColourRowSetsHueAndSaturationAtFullValueAndKeepsTheAlpha()
    {
        var row = Row(Open(), "Tint");

        // The drag gives hue 0.5 and saturation 0.6 at value 1, which is RGB (0.4, 1, 1). The
        // alpha of 0.5 is kept in the setting, while the fill is drawn opaque.
        row.GetComponentInChildren<ScrollBar>(true).OnDrag.Invoke(new Vector2(0.5f, 0.6f));

        Assert.Equal("RGBA(0.400, 1.000, 1.000, 0.500)", _tint.Value.ToString());
        Assert.Equal("RGBA(0.400, 1.000, 1.000, 1.000)", Fill(row).ToString());
    }

    [Fact]
    public void OpeningAgainRedrawsValuesChangedElsewhere()
    {
        var options = Open();
        var toggle = Row(options, "Toggle it");
        var tint = Row(options, "Tint");

        _toggle.Value = true;
        // Dark blue has hue 2/3 and saturation 1, so the scroll should read (0.67, 1.00). The fill
        // shows the colour at alpha 1.
        _tint.Value = new Color(0f, 0f, 0.5f, 0.25f);
        options.OnOpen();

        // With an unchanged set of tagged entries, reopening keeps the same row objects.
        Assert.Same(toggle, Row(options, "Toggle it"));
        Assert.Equal((28f, "Checkmark"), (Knob(toggle), Icon(toggle)));
        Assert.Equal(new Color(0f, 0f, 0.5f, 1f), Fill(tint));
        Assert.Equal("(0.67, 1.00)", tint.GetComponentInChildren<ScrollBar>(true).Scroll.ToString());
    }

    [Fact]
    public void OpeningAgainRebuildsTheRowsWhenATaggedSettingIsAdded()
    {
        var options = Open();
        var old = Row(options, "Toggle it");

        // A tagged entry added after the first open forces a rebuild. The old rows are hidden at
        // once.
        _two.Config.Bind("General", "Loud", false, new ConfigDescription("", null, ModsMenuTag.Tag + ":Loud"));
        options.OnOpen();

        Assert.Equal(new[] { "ONE", "Toggle it", "Tint", "TWO", "Enabled", "Loud" }, Texts(options));
        Assert.False(old.gameObject.activeSelf);
        UnityEngine.EngineLoop.RunFrame();
        // Unity's == reports a destroyed object as null once a frame has passed after its removal.
        Assert.True(old == null);
    }

    [Fact]
    public void LabelsAndHoverTextsFollowTheGamesLanguage()
    {
        var options = Open();

        // Switching the language updates labels and hover texts without reopening the menu.
        TextBlocks.Initialize(8);

        Assert.Equal(new[] { "ONE", "切り替え", "Tint", "TWO", "Enabled" }, Texts(options));
        Assert.Equal("切り替えます。", Row(options, "Toggle it").GetComponent<HoverInfoText>().text);
        TextBlocks.Initialize(0);
        // Back in the first language, the hover text falls back to the ConfigDescription text.
        Assert.Equal("Flips it.", Row(options, "Toggle it").GetComponent<HoverInfoText>().text);
    }

    [Fact]
    public void ALabelNeedsAnEnglishText()
    {
        var names = new Dictionary<string, Dictionary<string, string>> { ["ja"] = new Dictionary<string, string> { ["Toggle"] = "切り替え" } };

        // A names table without "en" is rejected with an ArgumentException.
        Assert.Throws<ArgumentException>(() => ModsMenuTag.Label("Toggle", names));
    }
}
