// One test per job of JOBS.md (job 3's main path is MachineTests'), each driven as the example drives the plugin.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using StandIn;
using UnityEngine;
using VendingMachineMod;
using Xunit;
using S = CharacterAfflictions.STATUSTYPE;

public class JobTests : World
{
    static CharacterMovement Move => Me.refs.movement;
    /// <summary>
    /// Each slot as its prefab's name, or null when the slot is empty, so a whole inventory
    /// compares in one Assert.Equal, as with { "Compass", "Compass", null } below.
    /// </summary>
    static string[] Slots => Me.player.itemSlots.Select(s => s.IsEmpty() ? null : s.prefab.name).ToArray();
    /// <summary>
    /// Keeps only the state lines of placed machines; each goes on past the position with what job
    /// 2 uses to tell the bundle's model from the cubes.
    /// </summary>
    static string[] Machines => State.Where(l => l.StartsWith("object VendingMachine at ")).ToArray();
    /// <summary>
    /// Split(' ', 2) cuts only at the first space, so a message that holds spaces comes back whole.
    /// </summary>
    static string Last => Log.Split('\n')[^1].Split(' ', 2)[^1]; // the latest log line, without its level

    // Runs frames until done() holds; the seconds it took, or -1 past the limit.
    static float Until(float limit, Func<bool> done)
    {
        // The clock is game time, so the count follows the frames run here; a condition already
        // true returns 0 without running a frame.
        float t0 = Time.time;
        // The limit is tested before each frame, so a condition met on the frame that crosses it
        // can still return slightly more than the limit.
        while (!done()) { if (Time.time - t0 > limit) return -1f; Run("frames 1"); }
        return Time.time - t0;
    }

