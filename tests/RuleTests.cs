// The rules the jobs rest on, each driven as the example drives the plugin.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using VendingMachineMod;
using Xunit;

public class RuleTests : World
{
    const CharacterAfflictions.STATUSTYPE Injury = CharacterAfflictions.STATUSTYPE.Injury;
    const CharacterAfflictions.STATUSTYPE Weight = CharacterAfflictions.STATUSTYPE.Weight;

    // World's reset leaves the phone as it was; a test that ends with it open would swallow this one's input.
    public RuleTests() => ClosePhone();

    // The effect keys the open developer panel lists under "Активно:".
    static string[] Active()
    {
        // The latest label is read so an older frame's list can't answer; the text after the colon
        // loses its spaces and closing quote, an empty list gives no keys, and sorting makes start
        // order irrelevant.
        string line = EngineHost.Screen.LastOrDefault(s => s.StartsWith("label \"Активно:"));
        Assert.NotNull(line);
        return line["label \"Активно:".Length..].Trim(' ', '"')
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).OrderBy(k => k).ToArray();
    }

    static void ClosePanel()
    {
        // F7 toggles the panel, so it is pressed only when the panel is open.
        if (Plugin.PanelOpen) EngineHost.Press(Key.F7);
        Assert.False(Plugin.PanelOpen);
    }

    static void ClosePhone()
    {
        if (Plugin.PhoneOpen) Run("frames 1\npress Escape");
        Assert.False(Plugin.PhoneOpen);
    }

    static int Count(string text, string part)
    {
        int n = 0;
        // Matches are counted without overlap, since each search starts past the last match, so
        // "aaaa" holds "aa" twice.
        for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + part.Length)) n++;
        return n;
    }

    static float Modifier => Me.refs.movement.movementModifier;
    static float Jump => Me.refs.movement.jumpImpulse;
    /// <summary>
    /// True while the speed-up's affliction is in the list.
    /// </summary>
    static bool Speeding => Me.refs.afflictions.afflictionList.Any(a => a is Peak.Afflictions.Affliction_FasterBoi);

    // ---- the weighted pick ----

    [Fact]
    public void ZeroAndNegativeWeightsAreNeverPickedAndTheRestFollowTheirWeights()
    {
        // Eat is registered first and Carpet just before Flight; Slow is negative. Neither Duplicate nor
        // Flight eats, so every dev spin (Ctrl+Shift+F6) has an item to feed.
        foreach (var key in Outcomes) Config("Chances", key, "0");
        // Weights 1 and 3 give flight a 3/4 share, about 150 of 200 spins; 120 to 180 allows for
        // spread, and InitState(7) makes the run repeatable.
        Config("Chances", "Duplicate", "1");
        Config("Chances", "Flight", "3");
        Config("Chances", "Slow", "-5");
        Config("Developer", "DevMode", "true");
        UnityEngine.Random.InitState(7);
        for (int i = 0; i < 200; i++) Run("press LeftCtrl LeftShift F6\nframes 1");
        int dup = Count(Log, "ДУБЛИКАТ!"), flight = Count(Log, "ПОЛЁТ (вкл/выкл)");
        // Every spin was one of the two: none ran a zero or negative outcome, none fell back to
        // the all-off message, and slow never touched the modifier.
        Assert.Equal(200, dup + flight);
        Assert.InRange(flight, 120, 180);
        foreach (var name in new[] { "Автомат съел предмет", "Замедление", "КОВЁР-САМОЛЁТ!", "Все исходы выключены" })
            Assert.DoesNotContain(name, Log);
        Assert.Equal(1f, Modifier);
    }

    [Fact]
    public void EveryWeightZeroSaysOutcomesAreOffAndKeepsTheItem()
    {
        foreach (var key in Outcomes) Config("Chances", key, "0");
        // Fed at the machine with every weight 0, the item stays in hand and in slot 0, and no
        // destroy is sent.
        Run("goto 23 0 -2\nwait 0.2\npress F\nwait 2.5");
        Assert.Contains("Все исходы выключены в конфиге", Log);
        Assert.NotNull(Me.data.currentItem);
        Assert.False(Me.player.itemSlots[0].IsEmpty());
        Assert.DoesNotContain("DestroyHeldItemRpc", string.Join("\n", PhotonHost.Sent));
    }

    // ---- Begin / End and opposites ----

    [Fact]
    public void SpeedAndSlowEndEachOther()
    {
        // Speed and slow replace each other; when speed returns the modifier goes back to 1 and
        // only its key is active.
        Panel("Ускорение x2");
        Assert.True(Speeding);
        Panel("Замедление");
        Assert.False(Speeding);
        Assert.Equal(0.6f, Modifier, 4);
        Assert.Equal(new[] { "slow" }, Active());
        Panel("Ускорение x2");
        Assert.True(Speeding);
        Assert.Equal(1f, Modifier, 4);
        Assert.Equal(new[] { "speed" }, Active());
    }

    [Fact]
    public void SlowGivesBackExactlyWhatItTookOnceEvenWhenRepeatedOrReconfigured()
    {
        // Slow twice still gives 0.6, not 0.36: it doesn't stack.
        Panel("Замедление");
        Panel("Замедление");
        Assert.Equal(0.6f, Modifier, 4);
        // The reset gives back exactly the 0.4 taken, not the newly configured 0.1, so the
        // modifier returns to 1.
        Config("Speed", "SlowAmount", "0.1");
        Panel("Снять все мои эффекты");
        Assert.Equal(1f, Modifier, 4);
        Assert.Empty(Active());
        // The new amount counts from the next Slow on.
        Panel("Замедление");
        // 1 − 0.1 = 0.9.
        Assert.Equal(0.9f, Modifier, 4);
    }

    [Fact]
    public void FragileAndLowGravityEndEachOther()
    {
        var move = Me.refs.movement;
        Panel("Хрупкие кости");
        // Under fragile bones an added 0.1 of injury ends at 0.28.
        Me.refs.afflictions.AddStatus(Injury, 0.1f);
        Assert.Equal(0.28f, Status(Injury), 4);
        Panel("Низкая гравитация");
        Assert.Equal(new[] { "lowgrav" }, Active());
        Assert.Equal(9.81f * 0.5f, move.Gravity(), 4);
        // Under low gravity the next 0.1 adds plainly, 0.28 to 0.38; fragile bones then end low
        // gravity and restore 9.81.
        Me.refs.afflictions.AddStatus(Injury, 0.1f);
        Assert.Equal(0.38f, Status(Injury), 4);
        Panel("Хрупкие кости");
        Assert.Equal(new[] { "fragile" }, Active());
        Assert.Equal(9.81f, move.Gravity(), 4);
    }

    [Fact]
    public void JumpEffectsReplaceEachOtherAndRestoreTheImpulseExactly()
    {
        // All values are relative to the starting impulse: high ×6, low ×0.6, sky ×25; a repeated
        // high jump stays at ×6, and the reset restores the start exactly.
        float orig = Jump;
        Panel("Высокий прыжок");
        Assert.Equal(orig * 6f, Jump, 4);
        Panel("Высокий прыжок");
        Assert.Equal(orig * 6f, Jump, 4);
        Panel("Слабый прыжок");
        Assert.Equal(orig * 0.6f, Jump, 4);
        Assert.Equal(new[] { "jumplow" }, Active());
        Panel("ПРЫЖОК В НЕБО");
        Assert.Equal(orig * 25f, Jump, 4);
        Panel("Высокий прыжок");
        Assert.Equal(orig * 6f, Jump, 4);
        Assert.Equal(new[] { "jumphigh" }, Active());
        Panel("Снять все мои эффекты");
        Assert.Equal(orig, Jump);
    }

    [Fact]
    public void CameraStylesEndEachOther()
    {
        float scale = UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset.renderScale;
        // Fisheye and zoom stay side by side, while night vision, pixels and the later oldfilm
        // style each push out the one before.
        Panel("Рыбий глаз");
        Panel("Бинокль в глазах");
        Panel("Дальтонизм");
        Panel("Ночное видение");
        Assert.Equal(new[] { "fisheye", "nightvision", "zoom" }, Active());
        Panel("Пиксели");
        Assert.Equal(new[] { "fisheye", "pixels", "zoom" }, Active());
        // Two frames let the render scale follow: 0.2 under pixels, and back to the starting value
        // once pixels is replaced.
        Run("frames 2");
        Assert.Equal(0.2f, UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset.renderScale, 4);
        Panel("Кислотный трип");
        Panel("Дальтонизм");
        Assert.Equal(new[] { "fisheye", "oldfilm", "zoom" }, Active());
        Run("frames 2");
        Assert.Equal(scale, UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset.renderScale, 4);
        // No colour adjustment with saturation 70 is left once later styles have taken over.
        Assert.DoesNotContain(State, s => s.Contains("ColorAdjustments") && s.Contains("saturation 70"));

        // Seasickness (tilt) and upside-down replace each other, and camFx holds the same keys as
        // the panel.
        Panel("Морская болезнь");
        Panel("МИР ВВЕРХ НОГАМИ");
        Assert.Equal(new[] { "fisheye", "oldfilm", "upside", "zoom" }, Active());
        Panel("Морская болезнь");
        Assert.Equal(new[] { "fisheye", "oldfilm", "tilt", "zoom" }, Active());
        Assert.Equal(new[] { "fisheye", "oldfilm", "tilt", "zoom" }, Plugin.camFx.OrderBy(k => k).ToArray());
    }

    // ---- when effects end ----

    [Fact]
    public void ABiomeChangeEndsEffectsOnlyAfterHoldingThreeSeconds()
    {
        try
        {
            // The 3-second hold restarts with each change: 2.5 s in Tropics, 0.5 s back at Shore
            // and 2.5 s in Tropics again end nothing, while one more second, 3.5 s held, ends
            // slow.
            Panel("Замедление");
            Run("biome Tropics\nwait 2.5\nbiome Shore\nwait 0.5\nbiome Tropics\nwait 2.5");
            Assert.Equal(0.6f, Modifier, 4);
            Run("wait 1");
            Assert.Equal(1f, Modifier, 4);
            Assert.Empty(Active());
            // An effect started in the new biome belongs to it.
            Panel("Высокий прыжок");
            Run("wait 4");
            Assert.Equal(new[] { "jumphigh" }, Active());
        }
        finally { Run("biome Shore"); }
    }

    [Fact]
    public void TheTimeLimitEndsEffectsWithoutABiomeChange()
    {
        // Each effect has its own 2-second clock: slow, started at 0, is gone by 2.2 s while the
        // jump started at 1.5 s remains, and the jump ends by 3.7 s, restoring 5.
        Config("Effects", "TimeLimitSeconds", "2");
        Panel("Замедление");
        Run("wait 1.5");
        Panel("Высокий прыжок");
        Assert.Equal(0.6f, Modifier, 4);
        Run("wait 0.7");
        Assert.Equal(1f, Modifier, 4);
        Assert.Equal(new[] { "jumphigh" }, Active());
        Run("wait 1.5");
        Assert.Empty(Active());
        Assert.Equal(5f, Jump);
    }

    // ---- swapping effects with another player ----

    [Fact]
    public void ASwapRequestIsAnsweredOnceAndReplacesTheEffects()
    {
        // The request goes to actor 2 carrying the active keys, and the reply's keys replace them:
        // slow ends (modifier 1), high jump gives 30 and the bucket starts.
        Panel("Замедление");
        Panel("ОБМЕН ЭФФЕКТАМИ!");
        Assert.Contains("event 171 to actors 2: [slow]", PhotonHost.Sent);
        Assert.Contains("ОБМЕН ЭФФЕКТАМИ с Friend!", Log);
        Run("peer 172 [jumphigh bucket]\nframes 1");
        Assert.Contains("Эффекты обменяны с Friend (2 шт.)", Log);
        Assert.Equal(1f, Modifier, 4);
        Assert.Equal(30f, Jump, 4);
        Assert.Equal(new[] { "bucket", "jumphigh" }, Active());
        // A second reply to the same request is dropped, and no timeout follows an answered one.
        Run("peer 172 [slow]\nwait 4.5");
        Assert.Equal(1f, Modifier, 4);
        Assert.Equal(new[] { "bucket", "jumphigh" }, Active());
        Assert.DoesNotContain("нет мода", Log);
    }

    [Fact]
    public void AnUnansweredSwapTimesOutAndALateReplyIsDropped()
    {
        Panel("Замедление");
        Panel("ОБМЕН ЭФФЕКТАМИ!");
        // Unanswered, the request times out between 3.5 and 4.2 s; a reply after that changes
        // nothing.
        Run("wait 3.5");
        Assert.DoesNotContain("нет мода", Log);
        Run("wait 0.7");
        Assert.Contains("У Friend нет мода, обмен не удался", Log);
        Run("peer 172 [jumphigh]\nframes 1");
        Assert.DoesNotContain("Эффекты обменяны", Log);
        Assert.Equal(5f, Jump);
        Assert.Equal(new[] { "slow" }, Active());
    }

    [Fact]
    public void ASwapRequestFromAnotherPlayerIsAnsweredWithMyEffectsThenTakesTheirs()
    {
        Panel("Замедление");
        Panel("Высокий прыжок");
        // Sent is cleared so only the reply is searched; its keys may come in either order.
        PhotonHost.Sent.Clear();
        // The unknown key is skipped, so only the speed-up starts, and my slow and jump end.
        Run("peer 171 [speed nosuchkey]\nframes 1");
        Assert.Contains(PhotonHost.Sent, s => s == "event 172 to actors 2: [slow jumphigh]" || s == "event 172 to actors 2: [jumphigh slow]");
        Assert.Equal(1f, Modifier, 4);
        Assert.Equal(5f, Jump);
        Assert.True(Speeding);
        Assert.Equal(new[] { "speed" }, Active());
    }

    // ---- item outcomes ----

    [Fact]
    public void EatTakesTheHeldItemForEveryoneAndTakeOtherStopsWhenNothingIsLeft()
    {
        // The held item and one more are taken, and the weight status then matches the one item
        // left: its carryWeight × 0.025, e.g. 0.1 for a weight of 4.
        Panel("Автомат забрал ещё один предмет");
        Assert.Null(Me.data.currentItem);
        Assert.True(Me.player.itemSlots[0].IsEmpty());
        Assert.Single(Me.player.itemSlots, s => !s.IsEmpty());
        Assert.Contains("rpc DestroyHeldItemRpc on view 1001 to Others", PhotonHost.Sent);
        int left = Array.FindIndex(Me.player.itemSlots, s => !s.IsEmpty());
        Assert.Equal(Me.player.itemSlots[left].prefab.carryWeight * 0.025f, Status(Weight), 4);

        // With the last item in hand, taking empties every slot, weight falls to 0, and the log
        // says nothing more was left.
        Run("select " + left);
        Panel("Автомат забрал ещё один предмет");
        Assert.Contains("Больше нечего забирать", Log);
        Assert.All(Me.player.itemSlots, s => Assert.True(s.IsEmpty()));
        Assert.Equal(0f, Status(Weight));
    }

    [Fact]
    public void DoubleSpinEatsOnceAndRollsTwiceFromThePoolWithoutItselfOrFlight()
    {
        // DoubleSpin and Flight carry weight 5 each, yet both rolls are no-penalty: the double
        // spin's rolls leave both out.
        Only("NoWeight");
        Config("Chances", "DoubleSpin", "5");
        Config("Chances", "Flight", "5");
        Panel("ДВОЙНОЙ СПИН!");
        Assert.Contains("ДВОЙНОЙ СПИН: Нет штрафа от веса (на биом) + Нет штрафа от веса (на биом)", Log);
        // One destroy is sent for the one eaten item; slot 1 is untouched and flight stays off.
        Assert.Single(PhotonHost.Sent, s => s.Contains("DestroyHeldItemRpc"));
        Assert.True(Me.player.itemSlots[0].IsEmpty());
        Assert.False(Me.player.itemSlots[1].IsEmpty());
        Assert.False(Plugin.Flying);
        // Eating works again afterwards.
        Run("select 1");
        Panel("Автомат съел предмет");
        Assert.True(Me.player.itemSlots[1].IsEmpty());
        Assert.Null(Me.data.currentItem);
    }

    [Fact]
    public void ThePillEndsOneActiveEffectAtATimeAndSaysSoWhenNoneIsLeft()
    {
        Panel("Замедление");
        Panel("Высокий прыжок");
        // Each pill is taken from the panel, the panel closed so the use reaches the character,
        // and eaten; the first ends one of the two effects, the second the other, the third finds
        // none.
        for (int i = 0; i < 3; i++)
        {
            Panel("ТАБЛЕТКА!");
            Assert.True(Plugin.IsPill(Me.data.currentItem));
            ClosePanel();
            Run("use\nframes 1");
            Assert.Null(Me.data.currentItem);
            Assert.Equal(i == 0 ? 1 : 0, (Modifier < 0.99f ? 1 : 0) + (Jump > 5.01f ? 1 : 0));
        }
        Assert.Equal(1, Count(Log, "Таблетка сняла: Замедление"));
        Assert.Equal(1, Count(Log, "Таблетка сняла: Высокий прыжок"));
        Assert.Contains("Таблетка не подействовала: эффектов нет", Log);
        Assert.Equal(1f, Modifier, 4);
        Assert.Equal(5f, Jump);
    }

    [Fact]
    public void TheCarpetDrainsOnlyWhileFlyingLandsAndCrumblesWhenEmpty()
    {
        // The carpet holds 2 s of flight; after 1 s aloft its hp is about half.
        Config("Carpet", "FlightSeconds", "2");
        Panel("КОВЁР-САМОЛЁТ!");
        Assert.True(Plugin.HoldingCarpet());
        ClosePanel();
        PhotonHost.Sent.Clear();
        Run("use\nframes 1");
        Assert.True(Plugin.CarpetFlying);
        Assert.Contains("ВЗЛЁТ!", Log);
        Assert.Contains("event 173 to Others: (1001 True)", PhotonHost.Sent);
        Run("wait 1");
        Assert.InRange(Plugin.LocalCarpetHp01(), 0.45f, 0.52f);

        // Landing sets a 0.10 landing cap and stops the drain, so hp is unchanged a second later.
        Run("use\nframes 1");
        Assert.False(Plugin.CarpetFlying);
        Assert.Contains("Посадка", Log);
        Assert.StartsWith("0.10 for", Me.refs.movement.FallCap);
        float landed = Plugin.LocalCarpetHp01();
        Run("wait 1");
        Assert.Equal(landed, Plugin.LocalCarpetHp01());

        // The half left lasts about a second: flying at 0.9 s, crumbled by 1.2 s, with slot and
        // hand empty and others told the carpet is down.
        Run("use\nwait 0.9");
        Assert.True(Plugin.CarpetFlying);
        Assert.DoesNotContain("Ковёр рассыпался!", Log);
        Run("wait 0.3");
        Assert.Contains("Ковёр рассыпался!", Log);
        Assert.False(Plugin.CarpetFlying);
        Assert.Null(Me.data.currentItem);
        Assert.True(Me.player.itemSlots[0].IsEmpty());
        Assert.Contains("event 173 to Others: (1001 False)", PhotonHost.Sent);
    }

    // ---- machines at campfires ----

    [Fact]
    public void ExcludedAndForceLitCampfiresGetNoMachine()
    {
        // Finds a top-level machine within 0.01 of (x, ·, 0); machines stand 3.5 m along x from
        // their campfire.
        bool MachineAt(float x) => EngineHost.Objects.Any(g => g.name == "VendingMachine" && g.transform.parent == null
            && Mathf.Abs(g.transform.position.x - x) < 0.01f && Mathf.Abs(g.transform.position.z) < 0.01f);
        // Names are trimmed and matched without case as parts of a name: "Upper ridge_Campfire"
        // holds "ridge_camp" and gets no machine, while "Ridge Fire" doesn't and gets one.
        Config("Machine", "ExcludeNames", " nothing , RIDGE_camp ");
        try
        {
            Run("campfire Upper ridge_Campfire 40 0 0\ncampfire Ridge Fire 60 0 0\ncampfire Lit Fire 80 0 0 lit\nwait 1.2");
            Assert.False(MachineAt(43.5f));
            Assert.True(MachineAt(63.5f));
            // The lit campfire and the start campfire at 0 get none while forced-lit ones are
            // skipped; clearing both settings gives all three machines after the next wait.
            Assert.False(MachineAt(83.5f));
            Assert.False(MachineAt(3.5f));
            Config("Machine", "SkipForcedLitCampfires", "false");
            Config("Machine", "ExcludeNames", "");
            Run("wait 1.1");
            Assert.True(MachineAt(43.5f));
            Assert.True(MachineAt(83.5f));
            Assert.True(MachineAt(3.5f));
        }
        finally
        {
            // Removes the test's campfires and restores the flag even after a failed assert.
            Run("unfire Upper ridge_Campfire\nunfire Ridge Fire\nunfire Lit Fire");
            Config("Machine", "SkipForcedLitCampfires", "true");
            // The start campfire's machine stays once made, so the campfire is made afresh.
            Run("unfire Campfire_Start\nwait 1.1\ncampfire Campfire_Start 0 0 0 lit\nwait 1.1");
        }
    }

    // ---- the phone ----

    [Fact]
    public void ThePhoneTakesTheChosenItemAndShowsItsCooldownAsMinutesAndSeconds()
    {
        Only("NoWeight");
        Config("Phone", "CooldownSeconds", "65");
        Run("press UpArrow");
        try
        {
            Assert.Contains("Что скормишь автомату?", Screen);
            // Clicking Compass feeds it instead of the held item: slot 1 empties, slot 0 and the
            // hand keep theirs, and no-penalty sets weight to 0.
            Run("click Compass\nwait 2.5");
            Assert.True(Me.player.itemSlots[1].IsEmpty());
            Assert.False(Me.player.itemSlots[0].IsEmpty());
            Assert.NotNull(Me.data.currentItem);
            Assert.Equal(0f, Status(Weight));
            Assert.Contains("Следующий спин через", Screen);
            // 65 − 2.5 = 62.5 s shows as 1:03 and, 55 s on, 7.5 s as 0:08, so remaining time is
            // rounded up; item buttons stay hidden until the cooldown ends 8 s later.
            Assert.Contains("\"1:03\"", Screen);
            Assert.DoesNotContain("button \"Rope\"", Screen);
            Run("wait 55");
            Assert.Contains("\"0:08\"", Screen);
            Run("wait 8");
            Assert.Contains("button \"Rope\"", Screen);
        }
        finally { ClosePhone(); }
    }

    [Fact]
    public void ThePhoneWithEmptyPocketsSaysSo()
    {
        // With every slot emptied the phone shows its empty-pockets text and no buttons at all.
        foreach (var slot in Me.player.itemSlots) slot.EmptyOut();
        Run("select 0\npress UpArrow");
        try
        {
            Assert.Contains("В карманах пусто :(", Screen);
            Assert.DoesNotContain(EngineHost.Screen, s => s.StartsWith("button"));
        }
        finally { ClosePhone(); }
    }
}
