// The start: does the host's part (what the game and BepInEx do) and runs the commands typed on stdin, one a line.
using System;
using System.Globalization;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using VendingMachineMod;

public static class Example
{
    /// <summary>
    /// Parsing with the invariant culture makes "1.5" read the same on every machine, whatever its
    /// locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static Plugin Plugin;

    public static void Main()
    {
        // Load must run before any command, since commands reach Plugin, GameHost.Me and
        // GameHost.Friend, which Load sets up.
        Load();
        string line;
        while ((line = Console.ReadLine()) != null) Run(line);
    }

    // The level, then the plugin as BepInEx loads it: on a loader object kept across scenes.
    public static void Load()
    {
        GameHost.BuildLevel();
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        Plugin = loader.AddComponent<Plugin>();
    }

    public static void Run(string line)
    {
        // A '#' starts a comment that runs to the end of the line, so "wait 2 # pause" runs as
        // "wait 2".
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line[..hash];
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        // The echo joins the words with single spaces, so repeated spaces in the input do not
        // show.
        Console.WriteLine("> " + string.Join(" ", w));
        string rest = string.Join(" ", w.Skip(1));
        switch (w[0])
        {
            // A missing or unparsable argument throws out of Run, and because Main catches
            // nothing, the loop ends.
            case "wait": EngineHost.Seconds(F(w[1])); break;
            case "frames": EngineHost.Frames(int.Parse(w[1])); break;
            case "press": EngineHost.Press(w.Skip(1).Select(K).ToArray()); break;
            case "hold": EngineHost.Hold(K(w[1])); break;
            case "release": EngineHost.Release(K(w[1])); break;
            case "click": EngineHost.Click(rest); break;
            case "use": EngineHost.Use(); break;
            case "move": EngineHost.move = new Vector2(F(w[1]), F(w[2])); break;
            case "select": GameHost.Select(int.Parse(w[1])); break;
            // The last word is the slot and the words between form the item name, so "give Granola
            // Bar 2" puts "Granola Bar" into slot 2.
            case "give": GameHost.Give(string.Join(" ", w[1..^1]), int.Parse(w[^1])); break;
            case "goto": GameHost.Goto(new Vector3(F(w[1]), F(w[2]), F(w[3]))); EngineHost.Frames(1); break;
            case "biome": GameHost.SetBiome(w[1]); break;
            case "scene": EngineHost.LoadScene(w[1]); break;
            case "die": GameHost.Die(); break;
            // The command is a name of any number of words, three coordinates, and an optional
            // final "lit". For "campfire Campfire (2) 5 0 1 lit", w has 7 words and n = 3, so the
            // name is "Campfire (2)" and the position is (5, 0, 1).
            case "campfire":
                bool lit = w[^1] == "lit";
                int n = w.Length - (lit ? 4 : 3);
                GameHost.AddCampfire(string.Join(" ", w[1..n]), new Vector3(F(w[n]), F(w[n + 1]), F(w[n + 2])), lit);
                break;
            case "unfire": GameHost.RemoveCampfire(rest); break;
            // The value is everything after the key, joined by single spaces. A section and key
            // that the plugin has not bound throws.
            case "config": Plugin.Config[w[1], w[2]].SetSerializedValue(string.Join(" ", w.Skip(3))); break;
            // The event arrives as if sent by Friend's actor, which BuildLevel makes actor number
            // 2.
            case "peer": PhotonHost.Deliver(GameHost.Friend.photonView.Owner.ActorNumber, byte.Parse(w[1]), Payload(string.Join(" ", w.Skip(2)))); break;
            case "screen": foreach (var s in EngineHost.Screen) Console.WriteLine("  " + s); break;
            case "state": foreach (var s in GameHost.State()) Console.WriteLine("  " + s); break;
            default: Console.WriteLine("unknown command: " + w[0]); break;
        }
    }

    static float F(string s) => float.Parse(s, Inv);
    /// <summary>
    /// Key names match regardless of case, so "space" gives Key.Space.
    /// </summary>
    static Key K(string s) => Enum.Parse<Key>(s, true);

    // A word is a string, [a b] a string array, (2001 bucket true) an object array of ints, bools and words.
    static object Payload(string p)
    {
        // The brackets are trimmed from both ends before splitting. For example, "(2001 bucket
        // true)" gives the words 2001, bucket and true.
        string[] inner = p.Trim('[', ']', '(', ')').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.StartsWith("[")) return inner;
        if (!p.StartsWith("(")) return p;
        // Each word tries int first, then bool, and otherwise stays a string, so "(2001 bucket
        // true)" becomes { 2001, "bucket", true }.
        return inner.Select(x => int.TryParse(x, out int i) ? i : bool.TryParse(x, out bool b) ? b : (object)x).ToArray();
    }
}
