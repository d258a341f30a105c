// Stand-in host side of Unity's engine: what the player loop, the keyboard, the mouse and the screen get from the
// example and tests. Not Unity API.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace StandIn
{
    public static class EngineHost
    {
        static readonly HashSet<Key> held = new(), once = new();
        public static bool primaryUse;
        // The mouse's look movement and a stick's move direction, held until changed.
        public static Vector2 look, move;

        // Every log line: level, source, message.
        public static Action<string, string, object> Log { get => Frame.log; set => Frame.log = value; }
        public static void Print(string level, string source, object message) => Frame.Print(level, source, message);

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Keyboard.current.SetFrame(held.Concat(once).ToList());
                Frame.Step(1f / 60f);
                once.Clear();
                primaryUse = false;
            }
        }
        public static void Seconds(float s) => Frames(Mathf.Max(1, Mathf.RoundToInt(s * 60f)));

        public static void Press(params Key[] keys) { once.UnionWith(keys); Frames(1); }
        public static void Hold(Key k) => held.Add(k);
        public static void Release(Key k) => held.Remove(k);
        public static void Use() { primaryUse = true; Frames(1); }
        public static void Click(string text) { GUI.click = text; Frames(1); }

        public static IReadOnlyList<string> Screen => GUI.lastFrame;
        public static List<string> TakeSounds() { var s = AudioSource.played.ToList(); AudioSource.played.Clear(); return s; }

        public static Shader RegisterShader(string name, params string[] props) => Shader.Register(name, props);
        public static void SetPipeline(RenderPipelineAsset asset) => GraphicsSettings.currentRenderPipeline = asset;
        public static UniversalRenderPipelineAsset UrpAsset(ScriptableRendererData renderer) => new UniversalRenderPipelineAsset(renderer);
        public static void LoadScene(string name) => UnityEngine.SceneManagement.SceneManager.Load(name);

        public static IEnumerable<GameObject> Objects => GameObject.all.Where(g => g.activeInHierarchy).ToList();

        // The render state `state` prints: the camera as last rendered, volumes, scale and filter, renderer features.
        public static IEnumerable<string> RenderState()
        {
            var (pos, rot, fov) = RenderPipelineManager.lastMain;
            yield return $"camera {pos} rotation {rot} fov {fov:F1}; cursor {Cursor.lockState} visible {Cursor.visible}";
            foreach (var v in UnityEngine.Object.FindObjectsOfType<Volume>())
                foreach (var c in v.sharedProfile?.components ?? new List<VolumeComponent>())
                    if (c.active && c.Overrides().Any())
                        yield return $"volume {v.name} weight {v.weight:F2} {c.name}: {string.Join(" ", c.Overrides())}";
            if (UniversalRenderPipeline.asset is { } a)
            {
                yield return $"renderScale {a.renderScale:F2} filter {a.upscalingFilter}";
                foreach (var r in a.renderers)
                    foreach (var f in r.rendererFeatures)
                        yield return $"feature {f.name} {(f.isActive ? "on" : "off")}";
            }
        }
    }
}
