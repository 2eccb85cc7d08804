/*
 * Checks the hotkey conflict report. Each test registers keys on two plugins, through
 * Hotkeys.Register or BepInEx config bindings, and adds keyboard bindings to a "Player" action
 * map. It then runs one frame and reads the lines logged under "Hotkeys". The first line lists the
 * registered mod hotkeys and the number of game keyboard bindings checked. Each later line names
 * one key and everything bound to it.
 */
using BepInEx.Configuration;
using MycopunkShared;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class HotkeysTests
{
    readonly ModOne _one;
    readonly ModTwo _two;
    readonly InputActionMap _game;

    /// <summary>
    /// Host.Start runs first, so every test begins with an empty registry. The action asset is
    /// wrapped in PlayerControls, which is how the game map becomes visible to the check.
    /// </summary>
    public HotkeysTests()
    {
        Host.Start();
        _one = Host.Load<ModOne>();
        _two = Host.Load<ModTwo>();
        var asset = new InputActionAsset();
        _game = asset.AddActionMap("Player");
        PlayerInput._controls = new PlayerControls(asset);
    }

    // The report comes a frame after the plugin's start.
    static string[] Report()
    {
        EngineLoop.RunFrame();
        return Host.Lines("Hotkeys");
    }

    [Fact]
    public void AModKeyThatAGameBindingUsesIsReported()
    {
        // The count of 3 comes from e, w and s: the gamepad binding is not counted, and the two
        // composite parts count one each.
        _game.AddAction("Interact", "<Keyboard>/e").AddBinding("<Gamepad>/buttonWest");
        _game.AddAction("Move").AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s");
        Hotkeys.Register(_one, Key.E, "Mark");

        Assert.Equal(new[]
        {
            "Mod hotkeys: E Mycopunk One (Mark). Game keyboard bindings checked: 3.",
            "Hotkey conflict on E: Mycopunk One (Mark), game Player/Interact"
        }, Report());
    }

    [Fact]
    public void KeysOfTwoModsClash()
    {
        Hotkeys.Register(_one, Key.G, "Grab");
        _two.Config.Bind("Keys", "Grab", KeyCode.G);

        Assert.Contains("Hotkey conflict on G: Mycopunk One (Grab), Two [Keys.Grab]", Report());
    }

    [Fact]
    public void CombinationsClashWithTheBareKeyAndWithTheSameCombinationOnly()
    {
        // The modifiers are given in a different order but form the same combination, so they
        // clash. The report writes them sorted, as LeftCtrl+LeftShift+F.
        _one.Config.Bind("Keys", "Fire", new KeyboardShortcut(KeyCode.F, KeyCode.LeftControl, KeyCode.LeftShift));
        _two.Config.Bind("Keys", "Fire", new KeyboardShortcut(KeyCode.F, KeyCode.LeftShift, KeyCode.LeftControl));
        // Both bindings use H but with different modifiers, so they do not clash and get no report
        // line.
        _one.Config.Bind("Keys", "Hold", new KeyboardShortcut(KeyCode.H, KeyCode.LeftControl));
        _two.Config.Bind("Keys", "Hold", new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt));
        _one.Config.Bind("Keys", "Jump", new KeyboardShortcut(KeyCode.J, KeyCode.LeftControl));
        // The bare game key J clashes with Ctrl+J. The report therefore has three lines: the
        // summary, F and J.
        _game.AddAction("Jump", "<Keyboard>/j");

        var report = Report();

        Assert.Equal(3, report.Length);
        Assert.Equal("Hotkey conflict on F: [LeftCtrl+LeftShift+F] Mycopunk One [Keys.Fire], [LeftCtrl+LeftShift+F] Two [Keys.Fire]", report[1]);
        Assert.Equal("Hotkey conflict on J: [LeftCtrl+J] Mycopunk One [Keys.Jump], game Player/Jump", report[2]);
    }

    [Fact]
    public void AnEntryListedTwiceIsNoClash()
    {
        // The same plugin, key and name given three ways count as one entry. The summary lists K
        // once and no conflict is reported.
        Hotkeys.Register(_one, Key.K, "Kick");
        Hotkeys.Register(_one, Key.K, "Kick");
        _one.Config.Bind("Keys", "Kick", Key.K);

        Assert.Equal(new[]
        {
            "Mod hotkeys: K Mycopunk One (Kick). Game keyboard bindings checked: 0.",
            "No hotkey conflicts found."
        }, Report());
    }

    [Fact]
    public void ThePlayersOverrideCountsInsteadOfTheOriginalPath()
    {
        // The player's override moves Reload from r to t. R no longer clashes, T does, and the
        // report has only the summary and the T line.
        _game.AddAction("Reload", "<Keyboard>/r").ApplyBindingOverride(0, "<Keyboard>/t");
        Hotkeys.Register(_one, Key.R, "Reset");
        Hotkeys.Register(_two, Key.T, "Talk");

        var report = Report();

        Assert.Equal(2, report.Length);
        Assert.Equal("Hotkey conflict on T: Two (Talk), game Player/Reload", report[1]);
    }

    [Fact]
    public void WithoutAKeyboardTheReportSaysSo()
    {
        _game.AddAction("Interact", "<Keyboard>/e");
        // With no keyboard, no game binding is checked even though Interact exists.
        Keyboard.current = null;

        Assert.Equal("Mod hotkeys: none. Game keyboard bindings checked: 0 (no keyboard).", Report()[0]);
    }
}
