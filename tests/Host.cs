/*
 * Resets the process-wide state the tests share and puts a fresh mod-loader object in place. Start
 * destroys the previous loader object and clears the plugin table, both hotkey AppDomain slots,
 * the game controls, the language index and the log listeners. It then gives the game a new
 * keyboard and adds BelmeLixPlugin to a new loader object. Load adds test plugins to that same
 * object, so Start must run before Load. One listener collects every log event, and Lines filters
 * them by source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using MycopunkShared;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Harmony patches, AppDomain slots and the mod loader's tables are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The tests expect this display name in hotkey reports, and ONE as its heading on the MODS tab.
/// </summary>
[BepInPlugin("test.one", "Mycopunk One", "1.0.0")]
public class ModOne : BaseUnityPlugin
{
}

[BepInPlugin("test.two", "Two", "1.0.0")]
public class ModTwo : BaseUnityPlugin
{
}

// Plays the mod loader: each test starts from BelmeLix alone, with a keyboard and no game input.
public static class Host
{
    /// <summary>
    /// Kept so the next Start can destroy the loader object, together with every plugin added to
    /// it.
    /// </summary>
    static GameObject _loader;

    public static readonly List<string> Log = new List<string>();

    public static void Start()
    {
        if (_loader != null)
            UnityEngine.Object.DestroyImmediate(_loader);
        // Clearing the loader's table and the two AppDomain slots stops registrations from one
        // test from reaching the next.
        Chainloader.PluginInfos.Clear();
        AppDomain.CurrentDomain.SetData("MycopunkShared.Hotkeys.v1.registry", null);
        AppDomain.CurrentDomain.SetData("MycopunkShared.Hotkeys.v1.reporter", null);
        PlayerInput._controls = null;
        Keyboard.current = new Keyboard();
        TextBlocks.LanguageIndex = 0;
        BepInEx.Logging.Logger.Listeners.Clear();
        BepInEx.Logging.Logger.Listeners.Add(new Listener());
        Log.Clear();
        _loader = new GameObject("BepInEx_Manager");
        _loader.AddComponent<BelmeLixPlugin>();
    }

    public static T Load<T>() where T : BaseUnityPlugin => _loader.AddComponent<T>();

    /// <summary>
    /// Keeps only lines from the given source and strips the "source: " prefix, so "Hotkeys: No
    /// hotkey conflicts found." becomes "No hotkey conflicts found.".
    /// </summary>
    public static string[] Lines(string source) => Log.Where(l => l.StartsWith(source + ": ")).Select(l => l.Substring(source.Length + 2)).ToArray();

    sealed class Listener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) { Log.Add(eventArgs.Source.SourceName + ": " + eventArgs.Data); }
    }
}