    [Fact] // job 1: a fresh load, as the example does it in a directory of its own
    public void LoadingWritesEveryConfigEntryPatchesTheGameAndSaysSo()
    {
        // The example runs as its own dotnet process in a fresh temporary directory, so the config
        // file it writes there starts from nothing.
        string dir = Directory.CreateTempSubdirectory("vm-load").FullName;
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
        { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        string output, cfg;
        // Input is closed before reading so the example gets no commands; output is read to its
        // end before WaitForExit so a full pipe can't stall the child.
        using (var p = Process.Start(start)) { p.StandardInput.Close(); output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
        // The directory is deleted even when the file is missing; the read's exception then fails
        // the test.
        try { cfg = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "com.calvador.vendingmachine.cfg")); }
        finally { Directory.Delete(dir, true); }
        Assert.Contains("Vending Machine 1.1.0 loaded!", output);
        Assert.Contains("Render pipeline: UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset", output);
        // Each section must appear as its bracketed header; [Chances] is checked on its own below.
        foreach (var section in new[] { "Effects", "Speed", "Jump", "Gravity", "FragileBones", "Hotkeys", "Blindness", "Machine",
                     "Flight", "UI", "Blur", "Drunk", "Developer", "Pill", "Curse", "Mushroom", "Phone", "CameraFx", "Carpet" })
            Assert.Contains("[" + section + "]", cfg);
        // Every "key = " line from the [Chances] header on must name an outcome, and every outcome
        // must appear; sorting both sides makes the file's order irrelevant.
        string chances = cfg[cfg.IndexOf("[Chances]")..];
        Assert.Equal(Outcomes.OrderBy(k => k), Regex.Matches(chances, @"^(\w+) = ", RegexOptions.Multiline).Select(m => m.Groups[1].Value).OrderBy(k => k));
        // Only patches owned by the plugin's Harmony id count, so other owners' patches can't
        // disturb the exact list, whose expected names are already in ordinal order.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("com.calvador.vendingmachine"));
        Assert.Equal(new[] { "CharacterAfflictions.AddStatus", "CharacterAfflictions.UpdateWeight", "CharacterInput.Sample",
            "CharacterMovement.FallTime", "CharacterMovement.Gravity", "CharacterMovement.MaxVelDmg", "Item.Consume" },
            patched.Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n, StringComparer.Ordinal));
    }

    [Fact] // job 2
    public void MachinesStandBesideCampfiresThatAreNeitherLitNorExcluded()
    {
        // With UseModel off, newly placed machines are built from cubes, while the one already
        // standing at 23.5 keeps the bundle's model.
        Config("Machine", "UseModel", "false");
        Config("Machine", "ExcludeNames", "cave, ruin");
        // The ruin's name holds "ruin" in another case and gets no machine; Campfire (2) at x 100
        // gets one 3.5 m along x, at 103.5, once the wait has run.
        Run("campfire Campfire (2) 100 0 0\ncampfire Old Ruin 200 0 0\nwait 1.1");
        var machines = Machines;
        Assert.Equal(2, machines.Length);
        Assert.Contains(machines, m => m.StartsWith("object VendingMachine at (23.50, 0.00, 0.00); Body"));    // the bundle's model
        Assert.Contains(machines, m => m.StartsWith("object VendingMachine at (103.50, 0.00, 0.00); Shaker")); // cubes
        // From (23, 0, -2) the machine at (23.5, 0, 0) is about 2.06 m away and its prompt shows;
        // from (23, 0, -6), about 6.02 m away, it doesn't.
        Run("goto 23 0 -2\nframes 1");
        Assert.Contains("\"[F] - бросить предмет\"", Screen);
        Run("goto 23 0 -6\nframes 1");
        Assert.DoesNotContain("бросить предмет", Screen);
        // Taking the campfire away takes its machine with it after the same wait, leaving only the
        // one at 23.5.
        Run("unfire Campfire (2)\nwait 1.1");
        Assert.Single(Machines);
        // Turning machines off clears the last one within a frame, before the ruin, which never
        // had a machine, is removed.
        Config("Machine", "Enabled", "false");
        Run("frames 1\nunfire Old Ruin");
        Assert.Empty(Machines);
    }

    [Fact] // job 4
    public void ItemOutcomesEatTakeCopyAndPayOut()
    {
        // The held item and one more go, leaving one pocket item, and other clients are told
        // through view 1001 to destroy the held item.
        Panel("забрал ещё один");
        Assert.Null(Me.data.currentItem);
        Assert.Null(Slots[0]);
        Assert.Single(Slots, s => s != null);
        Assert.Contains("sent rpc DestroyHeldItemRpc on view 1001 to Others", State);
        // Repeating the outcome until nothing is left ends in the nothing-left message rather than
        // a failure.
        Panel("забрал ещё один");
        Panel("забрал ещё один");
        Assert.Contains("Больше нечего забирать", Log);

        // With the pockets bare, a compass is given and selected so the duplicate has something to
        // copy; the copy fills a free slot and the hand still holds a compass.
        Run("give Compass 1\nselect 1");
        Panel("ДУБЛИКАТ");
        Assert.Equal(new[] { "Compass", "Compass", null }, Slots);
        Assert.StartsWith("Compass", Me.data.currentItem.name);

        // The jackpot takes one compass and leaves the other; the half-second wait lets its
        // reward, sounds and fireworks appear.
        Panel("ДЖЕКПОТ");
        Run("wait 0.5");
        var state = State;
        // The reward lands 1.5 m above the character's spot at (0, 0, 5).
        Assert.Contains(state, l => l.StartsWith("object RescueHook_Infinite(Clone) at (0.00, 1.50, 5.00)"));
        Assert.Contains(state, l => l.StartsWith("sound fanfare"));
        Assert.Contains(state, l => l.StartsWith("sound jackpot"));
        Assert.True(EngineHost.Screen.Count(l => l.StartsWith("texture white")) > 50); // fireworks
        Assert.Equal(new[] { null, "Compass", null }, Slots);
    }

    [Fact] // job 5
    public void BodyEffectsChangeTheCharacterAndEndTheirOpposites()
    {
        // No-penalty clears the weight status to exactly zero.
        Panel("Нет штрафа");
        Assert.Equal(0f, Status(S.Weight));
        // From a base speed of 4 the speed-up doubles it to 8.
        Panel("Ускорение");
        Assert.Equal(8f, Move.Speed(), 3);
        // 4 × 0.6 = 2.4 rather than 8 × 0.6 = 4.8 shows slow scaled the base speed, not the
        // doubled one.
        Panel("Замедление");
        Assert.Equal(4f * 0.6f, Move.Speed(), 3); // the speed-up ended
        // Low gravity halves 9.81 to 4.905.
        Panel("Низкая гравитация");
        Assert.Equal(9.81f * 0.5f, Move.Gravity(), 3);
        Panel("Хрупкие кости");
        Assert.Equal(9.81f, Move.Gravity(), 3); // low gravity ended
        Move.CapFallDamage(1f, 0f); // no landing cap left by an earlier test's flight
        Run("goto 0 3 5\nwait 1.2"); // harmless from 3 m, but not with fragile bones
        // The 3 m drop under fragile bones leaves injury above one half.
        Assert.True(Status(S.Injury) > 0.5f);

        // Hunger is raised first so that its fall to zero within two seconds shows the no-hunger
        // effect acting.
        Me.refs.afflictions.SetStatus(S.Hunger, 0.5f);
        Panel("Больше не голодаешь");
        Run("wait 2");
        Assert.Equal(0f, Status(S.Hunger));

        // High jump sets the impulse to 30, six times the base of 5, and after a frame leaves a
        // landing cap whose text starts with 0.30.
        Panel("Высокий прыжок");
        Run("frames 1");
        Assert.Equal(30f, Move.jumpImpulse, 3);
        Assert.StartsWith("0.30 for", Move.FallCap);
        // Weak jump replaces it with 5 × 0.6 = 3, and the sky jump then with 5 × 25 = 125.
        Panel("Слабый прыжок");
        Assert.Equal(3f, Move.jumpImpulse, 3);
        Panel("ПРЫЖОК В НЕБО");
        Assert.Equal(125f, Move.jumpImpulse, 3);
    }

    [Fact] // job 6
    public void ControlEffectsInvertHiccupAndFly()
    {
        // Blur strength 1 makes the drunk blur volume's weight read 1.00.
        Config("Blur", "Strength", "1");
        Panel("Пьянчуга");
        EngineHost.look = new Vector2(2f, 0f);
        // F7 shuts the panel the outcome came from so input reaches the character; forward
        // movement (0, 1) and a look of (2, 0) come back as (0, -1) and (-2, 0), both inverted.
        Run("press F7\nmove 0 1\nwait 0.6");
        var state = State;
        Assert.Equal(new Vector2(0f, -1f), Me.input.movementInput);
        Assert.Equal(new Vector2(-2f, 0f), Me.input.lookInput);
        Assert.Contains(state, l => l.StartsWith("volume VendingBlurVolume weight 1.00 DepthOfField"));
        Assert.Contains("feature VendingDrunk on", state);
        EngineHost.look = Vector2.zero;
        Me.data.lookDirection = Vector3.forward; // Reset keeps where the character looks
        // Stopping and returning to (0, 0, 5) gives the hiccups and the flight below a known
        // start.
        Run("move 0 0\ngoto 0 0 5");

        Panel("Снять все мои эффекты");
        Panel("Икота");
        Run("press F7");
        // The first hiccup comes after 3.9 to 8.1 seconds; past 8.2 Until gives -1, which fails
        // the range.
        float first = Until(8.2f, () => Screen.Contains("\"ИК!\""));
        Assert.InRange(first, 3.9f, 8.1f);
        Run("wait 0.2");
        Assert.True(Me.transform.position.y > 0.3f); // the forced jump
        Run("wait 1");
        // The 0.2 s and 1 s waits since the first hiccup are added back, so the gap between
        // hiccups must lie between 9.9 and 20.1 s; a -1 timeout becomes 0.2 and fails.
        Assert.InRange(Until(20f, () => Screen.Contains("\"ИК!\"")) + 1.2f, 9.9f, 20.1f);

        Panel("Снять все мои эффекты");
        // At fly speed 12, half a second holding Space climbs 6 m and half a second holding W
        // moves 6 m forward; the last half second shows the height held, within 0.1 m.
        Config("Flight", "FlySpeed", "12");
        Panel("ПОЛЁТ");
        Vector3 from = Me.transform.position;
        Run("press F7\nhold Space\nwait 0.5\nrelease Space\nhold W\nwait 0.5\nrelease W\nwait 0.5");
        Assert.Equal(new Vector3(0f, 6f, 6f), Me.transform.position - from, (a, b) => Vector3.Distance(a, b) < 0.1f);
        // While flying, the landing cap reads 0.00.
        Assert.StartsWith("0.00 for", Move.FallCap);
    }

    [Fact] // job 7
    public void VisionEffectsDarkenAndBendTheView()
    {
        // Lights-out has the echo outline feature on once the panel is shut.
        Panel("Кто выключил свет");
        Run("press F7");
        Assert.Contains("feature VendingEchoOutline on", State);
        // Method 2 turns the outline off and covers the screen in opaque black; half a second of
        // movement thins it to the MovingDarkness alpha of 0.2.
        Config("Blindness", "OutlineMethod", "2");
        Config("Blindness", "MovingDarkness", "0.2");
        Run("frames 1");
        Assert.Contains("feature VendingEchoOutline off", State);
        Assert.Contains("texture white (0, 0, 1920x1080) RGBA(0.00, 0.00, 0.00, 1.00)", Screen);
        Run("move 0 1\nwait 0.5");
        Assert.Contains("texture white (0, 0, 1920x1080) RGBA(0.00, 0.00, 0.00, 0.20)", Screen);
        // Method 1 uses an EchoRig object instead; the frame lets the switch happen before
        // movement stops.
        Config("Blindness", "OutlineMethod", "1");
        Run("frames 1\nmove 0 0");
        Assert.Contains(State, l => l.StartsWith("object EchoRig at"));

        // Five camera outcomes stack: fisheye as lens distortion, night vision as a channel mixer,
        // zoom and upside-down on the camera (fov 24.5, roll 180), and the bucket on the head,
        // announced to others as event 174 for view 1001.
        foreach (var effect in new[] { "Рыбий глаз", "Бинокль", "МИР ВВЕРХ", "Ночное видение", "Ведро" }) Panel(effect);
        Run("frames 1");
        var state = State;
        Assert.Contains(state, l => l.StartsWith("volume VendingCamFxVolume weight 1.00 LensDistortion"));
        Assert.Contains(state, l => l.StartsWith("volume VendingCamFxVolume weight 1.00 ChannelMixer"));
        Assert.Contains(state, l => l.StartsWith("camera ") && l.Contains("rotation (0.00, 0.00, 180.00) fov 24.5"));
        Assert.Contains(state, l => l.StartsWith("object Me ") && l.Contains("Head/VM_Bucket"));
        Assert.Contains("sent event 174 to Others: (1001 bucket True)", state);
        Assert.Contains("texture  (0, 0, 1920x1080) RGBA(1.00, 1.00, 1.00, 1.00)", Screen); // the bucket's dark band
        // Pixels drops the render scale to 0.20 with point filtering.
        Panel("Пиксели");
        Run("frames 1");
        Assert.Contains("renderScale 0.20 filter Point", State);
    }

    [Fact] // job 8
    public void CurseStartsAnEffectNowAndAnotherLater()
    {
        // The delayed effect is set to come between 2 and 3 seconds after the curse.
        Config("Curse", "MinSeconds", "2");
        Config("Curse", "MaxSeconds", "3");
        Panel("ПРОКЛЯТИЕ");
        Assert.Contains("ПРОКЛЯТИЕ АВТОМАТА!", Log);
        // The first effect starts at once, so the active label holds curse and one other key, in
        // either order.
        Assert.Matches(@"label ""Первый эффект: [^""]+""", Screen);
        Assert.Matches(@"label ""Активно: (curse, \w+|\w+, curse)""", Screen);
        // Nothing by 1.9 s and something by 3.1 s pins the delayed effect inside the configured
        // window, along with a losing sound.
        Run("wait 1.9");
        Assert.DoesNotContain("ПРОКЛЯТИЕ: ", Log);
        Run("wait 1.2");
        Assert.Contains("ПРОКЛЯТИЕ: ", Log);
        Assert.Contains(State, l => l.StartsWith("sound lose"));
    }

    [Fact] // job 9
    public void ChaosPossessionAndSwapReachOtherPlayers()
    {
        // Chaos sends event 175 carrying an effect key, and that same key is the one active
        // locally, as the label shows.
        Panel("ПЕРЕПОЛОХ");
        string sent = State.Single(l => l.StartsWith("sent event 175 to Others: "));
        Assert.Contains("label \"Активно: " + sent.Split(": ")[1] + "\"", Screen);

        Panel("Снять все мои эффекты");
        // Slow is active when the swap starts, so the request to actor 2 lists [slow]; the reply
        // 172 with [speed] ends slow and starts the speed-up, giving 8.
        Panel("Замедление");
        Panel("ОБМЕН");
        Assert.Contains("sent event 171 to actors 2: [slow]", State);
        Run("peer 172 [speed]");
        Assert.Contains("Эффекты обменяны с Friend (1 шт.)", Log);
        Assert.Equal(8f, Move.Speed(), 3); // slow ended, the friend's speed-up started
        // With only the local player in the room the swap has nobody to pick; finally seats the
        // friend again even when Panel throws, so later steps still have two players.
        PhotonHost.Join(PhotonNetwork.LocalPlayer);
        try { Panel("ОБМЕН"); }
        finally { PhotonHost.Join(PhotonNetwork.LocalPlayer, GameHost.Friend.photonView.Owner); }
        Assert.Equal("Обмениваться не с кем", Last);

        // Possession puts the camera at the friend's eye point, (3, 1.7, 5.15), with a 20-second
        // countdown, and after 20 s returns it to the character's own at (0, 1.7, 5).
        Panel("КТО-ТО ДРУГОЙ");
        Run("frames 1");
        Assert.Contains(State, l => l.StartsWith("camera (3.00, 1.70, 5.15)"));
        Assert.Contains("Ты видишь глазами: Friend  (20)", Screen);
        Run("wait 20");
        Assert.Contains("Ты снова в своём теле", Log);
        Assert.Contains(State, l => l.StartsWith("camera (0.00, 1.70, 5.00)"));
    }

    [Fact] // job 10
    public void EventsFromOthersSwapStartChaosAndDressTheirCharacter()
    {
        // An incoming request 171 is answered with 172 listing my effects, [slow], and its two
        // effects then replace mine: impulse 30, modifier 1, speed 8.
        Panel("Замедление");
        Run("peer 171 [speed jumphigh]");
        var state = State;
        Assert.Contains("sent event 172 to actors 2: [slow]", state);
        Assert.Contains(state, l => l.StartsWith("jumpImpulse 30 movementModifier 1 speed 8 "));
        Assert.Contains("Эффекты обменяны с Friend (2 шт.)", Log);
        // An incoming 175 starts the named effect and logs who sent it.
        Run("peer 175 nohunger");
        Assert.Contains("ПЕРЕПОЛОХ от Friend: Больше не голодаешь", Log);
        Assert.Contains(Me.refs.afflictions.afflictionList, a => a is Affliction_NoHunger);

        // Events 174 and 173 for the friend's view 2001 put a bucket on the friend's head and a
        // carpet ride beneath them at (3, -0.05, 5); false takes both away within half a second.
        Run("peer 174 (2001 bucket true)\npeer 173 (2001 true)\nframes 2");
        state = State;
        Assert.Contains(state, l => l.StartsWith("object Friend ") && l.Contains("Head/VM_Bucket"));
        Assert.Contains(state, l => l.StartsWith("object VM_CarpetRide at (3.00, -0.05, 5.00)"));
        Run("peer 174 (2001 bucket false)\npeer 173 (2001 false)\nwait 0.5");
        state = State;
        Assert.DoesNotContain(state, l => l.Contains("VM_Bucket") || l.Contains("VM_CarpetRide"));
    }

    [Fact] // job 11
    public void MushroomRouletteStartsAnEffectOrThrowsTheCharacter()
    {
        // FartForce 600 shows as an upward velocity of 10 at the moment of the throw.
        Config("Mushroom", "FartForce", "600");
        // The roulette is random, so it is spun up to 30 times until the throw comes up; the
        // assert fails if it never does.
        for (int i = 0; i < 30 && !Last.Contains("пук"); i++) Panel("ГРИБНАЯ РУЛЕТКА");
        Assert.Equal("ГРИБ: реактивный пук!", Last);
        Assert.Contains(State, l => l.StartsWith("Me at (0.00, 0.00, 5.00) velocity (0.00, 10.00, 0.00)"));
        Run("wait 0.5");
        // Half a second later the character is above 3 m.
        Assert.True(Me.transform.position.y > 3f);
        // The same bounded loop waits for any mushroom result other than the throw, which the
        // negative lookahead leaves out.
        for (int i = 0; i < 30 && !Regex.IsMatch(Log, "ГРИБ: (?!реактивный)"); i++) Panel("ГРИБНАЯ РУЛЕТКА");
        Assert.Matches(@"ГРИБ: (?!реактивный)", Log);
    }

    [Fact] // job 12
    public void DoubleSpinRunsTwoOutcomesWithoutEatingMore()
    {
        // With only Pill weighted, both rolls of the double spin are pills, so the log line and
        // the inventory are fixed.
        Only("Pill");
        Panel("ДВОЙНОЙ СПИН");
        Assert.Contains("ДВОЙНОЙ СПИН: ТАБЛЕТКА! Съешь - уберёт случайный эффект + ТАБЛЕТКА!", Log);
        // Only one item is eaten; slot 0 holds a pill beside Compass and Rope.
        Assert.Equal(new[] { "VM_Pill", "Compass", "Rope" }, Slots);
        // with every slot full, the second pill pushed the first out of the hand instead of eating it
        Assert.Contains(State, l => l.StartsWith("object VM_Pill(Clone) at "));
    }

    [Fact] // job 13
    public void PillEndsOneEffectOrSaysNoneWasActive()
    {
        // The pill is a real item: it has a PillView, its own display name and an entry in the
        // item database.
        Panel("ТАБЛЕТКА");
        Assert.NotNull(Me.data.currentItem.GetComponent<PillView>());
        Assert.Equal("Таблетка", Me.data.currentItem.UIData.itemName);
        Assert.True(ItemDatabase.TryGetItem(Me.data.currentItem.itemID, out _));
        // Eaten with no effect running, it says so and is still used up.
        Run("press F7\nuse");
        Assert.Equal("Таблетка не подействовала: эффектов нет", Last);
        Assert.Null(Me.data.currentItem);

        // With no-penalty running the pill ends it, and the weight status rises above zero again.
        Panel("Нет штрафа");
        Panel("ТАБЛЕТКА");
        Run("press F7\nuse");
        Assert.Equal("Таблетка сняла: Нет штрафа от веса", Last);
        Assert.True(Status(S.Weight) > 0f);
    }

    [Fact] // job 14
    public void FlyingCarpetTakesOffFliesLandsAndWearsOut()
    {
        // Two seconds of flight at speed 10.
        Config("Carpet", "FlightSeconds", "2");
        Config("Carpet", "Speed", "10");
        Panel("КОВЁР-САМОЛЁТ");
        Run("press F7");
        Item carpet = Me.data.currentItem;
        Transform roll = carpet.transform.Find("VM_CarpetRoll");
        Assert.NotNull(carpet.GetComponent<CarpetView>());
        // In hand and unused, only renderers under the rolled-up child are on and every other one
        // is off.
        Assert.All(carpet.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(r.transform.IsChildOf(roll), r.enabled));

        // The first use takes off; half a second with Space at speed 10 climbs 5 m, and the next
        // half second shows that height held.
        Run("use\nhold Space\nwait 0.5\nrelease Space\nwait 0.5");
        Assert.Contains("ВЗЛЁТ!", Log);
        Assert.Equal(5f, Me.transform.position.y, 1);
        var ride = EngineHost.Objects.Single(g => g.name == "VM_CarpetRide");
        // The ride's mesh sits 1.05 m below the character's centre, and its vertex heights change
        // from one frame to the next, so the carpet ripples.
        Assert.Equal(Me.Center.y - 1.05f, ride.transform.position.y, 1);
        float[] wave = ride.GetComponent<MeshFilter>().sharedMesh.vertices.Select(v => v.y).ToArray();
        Run("frames 1");
        Assert.NotEqual(wave, ride.GetComponent<MeshFilter>().sharedMesh.vertices.Select(v => v.y).ToArray());
        Assert.All(roll.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled)); // rolled out under the rider

        // The second use lands and tells others through event 173 that view 1001's carpet is down.
        Run("use");
        Assert.Equal("Посадка", Last);
        Assert.Contains("sent event 173 to Others: (1001 False)", State);
        // About a second of the two went on the first flight, so the third use takes off again and
        // 1.6 s more runs the carpet out.
        Run("use\nwait 1.6");
        Assert.Equal("Ковёр рассыпался!", Last);
        Assert.Null(Me.data.currentItem);
    }

    [Fact] // job 15
    public void EffectsEndOnBiomeTimeLimitPanelSceneAndDeath()
    {
        // Slow survives 2.9 s after the move to Alpine and is gone by 3.1 s.
        Panel("Замедление");
        Run("biome Alpine\nwait 2.9");
        Assert.Equal(0.6f, Move.movementModifier, 3);
        Run("wait 0.2");
        Assert.Equal(1f, Move.movementModifier, 3);
        // Back to the start biome before the time-limit step.
        Run("biome Shore");

        // With a 1 s limit slow holds at 0.9 s and is gone by 1.1 s, well inside the biome's
        // 3-second hold.
        Config("Effects", "TimeLimitSeconds", "1");
        Panel("Замедление");
        Run("wait 0.9");
        Assert.Equal(0.6f, Move.movementModifier, 3);
        Run("wait 0.2");
        Assert.Equal(1f, Move.movementModifier, 3);
        // Restored to 0 before the remaining steps.
        Config("Effects", "TimeLimitSeconds", "0");

        // The reset button, a scene change and death each end slow and restore 1; the latter two
        // log their reason.
        Panel("Замедление");
        Panel("Снять все мои эффекты");
        Assert.Equal(1f, Move.movementModifier, 3);
        Panel("Замедление");
        Run("scene Camp");
        Assert.Equal(1f, Move.movementModifier, 3);
        Assert.Contains("All effects reset: scene Camp", Log);
        Panel("Замедление");
        Run("die\nframes 1");
        Assert.Equal(1f, Move.movementModifier, 3);
        Assert.Contains("All effects reset: death", Log);
    }

    [Fact] // job 16
    public void PhoneSpinsFromThePocketsOnACooldown()
    {
        Only("TakeOther");
        Config("Phone", "CooldownSeconds", "64");
        // The up arrow opens the phone, freeing and showing the cursor.
        Run("press UpArrow");
        try
        {
            Assert.Contains(State, l => l.Contains("cursor None visible True"));
            // Clicking Rope feeds it at once, emptying slot 2 while the spin shows.
            Run("click Rope\nframes 1");
            Assert.Contains("КРУТИМ", Screen);
            Assert.Null(Slots[2]);
            // After 3.4 s the take-other outcome has also taken Compass, leaving Granola Bar, and
            // its message is tinted RGBA(1, 0.45, 0.45).
            Run("wait 3.4");
            Assert.Equal(new[] { "Granola Bar", null, null }, Slots);
            Assert.Matches(@"label ""Автомат забрал ещё один предмет"" \S+ \S+ \S+ RGBA\(1\.00, 0\.45, 0\.45, 1\.00\)", Screen);
            // 64 − 3.4 = 60.6 s remaining shows as 1:01, rounded up.
            Assert.Contains("label \"1:01\"", Screen);

            Config("Phone", "CooldownSeconds", "0");
            // Sixty-one seconds outlast the running cooldown; feeding the last item leaves the
            // pockets empty.
            Run("wait 61\nclick Granola Bar\nwait 2");
            Assert.Contains("В карманах пусто :(", Screen);
        }
        finally { Run("press Escape"); }
        Assert.Contains(State, l => l.Contains("cursor Locked visible False"));
        Assert.DoesNotContain("АВТОМАТ", Screen);
    }

    [Fact] // job 17
    public void DeveloperKeysSpinOpenThePanelAndListItems()
    {
        // DevMode turns the Ctrl+Shift keys on; with only Eat weighted, Ctrl+Shift+F6 spins with
        // the held item straight away.
        Only("Eat");
        Config("Developer", "DevMode", "true");
        Run("press LeftCtrl LeftShift F6");
        Assert.Equal("Автомат съел предмет", Last);
        Assert.Null(Me.data.currentItem);

        // Ctrl+Shift+F7 opens a panel with one button per outcome plus two more, one of them the
        // reset.
        Run("press LeftCtrl LeftShift F7");
        var buttons = EngineHost.Screen.Where(l => l.StartsWith("button ")).ToList();
        Assert.Equal(Outcomes.Length + 2, buttons.Count);
        Assert.Contains(buttons, b => b.Contains("Снять все мои эффекты"));
        // The side view puts the camera at (0, 2.3, 2), 3 m behind and 0.6 m above the normal (0,
        // 1.7, 5); the second click turns it off before the assert reads the saved line.
        Run("click Вид со стороны\nframes 1");
        var camera = State.Single(l => l.StartsWith("camera "));
        Run("click Вид со стороны");
        Assert.StartsWith("camera (0.00, 2.30, 2.00)", camera);

        // Ctrl+Shift+F8 logs the item list with its ids.
        Run("press LeftCtrl LeftShift F8");
        Assert.Contains("ITEM 1: Granola Bar", Log);
        Assert.Contains("ITEM 6: RescueHook_Infinite", Log);
    }
}
