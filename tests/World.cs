// The one loaded level the tests share (the plugin patches once per process), reset before each test.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using VendingMachineMod;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class World : IDisposable
{
    static bool loaded;
    static readonly List<string> log = new();
    static readonly Dictionary<(string, string), string> changed = new();

    protected World()
    {
        if (!loaded)
        {
            EngineHost.Log = (level, source, msg) => log.Add(level + " " + msg);
            Example.Load();
            EngineHost.Seconds(1.2f);
            loaded = true;
        }
        Reset();
    }

    // Ends every effect (a scene change does), puts Me back at the start with the level's three items.
    static void Reset()
    {
        foreach (Key k in Enum.GetValues<Key>()) EngineHost.Release(k);
        EngineHost.move = EngineHost.look = Vector2.zero;
        EngineHost.LoadScene("Level");
        var me = GameHost.Me;
        me.data.dead = false;
        GameHost.Goto(new Vector3(0f, 0f, 5f));
        for (int i = 0; i < 3; i++) GameHost.Give(new[] { "Granola Bar", "Compass", "Rope" }[i], i);
        GameHost.Select(0);
        foreach (CharacterAfflictions.STATUSTYPE t in Enum.GetValues<CharacterAfflictions.STATUSTYPE>()) me.refs.afflictions.SetStatus(t, 0f);
        me.refs.afflictions.afflictionList.Clear();
        EngineHost.Seconds(0.5f);
        log.Clear();
        PhotonHost.Sent.Clear();
        EngineHost.TakeSounds();
    }

    // Config changes are taken back after each test, so none outlives the run in the config file.
    public void Dispose()
    {
        foreach (var c in changed) Example.Plugin.Config[c.Key.Item1, c.Key.Item2].SetSerializedValue(c.Value);
        changed.Clear();
    }

    protected static void Run(string commands)
    {
        foreach (var line in commands.Split('\n')) Example.Run(line);
    }

    protected static void Config(string section, string key, string value)
    {
        var entry = Example.Plugin.Config[section, key];
        if (!changed.ContainsKey((section, key))) changed[(section, key)] = entry.GetSerializedValue();
        entry.SetSerializedValue(value);
    }

    // Every outcome but one off, so a roll is that one.
    protected static void Only(string outcome)
    {
        foreach (var key in Outcomes) Config("Chances", key, key == outcome ? "1" : "0");
    }

    protected static readonly string[] Outcomes = {
        "Eat", "TakeOther", "Duplicate", "NoWeight", "Speed", "LowGravity", "Slow", "JumpHigh", "JumpLow", "JumpSky",
        "Inverted", "Fragile", "Blind", "NoHunger", "Curse", "Fisheye", "Zoom", "Tilt", "Upside", "OldFilm", "NightVision",
        "Pixels", "Acid", "Hiccup", "Bucket", "Chaos", "Possess", "Swap", "Mushroom", "DoubleSpin", "Pill", "Jackpot", "Carpet", "Flight" };

    // Opens the developer panel and clicks an outcome's button.
    protected static void Panel(string button)
    {
        Config("Developer", "DevMode", "true");
        if (!Plugin.PanelOpen) EngineHost.Press(Key.LeftCtrl, Key.LeftShift, Key.F7);
        EngineHost.Click(button);
    }

    protected static string Log => string.Join("\n", log);
    protected static Character Me => GameHost.Me;
    protected static IEnumerable<string> State => GameHost.State().ToList();
    protected static float Status(CharacterAfflictions.STATUSTYPE t) => Me.refs.afflictions.GetCurrentStatus(t);
    protected static string Screen => string.Join("\n", EngineHost.Screen);
}

