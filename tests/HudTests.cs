/*
 * Exercises the extra teammate HUD lines, HUD visibility, game-styled labels and the camera chosen
 * for a canvas. The line tests build a HUD with GameUi and add or remove lines through
 * UnityTeammateHud by id and order. They then read the Y positions of the lines, of the class,
 * title and loading-bar elements below them, and the HUD's offset. The other tests check
 * HudVisibility against GameManager windows and a player, GameHudText against a template label,
 * and HudCoordinates against canvas render modes.
 */
using MycopunkShared;
using Pigeon.Movement;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class HudTests
{
    /// <summary>
    /// Casts to RectTransform, so it only works for UI components.
    /// </summary>
    static float Y(Component c) => ((RectTransform)c.transform).anchoredPosition.y;

    /// <summary>
    /// Collects the three elements below the name plus the HUD offset: the values that every added
    /// line shifts.
    /// </summary>
    static (float, float, float, float) Below(TeammateHUD hud) => (Y(hud.classText), Y(hud.titleText), Y(hud.loadingBarParent), hud.offset);

    [Fact]
    public void TeammateLinesGoUnderTheNameInOrderAndPushTheRestDownUntilRemoved()
    {
        var hud = GameUi.BuildTeammateHud("Kestrel");

        // The line with the lower order goes first: kills (10) at -23, then dps (20) at -46, 23
        // apart at the default font size.
        var dps = UnityTeammateHud.AddText(hud, "dps", 20);
        var kills = UnityTeammateHud.AddText(hud, "kills", 10);

        Assert.Equal((-23f, -46f), (Y(kills), Y(dps)));
        // With no lines the values are (-24, -44, -62, 80). Two lines shift the positions down by
        // 46 and raise the offset by 46.
        Assert.Equal((-70f, -90f, -108f, 126f), Below(hud));
        // Removing kills moves dps up to -23 and lifts the rest by one line of 23.
        UnityTeammateHud.Remove(hud, "kills");
        Assert.Equal(-23f, Y(dps));
        Assert.Equal((-47f, -67f, -85f, 103f), Below(hud));
        UnityTeammateHud.Remove(hud, "dps");
        Assert.Equal((-24f, -44f, -62f, 80f), Below(hud));
        // A HUD that follows no other keeps its own position at 0 throughout.
        Assert.Equal(0f, Y(hud));
    }

    [Theory]
    [InlineData(20f, -23f)]
    [InlineData(10f, -18f)]
    public void LinesAreSpacedByTheNamesFontSizeWithAFloor(float fontSize, float y)
    {
        var hud = GameUi.BuildTeammateHud("Kestrel");
        hud.nameText.fontSize = fontSize;

        Assert.Equal(y, Y(UnityTeammateHud.AddText(hud, "dps", 1)));
    }

    [Fact]
    public void AddingAnExistingIdGivesThatLineAndMovesNothingMore()
    {
        var hud = GameUi.BuildTeammateHud("Kestrel");
        var first = UnityTeammateHud.AddText(hud, "dps", 1);

        // A repeated id returns the existing line and ignores the new order. Positions stay those
        // of a single line: -24 - 23 = -47.
        Assert.Same(first, UnityTeammateHud.AddText(hud, "dps", 5));
        Assert.Equal((-47f, -67f, -85f, 103f), Below(hud));
    }

    [Fact]
    public void PlacePutsTheLinesBackAfterTheGameMovedThem()
    {
        var hud = GameUi.BuildTeammateHud("Kestrel");
        var line = UnityTeammateHud.AddText(hud, "dps", 1);
        // Moves the line the way the game might. Place must put the line and everything below it
        // back.
        line.rectTransform.anchoredPosition = new Vector2(0f, 40f);

        UnityTeammateHud.Place(hud);

        Assert.Equal(-23f, Y(line));
        Assert.Equal((-47f, -67f, -85f, 103f), Below(hud));
    }

    [Fact]
    public void AHudThatFollowsAnotherMovesWithItsOffset()
    {
        // This HUD follows another, so a line shifts the HUD itself down by 23 and lowers its
        // offset from -80 to -103. Removing the line undoes both.
        var hud = GameUi.BuildTeammateHud("Kestrel", GameUi.BuildTeammateHud("Wren"));
        hud.offset = -80f;

        UnityTeammateHud.AddText(hud, "dps", 1);

        Assert.Equal((-23f, -103f), (Y(hud), hud.offset));
        UnityTeammateHud.Remove(hud, "dps");
        Assert.Equal((0f, -80f), (Y(hud), hud.offset));
    }

    [Fact]
    public void ResultsAreOpenWhileARewardsOrStatsWindowIsOpen()
    {
        // Destroys any GameManager left by an earlier test, so that the first check starts with no
        // windows.
        if (GameManager.Instance != null)
            Object.DestroyImmediate(GameManager.Instance.gameObject);
        Assert.False(HudVisibility.ResultsOpen());

        var game = new GameObject("GameManager").AddComponent<GameManager>();
        // An options window is not a results window, so ResultsOpen stays false.
        game.WindowSystem.Open(GameUi.BuildOptions());
        Assert.False(HudVisibility.ResultsOpen());
        game.WindowSystem.Open(new GameObject("Stats").AddComponent<MissionStatsWindow>());
        Assert.True(HudVisibility.ResultsOpen());

        game = new GameObject("GameManager").AddComponent<GameManager>();
        game.WindowSystem.Open(new GameObject("Rewards").AddComponent<MissionRewardsWindow>());
        Assert.True(HudVisibility.ResultsOpen());
    }

    [Fact]
    public void TheHealthBarIsVisibleOnlyForALivingPlayerWithTheBarShownAndNoResults()
    {
        // Each of the four conditions is switched off alone and then restored, which shows that
        // each one by itself hides the bar.
        var game = new GameObject("GameManager").AddComponent<GameManager>();
        var player = new GameObject("Player").AddComponent<Player>();
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
        var bar = new GameObject("Health", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        bar.transform.SetParent(canvas.transform, false);
        Assert.True(HudVisibility.HealthBarVisible(player, bar, canvas));

        player.IsAlive = false;
        Assert.False(HudVisibility.HealthBarVisible(player, bar, canvas));
        player.IsAlive = true;
        bar.gameObject.SetActive(false);
        Assert.False(HudVisibility.HealthBarVisible(player, bar, canvas));
        bar.gameObject.SetActive(true);
        canvas.enabled = false;
        Assert.False(HudVisibility.HealthBarVisible(player, bar, canvas));
        canvas.enabled = true;
        game.WindowSystem.Open(new GameObject("Rewards").AddComponent<MissionRewardsWindow>());
        Assert.False(HudVisibility.HealthBarVisible(player, bar, canvas));
    }

    [Fact]
    public void AGameStyledLabelKeepsTheTemplatesLookAndShowsPlainTextOnOneLine()
    {
        var parent = new GameObject("HUD", typeof(RectTransform)).transform;
        var template = new GameObject("Ammo", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        template.fontSize = 30f;
        template.fontStyle = FontStyles.Bold | FontStyles.Italic;
        template.enableAutoSizing = true;
        template.overflowMode = TextOverflowModes.Ellipsis;
        // The test expects the label to have no children while the template keeps this one.
        new GameObject("Submesh", typeof(RectTransform)).transform.SetParent(template.transform, false);

        var label = GameHudText.Create(template, parent, "Heat");
        GameHudText.SetText(label, "<b>Hot</b>");
        GameHudText.SetActive(label, false);
        EngineLoop.RunFrame();

        Assert.Equal(("Heat", 30f, FontStyles.Bold | FontStyles.Italic, 0, 1), (label.name, label.fontSize, label.fontStyle, label.transform.childCount, template.transform.childCount));
        Assert.Same(parent, label.transform.parent);
        Assert.Equal((false, false, false, TextWrappingModes.NoWrap, TextOverflowModes.Overflow), (label.richText, label.enableAutoSizing, label.raycastTarget, label.textWrappingMode, label.overflowMode));
        Assert.Equal(("<b>Hot</b>", false), (label.text, label.gameObject.activeSelf));
    }

    [Fact]
    public void TheCameraForACanvasIsNoneForAnOverlayElseItsOwnElseTheMainCamera()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
        // The MainCamera tag is what lets the main-camera fallback find this camera.
        var main = new GameObject("Main", typeof(Camera)) { tag = "MainCamera" }.GetComponent<Camera>();
        // A new canvas renders as a screen-space overlay, which needs no camera.
        Assert.Null(HudCoordinates.CameraFor(canvas));

        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        Assert.Same(main, HudCoordinates.CameraFor(canvas));
        canvas.worldCamera = new GameObject("Own", typeof(Camera)).GetComponent<Camera>();
        Assert.Same(canvas.worldCamera, HudCoordinates.CameraFor(canvas));
    }
}
