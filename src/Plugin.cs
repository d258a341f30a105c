/*
 * Runs a slot machine inside the game: it binds config, applies its Harmony patches, places a
 * machine beside campfires and, when the player feeds a held item to one (or to the phone or a dev
 * hotkey), rolls a weighted outcome and runs it on the local character. Most outcomes eat the item
 * and start an effect through Begin, which stores an end action in the active dictionary under the
 * effect key. CheckEffects ends entries on a lasting biome change or a time limit, and
 * ResetEverything clears them on scene change and death. Update runs the per-frame systems in a
 * fixed order, and OnGUI draws overlays, labels, the panel, the phone and the banner. Visuals use
 * URP volumes, full-screen renderer features, render-scale changes and camera render callbacks,
 * while Photon events carry swap, chaos, bucket and carpet state between clients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace VendingMachineMod
{
    [BepInPlugin("com.calvador.vendingmachine", "Vending Machine", "1.1.0")]
    [BepInDependency("com.github.PEAKModding.PEAKLib.Items", BepInDependency.DependencyFlags.HardDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        // config: time / speed
        static ConfigEntry<float> MaxEffectTime;
        /// <summary>
        /// Handed to the game's FasterBoi affliction as moveSpeedMod in ApplySpeedBoost.
        /// </summary>
        static ConfigEntry<float> SpeedAmount;
        /// <summary>
        /// Subtracted from movementModifier when Slow starts and added back when it ends.
        /// </summary>
        static ConfigEntry<float> SlowAmount;

        // config: jump
        static ConfigEntry<float> JumpHighScale;
        /// <summary>
        /// The jump scales multiply the jumpImpulse captured when the effect starts. With the
        /// defaults, a base impulse of 10 becomes 60 for the high jump, 6 for the low jump and 250
        /// for the sky jump.
        /// </summary>
        static ConfigEntry<float> JumpLowScale;
        static ConfigEntry<float> JumpSkyScale;
        /// <summary>
        /// First argument to CapFallDamage on every frame while jumphigh or jumpsky is active. The
        /// second argument is always 1 there.
        /// </summary>
        static ConfigEntry<float> JumpFallCap;

        // config: gravity and fragile
        public static ConfigEntry<float> GravityScale;
        /// <summary>
        /// Public statics, unlike most entries here. The matching Fragile and LowGrav flags are
        /// toggled by effects started through Begin.
        /// </summary>
        public static ConfigEntry<float> FragileMultiplier;
        public static ConfigEntry<float> FragileFallBonus;
        public static ConfigEntry<float> FragileMinVelDmg;

        // hotkeys
        static ConfigEntry<Key> KeySpin;
        /// <summary>
        /// Spin, Panel and Dump only act in Update when DevMode is on and, if DevCombo is set, Ctrl
        /// and Shift are held. The panel key also closes an open panel without the combo.
        /// </summary>
        static ConfigEntry<Key> KeyPanel;
        static ConfigEntry<Key> KeyDump;

        // blindness
        static ConfigEntry<Key> KeyMachine;
        /// <summary>
        /// Darkness is lerped from the standing value to the moving value by blindVis. With values
        /// 1 and 0.2 at blindVis 0.5, the alpha is 0.6.
        /// </summary>
        static ConfigEntry<float> BlindStandingAlpha;
        static ConfigEntry<float> BlindMovingAlpha;
        /// <summary>
        /// Ping period. The shader path clamps it to at least 0.3 s and the echo rig to at least
        /// 0.2 s, and the GUI ring is only drawn above 0.1 s.
        /// </summary>
        static ConfigEntry<float> BlindPingSeconds;
        /// <summary>
        /// When false, UpdateMachines destroys every spawned machine each frame and returns before
        /// the key check.
        /// </summary>
        static ConfigEntry<bool> MachineEnabled;
        /// <summary>
        /// Campfires with forceLit set get no machine while this is true.
        /// </summary>
        static ConfigEntry<bool> SkipForcedLit;
        /// <summary>
        /// Distance in meters from a machine to the character's Center, used both for use and for
        /// the floating key label.
        /// </summary>
        static ConfigEntry<float> MachineRange;
        /// <summary>
        /// Distance along the campfire's horizontal right vector at which the machine is placed.
        /// </summary>
        static ConfigEntry<float> MachineOffset;
        /// <summary>
        /// Delay before the outcome runs and the length of the reel animation. Machine use is
        /// locked for this plus 0.6 s.
        /// </summary>
        static ConfigEntry<float> SpinSeconds;
        static ConfigEntry<float> MachineVolume;
        static ConfigEntry<float> FlySpeed;
        /// <summary>
        /// Comma-separated entries that IsExcluded matches as case-insensitive substrings of
        /// campfire names.
        /// </summary>
        static ConfigEntry<string> MachineExclude;
        /// <summary>
        /// An empty value skips the sign text on both the model machine and the cube machine.
        /// </summary>
        static ConfigEntry<string> MachineSign;
        /// <summary>
        /// Tried first in GetFont's list of OS fonts. It is only read until the font is cached.
        /// </summary>
        static ConfigEntry<string> UiFontName;
        /// <summary>
        /// Multiplied by Screen.height/1080, and by 1.5 for rainbow banners.
        /// </summary>
        static ConfigEntry<int> BannerFontSize;

        /// <summary>
        /// NoWeight, Inverted, Fragile, LowGrav and Blind are switched on and off by the start and
        /// end actions given to Begin.
        /// </summary>
        public static bool NoWeight;
        public static bool Inverted;
        public static bool Fragile;
        public static bool LowGrav;
        /// <summary>
        /// While PanelOpen or PhoneOpen is set, LateUpdate frees the cursor every frame. Closing
        /// either one locks it again.
        /// </summary>
        public static bool PanelOpen;
        public static bool Blind;
        /// <summary>
        /// Toggled by the Flight outcome. FixedUpdate drives the body's velocity while this or
        /// CarpetFlying is set.
        /// </summary>
        public static bool Flying;
        public static bool PhoneOpen;
        /// <summary>
        /// Changed through SetCarpetFlying, which also creates or removes the local ride and tells
        /// other clients.
        /// </summary>
        public static bool CarpetFlying;

        /// <summary>
        /// Eased in UpdateBlind at 3 per second rising and 1.5 per second falling, so a full reveal
        /// takes about 0.33 s and fading back takes about 0.67 s. It drives the overlay alpha, the
        /// outline strength and the ping ring.
        /// </summary>
        static float blindVis;

        /// <summary>
        /// Built by MakeRing(256) the first time the ping ring is drawn.
        /// </summary>
        static Texture2D ringTex;
        /// <summary>
        /// Filled once by FindShaders and used by the cube-built machine.
        /// </summary>
        static Shader unlitShader;
        static Shader glassShader;
        /// <summary>
        /// Set before the lookups, so FindShaders runs once even if every shader is missing.
        /// </summary>
        static bool shadersReady;
        /// <summary>
        /// Synthesized by Tone. A non-null tickClip also tells EnsureClips that it has already run.
        /// </summary>
        static AudioClip tickClip;
        static AudioClip dingClip;
        /// <summary>
        /// Created on first need by Celebrate or PlayResult.
        /// </summary>
        static AudioClip fanfareClip;
        /// <summary>
        /// OS font cached by GetFont.
        /// </summary>
        static Font uiFont;
        /// <summary>
        /// Reflected Character.GetBodypartRig, looked up on the first GetRig call.
        /// </summary>
        static System.Reflection.MethodInfo getRigMethod;

        // blur
        static float blurWeight;
        /// <summary>
        /// Scales blurWeight. At the default of 0, inversion adds no blur, though the volume object
        /// is still created.
        /// </summary>
        static ConfigEntry<float> BlurStrength;

        // blur modes: 0 = URP volume (depth of field + chromatic aberration),
        // 1 = lower render scale, 2 = both.
        static ConfigEntry<float> SignTextSize;
        /// <summary>
        /// Global Volume made by EnsureBlur on the first inversion. Its weight is written every
        /// frame.
        /// </summary>
        static Volume blurVolume;
        /// <summary>
        /// Set after any exception in the blur update. From then on the blur update returns early
        /// for as long as the plugin runs.
        /// </summary>
        static bool blurFailed;
        /// <summary>
        /// True while ForceCameras has turned on post-processing for screen cameras. It decides
        /// when the settings are restored.
        /// </summary>
        static bool camsForced;
        /// <summary>
        /// Limits the per-camera log line to the first ForceCameras(true) call.
        /// </summary>
        static bool camsLogged;
        /// <summary>
        /// scaleSaved and savedScale hold the URP render scale from before blur began. It is
        /// restored once strength falls to 0.001 or below.
        /// </summary>
        static bool scaleSaved;
        static float savedScale;
        /// <summary>
        /// Mode 1 skips the volume and mode 0 skips the render scale. Any other value runs both.
        /// </summary>
        static ConfigEntry<int> BlurMode;
        /// <summary>
        /// Clamped to at least 0.1 and never above the saved scale.
        /// </summary>
        static ConfigEntry<float> BlurMinScale;

        // echolocation outlines drawn by a second camera (outline method 1)
        static EchoRig echo;
        /// <summary>
        /// Multiplied by blindVis and clamped to 0..1 for the outline alpha. A value of 0 also
        /// stops the echo rig from being created.
        /// </summary>
        static ConfigEntry<float> EchoStrength;
        /// <summary>
        /// EchoThreshold, EchoFps and EchoWidth are copied into the EchoRig only when it is
        /// created. Later edits apply once the rig is destroyed and rebuilt.
        /// </summary>
        static ConfigEntry<float> EchoThreshold;
        static ConfigEntry<float> EchoFps;
        /// <summary>
        /// Used by both outline methods. The shader path clamps it to at least 10 m.
        /// </summary>
        static ConfigEntry<float> EchoRange;
        static ConfigEntry<int> EchoWidth;

        // shader from bundle vendingecho + pass inserted into URP renderer in code
        static AssetBundle echoBundle;
        /// <summary>
        /// Material from the VendingMachine/EchoOutline shader. UpdateEchoShader sets its
        /// parameters every frame.
        /// </summary>
        static Material echoMat;
        /// <summary>
        /// Full-screen feature appended to the default URP renderer. It is switched with SetActive
        /// and never removed.
        /// </summary>
        static FullScreenPassRendererFeature echoFeature;
        /// <summary>
        /// echoShaderTried makes InitEchoShader run its setup once. echoShaderOk holds the result
        /// for every later call.
        /// </summary>
        static bool echoShaderTried;
        static bool echoShaderOk;
        /// <summary>
        /// Mirrors the feature's active state, so SetActive is only called on a change. OnGUI skips
        /// its black overlay while this is true.
        /// </summary>
        static bool echoFeatureActive;
        /// <summary>
        /// 0 selects the shader feature, 1 the EchoRig camera, and any other value neither. OnGUI
        /// draws its black overlay whenever the shader feature is not active.
        /// </summary>
        static ConfigEntry<int> EchoMethod;
        /// <summary>
        /// ShaderThreshold, ShaderGain and ShaderThickness go straight to the shader as _Threshold,
        /// _Gain and _Thickness every frame.
        /// </summary>
        static ConfigEntry<float> ShaderThreshold;
        static ConfigEntry<float> ShaderGain;
        static ConfigEntry<float> ShaderThickness;

        // 3D model of the machine from bundle vendingecho
        static GameObject machinePrefab;
        /// <summary>
        /// bundleTried and prefabTried make GetBundle and GetMachinePrefab give up after one failed
        /// attempt instead of retrying on every call.
        /// </summary>
        static bool bundleTried;
        static bool prefabTried;
        /// <summary>
        /// When the prefab cannot be loaded, the cube machine is built instead.
        /// </summary>
        static ConfigEntry<bool> UseModel;
        /// <summary>
        /// Clamped to at least 0.1 when applied.
        /// </summary>
        static ConfigEntry<float> ModelScale;

        // drunk vision: post-process over the whole screen
        static Material drunkMat;
        /// <summary>
        /// Added by AddFullscreenFeature with no extra pass input.
        /// </summary>
        static FullScreenPassRendererFeature drunkFeature;
        /// <summary>
        /// drunkTried limits the shader lookup to the first time drunk strength exceeds 0.001.
        /// drunkActive mirrors the feature's active state.
        /// </summary>
        static bool drunkTried;
        static bool drunkActive;
        /// <summary>
        /// Multiplied by blurWeight, so drunk vision fades in and out with the Inverted effect over
        /// half a second.
        /// </summary>
        static ConfigEntry<float> DrunkStrength;
        static ConfigEntry<float> DrunkWave;
        static ConfigEntry<float> DrunkDouble;
        static ConfigEntry<float> DrunkChroma;
        /// <summary>
        /// Clips loaded from the bundle by LoadSounds. Any of them may be null, and callers then
        /// fall back to synthesized tones.
        /// </summary>
        static AudioClip sLever, sTick, sStop, sWin, sLose, sJackpot;
        /// <summary>
        /// Synthesized fallback for sLose, built by PlayResult on the first bad result that has no
        /// bundle clip.
        /// </summary>
        static AudioClip loseClip;
        /// <summary>
        /// Set before loading, so LoadSounds runs once even when the bundle is missing.
        /// </summary>
        static bool soundsTried;

        // developer mode: test hotkeys (off for normal players)
        static ConfigEntry<bool> DevMode;
        /// <summary>
        /// When true, the dev keys need either Ctrl key and either Shift key held.
        /// </summary>
        static ConfigEntry<bool> DevCombo;

        /// <summary>
        /// Set in Awake to this plugin instance.
        /// </summary>
        public static Plugin Inst;

        /// <summary>
        /// One entry on the wheel: a display Name, a Weight bound under the Chances section, a Run
        /// action executed on the local character, and a Key that PlayResult, DoubleSpin and
        /// badKeys check for special cases.
        /// </summary>
        private class Outcome
        {
            public string Name;
            /// <summary>
            /// Read on every pick, so config edits change the odds without a restart. Pick treats
            /// negative values as zero.
            /// </summary>
            public ConfigEntry<float> Weight;
            public Action<Character> Run;
            public string Key;
        }

        /// <summary>
        /// Record for one running effect, stored in the active dictionary.
        /// </summary>
        class ActiveEffect
        {
            /// <summary>
            /// Undo action run by End. The record is removed from the dictionary before this runs.
            /// </summary>
            public Action End;
            public float Start;
            /// <summary>
            /// Biome at start. It is null when no MapHandler exists, and then only the time limit
            /// can end the effect.
            /// </summary>
            public Biome.BiomeType? Biome;
            /// <summary>
            /// -1 while the biomes match; otherwise the time a difference was first seen. Returning
            /// to the start biome resets it to -1.
            /// </summary>
            public float ChangedAt = -1f;
        }

        /// <summary>
        /// Wheel entries in registration order. Pick walks this order, which decides where a given
        /// roll lands but not the odds.
        /// </summary>
        readonly List<Outcome> outcomes = new();
        /// <summary>
        /// Running effects by effect key. Begin ends an existing entry before storing a new one, so
        /// each key appears at most once.
        /// </summary>
        readonly Dictionary<string, ActiveEffect> active = new();
        /// <summary>
        /// Spawned machines keyed by campfire instance ID. An entry is destroyed and removed once
        /// its campfire is no longer found.
        /// </summary>
        readonly Dictionary<int, GameObject> machines = new();
        /// <summary>
        /// Campfire IDs already logged, so each campfire is logged once.
        /// </summary>
        readonly HashSet<int> loggedFires = new();
        /// <summary>
        /// Reflected CharacterItems.SpawnItemInHand, cached after the first GiveItem.
        /// </summary>
        static System.Reflection.MethodInfo spawnInHand;
        /// <summary>
        /// Registered pill item. It stays null until RegisterPill succeeds.
        /// </summary>
        public static Item pillPrefab;

        /// <summary>
        /// heldId and hasHeld record the fed item before the outcome runs, because Eat destroys it
        /// before Duplicate reads them.
        /// </summary>
        private ushort heldId;
        private bool hasHeld;

        /// <summary>
        /// True for either kind of flight. FixedUpdate returns at once when it is false.
        /// </summary>
        public static bool AnyFlight => Flying || CarpetFlying;

        /// <summary>
        /// Order matters here: config must be bound before BuildOutcomes reads entries through Add.
        /// The Photon event handler and the scene hook are registered once for the plugin's
        /// lifetime.
        /// </summary>
        void Awake()
        {
            Inst = this;
            BindConfig();
            // PatchAll applies every Harmony patch class in this assembly.
            new Harmony("com.calvador.vendingmachine").PatchAll();
            BuildOutcomes();
            // Receives all Photon events. OnNetEvent filters for the mod's own codes.
            PhotonNetwork.NetworkingClient.EventReceived += OnNetEvent;
            // Every scene change clears wasDead and ends all effects, so no effect carries over
            // into the new scene.
            SceneManager.activeSceneChanged += (from, to) =>
            {
                wasDead = false;
                ResetEverything("scene " + to.name);
            };
            Logger.LogInfo("Vending Machine 1.1.0 loaded!");
            // The blur, echo, drunk and pixel features all work on URP assets, so the active
            // pipeline type is logged.
            RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;
            Logger.LogInfo("Render pipeline: " + (pipeline != null ? pipeline.GetType().FullName : "Built-in"));
        }

        /// <summary>
        /// Binds every configuration entry with a Russian description. BindCamFxConfig runs partway
        /// through, and the pill, curse, mushroom, phone and carpet entries are also bound here.
        /// </summary>
        void BindConfig()
        {
            // At 0, effects end only on a biome change, and EffTime gives afflictions 100000 s.
            MaxEffectTime = Config.Bind("Effects", "TimeLimitSeconds", 0f, "Через сколько секунд эффект 'на биом' снимется, даже если биом не сменился (0 = только при смене биома)");
            SpeedAmount = Config.Bind("Speed", "SpeedBoost", 1f, "Ускорение: 1.0 = примерно x2");
            SlowAmount = Config.Bind("Speed", "SlowAmount", 0.4f, "Замедление: сколько отнимается от скорости (1.0 = полная остановка)");
            JumpHighScale = Config.Bind("Jump", "HighJumpScale", 6f, "Множитель силы прыжка для высокого прыжка");
            JumpLowScale = Config.Bind("Jump", "LowJumpScale", 0.6f, "Множитель силы прыжка для слабого прыжка");
            JumpSkyScale = Config.Bind("Jump", "SkyJumpScale", 25f, "Множитель силы прыжка для прыжка в небо");
            JumpFallCap = Config.Bind("Jump", "FallDamageCap", 0.3f, "Максимальный урон от одного падения при высоком прыжке и прыжке в небо (1.0 = вся шкала)");
            GravityScale = Config.Bind("Gravity", "LowGravityScale", 0.5f, "Во сколько раз гравитация слабее при низкой гравитации (1.0 = обычная)");
            FragileMultiplier = Config.Bind("FragileBones", "DamageMultiplier", 2.8f, "Множитель получаемого урона (Injury)");
            FragileFallBonus = Config.Bind("FragileBones", "FallTimeBonus", 0.8f, "На сколько секунд падение считается длиннее");
            FragileMinVelDmg = Config.Bind("FragileBones", "MinVelocityDamage", 0.3f, "Минимум скоростной части урона от падения");
            KeySpin = Config.Bind("Hotkeys", "SpinKey", Key.F6, "Клавиша рулетки (нужен предмет в руке)");
            KeyPanel = Config.Bind("Hotkeys", "PanelKey", Key.F7, "Клавиша панели со всеми исходами");
            KeyDump = Config.Bind("Hotkeys", "DumpItemsKey", Key.F8, "Клавиша вывода списка предметов в лог");
            BlindStandingAlpha = Config.Bind("Blindness", "StandingDarkness", 1f, "Насколько темно, когда стоишь на месте (1.0 = полностью чёрный экран)");
            BlindMovingAlpha = Config.Bind("Blindness", "MovingDarkness", 1f, "Насколько темно, когда идёшь (0 = всё видно)");
            BlindPingSeconds = Config.Bind("Blindness", "PingSeconds", 1.2f, "Как часто расходится кольцо эхолокации (секунды)");
            MachineEnabled = Config.Bind("Machine", "Enabled", true, "Ставить автоматы рядом с кострами");
            MachineRange = Config.Bind("Machine", "UseRange", 3.5f, "Дистанция (м), с которой можно пользоваться автоматом");
            MachineOffset = Config.Bind("Machine", "OffsetFromCampfire", 3.5f, "Как далеко от костра ставить автомат (м)");
            KeyMachine = Config.Bind("Machine", "UseKey", Key.F, "Клавиша, чтобы бросить предмет в автомат");
            SkipForcedLit = Config.Bind("Machine", "SkipForcedLitCampfires", true, "Не ставить автомат у костров, которые горят с самого начала (стартовых)");
            MachineExclude = Config.Bind("Machine", "ExcludeNames", "", "Имена костров (или их части через запятую), у которых автомат не нужен");
            SpinSeconds = Config.Bind("Machine", "SpinSeconds", 1.8f, "Сколько секунд автомат крутит барабаны перед результатом");
            MachineVolume = Config.Bind("Machine", "Volume", 0.6f, "Громкость звуков автомата (0-1)");
            MachineSign = Config.Bind("Machine", "SignText", "ООО IXBEVO", "Надпись на вывеске автомата (пусто = без надписи)");
            FlySpeed = Config.Bind("Flight", "FlySpeed", 30f, "Скорость полёта (WASD по камере, Пробел вверх, Левый Ctrl вниз)");
            UiFontName = Config.Bind("UI", "FontName", "Impact", "Шрифт надписей и вывески (должен быть в Windows: Impact, Segoe UI Black, Arial Black, Comic Sans MS...)");
            BannerFontSize = Config.Bind("UI", "BannerFontSize", 64, "Размер крупной надписи по центру экрана");
            // The default of 0 means inversion shows no blur until this is raised.
            BlurStrength = Config.Bind("Blur", "Strength", 0f, "Сила размытия при инверсии (0 = выключено, 1 = максимум)");
            SignTextSize = Config.Bind("Machine", "SignTextSize", 0.045f, "Размер букв на вывеске автомата (уменьшайте для длинных названий)");
            BlurMode = Config.Bind("Blur", "Mode", 0, "0 = только эффект постобработки, 1 = только уменьшение разрешения, 2 = оба");
            // At full blur with the default 0.35, a render scale of 1.0 drops to 0.35.
            BlurMinScale = Config.Bind("Blur", "MinRenderScale", 0.35f, "Масштаб рендера при полном размытии (меньше = мутнее, минимум 0.1)");
            EchoStrength = Config.Bind("Blindness", "OutlineStrength", 1f, "Яркость контуров эхолокации (0 = выключены)");
            EchoThreshold = Config.Bind("Blindness", "OutlineThreshold", 0.1f, "Порог контуров: больше = меньше линий, меньше = больше линий");
            EchoFps = Config.Bind("Blindness", "OutlineFps", 12f, "Сколько раз в секунду обновляются контуры (меньше = легче для компьютера)");
            EchoWidth = Config.Bind("Blindness", "OutlineWidth", 320, "Ширина картинки для поиска контуров (меньше = быстрее, но грубее)");
            EchoRange = Config.Bind("Blindness", "OutlineRange", 40f, "Дальность эхолокации в метрах: дальше контуры не рисуются (меньше = быстрее)");
            // Read every frame, so switching methods takes effect while blind.
            EchoMethod = Config.Bind("Blindness", "OutlineMethod", 0, "0 = шейдер из пакета vendingecho (быстро), 1 = старый способ второй камерой (лагает), 2 = без контуров");
            ShaderThreshold = Config.Bind("Blindness", "ShaderEdgeThreshold", 0.03f, "Порог контуров шейдера: больше = меньше линий");
            ShaderGain = Config.Bind("Blindness", "ShaderEdgeGain", 15f, "Яркость и резкость контуров шейдера");
            ShaderThickness = Config.Bind("Blindness", "ShaderEdgeThickness", 1f, "Толщина линий в пикселях");
            UseModel = Config.Bind("Machine", "UseModel", true, "Использовать 3D-модель автомата из пакета vendingecho (иначе - собранный из кубов)");
            ModelScale = Config.Bind("Machine", "ModelScale", 1f, "Масштаб 3D-модели автомата");
            DrunkStrength = Config.Bind("Drunk", "Strength", 1f, "Сила пьяного искажения (0 = выключено)");
            DrunkWave = Config.Bind("Drunk", "Wave", 0.012f, "Сила волн");
            DrunkDouble = Config.Bind("Drunk", "DoubleVision", 0.025f, "Сила двоения в глазах");
            DrunkChroma = Config.Bind("Drunk", "ColorSplit", 0.006f, "Расслоение цветов");
            DevMode = Config.Bind("Developer", "DevMode", false, "Тестовые клавиши: рулетка без автомата, панель исходов, список предметов. У обычных игроков должно быть false");
            DevCombo = Config.Bind("Developer", "RequireCtrlShift", true, "Тестовые клавиши работают только вместе с Ctrl+Shift (например, Ctrl+Shift+F7)");
            // Looked up when the pill is registered. A blank value falls back to pillCandidates
            // and then to any consumable item.
            PillItemName = Config.Bind("Pill", "ItemName", "", "Какой предмет игры выдаётся как таблетка (имя из списка по Ctrl+Shift+F8). Пусто = подобрать автоматически");
            PillDisplayName = Config.Bind("Pill", "DisplayName", "Таблетка", "Как таблетка называется в игре");
            PillScale = Config.Bind("Pill", "Scale", 1f, "Размер модели таблетки");
            CurseMin = Config.Bind("Curse", "MinSeconds", 30f, "Проклятие: минимум секунд до следующего случайного эффекта");
            CurseMax = Config.Bind("Curse", "MaxSeconds", 60f, "Проклятие: максимум секунд до следующего случайного эффекта");
            // Force added once to each of the hip, torso and head rigidbodies in the fart branch
            // of RunMushroom.
            MushroomFart = Config.Bind("Mushroom", "FartForce", 1500f, "Сила подброса от реактивного пука в грибной рулетке");
            PhoneEnabled = Config.Bind("Phone", "Enabled", true, "Телефон с автоматом");
            KeyPhone = Config.Bind("Phone", "Key", Key.UpArrow, "Клавиша, чтобы достать/убрать телефон");
            // The cooldown starts when an item is fed to the phone, not when the spin ends.
            PhoneCooldown = Config.Bind("Phone", "CooldownSeconds", 300f, "Как часто можно крутить автомат в телефоне (секунды)");
            PhoneScale = Config.Bind("Phone", "Scale", 1f, "Размер телефона на экране");
            BindCamFxConfig();
            // Flight time for a full carpet. The remaining time is this value multiplied by the
            // item's UsesHP fraction.
            CarpetSeconds = Config.Bind("Carpet", "FlightSeconds", 30f, "Сколько секунд полёта выдерживает ковёр");
            CarpetSpeed = Config.Bind("Carpet", "Speed", 16f, "Скорость полёта на ковре");
            CarpetBaseItem = Config.Bind("Carpet", "BaseItem", "", "Предмет игры, на основе которого собирается ковёр (имя из Ctrl+Shift+F8). Пусто = выбрать автоматически");
        }

        /// <summary>
        /// The weight is bound under Chances with the outcome key as the setting name, so a
        /// player's edited weight is tied to that key string.
        /// </summary>
        void Add(string key, string name, float weight, Action<Character> run)
        {
            ConfigEntry<float> entry = Config.Bind("Chances", key, weight, "Шанс исхода '" + name + "' (чем больше, тем чаще; 0 = выключен)");
            outcomes.Add(new Outcome { Key = key, Name = name, Weight = entry, Run = run });
        }

        /// <summary>
        /// Maps effect keys to actions that start them. These keys are shared by active,
        /// effectNames, swap payloads, chaos events and the curse.
        /// </summary>
        void BuildStarters()
        {
            starters["weight"] = StartNoWeight;
            starters["speed"] = StartSpeed;
            starters["lowgrav"] = StartLowGrav;
            starters["slow"] = StartSlow;
            starters["jumphigh"] = ch => StartJump(ch, "jumphigh", JumpHighScale.Value);
            starters["jumplow"] = ch => StartJump(ch, "jumplow", JumpLowScale.Value);
            starters["jumpsky"] = ch => StartJump(ch, "jumpsky", JumpSkyScale.Value);
            starters["inverted"] = ch => Begin("inverted", null, () => Inverted = true, () => Inverted = false);
            starters["fragile"] = ch => Begin("fragile", "lowgrav", () => Fragile = true, () => Fragile = false);
            starters["blind"] = ch => Begin("blind", null, () => Blind = true, () => Blind = false);
            starters["nohunger"] = StartNoHunger;
            // Eight camera styles share StartCamFx. The four listed in camStyles replace each
            // other.
            foreach (string style in new[] { "fisheye", "zoom", "tilt", "upside", "oldfilm", "nightvision", "pixels", "acid" })
            {
                // Copies the loop variable, so each lambda captures its own key.
                string key = style;
                starters[key] = ch => StartCamFx(key);
            }
            // The start action only schedules the first hiccup 4 to 8 s ahead. UpdateHiccup does
            // the rest while the key is active, and the end action is empty.
            starters["hiccup"] = ch => Begin("hiccup", null,
                () => nextHiccup = Time.time + UnityEngine.Random.Range(4f, 8f), () => { });
            starters["bucket"] = StartBucket;
            starters["curse"] = StartCurse;
        }

        /// <summary>
        /// Recalc runs on both start and end, so carried weight is recomputed right away with the
        /// flag changed.
        /// </summary>
        void StartNoWeight(Character ch)
        {
            Begin("weight", null,
                () => { NoWeight = true; Recalc(ch); },
                () => { NoWeight = false; Recalc(ch); });
        }

        /// <summary>
        /// Starting speed ends slow, and StartSlow ends speed, so the two never run together.
        /// </summary>
        void StartSpeed(Character ch)
        {
            Begin("speed", "slow",
                () => ApplySpeedBoost(ch),
                () => ch.refs.afflictions.RemoveAffliction(Affliction.AfflictionType.FasterBoi));
        }

        void ApplySpeedBoost(Character ch)
        {
            // The game's speed affliction for the effect's time; SpeedBoost 1.0 is about x2.
            var faster = new Affliction_FasterBoi();
            // With TimeLimitSeconds at 0, the affliction lasts 100000 s and is removed by the
            // effect's end action.
            faster.totalTime = EffTime();
            faster.moveSpeedMod = SpeedAmount.Value;
            ch.refs.afflictions.AddAffliction(faster, false);
        }

        /// <summary>
        /// Low gravity and fragile bones end each other when started.
        /// </summary>
        void StartLowGrav(Character ch)
        {
            Begin("lowgrav", "fragile", () => LowGrav = true, () => LowGrav = false);
        }

        /// <summary>
        /// amount is read once, so the end action adds back exactly what was subtracted even if the
        /// config changed in between. Example: a modifier of 1.0 with amount 0.4 becomes 0.6, then
        /// returns to 1.0.
        /// </summary>
        void StartSlow(Character ch)
        {
            float amount = SlowAmount.Value;
            Begin("slow", "speed",
                () => ch.refs.movement.movementModifier -= amount,
                () => ch.refs.movement.movementModifier += amount);
        }

        /// <summary>
        /// Sets hunger to 0 at start, then adds the game's NoHunger affliction for the effect time.
        /// </summary>
        void StartNoHunger(Character ch)
        {
            Begin("nohunger", null,
                () =>
                {
                    ch.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0f, true);
                    var noHunger = new Affliction_NoHunger();
                    noHunger.totalTime = EffTime();
                    ch.refs.afflictions.AddAffliction(noHunger, false);
                },
                () => ch.refs.afflictions.RemoveAffliction(Affliction.AfflictionType.NoHunger));
        }

        /// <summary>
        /// A style from camStyles ends the other three. Tilt and upside end each other because both
        /// set camera roll. Fisheye and zoom end nothing and stack with any style.
        /// </summary>
        void StartCamFx(string key)
        {
            if (Array.IndexOf(camStyles, key) >= 0)
                foreach (string other in camStyles)
                    if (other != key) End(other);
            if (key == "tilt") End("upside");
            if (key == "upside") End("tilt");
            // camFx is read by UpdateCamFx and by the camera begin-render hook.
            Begin(key, null, () => camFx.Add(key), () => camFx.Remove(key));
        }

        /// <summary>
        /// BucketOn drives the local overlay. SendLook builds the bucket model on the local head
        /// and tells other clients.
        /// </summary>
        void StartBucket(Character ch)
        {
            Begin("bucket", null,
                () => { BucketOn = true; SendLook("bucket", true); },
                () => { BucketOn = false; SendLook("bucket", false); });
        }

        /// <summary>
        /// Curse registers empty actions, which only mark it active, and then fires the first
        /// random effect at once. UpdateCurse fires the rest while the key stays active.
        /// </summary>
        void StartCurse(Character ch)
        {
            Begin("curse", null, () => { }, () => { });
            CurseHit(ch, true);
        }

        /// <summary>
        /// All jumps end first, so their impulse restores run before a new original is captured.
        /// Example: base 10 with high at 60; choosing low restores 10 and then sets 6.
        /// </summary>
        private void StartJump(Character ch, string key, float scale)
        {
            EndJumps();
            // orig is shared by both lambdas. The start action fills it and the end action writes
            // it back.
            float orig = 0f;
            Begin(key, null,
                () => { orig = ch.refs.movement.jumpImpulse; ch.refs.movement.jumpImpulse = orig * scale; },
                () => ch.refs.movement.jumpImpulse = orig);
        }

        /// <summary>
        /// Unknown keys are ignored, so key lists received in a swap cannot throw here.
        /// </summary>
        private void StartEffect(Character ch, string key)
        {
            if (starters.TryGetValue(key, out var start)) start(ch);
        }

        /// <summary>
        /// Wraps an effect key as an outcome that first eats the held item.
        /// </summary>
        private void AddEffect(string outcomeKey, string name, float weight, string effectKey)
        {
            Add(outcomeKey, name, weight, ch =>
            {
                Eat(ch);
                StartEffect(ch, effectKey);
            });
        }

        /// <summary>
        /// Starters are built before any outcome, because AddEffect lambdas and CurseHit look keys
        /// up in them.
        /// </summary>
        void BuildOutcomes()
        {
            BuildStarters();

            Add("Eat", "Автомат съел предмет", 1f, ch => Eat(ch));
            Add("TakeOther", "Автомат забрал ещё один предмет", 1f, ch => { Eat(ch); TakeOther(ch); });
            // Duplicate calls no Eat. It spawns another copy of the held item's prefab into the
            // hand.
            Add("Duplicate", "ДУБЛИКАТ!", 1f, ch =>
            {
                // hasHeld is false when the panel ran this with an empty hand, or when the phone
                // slot had no prefab.
                if (!hasHeld) { Say("Для дубликата нужен предмет в руке"); return; }
                Item prefab;
                if (ItemDatabase.TryGetItem(heldId, out prefab)) GiveItem(ch, prefab);
            });

            AddEffect("NoWeight", "Нет штрафа от веса (на биом)", 1f, "weight");
            AddEffect("Speed", "Ускорение x2 (на биом)", 1f, "speed");
            AddEffect("LowGravity", "Низкая гравитация (на биом)", 1f, "lowgrav");
            AddEffect("Slow", "Замедление (на биом)", 1f, "slow");
            AddEffect("JumpHigh", "Высокий прыжок (на биом)", 1f, "jumphigh");
            AddEffect("JumpLow", "Слабый прыжок (на биом)", 1f, "jumplow");
            AddEffect("JumpSky", "ПРЫЖОК В НЕБО (на биом)", 0.3f, "jumpsky");
            AddEffect("Inverted", "Пьянчуга (на биом)", 1f, "inverted");
            AddEffect("Fragile", "Хрупкие кости (на биом)", 1f, "fragile");
            AddEffect("Blind", "Кто выключил свет? (на биом)", 1f, "blind");
            AddEffect("NoHunger", "Больше не голодаешь (на биом)", 1f, "nohunger");
            AddEffect("Curse", "ПРОКЛЯТИЕ АВТОМАТА (на биом)", 0.3f, "curse");

            // camera effects
            AddEffect("Fisheye", "Рыбий глаз (на биом)", 1f, "fisheye");
            AddEffect("Zoom", "Бинокль в глазах (на биом)", 1f, "zoom");
            AddEffect("Tilt", "Морская болезнь (на биом)", 1f, "tilt");
            AddEffect("Upside", "МИР ВВЕРХ НОГАМИ (на биом)", 0.3f, "upside");
            AddEffect("OldFilm", "Дальтонизм (на биом)", 1f, "oldfilm");
            AddEffect("NightVision", "Ночное видение (на биом)", 1f, "nightvision");
            AddEffect("Pixels", "Пиксели (на биом)", 1f, "pixels");
            AddEffect("Acid", "Кислотный трип (на биом)", 1f, "acid");
            AddEffect("Hiccup", "Икота (на биом)", 1f, "hiccup");
            AddEffect("Bucket", "Ведро на голове (на биом)", 1f, "bucket");

            // Chaos and Swap reach other clients through Photon events. Possess picks another
            // character and uses no event.
            Add("Chaos", "ПЕРЕПОЛОХ! Эффект для всех", 0.5f, ch => { Eat(ch); RunChaos(ch); });
            Add("Possess", "КТО-ТО ДРУГОЙ (20 сек)", 0.6f, ch => { Eat(ch); StartPossess(); });
            Add("Swap", "ОБМЕН ЭФФЕКТАМИ!", 0.3f, ch => { Eat(ch); RequestSwap(); });

            Add("Mushroom", "ГРИБНАЯ РУЛЕТКА", 0.8f, ch => { Eat(ch); RunMushroom(ch); });
            Add("DoubleSpin", "ДВОЙНОЙ СПИН!", 0.4f, ch => { Eat(ch); DoubleSpin(ch); });
            Add("Pill", "ТАБЛЕТКА! Съешь - уберёт случайный эффект", 0.8f, ch => { Eat(ch); GivePill(ch); });
            // Jackpot gives the infinite rescue hook to ItemDatabase.Add with a point half a meter
            // above the character.
            Add("Jackpot", "ДЖЕКПОТ! Бесконечный спасательный захват", 0.2f, ch =>
            {
                Eat(ch);
                Item hook;
                if (ItemDatabase.TryGetItem("RescueHook_Infinite", out hook))
                {
                    ItemDatabase.Add(hook, ch.Center + Vector3.up * 0.5f);
                    Celebrate("ДЖЕКПОТ!", "Бесконечный спасательный захват");
                }
                else Say("Золотой захват не найден");
            });
            // Carpet is unavailable until EnsureCarpetRegistered has produced carpetPrefab.
            Add("Carpet", "КОВЁР-САМОЛЁТ!", 0.3f, ch =>
            {
                Eat(ch);
                if (carpetPrefab == null) { Say("Ковёр ещё не готов"); return; }
                GiveItem(ch, carpetPrefab);
                Celebrate("КОВЁР-САМОЛЁТ!", "ЛКМ - взлететь, ещё раз - приземлиться");
            });
            // Weight 0 keeps Flight out of rolls by default, but the panel can still run it. It
            // toggles flight without eating, and PlayResult plays no sound for it.
            Add("Flight", "ПОЛЁТ (вкл/выкл)", 0f, ch => ToggleFlight(ch));
        }

        /// <summary>
        /// The pool is every enabled outcome except DoubleSpin and Flight, so DoubleSpin cannot
        /// call itself. skipEat makes both runs skip Eat, since this outcome has already eaten the
        /// item. The finally clears the flag even if a run throws.
        /// </summary>
        void DoubleSpin(Character ch)
        {
            var pool = new List<Outcome>();
            foreach (var x in outcomes)
                if (x.Key != "DoubleSpin" && x.Key != "Flight" && x.Weight.Value > 0)
                    pool.Add(x);
            if (pool.Count == 0) return;
            // Both picks draw from the same pool, so one outcome can come up twice.
            Outcome first = PickFrom(pool), second = PickFrom(pool);
            Say("ДВОЙНОЙ СПИН: " + first.Name + " + " + second.Name);
            skipEat = true;
            try
            {
                first.Run(ch);
                second.Run(ch);
            }
            finally { skipEat = false; }
        }

        /// <summary>
        /// Weighted pick: roll a value between 0 and the total, then subtract weights until it
        /// reaches zero or below. Example with weights 1, 0.3 and 1 (total 2.3) and a roll of 1.2:
        /// 1.2-1=0.2, then 0.2-0.3=-0.1, so the second entry wins. The final return covers rounding
        /// that leaves the roll slightly above zero.
        /// </summary>
        static Outcome PickFrom(List<Outcome> pool)
        {
            float total = 0f;
            foreach (var o in pool) total += o.Weight.Value;
            float roll = UnityEngine.Random.value * total;
            foreach (var o in pool)
            {
                roll -= o.Weight.Value;
                if (roll <= 0f) return o;
            }
            return pool[pool.Count - 1];
        }

        /// <summary>
        /// Fires once per interval while the curse is active. CurseHit sets the next time itself.
        /// </summary>
        void UpdateCurse()
        {
            if (!active.ContainsKey("curse") || Time.time < nextCurse) return;
            var ch = Character.localCharacter;
            if (ch == null) return;
            CurseHit(ch, false);
        }

        /// <summary>
        /// The next hit time is set before picking, so each hit schedules the following one 30 to
        /// 60 s later with the defaults. The pick is uniform over every starter key except curse,
        /// including good effects.
        /// </summary>
        void CurseHit(Character ch, bool first)
        {
            nextCurse = Time.time + UnityEngine.Random.Range(CurseMin.Value, CurseMax.Value);
            var bad = new List<string>();
            foreach (var key in starters.Keys)
                if (key != "curse") bad.Add(key);
            string picked = bad[UnityEngine.Random.Range(0, bad.Count)];
            StartEffect(ch, picked);
            if (first)
            {
                Say("ПРОКЛЯТИЕ АВТОМАТА!");
                // Say cleared the subtitle, so assigning it after Say shows the first effect under
                // the title.
                bannerSub = "Первый эффект: " + EffectName(picked);
            }
            else
            {
                Say("ПРОКЛЯТИЕ: " + EffectName(picked));
                // Later hits play the lose sound. loseClip is only a fallback that exists once
                // PlayResult has built it; with neither clip, nothing plays.
                LoadSounds();
                AudioClip clip = sLose != null ? sLose : loseClip;
                Camera cam = Camera.main;
                if (clip != null && cam != null)
                    AudioSource.PlayClipAtPoint(clip, cam.transform.position, MachineVolume.Value);
            }
        }

        /// <summary>
        /// Falls back to the raw key when the key has no entry in effectNames.
        /// </summary>
        static string EffectName(string key)
        {
            return effectNames.TryGetValue(key, out var name) ? name : key;
        }

        // ---- Effect swap with another player ----

        void RequestSwap()
        {
            // Swap handshake: the requester sends its active keys to one random other player and
            // waits 4 s. The partner replies with its own keys, and each side then replaces its
            // effects with the list it received. Without a reply, UpdateSwap reports that the
            // partner lacks the mod.
            Photon.Realtime.Player[] others = PhotonNetwork.PlayerListOthers;
            if (!PhotonNetwork.InRoom || others == null || others.Length == 0)
            {
                Say("Обмениваться не с кем");
                return;
            }
            Photon.Realtime.Player partner = others[UnityEngine.Random.Range(0, others.Length)];
            swapPartner = partner.NickName;
            swapWaitUntil = Time.time + 4f;
            // The key snapshot is taken before anything ends and is sent as a string array.
            var mine = new List<string>(active.Keys).ToArray();
            PhotonNetwork.RaiseEvent(EvSwapRequest, mine,
                new RaiseEventOptions { TargetActors = new[] { partner.ActorNumber } },
                ExitGames.Client.Photon.SendOptions.SendReliable);
            Say("ОБМЕН ЭФФЕКТАМИ с " + swapPartner + "!");
        }

        /// <summary>
        /// Dispatches by event code. Codes other than the five constants are ignored.
        /// </summary>
        void OnNetEvent(ExitGames.Client.Photon.EventData ev)
        {
            if (ev.Code == EvCarpet)
            {
                OnCarpetEvent(ev);
                return;
            }
            if (ev.Code == EvLook)
            {
                OnLookEvent(ev);
                return;
            }
            if (ev.Code == EvChaos)
            {
                OnChaosEvent(ev);
                return;
            }
            if (ev.Code != EvSwapRequest && ev.Code != EvSwapReply) return;
            try
            {
                var ch = Character.localCharacter;
                if (ch == null) return;
                // A missing or wrongly typed payload becomes an empty list, which still ends every
                // local effect.
                string[] theirs = ev.CustomData as string[] ?? new string[0];
                Photon.Realtime.Player from = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(ev.Sender, false) : null;
                string name = from != null ? from.NickName : "другом";

                // The receiver replies with its keys before ending its own effects, so it sends
                // what it had rather than what it gets.
                if (ev.Code == EvSwapRequest)
                {
                    var mine = new List<string>(active.Keys).ToArray();
                    PhotonNetwork.RaiseEvent(EvSwapReply, mine,
                        new RaiseEventOptions { TargetActors = new[] { ev.Sender } },
                        ExitGames.Client.Photon.SendOptions.SendReliable);
                }
                else
                {
                    // A reply that arrives after the 4 s timeout, or without a request, is
                    // dropped.
                    if (swapWaitUntil <= 0f) return;
                    swapWaitUntil = 0f;
                }
                // Ending everything and then starting the partner's keys restarts each effect's
                // timer and records the current biome again.
                EndAll();
                foreach (string key in theirs)
                    StartEffect(ch, key);
                Say("Эффекты обменяны с " + name + " (" + theirs.Length + " шт.)");
            }
            catch (Exception e)
            {
                Logger.LogError("Swap failed: " + e);
            }
        }

        /// <summary>
        /// The reply path sets swapWaitUntil to 0 first, so only unanswered requests reach this
        /// message.
        /// </summary>
        void UpdateSwap()
        {
            if (swapWaitUntil > 0f && Time.time > swapWaitUntil)
            {
                swapWaitUntil = 0f;
                Say("У " + swapPartner + " нет мода, обмен не удался");
            }
        }

        /// <summary>
        /// Reads hotkeys, then runs each per-frame system in a fixed order. Death and effect expiry
        /// come before the effect updates, so an effect that just ended has its flags cleared
        /// before its system runs.
        /// </summary>
        void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // && binds tighter than ||, so this reads as: combo not required, OR (either Ctrl
                // AND either Shift).
                bool devCombo = !DevCombo.Value
                    || (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)
                    && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
                // An open panel can be closed with the panel key alone, without the dev combo.
                if (PanelOpen && keyboard[KeyPanel.Value].wasPressedThisFrame) TogglePanel();
                else if (DevMode.Value && devCombo)
                {
                    if (keyboard[KeySpin.Value].wasPressedThisFrame) Spin();
                    if (keyboard[KeyPanel.Value].wasPressedThisFrame) TogglePanel();
                    if (keyboard[KeyDump.Value].wasPressedThisFrame) DumpItems();
                }
            }
            // Turning DevMode off while the panel is open closes it on the next frame.
            if (!DevMode.Value && PanelOpen) TogglePanel();
            // The phone key is ignored while the panel is open. Escape only closes the phone.
            if (keyboard != null && PhoneEnabled.Value && !PanelOpen)
            {
                if (keyboard[KeyPhone.Value].wasPressedThisFrame) TogglePhone();
                else if (PhoneOpen && keyboard.escapeKey.wasPressedThisFrame) TogglePhone();
            }
            // Closes the phone when there is no local character.
            if (PhoneOpen && Character.localCharacter == null) TogglePhone();
            CheckDeath();
            CheckEffects();
            EnsureCarpetRegistered();
            UpdateCarpet();
            UpdateCurse();
            UpdateSwap();
            ApplyJumpFallCap();
            UpdateBlind();
            UpdateMachines();
            UpdateFireworks();
            UpdateBlurVolume();
            UpdateCamFx();
            UpdateHiccup();
            UpdatePossess();
            UpdateDrunk();
            UpdateEchoShader();
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so an open panel or phone keeps the
        /// cursor free even if it was locked earlier in the frame.
        /// </summary>
        void LateUpdate()
        {
            if (PanelOpen || PhoneOpen)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// Closing the panel locks and hides the cursor again.
        /// </summary>
        void TogglePanel()
        {
            PanelOpen = !PanelOpen;
            if (!PanelOpen)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        /// <summary>
        /// Same walk as PickFrom, but over all outcomes: negative weights count as zero,
        /// zero-weight entries are skipped, and null is returned when nothing can be rolled. last
        /// holds the final positive entry in case rounding leaves the roll slightly above zero.
        /// </summary>
        Outcome Pick()
        {
            float total = 0f;
            foreach (var o in outcomes) total += Mathf.Max(0f, o.Weight.Value);
            if (total <= 0f) return null;
            float roll = UnityEngine.Random.value * total;
            Outcome last = null;
            foreach (var o in outcomes)
            {
                float w = Mathf.Max(0f, o.Weight.Value);
                if (w <= 0f) continue;
                last = o;
                roll -= w;
                if (roll <= 0f) return o;
            }
            return last;
        }

        /// <summary>
        /// Dev hotkey path: needs something in hand, then runs the outcome at once with no machine
        /// animation.
        /// </summary>
        void Spin()
        {
            var ch = Character.localCharacter;
            if (ch == null) return;
            if (ch.data.currentItem == null)
            {
                Say("Возьми предмет в руку");
                return;
            }
            var o = Pick();
            if (o == null)
            {
                Say("Все исходы выключены в конфиге");
                return;
            }
            RunOutcome(o);
        }

        /// <summary>
        /// The held item is recorded before Run, because most outcomes eat it first. view is the
        /// machine that spun and decides where the result sound plays.
        /// </summary>
        void RunOutcome(Outcome o, MachineView view = null)
        {
            var ch = Character.localCharacter;
            if (ch == null) return;
            var item = ch.data.currentItem;
            hasHeld = item != null;
            heldId = hasHeld ? item.itemID : (ushort)0;
            Say(o.Name);
            o.Run(ch);
            PlayResult(o, view);
        }

        /// <summary>
        /// SpawnItemInHand receives the prefab's object name as its only argument. The method
        /// lookup is cached after the first call.
        /// </summary>
        void GiveItem(Character ch, Item prefab)
        {
            // SpawnItemInHand is called via reflection
            if (spawnInHand == null)
                spawnInHand = AccessTools.Method(typeof(CharacterItems), "SpawnItemInHand");
            if (spawnInHand != null)
                spawnInHand.Invoke(ch.refs.items, new object[] { prefab.name });
            else Logger.LogError("SpawnItemInHand not found, item not given");
        }

        void GivePill(Character ch)
        {
            if (pillPrefab == null)
            {
                Say("Таблетка ещё не готова");
                return;
            }
            GiveItem(ch, pillPrefab);
        }

        /// <summary>
        /// Clones an existing consumable into the hidden holder, strips listed effect actions,
        /// reskins it and registers it through PEAKLib. The base is the configured name, then
        /// pillCandidates, then the first database item with Action_Consume.
        /// </summary>
        void RegisterPill(ItemDatabase db, GameObject holder, PEAKLib.Core.ModDefinition mod)
        {
            Item baseItem = null;
            string name = PillItemName.Value.Trim();
            if (name.Length > 0) ItemDatabase.TryGetItem(name, out baseItem);
            if (baseItem == null)
                foreach (var n in pillCandidates)
                    if (ItemDatabase.TryGetItem(n, out baseItem)) break;
            if (baseItem == null)
            {
                // any usable item from game: require Action_Consume
                foreach (var kv in db.itemLookup)
                {
                    var it = kv.Value;
                    if (it != null && it.GetComponent<Action_Consume>() != null)
                    {
                        baseItem = it;
                        break;
                    }
                }
            }
            if (baseItem == null)
            {
                Logger.LogError("Pill: no base item found");
                return;
            }
            Logger.LogInfo("Pill: base item = " + baseItem.name);

            // Parented under the holder, which EnsureCarpetRegistered makes inactive, so the
            // template clone stays inactive.
            var pill = Instantiate(baseItem.gameObject, holder.transform);
            pill.name = "VM_Pill";
            // strip the base item's own effects, eating itself stays
            foreach (var action in pill.GetComponentsInChildren<ItemActionBase>(true))
            {
                // Matching is by exact type name, so any action class not in pillStripActions
                // stays on the clone.
                if (Array.IndexOf(pillStripActions, action.GetType().Name) < 0) continue;
                // DestroyImmediate removes the component before the item is registered later in
                // this call. A failure on one action is logged and the others continue.
                try { UnityEngine.Object.DestroyImmediate(action); }
                catch (Exception e) { Logger.LogWarning("Pill strip: " + e.Message); }
            }
            var item = pill.GetComponent<Item>();
            item.UIData.itemName = PillDisplayName.Value;
            item.UIData.icon = MakePillIcon();
            item.UIData.hasAltIcon = false;

            // pill look: red and white capsule halves
            var look = new GameObject("VM_PillLook");
            look.transform.SetParent(pill.transform, false);
            // Dividing by the pill's world scale makes the capsule halves come out at PillScale in
            // world units. Example: a base at world scale 0.5 gives a local scale of 2 for
            // PillScale 1.
            Vector3 s = pill.transform.lossyScale;
            float k = PillScale.Value;
            look.transform.localScale = new Vector3(
                k / Mathf.Max(0.0001f, Mathf.Abs(s.x)),
                k / Mathf.Max(0.0001f, Mathf.Abs(s.y)),
                k / Mathf.Max(0.0001f, Mathf.Abs(s.z)));
            // Tries Lit first, then Unlit. If both are missing, Part leaves the default material.
            Shader sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Unlit");
            var half = Part(look.transform, PrimitiveType.Capsule,
                new Vector3(-0.03f, 0f, 0f), new Vector3(0.075f, 0.075f, 0.075f),
                new Color(0.9f, 0.12f, 0.15f), sh);
            // Rotated 90 degrees about Z, so each capsule lies along X. The halves sit at x -0.03
            // and 0.03 and overlap in the middle.
            half.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            var other = Part(look.transform, PrimitiveType.Capsule,
                new Vector3(0.03f, 0f, 0f), new Vector3(0.078f, 0.075f, 0.078f),
                new Color(0.96f, 0.96f, 0.96f), sh);
            other.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            // Every added child takes the pill's layer.
            int layer = pill.layer;
            foreach (var t in look.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            // PillView marks the item as a pill for IsPill.
            pill.AddComponent<PillView>();
            new PEAKLib.Items.ItemContent(item).Register(mod);
            pillPrefab = item;
            Logger.LogInfo("Pill registered: " + pill.name);
        }

        // ---- pill icon ----

        static Texture2D MakePillIcon()
        {
            // Draws a diagonal capsule in a 128 px texture. Each pixel is rotated 45 degrees into
            // capsule space, then its distance to a segment of half length ry on the dx axis is
            // compared with the radius rx.
            int s = 128;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            Color red = new Color(0.9f, 0.12f, 0.15f);
            Color white = new Color(0.97f, 0.97f, 0.97f);
            float rx = 22f, ry = 30f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float dx = (x - s / 2f + (y - s / 2f)) * 0.7071f;
                    float dy = (-(x - s / 2f) + (y - s / 2f)) * 0.7071f;
                    // Clamping dx to the segment makes dist the distance to the capsule's core
                    // line. Example: a pixel at dx 40, dy 10 clamps to 30, giving dist
                    // sqrt(100+100), about 14.1, which is inside the radius of 22.
                    float cx = Mathf.Clamp(dx, -ry, ry);
                    float dist = Mathf.Sqrt((dx - cx) * (dx - cx) + dy * dy);
                    // Past rx + 1.5 the pixel is transparent. The 1.5 px band beyond rx fades out
                    // below.
                    if (dist > rx + 1.5f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    // Negative dx is the red half; the rest is white.
                    Color c = dx < 0 ? red : white;
                    // shade dims one side by up to 25%. highlight adds a stripe about 4 px
                    // wide, offset from the axis by 0.45 × rx.
                    float shade = 1f - Mathf.Clamp01((dy + rx * 0.3f) / rx) * 0.25f;
                    float highlight = Mathf.Clamp01(1f - Mathf.Abs(dy + rx * 0.45f) / 4f) * 0.35f;
                    // The outer 1.5 px lerp from 60% color to clear, and the 2.5 px just inside rx
                    // are darkened to 70% as an outline.
                    if (dist > rx) { c = Color.Lerp(c * 0.6f, Color.clear, (dist - rx) / 1.5f); }
                    else if (dist > rx - 2.5f) c = c * 0.7f;
                    c = new Color(
                        Mathf.Min(1f, c.r * shade + highlight),
                        Mathf.Min(1f, c.g * shade + highlight),
                        Mathf.Min(1f, c.b * shade + highlight), c.a);
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply();
            // Keeps the icon from being unloaded by an unused-asset sweep.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        public static bool IsPill(Item item)
        {
            return item != null && item.GetComponent<PillView>() != null;
        }

        /// <summary>
        /// Ends one active effect chosen uniformly at random. With no effects running, it only
        /// shows a message.
        /// </summary>
        public void OnPillEaten(Item item)
        {
            if (active.Count == 0)
            {
                Say("Таблетка не подействовала: эффектов нет");
                return;
            }
            var keys = new List<string>(active.Keys);
            string key = keys[UnityEngine.Random.Range(0, keys.Count)];
            End(key);
            string name;
            if (!effectNames.TryGetValue(key, out name)) name = key;
            Say("Таблетка сняла: " + name);
        }

        /// <summary>
        /// Used as the affliction length for speed and no-hunger. Without a limit, 100000 s
        /// outlasts any effect, and the end action removes the affliction.
        /// </summary>
        float EffTime()
        {
            return MaxEffectTime.Value > 0f ? MaxEffectTime.Value : 100000f;
        }

        // removes the held item for everyone and empties its slot
        void Eat(Character ch)
        {
            // skipEat is set while DoubleSpin and the phone run outcomes, because the item was
            // already taken by then.
            if (skipEat) return;
            try
            {
                var items = ch.refs.items;
                var slot = items.currentSelectedSlot;
                // The slot is read before the destroy. The destroy runs locally, then the same RPC
                // is sent to the other clients.
                items.DestroyHeldItemRpc();
                var view = items.GetComponent<PhotonView>();
                if (view != null) view.RPC("DestroyHeldItemRpc", RpcTarget.Others);
                // IsSome guards against having no selected slot.
                if (slot.IsSome) ch.player.EmptySlot(slot, true);
                Recalc(ch);
            }
            catch (Exception e)
            {
                Logger.LogError("Eat failed: " + e);
            }
        }

        /// <summary>
        /// Chooses uniformly among occupied slots other than the selected one. The list named free
        /// collects those occupied slots.
        /// </summary>
        void TakeOther(Character ch)
        {
            try
            {
                var items = ch.refs.items;
                // -1 when no slot is selected, so every occupied slot qualifies.
                int held = items.currentSelectedSlot.IsSome ? items.currentSelectedSlot.Value : -1;
                var slots = ch.player.itemSlots;
                var free = new List<byte>();
                for (int i = 0; i < slots.Length; i++)
                {
                    if (i == held) continue;
                    if (!slots[i].IsEmpty()) free.Add((byte)i);
                }
                if (free.Count == 0)
                {
                    Say("Больше нечего забирать");
                    return;
                }
                byte pick = free[UnityEngine.Random.Range(0, free.Count)];
                ch.player.EmptySlot(Optionable<byte>.Some(pick), true);
                Recalc(ch);
            }
            catch (Exception e)
            {
                Logger.LogError("TakeOther failed: " + e);
            }
        }

        // carried weight depends on the items, so recalculate it
        void Recalc(Character ch)
        {
            Traverse.Create(ch.refs.afflictions).Method("UpdateWeight").GetValue();
        }

        // limit fall damage while a high or sky jump is active
        void ApplyJumpFallCap()
        {
            if (!active.ContainsKey("jumphigh") && !active.ContainsKey("jumpsky")) return;
            var ch = Character.localCharacter;
            if (ch == null) return;
            // Called every frame while the jump is active, so the cap holds through the whole
            // flight and landing.
            ch.refs.movement.CapFallDamage(JumpFallCap.Value, 1f);
        }

        /// <summary>
        /// Restores the original impulse for every running jump before another scale is applied.
        /// </summary>
        void EndJumps()
        {
            End("jumphigh");
            End("jumplow");
            End("jumpsky");
        }

        /// <summary>
        /// Ends the opposite effect, then any running copy of this key, and only then runs start. A
        /// replaced effect's end action therefore runs before the new start reads shared state, as
        /// StartJump needs for jumpImpulse. The record keeps the start time and current biome for
        /// CheckEffects.
        /// </summary>
        void Begin(string key, string opposite, Action start, Action end)
        {
            if (opposite != null) End(opposite);
            End(key);
            start();
            active[key] = new ActiveEffect
            {
                End = end,
                Start = Time.time,
                Biome = CurrentBiome()
            };
        }

        /// <summary>
        /// The entry is removed before its end action runs, so an end action that calls End or
        /// Begin finds the key already gone.
        /// </summary>
        void End(string key)
        {
            ActiveEffect e;
            if (active.TryGetValue(key, out e))
            {
                active.Remove(key);
                e.End();
            }
        }

        /// <summary>
        /// Iterates over a copy because End changes the dictionary.
        /// </summary>
        void EndAll()
        {
            foreach (string key in new List<string>(active.Keys)) End(key);
        }

        /// <summary>
        /// Called on scene change and on death. Besides the active effects it clears flight,
        /// possession, camera styles and the bucket models of every player. Errors are logged, not
        /// thrown, so the scene-change handler carries on.
        /// </summary>
        void ResetEverything(string why)
        {
            try
            {
                EndAll();
                var ch = Character.localCharacter;
                // Landing goes through SetCarpetFlying, so other clients are told.
                if (CarpetFlying) SetCarpetFlying(ch, false);
                // ToggleFlight caps fall damage on landing. Without a character the flag is
                // cleared directly on the next line.
                if (Flying && ch != null) ToggleFlight(ch);
                Flying = false;
                possessTarget = null;
                BucketOn = false;
                HiccupJump = false;
                camFx.Clear();
                // Destroys every bucket in the static map, including those on other players.
                foreach (var b in new List<KeyValuePair<int, GameObject>>(buckets))
                    if (b.Value != null) UnityEngine.Object.Destroy(b.Value);
                buckets.Clear();
                Logger.LogInfo("All effects reset: " + why);
            }
            catch (Exception e) { Logger.LogError("Reset failed: " + e); }
        }

        /// <summary>
        /// Edge detection: the reset runs once when the local character dies, not on every frame
        /// while dead.
        /// </summary>
        void CheckDeath()
        {
            var ch = Character.localCharacter;
            bool dead = ch != null && ch.data != null && ch.data.dead;
            if (dead && !wasDead)
                ResetEverything("death");
            wasDead = dead;
        }

        /// <summary>
        /// Null when there is no MapHandler instance.
        /// </summary>
        static Biome.BiomeType? CurrentBiome()
        {
            var map = Singleton<MapHandler>.Instance;
            if (map == null) return null;
            return map.GetCurrentBiome();
        }

        /// <summary>
        /// Walks a copy of the keys. A key can vanish mid-loop if an earlier end action ended it,
        /// hence the TryGetValue.
        /// </summary>
        void CheckEffects()
        {
            foreach (var key in new List<string>(active.Keys))
            {
                ActiveEffect e;
                if (!active.TryGetValue(key, out e)) continue;
                // The time limit is checked first. With a limit of 60, an effect started at t=100
                // ends on the first frame after t=160.
                if (MaxEffectTime.Value > 0f && Time.time - e.Start > MaxEffectTime.Value)
                {
                    End(key);
                    continue;
                }
                var now = CurrentBiome();
                // Only a change between two known biomes counts. A null on either side resets the
                // timer.
                if (e.Biome != null && now != null && now.Value != e.Biome.Value)
                {
                    // the new biome must hold for 3 seconds before the effect ends
                    if (e.ChangedAt < 0f) e.ChangedAt = Time.time;
                    else if (Time.time - e.ChangedAt > 3f) End(key);
                }
                else e.ChangedAt = -1f;
            }
        }

        /// <summary>
        /// Logs each database key and item name. These names are what the pill and carpet base-item
        /// settings expect.
        /// </summary>
        private void DumpItems()
        {
            foreach (var kv in SingletonAsset<ItemDatabase>.Instance.itemLookup)
                Logger.LogInfo("ITEM " + kv.Key + ": " + kv.Value.name);
        }

        /// <summary>
        /// Landing calls CapFallDamage(0.1, 20), the same call SetCarpetFlying makes.
        /// </summary>
        void ToggleFlight(Character ch)
        {
            Flying = !Flying;
            if (!Flying) ch.refs.movement.CapFallDamage(0.1f, 20f);
            Say(Flying ? "ПОЛЁТ ВКЛ" : "ПОЛЁТ ВЫКЛ");
        }

        /// <summary>
        /// Returns null when the method is missing or the result is not a Rigidbody.
        /// </summary>
        public static Rigidbody GetRig(Character ch, BodypartType part)
        {
            if (getRigMethod == null)
                getRigMethod = AccessTools.Method(typeof(Character), "GetBodypartRig");
            if (getRigMethod == null) return null;
            return getRigMethod.Invoke(ch, new object[] { part }) as Rigidbody;
        }

        /// <summary>
        /// Flight runs in the physics step and overwrites the hip, torso and head velocity every
        /// tick, so gravity cannot build up speed. Direction follows the camera including pitch, so
        /// W while looking down moves downward.
        /// </summary>
        void FixedUpdate()
        {
            if (!AnyFlight) return;
            var ch = Character.localCharacter;
            var keyboard = Keyboard.current;
            if (ch == null || keyboard == null) return;

            Camera cam = Camera.main;
            Vector3 fwd = cam != null ? cam.transform.forward : Vector3.forward;
            Vector3 right = cam != null ? cam.transform.right : Vector3.right;

            Vector3 dir = Vector3.zero;
            if (keyboard.wKey.isPressed) dir += fwd;
            if (keyboard.sKey.isPressed) dir -= fwd;
            if (keyboard.dKey.isPressed) dir += right;
            if (keyboard.aKey.isPressed) dir -= right;
            if (keyboard.spaceKey.isPressed) dir += Vector3.up;
            if (keyboard.leftCtrlKey.isPressed) dir -= Vector3.up;

            float speed = CarpetFlying ? CarpetSpeed.Value : FlySpeed.Value;
            // Below a squared length of 0.01, for example when opposite keys cancel, the body is
            // held still. Diagonals are normalized, so W+D is no faster than W.
            Vector3 vel = dir.sqrMagnitude > 0.01f ? dir.normalized * speed : Vector3.zero;
            BodypartType[] parts = {
                BodypartType.Hip, BodypartType.Torso, BodypartType.Head
            };
            foreach (var part in parts)
            {
                Rigidbody rig = GetRig(ch, part);
                if (rig != null) rig.linearVelocity = vel;
            }
            // no fall damage while flying
            ch.refs.movement.CapFallDamage(0f, 1f);
        }

        /// <summary>
        /// Falls back to MainCamera.instance's cam field when Camera.main is null.
        /// </summary>
        public static Camera GetCam()
        {
            Camera cam = Camera.main;
            if (cam == null && MainCamera.instance != null)
                cam = Traverse.Create(MainCamera.instance).Field("cam").GetValue<Camera>();
            return cam;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void EnsureBlur()
        {
            // Builds a global blur Volume: Gaussian depth of field from 0 to 0.5 m at max radius
            // 1.5, plus chromatic aberration at 0.6. The weight starts at 0, and UpdateVolumePart
            // sets it afterwards.
            Camera cam = GetCam();
            var go = new GameObject("VendingBlurVolume");
            int layer = 0;
            if (cam != null)
            {
                var data = cam.GetUniversalAdditionalCameraData();
                // -1 sets every bit, so with no camera data the loop picks layer 0.
                int mask = data != null ? data.volumeLayerMask.value : -1;
                // first layer of the camera's volume mask, else the camera's own layer
                layer = cam.gameObject.layer;
                for (int i = 0; i < 32; i++)
                {
                    if ((mask & (1 << i)) != 0)
                    {
                        layer = i;
                        break;
                    }
                }
            }
            go.layer = layer;
            var volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            // Priority 1000. The camera-fx volume uses 1001.
            volume.priority = 1000f;
            volume.weight = 0f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var dof = profile.Add<DepthOfField>(true);
            dof.mode.Override(DepthOfFieldMode.Gaussian);
            dof.gaussianStart.Override(0f);
            dof.gaussianEnd.Override(0.5f);
            dof.gaussianMaxRadius.Override(1.5f);
            dof.highQualitySampling.Override(true);
            var ca = profile.Add<ChromaticAberration>(true);
            ca.intensity.Override(0.6f);
            volume.sharedProfile = profile;
            blurVolume = volume;
        }

        /// <summary>
        /// blurWeight moves at 2 per second, so blur reaches full strength 0.5 s after Inverted
        /// starts. It is updated before the failure check, so UpdateDrunk still gets it after a
        /// blur failure.
        /// </summary>
        void UpdateBlurVolume()
        {
            float target = Inverted ? 1f : 0f;
            blurWeight = Mathf.MoveTowards(blurWeight, target, Time.deltaTime * 2f);
            float strength = blurWeight * Mathf.Clamp01(BlurStrength.Value);
            int mode = BlurMode.Value;
            if (blurFailed) return;
            try
            {
                if (mode != 1) UpdateVolumePart(target, strength);
                if (mode != 0) UpdateScalePart(strength);
            }
            catch (Exception e)
            {
                blurFailed = true;
                Logger.LogError("Blur failed: " + e);
            }
        }

        /// <summary>
        /// The volume is only created while inversion is active. Afterwards it stays, with weight 0
        /// when idle.
        /// </summary>
        void UpdateVolumePart(float target, float strength)
        {
            if (blurVolume == null)
            {
                if (target <= 0f) return;
                EnsureBlur();
                Logger.LogInfo("Blur volume created");
            }
            blurVolume.weight = strength;
            // Post-processing is released only when no camera style is active either.
            if (strength > 0.001f) ForceCameras(true);
            else if (camsForced && camFx.Count == 0) ForceCameras(false);
        }

        /// <summary>
        /// Turns on post-processing for each camera that draws to the screen, saving its original
        /// setting the first time. Turning off restores only the cameras that were saved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ForceCameras(bool on)
        {
            foreach (var cam in Camera.allCameras)
            {
                // skip cameras that render into textures
                if (cam == null || cam.targetTexture != null) continue;
                var data = cam.GetUniversalAdditionalCameraData();
                if (data == null) continue;
                if (on)
                {
                    // Saving only once means repeated per-frame calls keep the true original.
                    if (!savedPost.ContainsKey(cam))
                    {
                        savedPost[cam] = data.renderPostProcessing;
                        savedMask[cam] = data.volumeLayerMask.value;
                        if (!camsLogged)
                            Logger.LogInfo("Camera " + cam.name + " post=" + data.renderPostProcessing
                                + " mask=" + data.volumeLayerMask.value + " layer=" + cam.gameObject.layer);
                    }
                    data.renderPostProcessing = true;
                }
                else if (savedPost.ContainsKey(cam))
                {
                    data.renderPostProcessing = savedPost[cam];
                    savedPost.Remove(cam);
                    savedMask.Remove(cam);
                }
            }
            if (on) camsLogged = true;
            camsForced = on;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateScalePart(float strength)
        {
            // Saves the render scale on first use, lerps toward the floor by strength, rounds to
            // 0.05 steps and writes only when the value differs.
            var asset = UniversalRenderPipeline.asset;
            if (asset == null) return;
            if (strength <= 0.001f)
            {
                if (scaleSaved)
                {
                    asset.renderScale = savedScale;
                    scaleSaved = false;
                }
                return;
            }
            if (!scaleSaved)
            {
                savedScale = asset.renderScale;
                scaleSaved = true;
                Logger.LogInfo("Render scale blur from " + savedScale);
            }
            // Example: saved 1.0, floor 0.35 and strength 0.4 give a lerp of 0.74, which rounds to
            // 0.75.
            float want = Mathf.Lerp(savedScale, Mathf.Min(savedScale, Mathf.Max(0.1f, BlurMinScale.Value)), strength);
            want = Mathf.Round(want * 20f) / 20f;  // step 0.05, no spam
            if (Mathf.Abs(asset.renderScale - want) > 0.001f) asset.renderScale = want;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void AddEchoFeature()
        {
            // Reads the URP asset's renderer list and default index through Traverse and appends a
            // disabled full-screen pass. SetDirty makes the renderer rebuild with the new feature.
            // An out-of-range index falls back to renderer 0.
            var asset = UniversalRenderPipeline.asset;
            if (asset == null) throw new Exception("URP asset not found");
            var list = Traverse.Create(asset).Field("m_RendererDataList").GetValue<ScriptableRendererData[]>();
            int defIndex = Traverse.Create(asset).Field("m_DefaultRendererIndex").GetValue<int>();
            if (list == null || list.Length == 0) throw new Exception("No renderer data in URP asset");
            if (defIndex < 0 || defIndex >= list.Length) defIndex = 0;
            var renderer = list[defIndex];
            var feature = ScriptableObject.CreateInstance<FullScreenPassRendererFeature>();
            feature.name = "VendingEchoOutline";
            feature.passMaterial = echoMat;
            feature.passIndex = 0;
            feature.injectionPoint = FullScreenPassRendererFeature.InjectionPoint.AfterRenderingPostProcessing;
            feature.fetchColorBuffer = true;
            // Asks URP for the depth texture as an input to this pass.
            feature.requirements = ScriptableRenderPassInput.Depth;
            feature.SetActive(false);
            renderer.rendererFeatures.Add(feature);
            Traverse.Create(renderer).Method("SetDirty").GetValue();
            echoFeature = feature;
            Logger.LogInfo("Echo feature added to renderer '" + renderer.name + "' (" + (defIndex + 1) + " of " + list.Length + ")");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        FullScreenPassRendererFeature AddFullscreenFeature(string name, Material mat, ScriptableRenderPassInput req)
        {
            // Same setup as AddEchoFeature, but with a caller-chosen name, material and input, and
            // the feature is returned. Exceptions reach the caller.
            var asset = UniversalRenderPipeline.asset;
            if (asset == null) throw new Exception("URP asset not found");
            var list = Traverse.Create(asset).Field("m_RendererDataList").GetValue<ScriptableRendererData[]>();
            int defIndex = Traverse.Create(asset).Field("m_DefaultRendererIndex").GetValue<int>();
            if (list == null || list.Length == 0) throw new Exception("No renderer data in URP asset");
            if (defIndex < 0 || defIndex >= list.Length) defIndex = 0;
            var renderer = list[defIndex];
            var feature = ScriptableObject.CreateInstance<FullScreenPassRendererFeature>();
            feature.name = name;
            feature.passMaterial = mat;
            feature.passIndex = 0;
            feature.injectionPoint = FullScreenPassRendererFeature.InjectionPoint.AfterRenderingPostProcessing;
            feature.fetchColorBuffer = true;
            feature.requirements = req;
            feature.SetActive(false);
            renderer.rendererFeatures.Add(feature);
            Traverse.Create(renderer).Method("SetDirty").GetValue();
            Logger.LogInfo("Feature " + name + " added to renderer '" + renderer.name + "'");
            return feature;
        }

        /// <summary>
        /// Setup is tried once, when strength first exceeds 0.001. If the shader is missing or
        /// unsupported the feature stays null, and every later frame returns early.
        /// </summary>
        void UpdateDrunk()
        {
            // With the default strength of 1 and blurWeight at 0.5, _Strength is 0.5.
            float s = blurWeight * Mathf.Clamp01(DrunkStrength.Value);
            bool on = s > 0.001f;
            if (on && !drunkTried)
            {
                drunkTried = true;
                try
                {
                    AssetBundle b = GetBundle();
                    Shader sh = null;
                    if (b != null)
                        foreach (var obj in b.LoadAllAssets<Shader>())
                            if (obj.name == "VendingMachine/Drunk") { sh = obj; break; }
                    if (sh == null || !sh.isSupported)
                    {
                        Logger.LogError("Drunk shader missing or not supported");
                        return;
                    }
                    drunkMat = new Material(sh);
                    drunkFeature = AddFullscreenFeature("VendingDrunk", drunkMat, ScriptableRenderPassInput.None);
                }
                catch (Exception e)
                {
                    Logger.LogError("Drunk init failed: " + e);
                }
            }
            if (drunkFeature == null || drunkMat == null) return;
            if (on != drunkActive)
            {
                drunkFeature.SetActive(on);
                drunkActive = on;
            }
            if (!on) return;
            drunkMat.SetFloat("_Strength", s);
            drunkMat.SetFloat("_Wave", DrunkWave.Value);
            drunkMat.SetFloat("_Double", DrunkDouble.Value);
            drunkMat.SetFloat("_Chroma", DrunkChroma.Value);
        }

        /// <summary>
        /// Cached. A missing bundle or prefab is tried once, then null is returned and SpawnMachine
        /// builds the cube machine.
        /// </summary>
        GameObject GetMachinePrefab()
        {
            if (machinePrefab != null) return machinePrefab;
            if (prefabTried) return null;
            prefabTried = true;
            AssetBundle b = GetBundle();
            if (b == null) return null;
            machinePrefab = b.LoadAsset<GameObject>("SlotMachine");
            if (machinePrefab == null)
                Logger.LogWarning("SlotMachine prefab not found in bundle, using cube machine");
            return machinePrefab;
        }

        /// <summary>
        /// Loads the shader from the bundle by name, creates the material and appends the feature.
        /// Any failure is logged and leaves echoShaderOk false from then on.
        /// </summary>
        bool InitEchoShader()
        {
            if (echoShaderTried) return echoShaderOk;
            echoShaderTried = true;
            try
            {
                AssetBundle b = GetBundle();
                if (b == null) return false;
                Shader sh = null;
                foreach (var obj in b.LoadAllAssets<Shader>())
                {
                    if (obj.name == "VendingMachine/EchoOutline") { sh = obj; break; }
                }
                if (sh == null || !sh.isSupported)
                {
                    Logger.LogError("Echo shader missing or not supported");
                    return false;
                }
                echoMat = new Material(sh);
                AddEchoFeature();
                echoShaderOk = echoFeature != null;
            }
            catch (Exception e)
            {
                Logger.LogError("Echo shader init failed: " + e);
                echoShaderOk = false;
            }
            return echoShaderOk;
        }

        /// <summary>
        /// Loads vendingecho from the plugin's own folder once. Echo, drunk vision, the machine
        /// model and the sounds all share it.
        /// </summary>
        AssetBundle GetBundle()
        {
            if (echoBundle != null) return echoBundle;
            if (bundleTried) return null;
            bundleTried = true;
            string path = Path.Combine(Path.GetDirectoryName(Info.Location), "vendingecho");
            if (!File.Exists(path))
            {
                Logger.LogError("Bundle not found: " + path);
                return null;
            }
            echoBundle = AssetBundle.LoadFromFile(path);
            if (echoBundle == null) Logger.LogError("Bundle failed to load");
            else Logger.LogInfo("Bundle loaded: " + string.Join(", ", echoBundle.GetAllAssetNames()));
            return echoBundle;
        }

        /// <summary>
        /// Turns the feature on or off with blindness and feeds the shader its ring, range and
        /// darkness each frame.
        /// </summary>
        void UpdateEchoShader()
        {
            bool want = Blind && EchoMethod.Value == 0;
            if (want && !echoShaderTried) InitEchoShader();
            if (echoFeature == null || echoMat == null) return;
            bool on = want && echoShaderOk;
            if (on != echoFeatureActive)
            {
                echoFeature.SetActive(on);
                echoFeatureActive = on;
            }
            if (!on) return;
            Character ch = Character.localCharacter;
            float range = Mathf.Max(10f, EchoRange.Value);
            float period = Mathf.Max(0.3f, BlindPingSeconds.Value);
            // phase runs from 0 to 1 over each ping, and the radius goes up to 1.25 times the
            // range. Example: range 40 and period 1.2 at 0.6 s into a ping give phase 0.5 and a
            // radius of 25 m.
            float phase = (Time.time % period) / period;
            echoMat.SetVector("_Origin", ch != null ? (Vector4)ch.Center : Vector4.zero);
            echoMat.SetFloat("_WaveRadius", phase * range * 1.25f);
            // Width is 5% of the range but at least 1.5 m, so 40 m gives 2 m.
            echoMat.SetFloat("_WaveWidth", Mathf.Max(1.5f, range * 0.05f));
            echoMat.SetFloat("_Trail", range * 0.45f);
            echoMat.SetFloat("_Range", range);
            echoMat.SetFloat("_Strength", Mathf.Clamp01(blindVis * EchoStrength.Value));
            // The same standing-to-moving darkness lerp that the GUI overlay uses.
            echoMat.SetFloat("_Darkness", Mathf.Lerp(BlindStandingAlpha.Value, BlindMovingAlpha.Value, blindVis));
            echoMat.SetFloat("_Threshold", ShaderThreshold.Value);
            echoMat.SetFloat("_Gain", ShaderGain.Value);
            echoMat.SetFloat("_Thickness", ShaderThickness.Value);
        }

        /// <summary>
        /// Also creates the EchoRig for outline method 1. The rig is destroyed only after blindness
        /// has ended and the fade has nearly reached zero.
        /// </summary>
        void UpdateBlind()
        {
            // visibility: 0 while standing still, 1 while moving
            float target = 0f;
            if (Blind)
            {
                Character ch = Character.localCharacter;
                // Visibility rises with movement input, not with actual motion.
                if (ch != null && ch.input.movementInput.sqrMagnitude > 0.01f) target = 1f;
            }
            float speed = target > blindVis ? 3.0f : 1.5f;
            blindVis = Mathf.MoveTowards(blindVis, target, speed * Time.deltaTime);

            if (Blind && echo == null && EchoStrength.Value > 0f && EchoMethod.Value == 1)
            {
                var rigGo = new GameObject("EchoRig");
                echo = rigGo.AddComponent<EchoRig>();
                echo.width = EchoWidth.Value;
                echo.fps = EchoFps.Value;
                echo.threshold = EchoThreshold.Value;
                echo.farRange = EchoRange.Value;
                echo.pingSeconds = Mathf.Max(0.2f, BlindPingSeconds.Value);
            }
            else if (!Blind && echo != null && blindVis <= 0.01f)
            {
                UnityEngine.Object.Destroy(echo.gameObject);
                echo = null;
            }
        }

        /// <summary>
        /// Alpha peaks at normalized radius 0.9 and falls to zero 0.06 on either side, making a
        /// thin ring. Pixels beyond radius 0.96 are transparent.
        /// </summary>
        static Texture2D MakeRing(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            float center = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / center;
                    float ring = Mathf.Clamp01(1f - Mathf.Abs(dist - 0.9f) / 0.06f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, ring));
                }
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Rescans campfires once a second, spawning a machine for each new one that passes the
        /// skip rules and destroying machines whose campfire is gone. The use key then spins the
        /// nearest machine in range if an item is held.
        /// </summary>
        void UpdateMachines()
        {
            if (!MachineEnabled.Value)
            {
                ClearMachines();
                return;
            }
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 1f;
                var alive = new HashSet<int>();
                foreach (var fire in UnityEngine.Object.FindObjectsOfType<Campfire>())
                {
                    int id = fire.GetInstanceID();
                    alive.Add(id);
                    // Skipped campfires get no entry, so every scan checks them again, and a later
                    // change to the exclude list can add them.
                    if (machines.ContainsKey(id)) continue;
                    bool skip = (SkipForcedLit.Value && fire.forceLit) || IsExcluded(fire.name);
                    if (loggedFires.Add(id))
                        Logger.LogInfo("CAMPFIRE name=" + fire.name + " pos=" + fire.transform.position
                            + " forceLit=" + fire.forceLit + " advanceTo=" + fire.advanceToSegment + " skipped=" + skip);
                    if (skip) continue;
                    machines[id] = SpawnMachine(fire);
                }
                foreach (int id in new List<int>(machines.Keys))
                {
                    if (alive.Contains(id)) continue;
                    if (machines[id] != null) UnityEngine.Object.Destroy(machines[id]);
                    machines.Remove(id);
                }
            }

            var keyboard = Keyboard.current;
            Character me = Character.localCharacter;
            if (keyboard == null || me == null || PanelOpen) return;
            if (!keyboard[KeyMachine.Value].wasPressedThisFrame || Time.time < nextMachineUse) return;
            GameObject machine = NearestMachine(me);
            if (machine == null) return;
            if (me.data.currentItem == null)
            {
                Say("Возьми предмет в руку");
                // A 0.5 s lockout after the empty-hand message.
                nextMachineUse = Time.time + 0.5f;
                return;
            }
            // Locks use for the spin plus 0.6 s, so a second press cannot start an overlapping
            // spin.
            nextMachineUse = Time.time + SpinSeconds.Value + 0.6f;
            StartCoroutine(SpinRoutine(machine));
        }

        /// <summary>
        /// Case-insensitive substring match against each trimmed entry. An empty setting excludes
        /// nothing.
        /// </summary>
        bool IsExcluded(string campfireName)
        {
            foreach (string part in MachineExclude.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim();
                if (p.Length > 0 && campfireName.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        void ClearMachines()
        {
            foreach (var g in machines.Values)
                if (g != null) UnityEngine.Object.Destroy(g);
            machines.Clear();
        }

        /// <summary>
        /// The best distance starts at the use range, so only machines in range can win. Because of
        /// &lt;=, ties go to the later machine.
        /// </summary>
        GameObject NearestMachine(Character ch)
        {
            GameObject best = null;
            float bestDist = MachineRange.Value;
            foreach (var g in machines.Values)
            {
                if (g == null) continue;
                float d = Vector3.Distance(g.transform.position, ch.Center);
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = g;
                }
            }
            return best;
        }

        void LoadSounds()
        {
            if (soundsTried) return;
            soundsTried = true;
            AssetBundle b = GetBundle();
            if (b == null) return;
            sLever = b.LoadAsset<AudioClip>("lever");
            sTick = b.LoadAsset<AudioClip>("reel_tick");
            sStop = b.LoadAsset<AudioClip>("reel_stop");
            sWin = b.LoadAsset<AudioClip>("win");
            sLose = b.LoadAsset<AudioClip>("lose");
            sJackpot = b.LoadAsset<AudioClip>("jackpot");
            Logger.LogInfo("Sounds: lever=" + (sLever != null) + " tick=" + (sTick != null)
                + " stop=" + (sStop != null) + " win=" + (sWin != null) + " lose=" + (sLose != null)
                + " jackpot=" + (sJackpot != null));
        }

        /// <summary>
        /// Chooses the jackpot sound, the lose sound for keys in badKeys, or the win sound, each
        /// falling back to a synthesized tone. Flight plays nothing. A machine view plays the clip
        /// itself; otherwise it plays at the main camera.
        /// </summary>
        void PlayResult(Outcome o, MachineView view)
        {
            LoadSounds();
            EnsureClips();
            if (o.Key == "Flight") return;
            AudioClip result;
            if (o.Key == "Jackpot") result = sJackpot != null ? sJackpot : (fanfareClip ?? (fanfareClip = Tone("fanfare",
                new[] { 523f, 659f, 784f, 1047f, 784f, 1047f, 1319f }, 0.12f)));
            else if (badKeys.Contains(o.Key))
                result = sLose != null ? sLose : (loseClip ?? (loseClip = Tone("lose", new[] { 400f, 330f, 260f, 200f }, 0.2f)));
            else result = sWin != null ? sWin : dingClip;
            if (view != null) view.Ding(result);
            else if (result != null)
            {
                Camera cam = Camera.main;
                AudioSource.PlayClipAtPoint(result, cam != null ? cam.transform.position : Vector3.zero, MachineVolume.Value);
            }
        }

        /// <summary>
        /// The item check and the pick happen after the delay, so an item dropped during the spin
        /// cancels it, and a swapped item is the one recorded.
        /// </summary>
        IEnumerator SpinRoutine(GameObject machine)
        {
            MachineView view = machine != null ? machine.GetComponent<MachineView>() : null;
            if (view != null) view.Spin(SpinSeconds.Value);
            yield return new WaitForSeconds(SpinSeconds.Value);

            var ch = Character.localCharacter;
            if (ch == null) yield break;
            if (ch.data.currentItem == null)
            {
                Say("Предмет пропал, ничего не вышло");
                yield break;
            }
            var o = Pick();
            if (o == null)
            {
                Say("Все исходы выключены в конфиге");
                yield break;
            }
            RunOutcome(o, view);
        }

        static Shader FindFirst(params string[] names)
        {
            foreach (var n in names)
            {
                var s = Shader.Find(n);
                if (s != null) return s;
            }
            return null;
        }

        void FindShaders()
        {
            if (shadersReady) return;
            shadersReady = true;
            // Tries URP Unlit, then built-in fallbacks. Glass uses Sprites/Default when present,
            // else the unlit shader.
            unlitShader = FindFirst("Universal Render Pipeline/Unlit", "Unlit/Color", "Sprites/Default");
            glassShader = FindFirst("Sprites/Default") ?? unlitShader;
            Logger.LogInfo("Machine shaders: unlit=" + (unlitShader != null ? unlitShader.name : "none")
                + " glass=" + (glassShader != null ? glassShader.name : "none"));
        }

        /// <summary>
        /// Builds a mono 44.1 kHz clip that plays each frequency in turn for noteSeconds, fading
        /// linearly within each note at half amplitude. Example: three notes of 0.14 s give 6174
        /// samples each, 18522 in total.
        /// </summary>
        static AudioClip Tone(string name, float[] freqs, float noteSeconds)
        {
            int rate = 44100;
            int per = (int)(rate * noteSeconds);
            float[] data = new float[per * freqs.Length];
            for (int n = 0; n < freqs.Length; n++)
            {
                for (int i = 0; i < per; i++)
                {
                    // t restarts at 0 for each note, so every note begins at phase zero.
                    float t = (float)i / rate;
                    float env = 1f - (float)i / per;
                    data[n * per + i] = Mathf.Sin(2f * Mathf.PI * freqs[n] * t) * env * 0.5f;
                }
            }
            AudioClip clip = AudioClip.Create(name, data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static void EnsureClips()
        {
            if (tickClip != null) return;
            tickClip = Tone("tick", new[] { 900f }, 0.05f);
            dingClip = Tone("ding", new[] { 660f, 880f, 1320f }, 0.14f);
        }

        /// <summary>
        /// Creates a primitive, removes its collider, parents it with a local position and scale,
        /// and gives it a new material of the shader and color. With no shader, the default
        /// material stays.
        /// </summary>
        static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale,
                               Color color, Shader sh)
        {
            var go = GameObject.CreatePrimitive(type);
            var col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            if (r != null && sh != null)
            {
                var m = new Material(sh);
                m.color = color;
                r.material = m;
            }
            return go;
        }

        /// <summary>
        /// Depth-first search by exact name, including the start transform. Returns the first
        /// match.
        /// </summary>
        static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t)
            {
                Transform r = FindDeep(c, name);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Places the bundle prefab beside the fire and wires MachineView to parts found by name:
        /// up to 16 BulbN and 8 ReelN (each list stops at the first missing index), plus Beacon,
        /// SignAnchor, Body and LeverPivot.
        /// </summary>
        GameObject SpawnModelMachine(Campfire fire, GameObject prefab)
        {
            EnsureClips();

            Vector3 side = fire.transform.right;
            side.y = 0f;
            side.Normalize();
            Vector3 pos = fire.transform.position + side * MachineOffset.Value;
            float groundY = fire.transform.position.y;
            // Casts down from 1.5 m above the spot for up to 6 m, ignoring triggers. With no hit,
            // the machine stands at the fire's height.
            if (Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 6f,
                                ~0, QueryTriggerInteraction.Ignore))
                groundY = hit.point.y;

            var machine = UnityEngine.Object.Instantiate(prefab);
            machine.name = "VendingMachine";
            machine.transform.position = new Vector3(pos.x, groundY, pos.z);
            machine.transform.localScale = Vector3.one * Mathf.Max(0.1f, ModelScale.Value);
            Vector3 toFire = fire.transform.position - machine.transform.position;
            toFire.y = 0f;
            // Faces the fire horizontally. Skipped when the offset is near zero, because
            // LookRotation needs a nonzero direction.
            if (toFire.sqrMagnitude > 0.01f)
                machine.transform.rotation = Quaternion.LookRotation(toFire);

            // swap bundle shaders for the game's shaders of the same name
            foreach (var r in machine.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.materials)
                {
                    // Shader.Find by the same name returns a loaded shader of that name. Materials
                    // whose name finds nothing keep the bundled shader.
                    var s = Shader.Find(m.shader.name);
                    if (s != null && s != m.shader) m.shader = s;
                }

            var bulbs = new List<Material>();
            for (int b = 0; b < 16; b++)
            {
                var t = FindDeep(machine.transform, "Bulb" + b);
                if (t == null) break;
                var rend = t.GetComponent<Renderer>();
                // Renderer.material gives each renderer its own instance, so lighting one
                // machine's bulbs leaves other machines alone.
                if (rend != null) bulbs.Add(rend.material);
            }
            var reels = new List<Transform>();
            for (int r = 0; r < 8; r++)
            {
                var t = FindDeep(machine.transform, "Reel" + r);
                if (t == null) break;
                reels.Add(t);
            }
            Material beaconMat = null;
            Light beaconLight = null;
            var beacon = FindDeep(machine.transform, "Beacon");
            if (beacon != null)
            {
                var r = beacon.GetComponent<Renderer>();
                if (r != null) beaconMat = r.material;
                beaconLight = beacon.gameObject.AddComponent<Light>();
                beaconLight.type = LightType.Point;
                beaconLight.range = 8f;
                beaconLight.intensity = 2f;
                beaconLight.color = new Color(1f, 0.55f, 0.15f);
            }
            Transform signAnchor = FindDeep(machine.transform, "SignAnchor");
            if (signAnchor != null && !string.IsNullOrEmpty(MachineSign.Value))
            {
                Font font = GetFont();
                var go = new GameObject("SignText");
                go.transform.SetParent(signAnchor, false);
                // Turned 180 degrees about Y relative to the anchor.
                go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                var tm = go.AddComponent<TextMesh>();
                tm.text = MachineSign.Value;
                tm.font = font;
                tm.fontSize = 64;
                // 70% of the sign size used on the cube machine.
                tm.characterSize = SignTextSize.Value * 0.7f;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.color = new Color(0.35f, 0.02f, 0.05f);
                var mr = go.GetComponent<MeshRenderer>();
                // The TextMesh renderer is given the font's material, which carries the dynamic
                // font's glyph texture.
                if (mr != null && font != null) mr.material = font.material;
            }

            var src = machine.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // Fully 3D sound with a 3 m minimum and a 45 m maximum distance.
            src.spatialBlend = 1f;
            src.minDistance = 3f;
            src.maxDistance = 45f;
            var view = machine.AddComponent<MachineView>();
            view.bulbMats = bulbs.ToArray();
            view.reels = reels.ToArray();
            view.shaker = FindDeep(machine.transform, "Body");
            view.lever = FindDeep(machine.transform, "LeverPivot");
            view.emissive = true;
            view.beaconMat = beaconMat;
            view.beaconLight = beaconLight;
            view.src = src;
            LoadSounds();
            view.tick = sTick != null ? sTick : tickClip;
            view.leverClip = sLever;
            view.stopClip = sStop;
            view.ding = dingClip;
            view.volume = MachineVolume.Value;
            return machine;
        }

        /// <summary>
        /// Uses the model when enabled and loadable. Otherwise builds a machine from primitives
        /// with the same placement and MachineView wiring, but without lever or stop clips.
        /// </summary>
        GameObject SpawnMachine(Campfire fire)
        {
            if (UseModel.Value)
            {
                GameObject prefab = GetMachinePrefab();
                if (prefab != null) return SpawnModelMachine(fire, prefab);
            }
            FindShaders();
            EnsureClips();
            Shader sh = unlitShader;

            Vector3 side = fire.transform.right;
            side.y = 0f;
            side.Normalize();
            Vector3 pos = fire.transform.position + side * MachineOffset.Value;
            float groundY = fire.transform.position.y;
            if (Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 6f,
                                ~0, QueryTriggerInteraction.Ignore))
                groundY = hit.point.y;

            var root = new GameObject("VendingMachine");
            root.transform.position = new Vector3(pos.x, groundY, pos.z);
            Vector3 toFire = fire.transform.position - root.transform.position;
            toFire.y = 0f;
            if (toFire.sqrMagnitude > 0.01f)
                root.transform.rotation = Quaternion.LookRotation(toFire);

            // one collider for the whole machine
            var box = root.AddComponent<BoxCollider>();
            // One box from 0 to 2.4 m high covers the body, since Part removes every primitive's
            // own collider.
            box.center = new Vector3(0f, 1.2f, 0f);
            box.size = new Vector3(1.5f, 2.4f, 1.1f);

            // everything under Shaker shakes during a spin
            var shaker = new GameObject("Shaker").transform;
            // The base and beacon are parented to root, not shaker, so they stay still while the
            // rest shakes.
            shaker.SetParent(root.transform, false);

            // base
            Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.06f, 0f), new Vector3(1.5f, 0.12f, 1.1f), new Color(0.2f, 0.2f, 0.22f), sh);
            // red body
            Part(shaker, PrimitiveType.Cube, new Vector3(0f, 1.2f, 0f), new Vector3(1.4f, 2.2f, 1f), new Color(0.6f, 0.07f, 0.14f), sh);
            // golden canopy
            Part(shaker, PrimitiveType.Cube, new Vector3(0f, 2.45f, 0f), new Vector3(1.56f, 0.4f, 1.14f), new Color(1f, 0.78f, 0.1f), sh);
            // side panels
            Part(shaker, PrimitiveType.Cube, new Vector3(-0.72f, 1.15f, 0f), new Vector3(0.06f, 2.1f, 1.02f), new Color(0.3f, 0.03f, 0.08f), sh);
            Part(shaker, PrimitiveType.Cube, new Vector3(0.72f, 1.15f, 0f), new Vector3(0.06f, 2.1f, 1.02f), new Color(0.3f, 0.03f, 0.08f), sh);
            // display frame with black background
            Part(shaker, PrimitiveType.Cube, new Vector3(0f, 1.55f, 0.51f), new Vector3(1.05f, 0.6f, 0.03f), new Color(0.05f, 0.05f, 0.08f), sh);

            // reels
            var reels = new Transform[3];
            Color[] symbols = { new Color(1f, 0.25f, 0.25f), new Color(0.3f, 1f, 0.4f), new Color(0.3f, 0.6f, 1f) };
            for (int i = 0; i < 3; i++)
            {
                var reel = new GameObject("Reel" + i).transform;
                reel.SetParent(shaker, false);
                // Reels at x -0.32, 0 and 0.32, just in front of the display frame.
                reel.localPosition = new Vector3(-0.32f + 0.32f * i, 1.55f, 0.58f);
                Part(reel, PrimitiveType.Cube, Vector3.zero, new Vector3(0.26f, 0.26f, 0.26f), new Color(0.95f, 0.95f, 0.9f), sh);
                Part(reel, PrimitiveType.Cube, new Vector3(0f, 0f, 0.15f), new Vector3(0.12f, 0.12f, 0.12f), symbols[i], sh);
                reels[i] = reel;
            }
            // "glass" front frame
            Part(shaker, PrimitiveType.Cube, new Vector3(0f, 1.55f, 0.66f), new Vector3(1f, 0.55f, 0.02f),
                new Color(0.6f, 0.85f, 1f, 0.3f), glassShader);

            // lever and hole for coins
            Part(shaker, PrimitiveType.Cube, new Vector3(0.4f, 0.95f, 0.51f), new Vector3(0.3f, 0.5f, 0.04f), new Color(0.15f, 0.15f, 0.18f), sh);
            Part(shaker, PrimitiveType.Cube, new Vector3(0.4f, 0.95f, 0.535f), new Vector3(0.04f, 0.3f, 0.01f), new Color(1f, 0.85f, 0.2f), sh);
            Part(shaker, PrimitiveType.Cube, new Vector3(0f, 0.35f, 0.51f), new Vector3(1f, 0.4f, 0.04f), new Color(0.05f, 0.05f, 0.07f), sh);
            Part(shaker, PrimitiveType.Cube, new Vector3(0f, 0.35f, 0.535f), new Vector3(0.9f, 0.3f, 0.01f), new Color(0.2f, 0.2f, 0.25f), sh);

            // lamp bulbs: their materials are kept so the view can light them
            Material[] bulbMats = new Material[3];
            for (int i = 0; i < 3; i++)
            {
                GameObject bulb = Part(shaker, PrimitiveType.Sphere, new Vector3(-0.5f + 0.25f * i, 0.95f, 0.55f), new Vector3(0.16f, 0.16f, 0.16f), Color.white, sh);
                var r = bulb.GetComponent<Renderer>();
                bulbMats[i] = r != null ? r.material : null;
            }
            // beacon on top with a point light
            GameObject beacon = Part(root.transform, PrimitiveType.Sphere, new Vector3(0f, 2.85f, 0f), new Vector3(0.3f, 0.3f, 0.3f), new Color(1f, 0.5f, 0.1f), sh);
            var beaconRend = beacon.GetComponent<Renderer>();
            Light beaconLight = beacon.AddComponent<Light>();
            beaconLight.type = LightType.Point;
            beaconLight.range = 8f;
            beaconLight.intensity = 2f;
            beaconLight.color = new Color(1f, 0.55f, 0.15f);

            // sign on the canopy
            if (!string.IsNullOrEmpty(MachineSign.Value))
            {
                Font font = GetFont();
                var sign = new GameObject("Sign");
                sign.transform.SetParent(shaker, false);
                sign.transform.localPosition = new Vector3(0f, 2.45f, 0.6f);
                // Under shaker at canopy height, 0.6 m forward, turned to face outward.
                sign.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                var tm = sign.AddComponent<TextMesh>();
                tm.text = MachineSign.Value;
                tm.font = font;
                tm.fontSize = 64;
                tm.characterSize = SignTextSize.Value;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.color = new Color(0.25f, 0.02f, 0.05f);
                var r = sign.GetComponent<MeshRenderer>();
                if (r != null && font != null) r.material = font.material;
            }

            var src = root.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.minDistance = 3f;
            src.maxDistance = 45f;
            var view = root.AddComponent<MachineView>();
            view.bulbMats = bulbMats;
            view.reels = reels;
            view.shaker = shaker;
            view.beaconMat = beaconRend != null ? beaconRend.material : null;
            view.beaconLight = beaconLight;
            view.src = src;
            view.tick = tickClip;
            view.ding = dingClip;
            view.volume = MachineVolume.Value;
            return root;
        }

        /// <summary>
        /// Asks the OS for the configured font with fallbacks and caches it once created.
        /// </summary>
        Font GetFont()
        {
            if (uiFont == null)
                uiFont = Font.CreateDynamicFontFromOSFont(new[] { UiFontName.Value, "Segoe UI Black", "Arial Black", "Impact", "Arial" }, 64);
            return uiFont;
        }

        /// <summary>
        /// Replaces any current banner for 3.5 s with gold text and no subtitle, and logs it.
        /// Callers that want a subtitle set bannerSub after calling.
        /// </summary>
        void Say(string s)
        {
            bannerText = s;
            bannerSub = "";
            bannerColor = new Color(1f, 0.85f, 0.25f);
            bannerRainbow = false;
            bannerStart = Time.time;
            bannerEnd = Time.time + 3.5f;
            Logger.LogInfo(s);
        }

        /// <summary>
        /// Rainbow banner for 6 s and ten firework bursts 0.3 s apart, starting 0.1 s out with up
        /// to 0.1 s jitter. The fanfare plays at 1.2 times the machine volume, capped at 1.
        /// </summary>
        void Celebrate(string title, string sub)
        {
            bannerText = title;
            bannerSub = sub;
            bannerRainbow = true;
            bannerStart = Time.time;
            bannerEnd = Time.time + 6f;
            for (int i = 0; i < 10; i++)
                burstTimes.Add(Time.time + 0.1f + i * 0.3f + UnityEngine.Random.value * 0.1f);
            if (fanfareClip == null)
                fanfareClip = Tone("fanfare", new[] { 523f, 659f, 784f, 1047f, 784f, 1047f, 1319f }, 0.12f);
            Camera cam = Camera.main;
            Vector3 at = cam != null ? cam.transform.position : Vector3.zero;
            AudioSource.PlayClipAtPoint(fanfareClip, at, Mathf.Clamp01(MachineVolume.Value * 1.2f));
        }

        /// <summary>
        /// Screen-space particle in GUI pixels, with y growing downward.
        /// </summary>
        class Spark
        {
            public Vector2 pos;
            public Vector2 vel;
            public float life;
            public float maxLife;
            public float size;
            public Color color;
        }

        readonly List<Spark> sparks = new();
        readonly List<float> burstTimes = new();

        /// <summary>
        /// 70 sparks from a random point in the upper half of the screen. Speed and size scale with
        /// screen height against 1080 px, and hues stay within 0.08 of one band hue.
        /// </summary>
        void SpawnBurst()
        {
            float ui = Screen.height / 1080f;
            Vector2 origin = new Vector2(Screen.width * Mathf.Lerp(0.12f, 0.88f, UnityEngine.Random.value),
                                         Screen.height * Mathf.Lerp(0.10f, 0.50f, UnityEngine.Random.value));
            float bandHue = UnityEngine.Random.value;
            for (int i = 0; i < 70; i++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                float speed = Mathf.Lerp(120f, 460f, UnityEngine.Random.value) * ui;
                float life = Mathf.Lerp(0.9f, 1.8f, UnityEngine.Random.value);
                // Adding 1 before the modulo keeps the hue positive. Example: band 0.03 with
                // offset -0.05 gives 0.98.
                float hue = (bandHue + UnityEngine.Random.Range(-0.08f, 0.08f) + 1f) % 1f;
                sparks.Add(new Spark
                {
                    pos = origin,
                    vel = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed,
                    life = life,
                    maxLife = life,
                    size = Mathf.Lerp(4f, 9f, UnityEngine.Random.value) * ui,
                    color = Color.HSVToRGB(hue, 0.8f, 1f)
                });
            }
        }

        /// <summary>
        /// Fires due bursts, then ages the sparks. Iterating backwards keeps RemoveAt from skipping
        /// entries.
        /// </summary>
        void UpdateFireworks()
        {
            float dt = Time.deltaTime;
            for (int i = burstTimes.Count - 1; i >= 0; i--)
            {
                if (Time.time < burstTimes[i]) continue;
                burstTimes.RemoveAt(i);
                SpawnBurst();
            }
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                var s = sparks[i];
                s.life -= dt;
                if (s.life <= 0f)
                {
                    sparks.RemoveAt(i);
                    continue;
                }
                // GUI y grows downward, so adding to vel.y pulls sparks down the screen.
                s.vel.y += 420f * (Screen.height / 1080f) * dt; // gravity
                s.vel *= 1f - 0.9f * dt;                        // air drag
                s.pos += s.vel * dt;
            }
        }

        void DrawFireworks()
        {
            if (sparks.Count == 0) return;
            Color prev = GUI.color;
            foreach (var s in sparks)
            {
                Color c = s.color;
                // Alpha fades linearly with the remaining life.
                c.a = Mathf.Clamp01(s.life / s.maxLife);
                GUI.color = c;
                GUI.DrawTexture(new Rect(s.pos.x, s.pos.y, s.size, s.size), Texture2D.whiteTexture);
            }
            GUI.color = prev;
        }

        /// <summary>
        /// Draws eight black copies offset by 3 px around the text, then the text itself. The alpha
        /// scales both.
        /// </summary>
        static void DrawOutlined(Rect r, string text, GUIStyle st, Color main, float alpha)
        {
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.9f * alpha);
            for (int ox = -3; ox <= 3; ox += 3)
                for (int oy = -3; oy <= 3; oy += 3)
                    if (ox != 0 || oy != 0)
                        GUI.Label(new Rect(r.x + ox, r.y + oy, r.width, r.height), text, st);
            GUI.color = new Color(main.r, main.g, main.b, alpha);
            GUI.Label(r, text, st);
            GUI.color = prev;
        }

        /// <summary>
        /// pop shrinks from 1.6 to 1 over the first 0.3 s, and left fades alpha over the last 0.6
        /// s. Example: a 3.5 s banner at 3.2 s has 0.3 s left, giving alpha 0.5.
        /// </summary>
        void DrawBanner()
        {
            if (Time.time >= bannerEnd) return;
            float t = Time.time - bannerStart;
            float left = Mathf.Clamp01((bannerEnd - Time.time) / 0.6f);
            float pop = Mathf.Lerp(1.6f, 1f, Mathf.Clamp01(t / 0.3f));
            float ui = Screen.height / 1080f;
            Color color = bannerRainbow
                ? Color.HSVToRGB((Time.time * 0.8f) % 1f, 0.75f, 1f)
                : bannerColor;
            GUIStyle style = new GUIStyle(GUI.skin.label)
            {
                font = GetFont(),
                fontSize = Mathf.RoundToInt(BannerFontSize.Value * ui * (bannerRainbow ? 1.5f : 1f)),
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true
            };
            GUIStyle subStyle = new GUIStyle(style) { fontSize = Mathf.RoundToInt(BannerFontSize.Value * ui * 0.55f) };

            Vector2 pivot = new Vector2(Screen.width / 2f, Screen.height * 0.36f);
            Matrix4x4 prev = GUI.matrix;
            // ScaleAroundPivot changes GUI.matrix, which is restored after drawing.
            GUIUtility.ScaleAroundPivot(new Vector2(pop, pop), pivot);
            var rect = new Rect(Screen.width * 0.05f, pivot.y - 120f * ui, Screen.width * 0.9f, 240f * ui);
            DrawOutlined(rect, bannerText, style, color, left);

            if (!string.IsNullOrEmpty(bannerSub))
            {
                var sub = new Rect(rect.x, rect.y + 150f * ui, rect.width, 120f * ui);
                DrawOutlined(sub, bannerSub, subStyle, Color.white, left);
            }
            GUI.matrix = prev;
        }

        /// <summary>
        /// Draws a key hint 3.3 m above each machine in range. A z of 0 or less means the point is
        /// behind the camera. Screen y is flipped because GUI y grows downward.
        /// </summary>
        void DrawMachineLabels()
        {
            var ch = Character.localCharacter;
            if (ch == null) return;
            Camera cam = Camera.main;
            if (cam == null && MainCamera.instance != null)
                cam = Traverse.Create(MainCamera.instance).Field("cam").GetValue<Camera>();
            if (cam == null) return;
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = 26,
                alignment = TextAnchor.MiddleCenter,
                font = GetFont()
            };
            foreach (var machine in machines.Values)
            {
                if (machine == null) continue;
                float dist = Vector3.Distance(machine.transform.position, ch.Center);
                if (dist > MachineRange.Value) continue;
                Vector3 w = cam.WorldToScreenPoint(machine.transform.position + Vector3.up * 3.3f);
                if (w.z <= 0f) continue;
                string text = "[" + KeyMachine.Value + "] - бросить предмет";
                DrawOutlined(new Rect(w.x - 250f, Screen.height - w.y - 30f, 500f, 60f), text, style, Color.white, 1f);
            }
        }

        /// <summary>
        /// Draw order sets the layering: blind overlay and outlines, machine labels, fireworks,
        /// panel, bucket overlay, hiccup and possess labels, phone, and finally the banner on top.
        /// </summary>
        void OnGUI()
        {
            // The GUI darkens the screen only when the shader feature is not running. With the
            // feature on, the shader does the darkening.
            if (Blind && !echoFeatureActive)
            {
                float a = Mathf.Lerp(BlindStandingAlpha.Value, BlindMovingAlpha.Value, blindVis);
                Color prev = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, a);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                if (echo != null && echo.edgeTex != null && blindVis > 0.02f)
                {
                    GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(blindVis * EchoStrength.Value));
                    GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), echo.edgeTex, ScaleMode.StretchToFill, true);
                }
                if (blindVis > 0.05f && BlindPingSeconds.Value > 0.1f)
                {
                    if (ringTex == null) ringTex = MakeRing(256);
                    // The ring grows from 0.1 to 1.8 screen heights over each ping and fades as it
                    // grows.
                    float cycle = (Time.time % BlindPingSeconds.Value) / BlindPingSeconds.Value;
                    float size = Mathf.Lerp(0.1f, 1.8f, cycle) * Screen.height;
                    GUI.color = new Color(1f, 1f, 1f, (1f - cycle) * blindVis * 0.8f);
                    GUI.DrawTexture(new Rect((Screen.width - size) / 2f, (Screen.height - size) / 2f, size, size), ringTex);
                }
                GUI.color = prev;
            }

            DrawMachineLabels();
            DrawFireworks();

            if (PanelOpen)
            {
                var btn = new GUIStyle(GUI.skin.button) { fontSize = 20 };
                var lbl = new GUIStyle(GUI.skin.label) { fontSize = 20 };
                GUILayout.BeginArea(new Rect(20f, 20f, 420f, Screen.height - 40f), GUI.skin.box);
                GUILayout.Label("АВТОМАТ (" + KeyPanel.Value + " - закрыть)", lbl);
                scroll = GUILayout.BeginScrollView(scroll);
                foreach (var o in outcomes)
                {
                    // Panel buttons run outcomes directly, with no machine and regardless of
                    // weight.
                    if (GUILayout.Button(o.Name, btn, GUILayout.Height(34f)))
                        RunOutcome(o);
                }
                if (GUILayout.Button("Снять все мои эффекты", btn, GUILayout.Height(34f)))
                    EndAll();
                // Toggles ThirdPersonTest, which OnBeginCam reads to pull the camera back.
                if (GUILayout.Button(ThirdPersonTest ? "Вид со стороны: ВКЛ" : "Вид со стороны (тест)", btn, GUILayout.Height(34f)))
                    ThirdPersonTest = !ThirdPersonTest;
                GUILayout.Space(8f);
                GUILayout.Label("Активно: " + string.Join(", ", new List<string>(active.Keys)), lbl);
                GUILayout.EndScrollView();
                GUILayout.EndArea();
            }
            DrawBucketOverlay();
            DrawHiccupLabel();
            DrawPossessLabel();
            if (PhoneOpen) DrawPhone();
            DrawBanner();
        }

        /// <summary>
        /// Base lens distortion intensity, with a ±0.12 wobble and clamped to -1..1.
        /// </summary>
        static ConfigEntry<float> FisheyeStrength;
        /// <summary>
        /// Multiplies the field of view: 0.35 on 70 degrees gives 24.5. The result is clamped
        /// between 5 and 170.
        /// </summary>
        static ConfigEntry<float> ZoomFov;
        /// <summary>
        /// Roll in degrees, plus a ±10 degree sway.
        /// </summary>
        static ConfigEntry<float> TiltAngle;
        public static ConfigEntry<float> BucketHeight;
        public static ConfigEntry<float> BucketScale;
        static ConfigEntry<Key> KeyPhone;
        static ConfigEntry<float> PhoneCooldown;
        static ConfigEntry<float> PhoneScale;
        static ConfigEntry<bool> PhoneEnabled;
        static ConfigEntry<float> CarpetSeconds;
        static ConfigEntry<float> CarpetSpeed;
        static ConfigEntry<string> CarpetBaseItem;
        static ConfigEntry<string> PillItemName;
        public static ConfigEntry<string> PillDisplayName;
        static ConfigEntry<float> PillScale;
        static ConfigEntry<float> CurseMin;
        static ConfigEntry<float> CurseMax;
        static ConfigEntry<float> MushroomFart;

        private Vector2 scroll;
        /// <summary>
        /// Time of the next campfire scan, one second after the last one.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Earliest time the machine key works again.
        /// </summary>
        private float nextMachineUse;
        /// <summary>
        /// Banner state read by DrawBanner. Say and Celebrate overwrite it.
        /// </summary>
        private string bannerText = "";
        private string bannerSub = "";
        private Color bannerColor = new Color(1f, 0.85f, 0.25f);
        private float bannerStart;
        private float bannerEnd;
        private bool bannerRainbow;
        /// <summary>
        /// True while an outcome runs with its item already taken, which makes Eat return early.
        /// </summary>
        private bool skipEat;
        /// <summary>
        /// Time of the next curse hit.
        /// </summary>
        private float nextCurse;
        /// <summary>
        /// The previous frame's death state, used for edge detection. It is cleared on scene
        /// change.
        /// </summary>
        private bool wasDead;

        /// <summary>
        /// Photon event codes for the mod's messages. Every client running the mod uses the same
        /// values.
        /// </summary>
        private const byte EvSwapRequest = 171;
        private const byte EvSwapReply = 172;
        private const byte EvCarpet = 173;
        private const byte EvLook = 174;
        private const byte EvChaos = 175;
        /// <summary>
        /// Time the swap request expires. 0 means no request is pending.
        /// </summary>
        private float swapWaitUntil;
        private string swapPartner;

        /// <summary>
        /// Effect key to start action, filled by BuildStarters.
        /// </summary>
        readonly Dictionary<string, Action<Character>> starters = new();
        /// <summary>
        /// Static so the static render callbacks can read the active styles.
        /// </summary>
        public static readonly HashSet<string> camFx = new();
        /// <summary>
        /// Start time of the hiccup label. -10 keeps it hidden at load.
        /// </summary>
        float hiccupShown = -10f;
        public static bool ThirdPersonTest;
        /// <summary>
        /// Set on each hiccup and cleared by ResetEverything.
        /// </summary>
        public static bool HiccupJump;
        public static bool BucketOn;
        float nextHiccup;
        static Texture2D bucketTex;
        /// <summary>
        /// Bucket models keyed by Photon view ID, for local and remote players.
        /// </summary>
        static readonly Dictionary<int, GameObject> buckets = new();
        /// <summary>
        /// Character whose eyes the camera uses until possessUntil.
        /// </summary>
        static Character possessTarget;
        static float possessUntil;
        /// <summary>
        /// Original renderPostProcessing for each camera, filled by ForceCameras(true).
        /// </summary>
        static readonly Dictionary<Camera, bool> savedPost = new();
        static readonly Dictionary<Camera, int> savedMask = new();
        static Volume fxVolume;
        static LensDistortion fxLens;
        static ColorAdjustments fxColor;
        static FilmGrain fxGrain;
        static Vignette fxVignette;
        static ChannelMixer fxMixer;
        /// <summary>
        /// Makes sure the render callbacks are subscribed only once.
        /// </summary>
        static bool camHooked;
        /// <summary>
        /// Set after any camera-fx exception. UpdateCamFx then returns early.
        /// </summary>
        static bool fxFailed;
        /// <summary>
        /// Outcome keys counted as bad, for the lose sound and the phone's red flash.
        /// </summary>
        static readonly HashSet<string> badKeys = new() { "Eat", "TakeOther", "Slow", "JumpLow", "Inverted", "Fragile", "Blind", "Curse", "Fisheye", "Zoom", "Tilt", "Upside", "OldFilm", "NightVision", "Pixels", "Acid", "Hiccup", "Bucket" };
        /// <summary>
        /// Render scale and upscaling filter from before the pixels style, restored when it ends.
        /// </summary>
        static bool pixelSaved;
        static float pixelSavedScale;
        static UpscalingFilterSelection pixelSavedFilter;
        static readonly Dictionary<string, string> effectNames = new()
        {
            { "weight", "Нет штрафа от веса" }, { "speed", "Ускорение" }, { "lowgrav", "Низкая гравитация" },
            { "slow", "Замедление" }, { "jumphigh", "Высокий прыжок" }, { "jumplow", "Слабый прыжок" },
            { "jumpsky", "Прыжок в небо" }, { "inverted", "Пьянчуга" }, { "fragile", "Хрупкие кости" },
            { "blind", "Кто выключил свет?" }, { "nohunger", "Больше не голодаешь" }, { "curse", "Проклятие автомата" },
            { "fisheye", "Рыбий глаз" }, { "zoom", "Бинокль в глазах" }, { "tilt", "Морская болезнь" },
            { "upside", "Мир вверх ногами" }, { "oldfilm", "Дальтонизм" }, { "nightvision", "Ночное видение" },
            { "pixels", "Пиксели" }, { "acid", "Кислотный трип" }, { "hiccup", "Икота" }, { "bucket", "Ведро на голове" }
        };
        /// <summary>
        /// Base items tried in order when no pill item name is configured.
        /// </summary>
        static readonly string[] pillCandidates = { "Granola Bar", "TrailMix", "Apple Berry Red", "Marshmallow" };
        /// <summary>
        /// Action types removed from the pill clone by exact type name.
        /// </summary>
        static readonly string[] pillStripActions = {
            "Action_RestoreHunger", "Action_ModifyStatus", "Action_GiveExtraStamina",
            "Action_ApplyAffliction", "Action_ApplyInfiniteStamina", "Action_TryHotDogAchievement",
            "Action_IncrementSteamStat", "Action_InflictPoison", "Action_RandomMushroomEffect",
            "Action_ClearAllStatus", "Action_MoraleBoost" };

        /// <summary>
        /// Mutually exclusive styles: starting one ends the others.
        /// </summary>
        private static readonly string[] camStyles = { "oldfilm", "nightvision", "pixels", "acid" };

        /// <summary>
        /// Registered carpet item. It stays null until registration succeeds.
        /// </summary>
        public static Item carpetPrefab;
        static bool carpetRegisterTried;
        /// <summary>
        /// Cleared by UpdateCarpet every frame, so a request never carries over to a later frame.
        /// </summary>
        public static bool CarpetToggleRequested;
        public static Texture2D rugTex;
        public static Material rugMat;
        /// <summary>
        /// Ride objects keyed by rider view ID, for every player seen flying.
        /// </summary>
        static readonly Dictionary<int, CarpetRide> carpetRides = new();
        /// <summary>
        /// Base items tried in order when no carpet base is configured.
        /// </summary>
        static readonly string[] carpetBaseCandidates = { "Compass", "Guidebook", "Bugle", "Binoculars", "Flag" };

        /// <summary>
        /// End of the phone cooldown. It starts at 0, so the first spin is available at once.
        /// </summary>
        private float nextPhoneSpin;
        /// <summary>
        /// True while PhoneSpinRoutine animates. It blocks new spins and changes what DrawPhone
        /// shows.
        /// </summary>
        private bool phoneSpinning;
        private float phoneSpinStart;
        private string phoneResult = "";
        /// <summary>
        /// Symbols on show. The spin randomizes them, and Jackpot sets three sevens.
        /// </summary>
        private string[] phoneReels = { "7", "7", "7" };
        /// <summary>
        /// -10 keeps the result flash off until the first result.
        /// </summary>
        private float phoneResultTime = -10f;
        private bool phoneResultBad;
        /// <summary>
        /// Phone textures built lazily. A null texGrad tells DrawPhone to build the set.
        /// </summary>
        static Texture2D texGrad;
        static Texture2D texGold;
        static Texture2D texDot;
        static Texture2D texWhite;
        static Texture2D texBtnGrad;
        static Texture2D texBtnGradHover;

        private void BindCamFxConfig()
        {
            FisheyeStrength = Config.Bind("CameraFx", "FisheyeStrength", 0.6f, "Сила рыбьего глаза (0-1)");
            ZoomFov = Config.Bind("CameraFx", "ZoomMultiplier", 0.35f, "Бинокль: во сколько раз сужается обзор (меньше = сильнее)");
            TiltAngle = Config.Bind("CameraFx", "TiltAngle", 22f, "Морская болезнь: наклон камеры в градусах");
            BucketHeight = Config.Bind("CameraFx", "BucketHeight", 0.5f, "Ведро: насколько выше точки головы оно сидит (метры)");
            BucketScale = Config.Bind("CameraFx", "BucketScale", 3f, "Ведро: размер (1 = обычное ведро)");
        }

        // global volume for the camera effects, kept across scenes
        [MethodImpl(MethodImplOptions.NoInlining)]
        void EnsureFxVolume()
        {
            // Same layer choice as EnsureBlur, except that a mask with no bits set leaves layer 0
            // instead of the camera's layer.
            Camera cam = GetCam();
            var go = new GameObject("VendingCamFxVolume");
            UnityEngine.Object.DontDestroyOnLoad(go);
            int layer = 0;
            if (cam != null)
            {
                var data = cam.GetUniversalAdditionalCameraData();
                int mask = data != null ? data.volumeLayerMask.value : -1;
                for (int i = 0; i < 32; i++) if ((mask & (1 << i)) != 0) { layer = i; break; }
            }
            go.layer = layer;
            var volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            // Priority 1001, one above the blur volume. The weight stays at 1, and each component
            // is switched on per style.
            volume.priority = 1001f;
            volume.weight = 1f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            fxLens = profile.Add<LensDistortion>(true);
            fxColor = profile.Add<ColorAdjustments>(true);
            fxGrain = profile.Add<FilmGrain>(true);
            fxVignette = profile.Add<Vignette>(true);
            fxMixer = profile.Add<ChannelMixer>(true);
            volume.sharedProfile = profile;
            fxVolume = volume;
            Logger.LogInfo("Camera FX volume created on layer " + layer);
        }

        /// <summary>
        /// Subscribes the render callbacks once, then applies the pixel style and drives the shared
        /// volume's components. For color settings, old film wins over night vision, which wins
        /// over acid.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateCamFx()
        {
            if (!camHooked)
            {
                camHooked = true;
                RenderPipelineManager.beginCameraRendering += OnBeginCam;
                RenderPipelineManager.endCameraRendering += OnEndCam;
            }
            if (fxFailed) return;
            try
            {
                UpdatePixels(camFx.Contains("pixels"));
                // Forced post-processing is released only when no style, inversion or blur
                // remains.
                if (camFx.Count == 0 && camsForced && !Inverted && blurWeight <= 0f) ForceCameras(false);
                bool needVolume = camFx.Contains("fisheye") || camFx.Contains("oldfilm")
                                  || camFx.Contains("nightvision") || camFx.Contains("acid");
                if (fxVolume == null)
                {
                    if (!needVolume) return;
                    EnsureFxVolume();
                }
                float t = Time.time;
                bool fisheye = camFx.Contains("fisheye");
                fxLens.active = fisheye;
                // Example: a strength of 0.6 swings between 0.48 and 0.72.
                fxLens.intensity.Override(fisheye ? Mathf.Clamp(FisheyeStrength.Value + Mathf.Sin(t * 1.3f) * 0.12f, -1f, 1f) : 0f);
                fxLens.scale.Override(fisheye ? 0.85f : 1f);

                bool old = camFx.Contains("oldfilm");
                bool night = camFx.Contains("nightvision");
                bool acid = camFx.Contains("acid");
                fxColor.active = old || night || acid;
                fxGrain.active = old || night;
                fxVignette.active = old || night;
                fxMixer.active = old || night;
                if (old)
                {
                    // tinted grayscale with flicker, grain and darkened corners
                    SetMixer(1.08f, 0.98f, 0.82f);
                    fxColor.saturation.Override(0f);
                    fxColor.contrast.Override(30f);
                    fxColor.hueShift.Override(0f);
                    fxColor.colorFilter.Override(Color.white);
                    // Perlin noise gives roughly ±0.25 EV of flicker, plus a 0.8 flash during the
                    // first 0.05 s of each 2.7 s cycle.
                    fxColor.postExposure.Override(Mathf.PerlinNoise(t * 12f, 0f) * 0.5f - 0.25f
                                                  + (Mathf.Repeat(t, 2.7f) < 0.05f ? 0.8f : 0f));
                    fxGrain.type.Override(FilmGrainLookup.Large01);
                    fxGrain.intensity.Override(1f);
                    fxVignette.color.Override(Color.black);
                    fxVignette.intensity.Override(0.5f);
                    fxVignette.smoothness.Override(0.6f);
                }
                else if (night)
                {
                    SetMixer(0.12f, 1.35f, 0.12f);
                    fxColor.saturation.Override(0f);
                    fxColor.contrast.Override(20f);
                    fxColor.hueShift.Override(0f);
                    fxColor.colorFilter.Override(Color.white);
                    fxColor.postExposure.Override(1.5f);
                    fxGrain.type.Override(FilmGrainLookup.Medium4);
                    fxGrain.intensity.Override(0.9f);
                    fxVignette.color.Override(new Color(0f, 0.08f, 0f));
                    fxVignette.intensity.Override(0.55f);
                    fxVignette.smoothness.Override(0.4f);
                }
                else if (acid)
                {
                    fxColor.saturation.Override(70f);
                    fxColor.contrast.Override(15f);
                    // The hue cycles through the full range every 6 s.
                    fxColor.hueShift.Override(Mathf.Repeat(t * 60f, 360f) - 180f);
                    fxColor.colorFilter.Override(Color.white);
                    fxColor.postExposure.Override(0.2f);
                }
                // Post-processing is forced for any style, including zoom and tilt, which need no
                // volume.
                if (needVolume || camFx.Count > 0) ForceCameras(true);
            }
            catch (Exception e)
            {
                fxFailed = true;
                Logger.LogError("Camera FX failed: " + e);
            }
        }

        /// <summary>
        /// Each output channel gets the same 30/59/11 mix of the inputs, which sums to 100, scaled
        /// by that channel's factor. The image becomes gray tinted by r, g and b; night vision's
        /// 0.12, 1.35 and 0.12 give green.
        /// </summary>
        static void SetMixer(float r, float g, float b)
        {
            fxMixer.redOutRedIn.Override(30f * r);
            fxMixer.redOutGreenIn.Override(59f * r);
            fxMixer.redOutBlueIn.Override(11f * r);
            fxMixer.greenOutRedIn.Override(30f * g);
            fxMixer.greenOutGreenIn.Override(59f * g);
            fxMixer.greenOutBlueIn.Override(11f * g);
            fxMixer.blueOutRedIn.Override(30f * b);
            fxMixer.blueOutGreenIn.Override(59f * b);
            fxMixer.blueOutBlueIn.Override(11f * b);
        }

        /// <summary>
        /// Saves the scale and filter once, then holds the render scale at 0.2 with point
        /// upscaling. When the style ends, both are restored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdatePixels(bool on)
        {
            var asset = UniversalRenderPipeline.asset;
            if (asset == null) return;
            if (on)
            {
                if (!pixelSaved)
                {
                    pixelSavedScale = asset.renderScale;
                    pixelSavedFilter = asset.upscalingFilter;
                    pixelSaved = true;
                }
                if (Mathf.Abs(asset.renderScale - 0.2f) > 0.001f) asset.renderScale = 0.2f;
                asset.upscalingFilter = UpscalingFilterSelection.Point;
            }
            else if (pixelSaved)
            {
                asset.renderScale = pixelSavedScale;
                asset.upscalingFilter = pixelSavedFilter;
                pixelSaved = false;
            }
        }

        /// <summary>
        /// State saved in OnBeginCam and restored in OnEndCam, so the changes last only for one
        /// camera render.
        /// </summary>
        static Camera fxCam;
        static float fxSavedFov;
        static Quaternion fxSavedRot;
        static Quaternion fxSavedRotForFx;
        static Vector3 fxSavedPos;
        static bool fxCamTouched;

        /// <summary>
        /// Runs before each camera renders and changes only the main screen camera. Position,
        /// rotation and FOV are saved first and restored in OnEndCam, so outside rendering the
        /// camera is unchanged.
        /// </summary>
        static void OnBeginCam(ScriptableRenderContext ctx, Camera cam)
        {
            if (cam == null || cam.targetTexture != null || cam != GetCam()) return;
            bool possessed = possessTarget != null && Time.time < possessUntil;
            bool third = ThirdPersonTest;
            if (camFx.Count == 0 && !possessed && !third) return;
            bool zoom = camFx.Contains("zoom");
            bool tilt = camFx.Contains("tilt");
            bool upside = camFx.Contains("upside");
            if (!zoom && !tilt && !upside && !possessed && !third) return;
            fxCam = cam;
            fxSavedFov = cam.fieldOfView;
            fxSavedRot = cam.transform.rotation;
            fxSavedPos = cam.transform.position;
            fxCamTouched = true;
            if (possessed)
            {
                Vector3 look = possessTarget.data.lookDirection;
                if (look.sqrMagnitude < 0.001f) look = Vector3.forward;
                // Camera sits 0.15 m in front of the target's head along its look direction, kept
                // upright against world up.
                cam.transform.position = possessTarget.Head + look.normalized * 0.15f;
                cam.transform.rotation = Quaternion.LookRotation(look.normalized, Vector3.up);
                fxSavedRotForFx = cam.transform.rotation;
            }
            else if (third)
            {
                Vector3 fwd = cam.transform.forward;
                // Test view: 3 m behind and 0.6 m above, keeping the saved rotation.
                cam.transform.position = fxSavedPos - fwd * 3f + Vector3.up * 0.6f;
                fxSavedRotForFx = fxSavedRot;
            }
            else fxSavedRotForFx = fxSavedRot;
            if (zoom) cam.fieldOfView = Mathf.Clamp(fxSavedFov * ZoomFov.Value, 5f, 170f);
            float roll = 0f;
            float t = Time.time;
            if (tilt) roll = TiltAngle.Value + Mathf.Sin(t * 1.1f) * 10f;
            // Upside overrides tilt, though StartCamFx already keeps them from both being active.
            if (upside) roll = 180f;
            // Roll is applied on top of the possession rotation or the saved rotation.
            if (roll != 0f) cam.transform.rotation = fxSavedRotForFx * Quaternion.Euler(0f, 0f, roll);
        }

        /// <summary>
        /// Undoes OnBeginCam, and only for the same camera.
        /// </summary>
        static void OnEndCam(ScriptableRenderContext ctx, Camera cam)
        {
            if (!fxCamTouched || cam != fxCam) return;
            cam.fieldOfView = fxSavedFov;
            cam.transform.rotation = fxSavedRot;
            cam.transform.position = fxSavedPos;
            fxCamTouched = false;
        }

        /// <summary>
        /// Hiccups every 10 to 20 s while active. HiccupJump is set on each one, and in the air the
        /// hip, torso and head also gain 3 m/s upward.
        /// </summary>
        void UpdateHiccup()
        {
            if (!active.ContainsKey("hiccup") || Time.time < nextHiccup) return;
            nextHiccup = Time.time + UnityEngine.Random.Range(10f, 20f);
            var ch = Character.localCharacter;
            if (ch == null) return;
            HiccupJump = true;
            if (!ch.data.isGrounded)
            {
                foreach (var part in new[] { BodypartType.Hip, BodypartType.Torso, BodypartType.Head })
                {
                    Rigidbody rig = GetRig(ch, part);
                    if (rig != null) rig.linearVelocity += Vector3.up * 3f;
                }
            }
            hiccupShown = Time.time;
        }

        /// <summary>
        /// Applies the look locally by view ID, then sends the same data to the other clients.
        /// </summary>
        void SendLook(string kind, bool on)
        {
            var ch = Character.localCharacter;
            if (ch == null || ch.photonView == null) return;
            int viewId = ch.photonView.ViewID;
            SetBucket(viewId, on);
            if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(EvLook, new object[] { viewId, kind, on },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    ExitGames.Client.Photon.SendOptions.SendReliable);
        }

        /// <summary>
        /// The payload is [viewId, kind, on]. Only the bucket kind is acted on.
        /// </summary>
        void OnLookEvent(ExitGames.Client.Photon.EventData ev)
        {
            var data = ev.CustomData as object[];
            if (data == null || data.Length < 3) return;
            string kind = (string)data[1];
            bool on = (bool)data[2];
            if (kind == "bucket") SetBucket((int)data[0], on);
        }

        /// <summary>
        /// Safe to repeat per view ID: a second on keeps the first bucket, and off removes and
        /// destroys it. Without a character or head rig, nothing is built.
        /// </summary>
        static void SetBucket(int viewId, bool on)
        {
            if (!on)
            {
                if (buckets.TryGetValue(viewId, out var old))
                {
                    buckets.Remove(viewId);
                    if (old != null) UnityEngine.Object.Destroy(old);
                }
                return;
            }
            if (buckets.TryGetValue(viewId, out var again) && again != null) return;
            var view = PhotonView.Find(viewId);
            var ch = view != null ? view.GetComponent<Character>() : null;
            if (ch == null) return;
            Rigidbody head = GetRig(ch, BodypartType.Head);
            if (head == null) return;
            GameObject bucket = BuildBucket();
            bucket.transform.SetParent(head.transform, false);
            // cancel the head's own scale
            Vector3 hs = head.transform.lossyScale;
            // Example: a head at scale 0.5 gets a local scale of 2.
            bucket.transform.localScale = new Vector3(
                1f / Mathf.Max(0.0001f, hs.x), 1f / Mathf.Max(0.0001f, hs.y), 1f / Mathf.Max(0.0001f, hs.z));
            bucket.transform.localPosition = Vector3.zero;
            // BucketFollow is given the head and the character.
            var follow = bucket.AddComponent<BucketFollow>();
            follow.head = head.transform;
            follow.who = ch;
            buckets[viewId] = bucket;
        }

        /// <summary>
        /// Bucket built from primitives with no colliders: a metal cylinder body, two dark rims and
        /// nine handle segments along a half circle.
        /// </summary>
        static GameObject BuildBucket()
        {
            var root = new GameObject("VM_Bucket");
            Shader lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Unlit");
            var metalMat = new Material(lit) { color = new Color(0.62f, 0.66f, 0.7f) };
            // Metallic and smoothness are set only if the shader has those properties.
            if (metalMat.HasProperty("_Metallic")) metalMat.SetFloat("_Metallic", 0.8f);
            if (metalMat.HasProperty("_Smoothness")) metalMat.SetFloat("_Smoothness", 0.55f);
            var darkMat = new Material(lit) { color = new Color(0.4f, 0.42f, 0.45f) };
            // bucket body
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            UnityEngine.Object.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(root.transform, false);
            body.transform.localPosition = new Vector3(0f, 0.12f, 0f);
            body.transform.localScale = new Vector3(0.34f, 0.17f, 0.34f);
            body.GetComponent<Renderer>().sharedMaterial = metalMat;
            foreach (float ry in new[] { -0.04f, 0.28f })  // top and bottom rims
            {
                GameObject rim = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                UnityEngine.Object.Destroy(rim.GetComponent<Collider>());
                rim.transform.SetParent(root.transform, false);
                rim.transform.localPosition = new Vector3(0f, ry, 0f);
                rim.transform.localScale = new Vector3(0.36f, 0.015f, 0.36f);
                rim.GetComponent<Renderer>().sharedMaterial = darkMat;
            }
            // handle - half circle of cubes
            var steps = 8;
            for (int i = 0; i <= steps; i++)
            {
                float a = Mathf.Lerp(0f, Mathf.PI, i / (float)steps);
                var seg = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(seg.GetComponent<Collider>());
                seg.transform.SetParent(root.transform, false);
                // a runs from 0 to pi, so the segments trace a half circle 0.18 across and 0.12
                // down from y 0.02.
                seg.transform.localPosition = new Vector3(Mathf.Cos(a) * 0.18f, 0.02f - Mathf.Sin(a) * 0.12f, 0f);
                seg.transform.localScale = new Vector3(0.05f, 0.012f, 0.012f);
                seg.transform.localRotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg + 90f);
                seg.GetComponent<Renderer>().sharedMaterial = darkMat;
            }
            return root;
        }

        /// <summary>
        /// First-person only. The texture is built once as a 1x256 column stretched over the
        /// screen.
        /// </summary>
        void DrawBucketOverlay()
        {
            if (!BucketOn || ThirdPersonTest) return;
            if (bucketTex == null)  // dark band covering the upper part of the view
            {
                bucketTex = new Texture2D(1, 256);
                for (int i = 0; i < 256; i++)
                {
                    float y = i / 255f;
                    // Alpha is 0 over the lower half of the column, ramps up between 0.5 and 0.6,
                    // and is solid above, with faint sine banding in the gray.
                    float a = y < 0.5f ? 0f : y < 0.6f ? (y - 0.5f) / 0.1f : 1f;
                    float j = 0.06f + 0.05f * Mathf.Sin(y * 40f);
                    bucketTex.SetPixel(0, i, new Color(j, j, j + 0.02f, Mathf.Clamp01(a) * 0.97f));
                }
                bucketTex.Apply();
                bucketTex.wrapMode = TextureWrapMode.Clamp;
                bucketTex.hideFlags = HideFlags.DontSave;
            }
            Character ch = Character.localCharacter;
            float shake = 0f;
            if (ch != null && ch.input.movementInput.sqrMagnitude > 0.01f)
                shake = Mathf.Sin(Time.time * 9f) * 0.02f;
            // While walking, the overlay bobs by up to 2% of the screen height.
            GUI.DrawTexture(new Rect(0f, Screen.height * shake, Screen.width, Screen.height),
                            bucketTex, ScaleMode.StretchToFill, true);
        }

        /// <summary>
        /// Starts a random non-curse effect locally, then sends its key to every other client in
        /// the room.
        /// </summary>
        void RunChaos(Character ch)
        {
            var pool = new List<string>();
            foreach (var key in starters.Keys)
                if (key != "curse") pool.Add(key);
            string picked = pool[UnityEngine.Random.Range(0, pool.Count)];
            StartEffect(ch, picked);
            Say("ПЕРЕПОЛОХ: " + EffectName(picked) + " - у всех!");
            if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(EvChaos, picked,
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    ExitGames.Client.Photon.SendOptions.SendReliable);
        }

        void RunMushroom(Character ch)
        {
            // Even odds: the jet fart throws the hip, torso and head upward, otherwise a random
            // effect other than the curse, picked as in RunChaos.
            if (UnityEngine.Random.value < 0.5f)
            {
                foreach (var part in new[] { BodypartType.Hip, BodypartType.Torso, BodypartType.Head })
                {
                    Rigidbody rig = GetRig(ch, part);
                    if (rig != null) rig.AddForce(Vector3.up * MushroomFart.Value);
                }
                Say("ГРИБ: реактивный пук!");
                return;
            }
            var pool = new List<string>();
            foreach (var key in starters.Keys)
                if (key != "curse") pool.Add(key);
            string picked = pool[UnityEngine.Random.Range(0, pool.Count)];
            StartEffect(ch, picked);
            Say("ГРИБ: " + EffectName(picked));
        }

        /// <summary>
        /// Only keys found in starters are accepted. The effect starts on the receiver's own
        /// character.
        /// </summary>
        void OnChaosEvent(ExitGames.Client.Photon.EventData ev)
        {
            string key = ev.CustomData as string;
            var ch = Character.localCharacter;
            if (key == null || ch == null || !starters.ContainsKey(key)) return;
            StartEffect(ch, key);
            Photon.Realtime.Player from = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(ev.Sender, false) : null;
            Say("ПЕРЕПОЛОХ от " + (from != null ? from.NickName : "друга") + ": " + EffectName(key));
        }

        /// <summary>
        /// Picks a random non-bot character other than the local one. The camera hooks render from
        /// its head for 20 s.
        /// </summary>
        void StartPossess()
        {
            var mine = Character.localCharacter;
            var others = new List<Character>();
            foreach (var ch in Character.AllCharacters)
                if (ch != null && ch != mine && !ch.isBot) others.Add(ch);
            if (others.Count == 0)
            {
                Say("Вселиться не в кого");
                return;
            }
            possessTarget = others[UnityEngine.Random.Range(0, others.Count)];
            possessUntil = Time.time + 20f;
        }

        /// <summary>
        /// Clears possession and announces it once the time is up.
        /// </summary>
        void UpdatePossess()
        {
            if (possessTarget == null) return;
            if (Time.time >= possessUntil || possessTarget == null)
            {
                possessTarget = null;
                Say("Ты снова в своём теле");
            }
        }

        void DrawPossessLabel()
        {
            if (possessTarget == null || Time.time >= possessUntil) return;
            var style = new GUIStyle(GUI.skin.label)
            {
                font = GetFont(),
                fontSize = Mathf.RoundToInt(Screen.height / 30f),
                alignment = TextAnchor.UpperCenter
            };
            // Seconds left are rounded up, so 19.2 s shows 20.
            int left = Mathf.CeilToInt(possessUntil - Time.time);
            string name = possessTarget.characterName;
            DrawOutlined(new Rect(0f, Screen.height * 0.04f, Screen.width, 80f),
                         "Ты видишь глазами: " + name + "  (" + left + ")", style, new Color(1f, 0.85f, 0.3f), 1f);
        }

        /// <summary>
        /// Shown for one second after each hiccup, rising 8% of the screen height while fading.
        /// </summary>
        void DrawHiccupLabel()
        {
            float age = Time.time - hiccupShown;
            if (age > 1f) return;
            var style = new GUIStyle(GUI.skin.label)
            {
                font = GetFont(),
                fontSize = Mathf.RoundToInt(Screen.height / 12f),
                alignment = TextAnchor.MiddleCenter
            };
            DrawOutlined(new Rect(0f, Screen.height * (0.3f - age * 0.08f), Screen.width, 160f),
                         "ИК!", style, new Color(1f, 1f, 1f, 1f - age), 1f - age);
        }

        /// <summary>
        /// CarpetView marks the registered carpet clone.
        /// </summary>
        public static bool IsCarpet(Item it)
        {
            return it != null && it.GetComponent<CarpetView>() != null;
        }

        public static bool HoldingCarpet()
        {
            Character ch = Character.localCharacter;
            return ch != null && IsCarpet(ch.data.currentItem);
        }

        // registered lazily, once the item database is loaded
        void EnsureCarpetRegistered()
        {
            // Retried each frame until the item database has entries, then runs once. Pill and
            // carpet registration have separate try blocks, so one failing does not stop the
            // other.
            if (carpetRegisterTried) return;
            ItemDatabase db;
            // Access can throw before the database is ready. The next frame tries again.
            try { db = SingletonAsset<ItemDatabase>.Instance; }
            catch { return; }  // instance not ready yet
            if (db == null || db.itemLookup == null || db.itemLookup.Count == 0) return;
            carpetRegisterTried = true;
            var holder = new GameObject("VM_Templates");
            // The holder is inactive and kept across scene loads, so template clones never run in
            // a scene.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            PEAKLib.Core.ModDefinition myMod = PEAKLib.Core.ModDefinition.GetOrCreate(Info.Metadata);
            try { RegisterPill(db, holder, myMod); }
            catch (Exception e) { Logger.LogError("Pill register failed: " + e); }
            try
            {
                Item baseItem = null;
                string baseName = CarpetBaseItem.Value.Trim();
                if (baseName.Length > 0) ItemDatabase.TryGetItem(baseName, out baseItem);
                if (baseItem == null)
                    foreach (var n in carpetBaseCandidates)
                        if (ItemDatabase.TryGetItem(n, out baseItem)) break;
                if (baseItem == null)
                {
                    foreach (var kv in db.itemLookup)
                    {
                        Item it = kv.Value;
                        // Fallback base: the first item that is not a backpack, not consumable,
                        // and has a Rigidbody.
                        if (it == null || it is Backpack) continue;
                        if (it.GetComponent<Action_Consume>() != null) continue;
                        if (it.GetComponent<Rigidbody>() == null) continue;
                        baseItem = it;
                        break;
                    }
                }
                if (baseItem == null)
                {
                    Logger.LogError("Carpet: no base item found");
                    return;
                }
                Logger.LogInfo("Carpet: base item = " + baseItem.name);
                var go = UnityEngine.Object.Instantiate(baseItem.gameObject, holder.transform);
                go.name = "VM_FlyingCarpet";
                // Unlike the pill, every item action is removed from the carpet clone.
                foreach (var action in go.GetComponentsInChildren<ItemActionBase>(true))
                {
                    try { UnityEngine.Object.DestroyImmediate(action); }
                    catch (Exception e) { Logger.LogWarning("Carpet strip: " + e.Message); }
                }
                var item = go.GetComponent<Item>();
                item.UIData.itemName = "Ковёр-самолёт";
                item.UIData.hasMainInteract = true;
                item.UIData.mainInteractPrompt = "Взлететь / приземлиться";
                item.UIData.hasSecondInteract = false;
                item.UIData.icon = MakeRugIcon();
                item.UIData.hasAltIcon = false;
                item.UIData.canBackpack = true;
                item.UIData.canPocket = true;
                go.AddComponent<CarpetView>();
                // Adds the rolled-rug model to the clone.
                BuildCarpetRoll(go.transform, item);
                new PEAKLib.Items.ItemContent(item).Register(myMod);
                carpetPrefab = item;
                Logger.LogInfo("Carpet registered: " + go.name);
            }
            catch (Exception e)
            {
                Logger.LogError("Carpet register failed: " + e);
            }
        }

        // Persian pattern: border, diamonds, central medallion.
        public static Texture2D GetRugTex()
        {
            // Generated once at 320x200 with mipmaps. band is the pixel's distance to the nearest
            // edge, and it picks the zone: cream edge below 6, dark red below 9, flower border
            // below 34, cream below 38, then the medallion field.
            if (rugTex != null) return rugTex;
            int w = 320, h = 200;
            rugTex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            Color border = new Color(0.55f, 0.06f, 0.08f);
            Color border2 = new Color(0.35f, 0.03f, 0.05f);
            Color field = new Color(0.08f, 0.1f, 0.3f);
            Color cream = new Color(0.92f, 0.85f, 0.68f);
            Color gold = new Color(0.9f, 0.68f, 0.2f);
            Color redFlower = new Color(0.85f, 0.35f, 0.3f);
            // Fixed seed 7 keeps the grain noise the same on every run.
            var rnd = new System.Random(7);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int band = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
                    Color c;
                    if (band < 6) c = cream;
                    else if (band < 9) c = border2;
                    else if (band < 34)
                    {
                        c = field;
                        // repeating flowers along the border band
                        float along = (y >= 34 && y <= h - 35) ? x : y;
                        float across = band - 21.5f;
                        float du = Mathf.Repeat(along, 26f) - 13f;
                        float dist = Mathf.Sqrt(du * du + across * across * 1.2f);
                        if (dist < 7f) c = dist < 3f ? gold : redFlower;
                        else if (Mathf.Abs(across) > 10.5f) c = cream;
                    }
                    else if (band < 38) c = cream;
                    else
                    {
                        // central diamond medallion
                        float u = x - w / 2f, v = y - h / 2f;
                        // diamond below 1 is inside a diamond with half-widths of 70 and 45 px.
                        // Spoke stripes repeat every 16 px of |u|+|v|.
                        float diamond = Mathf.Abs(u) / 70f + Mathf.Abs(v) / 45f;
                        float spoke = Mathf.Repeat(Mathf.Abs(u) + Mathf.Abs(v), 16f);
                        c = spoke < 2f ? border2 : border;
                        if (diamond < 1f) c = diamond < 0.35f ? gold : diamond < 0.5f ? field : spoke < 3f ? cream : redFlower * 0.8f;
                        else if (diamond < 1.08f) c = cream;
                    }
                    float grain = (float)rnd.NextDouble() * 0.08f - 0.04f;
                    rugTex.SetPixel(x, y, new Color(c.r + grain, c.g + grain, c.b + grain, 1f));
                }
            }
            // Apply(true) also builds the mipmaps.
            rugTex.Apply(true);
            rugTex.wrapMode = TextureWrapMode.Clamp;
            rugTex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return rugTex;
        }

        /// <summary>
        /// Cached material using URP Lit, Simple Lit or Unlit, whichever is found first.
        /// </summary>
        public static Material GetRugMat()
        {
            if (rugMat != null) return rugMat;
            Shader sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit")
                        ?? Shader.Find("Universal Render Pipeline/Unlit");
            rugMat = new Material(sh);
            rugMat.mainTexture = GetRugTex();
            // URP shaders read the texture from _BaseMap
            if (rugMat.HasProperty("_BaseMap")) rugMat.SetTexture("_BaseMap", GetRugTex());
            if (rugMat.HasProperty("_Smoothness")) rugMat.SetFloat("_Smoothness", 0.1f);
            if (rugMat.HasProperty("_Cull")) rugMat.SetFloat("_Cull", 0f);  // draw both sides
            rugMat.color = Color.white;
            rugMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return rugMat;
        }

        /// <summary>
        /// Samples the rug into a 128 px icon, rotated 45 degrees, squeezed to 0.62 by 0.4 of the
        /// icon size, with a sine wave on v. Pixels that map outside the rug are clear.
        /// </summary>
        static Texture2D MakeRugIcon()
        {
            Texture2D src = GetRugTex();
            int s = 128;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            float cosA = 0.707f, sinA = 0.707f;  // rotated 45 degrees
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float px = x - s / 2f, py = y - s / 2f;
                    float u = (px * cosA + py * sinA) / (s * 0.62f) + 0.5f;
                    float v = (-px * sinA + py * cosA) / (s * 0.4f) + 0.5f;
                    v += Mathf.Sin(u * 9f) * 0.04f;  // slight wave
                    if (u < 0f || u > 1f || v < 0f || v > 1f) { tex.SetPixel(x, y, Color.clear); continue; }
                    tex.SetPixel(x, y, src.GetPixelBilinear(u, v));
                }
            }
            tex.Apply();
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return tex;
        }

        /// <summary>
        /// Cancels the root's world scale as the pill look does, then adds a horizontal rug
        /// cylinder and two gold tassels, with no colliders and on the item's layer.
        /// </summary>
        void BuildCarpetRoll(Transform root, Item item)
        {
            var roll = new GameObject("VM_CarpetRoll");
            roll.transform.SetParent(root, false);
            Vector3 s0 = root.lossyScale;
            roll.transform.localScale = new Vector3(1f / Mathf.Max(0.0001f, s0.x),
                                                    1f / Mathf.Max(0.0001f, s0.y),
                                                    1f / Mathf.Max(0.0001f, s0.z));
            GameObject cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            UnityEngine.Object.DestroyImmediate(cyl.GetComponent<Collider>());
            cyl.name = "Roll";
            cyl.transform.SetParent(roll.transform, false);
            cyl.transform.localScale = new Vector3(0.16f, 0.3f, 0.16f);
            cyl.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            cyl.GetComponent<Renderer>().sharedMaterial = GetRugMat();
            // golden tassels
            Material gold = new Material(GetRugMat()) { mainTexture = null, color = new Color(0.95f, 0.85f, 0.55f) };
            if (gold.HasProperty("_BaseMap")) gold.SetTexture("_BaseMap", null);
            for (int side = -1; side <= 1; side += 2)
            {
                GameObject tassel = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                UnityEngine.Object.DestroyImmediate(tassel.GetComponent<Collider>());
                tassel.name = "Tassel";
                tassel.transform.SetParent(roll.transform, false);
                tassel.transform.localPosition = new Vector3(0.33f * side, -0.04f, 0f);
                tassel.transform.localScale = new Vector3(0.035f, 0.05f, 0.035f);
                tassel.GetComponent<Renderer>().sharedMaterial = gold;
            }
            int layer = root.gameObject.layer;
            foreach (Transform t in roll.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }

        /// <summary>
        /// Takes the toggle request, lands if the carpet is no longer in hand, handles takeoff and
        /// landing, then spends flight time. The time left is the use fraction times CarpetSeconds.
        /// Example: a 30 s carpet at 50% has 15 s, and after a 0.02 s frame it stores 14.98/30.
        /// </summary>
        void UpdateCarpet()
        {
            Character ch = Character.localCharacter;
            bool toggle = CarpetToggleRequested;
            CarpetToggleRequested = false;
            if (ch == null)
            {
                if (CarpetFlying) SetCarpetFlying(null, false);
                return;
            }
            Item it = ch.data.currentItem;
            // Switching away from the carpet lands at once.
            if (CarpetFlying && !IsCarpet(it)) SetCarpetFlying(ch, false);
            if (!IsCarpet(it) || it.data == null) return;
            float left = ReadCarpetHp01(it) * Mathf.Max(1f, CarpetSeconds.Value);
            if (toggle)
            {
                if (CarpetFlying) SetCarpetFlying(ch, false);
                else if (left > 0f)
                {
                    // Plain flight is switched off before the carpet starts.
                    if (Flying) ToggleFlight(ch);  // not both at once
                    SetCarpetFlying(ch, true);
                }
            }
            if (!CarpetFlying) return;
            left -= Time.deltaTime;
            try { it.SetUseRemainingPercentage(Mathf.Clamp01(left / Mathf.Max(1f, CarpetSeconds.Value))); } catch { }
            // At zero the rider lands, the carpet is eaten and a message is shown.
            if (left <= 0f)
            {
                SetCarpetFlying(ch, false);
                Eat(ch);
                Say("Ковёр рассыпался!");
            }
        }

        /// <summary>
        /// Does nothing when unchanged. With no character only the flag changes; otherwise landing
        /// caps fall damage, the local ride is set and other clients get an event.
        /// </summary>
        void SetCarpetFlying(Character ch, bool on)
        {
            if (CarpetFlying == on) return;
            CarpetFlying = on;
            if (ch == null) return;
            if (!on) ch.refs.movement.CapFallDamage(0.1f, 20f);
            Say(on ? "ВЗЛЁТ!" : "Посадка");
            int viewId = ch.photonView != null ? ch.photonView.ViewID : 0;
            SetRide(viewId, on);
            if (PhotonNetwork.InRoom)
                PhotonNetwork.RaiseEvent(EvCarpet, new object[] { viewId, on },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    ExitGames.Client.Photon.SendOptions.SendReliable);
        }

        /// <summary>
        /// The payload is [viewId, on].
        /// </summary>
        void OnCarpetEvent(ExitGames.Client.Photon.EventData ev)
        {
            object[] data = ev.CustomData as object[];
            if (data == null || data.Length < 2) return;
            SetRide((int)data[0], (bool)data[1]);
        }

        /// <summary>
        /// On creates one CarpetRide per rider view ID and skips duplicates. Off removes the entry
        /// and calls Vanish on it.
        /// </summary>
        static void SetRide(int viewId, bool on)
        {
            if (on)
            {
                if (carpetRides.TryGetValue(viewId, out var old) && old != null) return;
                var view = PhotonView.Find(viewId);
                var ch = view != null ? view.GetComponent<Character>() : null;
                if (ch == null) return;
                var go = new GameObject("VM_CarpetRide");
                var ride = go.AddComponent<CarpetRide>();
                ride.rider = ch;
                carpetRides[viewId] = ride;
            }
            else if (carpetRides.TryGetValue(viewId, out var ride))
            {
                carpetRides.Remove(viewId);
                if (ride != null) ride.Vanish();
            }
        }

        /// <summary>
        /// True when a ride exists for this character's view ID.
        /// </summary>
        public static bool IsRiding(Character ch)
        {
            if (ch == null || ch.photonView == null) return false;
            return carpetRides.TryGetValue(ch.photonView.ViewID, out var r) && r != null;
        }

        /// <summary>
        /// Returns 1 unless the local character holds a carpet that has data.
        /// </summary>
        public static float LocalCarpetHp01()
        {
            Character ch = Character.localCharacter;
            if (ch == null || !IsCarpet(ch.data.currentItem) || ch.data.currentItem.data == null) return 1f;
            return ReadCarpetHp01(ch.data.currentItem);
        }

        /// <summary>
        /// Reads the UsesHP float entry, clamped to 0..1. Returns 1 when the entry is absent or on
        /// any error.
        /// </summary>
        static float ReadCarpetHp01(Item it)
        {
            try
            {
                FloatItemData fd;
                if (it != null && it.data != null && it.data.TryGetDataEntry(DataEntryKey.UsesHP, out fd) && fd != null)
                    return Mathf.Clamp01(fd.Value);
            }
            catch { }
            return 1f;
        }

        // ---- phone slot machine ----

        static Texture2D VGrad(Color top, Color bottom, int h = 64)
        {
            // One-pixel-wide vertical gradient, with the bottom color at row 0 and the top color
            // at the last row.
            var t = new Texture2D(1, h);
            for (int y = 0; y < h; y++)
                t.SetPixel(0, y, Color.Lerp(bottom, top, y / (float)(h - 1)));
            t.Apply();
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.DontSave;
            return t;
        }

        static Texture2D Disc(int size)
        {
            // White disc whose alpha drops from 1 to 0 over the last pixel of the radius, giving a
            // smooth edge.
            var t = new Texture2D(size, size);
            float c = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c));
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(c - d)));
                }
            t.Apply();
            t.hideFlags = HideFlags.DontSave;
            return t;
        }

        /// <summary>
        /// Draws a texture tinted by c, then restores GUI.color.
        /// </summary>
        static void Fill(Rect r, Texture2D t, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, t);
            GUI.color = prev;
        }

        /// <summary>
        /// Opening clears the last result unless a spin is still running. Closing relocks the
        /// cursor.
        /// </summary>
        void TogglePhone()
        {
            PhoneOpen = !PhoneOpen;
            if (PhoneOpen)
            {
                if (!phoneSpinning) phoneResult = "";
            }
            else
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        /// <summary>
        /// Blocked while spinning or cooling down. The outcome is picked now and the chosen slot's
        /// item is taken now; PhoneSpinRoutine runs the outcome after the animation.
        /// </summary>
        void PhoneSpin(Character ch, int slotIndex)
        {
            if (phoneSpinning || Time.time < nextPhoneSpin) return;
            ItemSlot[] slots = ch.player.itemSlots;
            if (slotIndex < 0 || slotIndex >= slots.Length || slots[slotIndex].IsEmpty()) return;
            Outcome o = Pick();
            if (o == null)
            {
                phoneResult = "Все исходы выключены";
                return;
            }
            // remember the chosen item for "Duplicate"
            Item prefab = slots[slotIndex].prefab;
            hasHeld = prefab != null;
            heldId = hasHeld ? prefab.itemID : (ushort)0;
            // take the chosen item: the held one via Eat, others straight from the slot
            CharacterItems items = ch.refs.items;
            // Only the selected slot with an item actually in hand goes through Eat. Other slots
            // are emptied directly.
            bool inHand = items.currentSelectedSlot.IsSome && items.currentSelectedSlot.Value == slotIndex
                          && ch.data.currentItem != null;
            if (inHand) Eat(ch);
            else
            {
                try
                {
                    ch.player.EmptySlot(Optionable<byte>.Some((byte)slotIndex), true);
                    Recalc(ch);
                }
                catch (Exception e) { Logger.LogError("Phone take item failed: " + e); }
            }
            // Example with 300 s: a spin at t=100 allows the next one at t=400.
            nextPhoneSpin = Time.time + PhoneCooldown.Value;
            StartCoroutine(PhoneSpinRoutine(o));
        }

        IEnumerator PhoneSpinRoutine(Outcome o)
        {
            phoneSpinning = true;
            phoneSpinStart = Time.time;
            phoneResult = "";
            LoadSounds();
            EnsureClips();
            // At least 0.5 s, even if SpinSeconds is lower.
            float dur = Mathf.Max(0.5f, SpinSeconds.Value);
            float nextTick = 0f;
            while (Time.time - phoneSpinStart < dur)
            {
                // reels stop left to right
                float t = Time.time - phoneSpinStart;
                // Reel i rerolls only before 0.5, 0.75 or 1.0 of the duration. With 1.8 s, they
                // freeze at 0.9 s, 1.35 s and the end.
                for (int i = 0; i < 3; i++)
                    if (t < dur * (0.5f + 0.25f * i))
                        phoneReels[i] = reelSymbols[UnityEngine.Random.Range(0, reelSymbols.Length)];
                if (Time.time >= nextTick)
                {
                    // Ticks about eleven times a second at half the machine volume.
                    nextTick = Time.time + 0.09f;
                    AudioClip tk = sTick != null ? sTick : tickClip;
                    Camera cam = Camera.main;
                    if (tk != null && cam != null)
                        AudioSource.PlayClipAtPoint(tk, cam.transform.position, MachineVolume.Value * 0.5f);
                }
                yield return null;
            }
            // Only Jackpot sets three matching sevens. Other outcomes keep whatever the spin
            // landed on.
            if (o.Key == "Jackpot") phoneReels = new[] { "7", "7", "7" };
            phoneSpinning = false;

            Character ch = Character.localCharacter;
            if (ch == null) yield break;
            phoneResult = o.Name;
            phoneResultTime = Time.time;
            phoneResultBad = badKeys.Contains(o.Key);
            Say(o.Name);
            // skipEat is set because PhoneSpin already took the item. Errors in the outcome are
            // logged and the flag is still cleared.
            skipEat = true;
            try { o.Run(ch); }
            catch (Exception e) { Logger.LogError("Phone outcome failed: " + e); }
            finally { skipEat = false; }
            PlayResult(o, null);
        }

        private static readonly string[] reelSymbols = { "7", "$", "BAR", "?", "!", "%", "#", "X" };
        static readonly Dictionary<string, Color> symbolColors = new()
        {
            { "7", new Color(0.95f, 0.1f, 0.15f) }, { "$", new Color(0.1f, 0.65f, 0.2f) },
            { "BAR", new Color(0.1f, 0.1f, 0.1f) }, { "?", new Color(0.55f, 0.15f, 0.85f) },
            { "!", new Color(1f, 0.5f, 0f) }, { "%", new Color(0.1f, 0.45f, 0.95f) },
            { "#", new Color(0.85f, 0.1f, 0.6f) }, { "X", new Color(0.3f, 0.3f, 0.3f) }
        };

        /// <summary>
        /// Draws the phone on the right of the screen, scaled by screen height (clamped 0.5 to 3)
        /// and PhoneScale: frame, screen gradient, result flash, marquee dots, title, reels, then a
        /// status line with either a countdown or buttons for the first three slots.
        /// </summary>
        void DrawPhone()
        {
            Character ch = Character.localCharacter;
            if (ch == null) return;
            if (texGrad == null)
            {
                texWhite = Texture2D.whiteTexture;
                texGrad = VGrad(new Color(0.35f, 0.05f, 0.55f), new Color(0.9f, 0.1f, 0.45f));
                texGold = VGrad(new Color(1f, 0.92f, 0.45f), new Color(0.8f, 0.5f, 0.05f));
                // button: gold to orange
                texBtnGrad = VGrad(new Color(1f, 0.85f, 0.2f), new Color(1f, 0.45f, 0.05f));
                texBtnGradHover = VGrad(new Color(1f, 1f, 0.55f), new Color(1f, 0.65f, 0.15f));
                texDot = Disc(32);
            }
            float now = Time.time;
            // Example: at 1440 px with scale 1, ui is about 1.333, giving a phone about 506 by 960
            // px.
            float ui = Mathf.Clamp(Screen.height / 1080f, 0.5f, 3f) * PhoneScale.Value;
            float w = 380f * ui, h = 720f * ui;
            // the phone sways slightly
            float tilt = Mathf.Sin(now * 2f) * 4f * ui;
            Rect body = new Rect(Screen.width - w - 50f * ui, (Screen.height - h) / 2f + tilt, w, h);
            // gold frame around the phone
            Fill(new Rect(body.x - 6f * ui, body.y - 6f * ui, w + 12f * ui, h + 12f * ui), texGold, Color.white);
            Fill(body, texWhite, new Color(0.08f, 0.05f, 0.1f));
            // screen area, speaker and home button
            Rect screen = new Rect(body.x + 16f * ui, body.y + 44f * ui, w - 32f * ui, h - 88f * ui);
            Fill(new Rect(body.x + w / 2f - 40f * ui, body.y + 18f * ui, 80f * ui, 9f * ui), texWhite, new Color(0.25f, 0.25f, 0.3f));
            Fill(new Rect(body.x + w / 2f - 24f * ui, body.y + h - 34f * ui, 48f * ui, 22f * ui), texWhite,
                new Color(0.25f, 0.25f, 0.3f));
            Fill(screen, texGrad, Color.white);

            // flash after a result
            float since = now - phoneResultTime;
            if (since < 1.5f && !phoneSpinning)
            {
                float flash = (1f - since / 1.5f) * (0.5f + 0.5f * Mathf.Sin(now * 30f));
                Color c = phoneResultBad ? new Color(1f, 0.0f, 0f, flash * 0.5f) : new Color(0.2f, 1f, 0.3f, flash * 0.5f);
                Fill(screen, texWhite, c);
            }

            // marquee lights around the screen
            int cols = 9;
            float dotSize = 12f * ui;
            // The marquee steps 14 times a second while spinning and 4 otherwise. Every third dot
            // is lit.
            int phase = phoneSpinning ? Mathf.FloorToInt(now * 14f) : Mathf.FloorToInt(now * 4f);
            int idx = 0;
            for (int edge = 0; edge < 4; edge++)
            {
                for (int i = 0; i < cols; i++, idx++)
                {
                    float t = (i + 0.5f) / cols;
                    Vector2 pos;
                    if (edge == 0) pos = new Vector2(screen.x + t * screen.width, screen.y + 8f * ui);
                    else if (edge == 1) pos = new Vector2(screen.xMax - 8f * ui, screen.y + t * screen.height);
                    else if (edge == 2) pos = new Vector2(screen.xMax - t * screen.width, screen.yMax - 8f * ui);
                    else pos = new Vector2(screen.x + 8f * ui, screen.yMax - t * screen.height);
                    // idx runs from 0 to 35 around the four edges in order, so the lit pattern
                    // moves around the screen.
                    bool on = (idx + phase) % 3 == 0;
                    Fill(new Rect(pos.x - dotSize / 2f, pos.y - dotSize / 2f, dotSize, dotSize), texDot,
                        on ? new Color(1f, 0.95f, 0.4f) : new Color(1f, 0.6f, 0.2f, 0.35f));
                }
            }

            GUIStyle neon = new GUIStyle(GUI.skin.label)
            {
                font = GetFont(), fontSize = Mathf.RoundToInt(40f * ui), alignment = TextAnchor.MiddleCenter
            };
            GUIStyle small = new GUIStyle(GUI.skin.label)
            {
                font = GetFont(), fontSize = Mathf.RoundToInt(18f * ui), alignment = TextAnchor.MiddleCenter
            };
            GUIStyle status = new GUIStyle(GUI.skin.label)
            {
                font = GetFont(), fontSize = Mathf.RoundToInt(22f * ui), alignment = TextAnchor.MiddleCenter, wordWrap = true
            };
            GUIStyle reel = new GUIStyle(GUI.skin.label)
            {
                font = GetFont(), fontSize = Mathf.RoundToInt(48f * ui), alignment = TextAnchor.MiddleCenter
            };
            reel.normal.textColor = Color.white;
            GUIStyle btn = new GUIStyle(GUI.skin.button)
            {
                font = GetFont(), fontSize = Mathf.RoundToInt(24f * ui),
                wordWrap = true, alignment = TextAnchor.MiddleCenter
            };
            btn.normal.background = texBtnGrad;
            btn.hover.background = texBtnGradHover;
            btn.active.background = texBtnGradHover;
            btn.normal.textColor = btn.hover.textColor = btn.active.textColor =
                new Color(0.35f, 0.05f, 0.1f);

            float pad = 22f * ui;
            float cx = screen.x + pad, cw = screen.width - 2f * pad;
            float cy = screen.y + pad;
            Color neonColor = Color.HSVToRGB((now * 0.25f) % 1f, 0.7f, 1f);
            float pulse = 1f + 0.06f * Mathf.Sin(now * 6f);  // title beats
            // The title rect widens with pulse and stays centered.
            Rect title = new Rect(cx - cw * (pulse - 1f) / 2f, cy, cw * pulse, 50f * ui);
            DrawOutlined(title, "АВТОМАТ", neon, neonColor, 1f);
            cy += 48f * ui;
            DrawOutlined(new Rect(cx, cy, cw, 24f * ui), "казино в кармане", small, new Color(1f, 0.9f, 0.6f), 1f);
            cy += 38f * ui;

            // golden rim behind reels
            float reelH = 96f * ui;
            Fill(new Rect(cx - 6f * ui, cy - 6f * ui, cw + 12f * ui, reelH + 12f * ui), texGold, Color.white);
            float rw = (cw - 16f * ui) / 3f;
            for (int i = 0; i < 3; i++)
            {
                Rect r = new Rect(cx + i * (rw + 8f * ui), cy, rw, reelH);
                Fill(r, texWhite, new Color(0.98f, 0.97f, 0.92f));
                // shading at the top and bottom of the reel
                Fill(new Rect(r.x, r.y, r.width, reelH * 0.18f), texWhite, new Color(0, 0, 0, 0.12f));
                Fill(new Rect(r.x, r.yMax - reelH * 0.18f, r.width, reelH * 0.18f), texWhite, new Color(0, 0, 0, 0.12f));
                Color sym;
                if (!symbolColors.TryGetValue(phoneReels[i], out sym)) sym = Color.black;
                Color old = GUI.color;
                GUI.color = sym;
                float wob = phoneSpinning && (now - phoneSpinStart) < SpinSeconds.Value * (0.5f + 0.25f * i)
                    ? Mathf.Sin(now * 60f + i) * 8f * ui : 0f;
                GUI.Label(new Rect(r.x, r.y + wob, r.width, r.height), phoneReels[i], reel);
                GUI.color = old;
            }
            cy += reelH + 24f * ui;

            if (phoneSpinning)
            {
                // One to three dots, changing four times a second.
                string dots = new string('.', 1 + Mathf.FloorToInt(now * 4f) % 3);
                DrawOutlined(new Rect(cx, cy, cw, 44f * ui), "КРУТИМ" + dots, status, Color.white, 1f);
            }
            else
            {
                if (phoneResult.Length > 0)
                {
                    Color rc = phoneResultBad ? new Color(1f, 0.45f, 0.45f) : new Color(0.55f, 1f, 0.5f);
                    // the result starts white and fades to its color
                    if (since < 1.5f) rc = Color.Lerp(Color.white, rc, since / 1.5f);
                    DrawOutlined(new Rect(cx, cy, cw, 80f * ui), phoneResult, status, rc, 1f);
                    cy += 90f * ui;
                }
                float wait = nextPhoneSpin - now;
                if (wait > 0f)
                {
                    int left = Mathf.CeilToInt(wait);
                    DrawOutlined(new Rect(cx, cy, cw, 34f * ui), "Следующий спин через", status, Color.white, 1f);
                    // Minutes and zero-padded seconds, so 125 s shows 2:05.
                    DrawOutlined(new Rect(cx, cy + 34f * ui, cw, 50f * ui),
                        (left / 60) + ":" + (left % 60).ToString("00"),
                        new GUIStyle(neon) { fontSize = Mathf.RoundToInt(36f * ui) }, new Color(1f, 0.9f, 0.3f), 1f);
                }
                else
                {
                    DrawOutlined(new Rect(cx, cy, cw, 34f * ui), "Что скормишь автомату?", status, Color.white, 1f);
                    cy += 44f * ui;
                    ItemSlot[] slots = ch.player.itemSlots;
                    bool any = false;
                    // Only the first three inventory slots are offered.
                    for (int i = 0; i < slots.Length && i < 3; i++)
                    {
                        if (slots[i].IsEmpty()) continue;
                        any = true;
                        string name;
                        // If naming throws, the prefab's object name is used, or ? when there is
                        // no prefab.
                        try { name = slots[i].prefab.GetItemName(slots[i].data); }
                        catch { name = slots[i].prefab != null ? slots[i].prefab.name : "?"; }
                        Rect br = new Rect(cx, cy, cw, 58f * ui);
                        float wob = Mathf.Sin(now * 5f + i) * 3f * ui;  // buttons rock
                        br = new Rect(br.x - wob, br.y - wob / 2f, br.width + wob * 2f, br.height + wob);
                        // A click spins with that slot's item. PhoneSpin checks the cooldown again
                        // and that the slot is not empty.
                        if (GUI.Button(br, name, btn)) PhoneSpin(ch, i);
                        cy += 68f * ui;
                    }
                    if (!any) DrawOutlined(new Rect(cx, cy, cw, 60f * ui), "В карманах пусто :(", status, Color.white, 1f);
                }
                DrawOutlined(new Rect(cx, screen.yMax - 44f * ui, cw, 30f * ui), "[" + KeyPhone.Value + "] убрать телефон",
                    new GUIStyle(small) { fontSize = Mathf.RoundToInt(15f * ui) }, new Color(1f, 1f, 1f, 0.85f), 1f);
            }
        }
    }
}
