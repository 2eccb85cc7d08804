/*
 * Exercises HUD placement, cross-mod channels and session log files against the test host. xUnit
 * makes a new instance per test, so every test starts the host, loads ModOne and gets a fresh
 * canvas. Placement tests attach a RectTransform, change the bound AnchorX/AnchorY config entries
 * and read the anchors back as text. Log tests point the BepInEx root at a temporary path first.
 */
using System.IO;
using BepInEx;
using MycopunkShared;
using UnityEngine;
using Xunit;

public class PlacementTests
{
    readonly ModOne _mod;
    readonly RectTransform _parent = Rect("Canvas");

    public PlacementTests()
    {
        Host.Start();
        _mod = Host.Load<ModOne>();
    }

    static RectTransform Rect(string name) => (RectTransform)new GameObject(name, typeof(RectTransform)).transform;

    /// <summary>
    /// The assertions compare anchors through Vector2 text with two decimals, e.g. "(0.90, 0.10)
    /// (0.90, 0.10)" for both min and max.
    /// </summary>
    static string Anchor(RectTransform element) => element.anchorMin + " " + element.anchorMax;

    [Fact]
    public void AnElementFollowsItsPositionInTheConfigUntilReset()
    {
        var element = Rect("Meter");
        var placement = HudPlacement.Bind(_mod, "Meter");

        placement.Attach(element, _parent, new Vector2(0.9f, 0.1f));
        Assert.Same(_parent, element.parent);
        Assert.Equal("(0.90, 0.10) (0.90, 0.10)", Anchor(element));
        // The registry key joins "test.one" and the placement name with a slash.
        Assert.Same(element, HudRepositionAPI.Elements["test.one/Meter"].Rect);

        // Setting only AnchorX is expected to leave the element in place; once AnchorY is also
        // set, the stored 1.4 shows as 1.00.
        _mod.Config.Bind("HUD Position: Meter", "AnchorX", 0f).Value = 1.4f;
        Assert.Equal("(0.90, 0.10) (0.90, 0.10)", Anchor(element));
        _mod.Config.Bind("HUD Position: Meter", "AnchorY", 0f).Value = 0.5f;
        Assert.Equal("(1.00, 0.50) (1.00, 0.50)", Anchor(element));

        placement.Reset();
        Assert.Equal("(0.90, 0.10) (0.90, 0.10)", Anchor(element));
    }

    [Fact]
    public void ANewDefaultMovesOnlyAnElementAtItsDefault()
    {
        var element = Rect("Meter");
        var placement = HudPlacement.Bind(_mod, "Meter");
        placement.Attach(element, _parent, new Vector2(0.9f, 0.1f));

        // SetDefault moves the element while its config still sits at the default; after AnchorX
        // and AnchorY hold 0.2 and 0.3, a new default of 0.7 leaves it there.
        placement.SetDefault(new Vector2(0.5f, 0.5f));
        Assert.Equal("(0.50, 0.50) (0.50, 0.50)", Anchor(element));
        placement.AnchorX.Value = 0.2f;
        placement.AnchorY.Value = 0.3f;
        placement.SetDefault(new Vector2(0.7f, 0.7f));
        Assert.Equal("(0.20, 0.30) (0.20, 0.30)", Anchor(element));
    }

    [Fact]
    public void AttachingAgainReplacesTheElementAndDetachingLetsItGo()
    {
        var first = Rect("First");
        var second = Rect("Second");
        var placement = HudPlacement.Bind(_mod, "Swap");
        placement.Attach(first, _parent, new Vector2(0.9f, 0.1f));

        placement.Attach(second, _parent, new Vector2(0.9f, 0.1f));
        placement.AnchorX.Value = 0.2f;
        placement.AnchorY.Value = 0.3f;
        Assert.Same(second, HudRepositionAPI.Elements["test.one/Swap"].Rect);
        // The replaced element keeps the anchors it had; only the current one follows config
        // changes.
        Assert.Equal(("(0.90, 0.10) (0.90, 0.10)", "(0.20, 0.30) (0.20, 0.30)"), (Anchor(first), Anchor(second)));

        // After Detach the registry entry is gone, and Reset no longer moves the released element,
        // which stays at 0.2, 0.3.
        placement.Detach();
        placement.Reset();
        Assert.False(HudRepositionAPI.Elements.ContainsKey("test.one/Swap"));
        Assert.Equal("(0.20, 0.30) (0.20, 0.30)", Anchor(second));
    }

    [Fact]
    public void AValuePublishedByOneModIsReadByAnother()
    {
        ModChannels.Publish(ModChannels.DpsStatsKey, ModChannels.FormatDps(12.5f, 3, true));

        var text = ModChannels.Get<string>(ModChannels.DpsStatsKey);

        Assert.Equal("12.5\t3\t1", text);
        Assert.True(ModChannels.TryParseDps(text, out var max, out var kills, out var estimated));
        Assert.Equal((12.5f, 3, true), (max, kills, estimated));
    }

    /// <summary>
    /// Parsing must fail on empty text, on fewer than three tab-separated fields and on a
    /// non-numeric field.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("12.5\t3")]
    [InlineData("fast\t3\t1")]
    public void DpsTextThatIsEmptyShortOrNotNumericDoesNotParse(string text)
    {
        Assert.False(ModChannels.TryParseDps(text, out _, out _, out _));
    }

    [Fact]
    public void AValueOfAnotherTypeReadsAsNothing()
    {
        ModChannels.Publish("PlacementTests.channel", 5);

        // An int published under a key reads back as null when asked for as a string.
        Assert.Null(ModChannels.Get<string>("PlacementTests.channel"));
    }

    [Fact]
    public void ASessionFileHoldsOnlyItsOwnSourcesLinesUntilDisposed()
    {
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory().FullName;
        var own = BepInEx.Logging.Logger.CreateLogSource("Own");

        var session = SessionLogFile.Open(own, "TestMod", "run");
        own.LogInfo("first");
        BepInEx.Logging.Logger.CreateLogSource("Other").LogInfo("not mine");
        own.LogWarning("second");
        session.Dispose();
        own.LogInfo("after");

        Assert.Equal(Path.Combine(Paths.BepInExRootPath, "TestMod", "logs"), Path.GetDirectoryName(session.FilePath));
        Assert.Matches(@"^run-\d{8}-\d{6}\.log$", Path.GetFileName(session.FilePath));
        var lines = File.ReadAllLines(session.FilePath);
        // Only the two lines the own source logged before Dispose are expected; the other source's
        // line and "after" stay out.
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(" [Info] first", lines[0]);
        Assert.EndsWith(" [Warning] second", lines[1]);
    }

    [Fact]
    public void ASessionFileThatCannotBeMadeIsNoneAndWarns()
    {
        // GetTempFileName creates a file, so no log directory can be made under this root; Open
        // must then return null and warn through the given source.
        Paths.BepInExRootPath = Path.GetTempFileName();
        var own = BepInEx.Logging.Logger.CreateLogSource("Own");

        Assert.Null(SessionLogFile.Open(own, "TestMod", "run"));
        Assert.Contains(Host.Lines("Own"), l => l.StartsWith("Session log file disabled: "));
    }
}
