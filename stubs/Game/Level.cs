// Stand-in for the game's level and the host's hand in it: builds the scene the example and tests load, and
// does what a player or the game would (move, select, give, biome, die, campfires). Not the game's API.
using System;
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Zorro.Core;

namespace StandIn
{
    public static class GameHost
    {
        public static Character Me, Friend;

        public static void BuildLevel()
        {
            EngineHost.RegisterShader("Universal Render Pipeline/Lit", "_BaseMap", "_Metallic", "_Smoothness", "_Cull", "_EmissionColor");
            EngineHost.RegisterShader("Universal Render Pipeline/Simple Lit", "_BaseMap", "_Smoothness", "_Cull");
            EngineHost.RegisterShader("Universal Render Pipeline/Unlit", "_BaseMap", "_Cull");
            EngineHost.RegisterShader("Sprites/Default");
            EngineHost.RegisterShader("GUI/Text Shader");
            EngineHost.SetPipeline(EngineHost.UrpAsset(new ScriptableRendererData { name = "ForwardRenderer" }));

            var ground = new GameObject("Ground");
            var box = ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(2000f, 1f, 2000f);

            var db = ScriptableObject.CreateInstance<ItemDatabase>();
            ItemDatabase.Instance = db;
            var prefabs = new GameObject("ItemPrefabs");
            prefabs.SetActive(false);
            Item food = AddItem<Item>(db, prefabs, 1, "Granola Bar", 1);
            food.gameObject.AddComponent<Action_RestoreHunger>();
            food.gameObject.AddComponent<Action_Consume>();
            Item mix = AddItem<Item>(db, prefabs, 2, "TrailMix", 1);
            mix.gameObject.AddComponent<Action_RestoreHunger>();
            mix.gameObject.AddComponent<Action_Consume>();
            Item compass = AddItem<Item>(db, prefabs, 3, "Compass", 1);
            compass.gameObject.AddComponent<Rigidbody>();
            compass.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            AddItem<Item>(db, prefabs, 4, "Rope", 3);
            AddItem<Backpack>(db, prefabs, 5, "Backpack", 2);
            AddItem<Item>(db, prefabs, 6, "RescueHook_Infinite", 2);

            var me = new Photon.Realtime.Player("Me", 1);
            var friend = new Photon.Realtime.Player("Friend", 2);
            PhotonHost.Join(me, friend);
            Me = AddCharacter("Me", me, 1001, new Vector3(0f, 0f, 5f));
            Friend = AddCharacter("Friend", friend, 2001, new Vector3(3f, 0f, 5f));
            Character.localCharacter = Me;
            Me.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.3f);
            for (int i = 0; i < 3; i++) Give(new[] { "Granola Bar", "Compass", "Rope" }[i], i);
            Select(0);

            AddCampfire("Campfire_Start", Vector3.zero, true);
            AddCampfire("Campfire (1)", new Vector3(20f, 0f, 0f), false);

            var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
            camGo.AddComponent<Camera>().fieldOfView = 70f;
            camGo.AddComponent<MainCamera>();
            new GameObject("Map").AddComponent<MapHandler>().currentBiome = Biome.BiomeType.Shore;
        }

        static T AddItem<T>(ItemDatabase db, GameObject holder, ushort id, string name, int weight) where T : Item
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            var item = go.AddComponent<T>();
            item.itemID = id;
            item.carryWeight = weight;
            item.UIData.itemName = name;
            db.itemLookup[id] = item;
            return item;
        }

        static Character AddCharacter(string name, Photon.Realtime.Player owner, int viewId, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            foreach (var (part, y) in new[] { ("Hip", 1f), ("Torso", 1.4f), ("Head", 1.7f) })
            {
                var p = new GameObject(part);
                p.transform.SetParent(go.transform, false);
                p.transform.localPosition = new Vector3(0f, y, 0f);
                p.AddComponent<Rigidbody>();
            }
            var view = go.AddComponent<Photon.Pun.PhotonView>();
            view.ViewID = viewId;
            view.Owner = owner;
            var ch = go.AddComponent<Character>();
            ch.characterName = name;
            ch.refs.afflictions = go.AddComponent<CharacterAfflictions>();
            ch.refs.movement = go.AddComponent<CharacterMovement>();
            ch.refs.items = go.AddComponent<CharacterItems>();
            ch.input = go.AddComponent<CharacterInput>();
            ch.player = go.AddComponent<Player>();
            ch.refs.afflictions.character = ch.refs.movement.character = ch.refs.items.character = ch.player.character = ch;
            return ch;
        }

        public static void Goto(Vector3 at)
        {
            Me.transform.position = at;
            Me.data.isGrounded = false;
            Me.refs.movement.LeaveGround();
        }

        public static void Select(int slot) => Me.refs.items.EquipSlot(Optionable<byte>.Some((byte)slot));

        public static void Give(string name, int slot)
        {
            if (!ItemDatabase.TryGetItem(name, out Item prefab)) throw new ArgumentException("no item " + name);
            Me.player.itemSlots[slot].prefab = prefab;
            Me.player.itemSlots[slot].data = new ItemInstanceData();
            Me.refs.afflictions.UpdateWeight();
        }

        public static void SetBiome(string name) =>
            MapHandler.Instance.currentBiome = (Biome.BiomeType)Enum.Parse(typeof(Biome.BiomeType), name, true);

        public static void Die() => Me.data.dead = true;

        public static void AddCampfire(string name, Vector3 at, bool lit)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<Campfire>().forceLit = lit;
        }

        public static void RemoveCampfire(string name)
        {
            foreach (var fire in UnityEngine.Object.FindObjectsOfType<Campfire>())
                if (fire.name == name) UnityEngine.Object.Destroy(fire.gameObject);
        }

        // The world as `state` prints it.
        public static IEnumerable<string> State()
        {
            Character c = Me;
            var aff = c.refs.afflictions;
            var hip = c.transform.Find("Hip").GetComponent<Rigidbody>();
            yield return $"Me at {c.transform.position} velocity {hip.linearVelocity} grounded {c.data.isGrounded} dead {c.data.dead}";
            yield return "held " + (c.data.currentItem != null ? c.data.currentItem.name : "nothing")
                + " in slot " + (c.refs.items.currentSelectedSlot.IsSome ? c.refs.items.currentSelectedSlot.Value.ToString() : "none")
                + "; slots " + string.Join(", ", c.player.itemSlots.Select((s, i) => i + ":" + (s.IsEmpty() ? "empty" : s.prefab.name)));
            yield return "statuses " + string.Join(" ", Enum.GetValues<CharacterAfflictions.STATUSTYPE>().Select(t => $"{t}={aff.GetCurrentStatus(t):0.000}"));
            yield return "afflictions " + string.Join(", ", aff.afflictionList.Select(a =>
                $"{a.GetAfflictionType()} {a.totalTime - a.timeElapsed:0.#} s left" + (a is Affliction_FasterBoi f ? $" boost {f.moveSpeedMod:0.##}" : "")));
            var m = c.refs.movement;
            yield return $"jumpImpulse {m.jumpImpulse:0.##} movementModifier {m.movementModifier:0.##} speed {m.Speed():0.##} fallCap {m.FallCap}";
            var inp = c.input;
            yield return $"input move {inp.movementInput} look {inp.lookInput} jump {inp.jumpWasPressed} use {inp.usePrimaryWasPressed} sprint {inp.sprintIsPressed} crouch {inp.crouchIsPressed}";
            foreach (var line in EngineHost.RenderState()) yield return line;
            foreach (var go in EngineHost.Objects.Where(g => g.transform.parent == null && g.name != "Ground"))
                yield return $"object {go.name} at {go.transform.position}" + Parts(go.transform, "");
            foreach (var e in PhotonHost.Sent) yield return "sent " + e;
            PhotonHost.Sent.Clear();
            foreach (var s in EngineHost.TakeSounds()) yield return "sound " + s;
        }

        // Named descendants, with their rotation and material colour where they have them.
        static string Parts(Transform t, string path)
        {
            string s = "";
            foreach (Transform child in t)
            {
                if (child.name is "Cube" or "Sphere" or "Capsule" or "Cylinder") continue;
                string p = path + child.name;
                var r = child.GetComponent<Renderer>();
                s += "; " + p + (child.localRotation.eulerAngles != Vector3.zero ? " rot " + child.localRotation : "")
                    + (r != null && r.sharedMaterial != null ? " " + r.sharedMaterial.color : "")
                    + (child.GetComponent<TextMesh>() is TextMesh tm ? " \"" + tm.text + "\"" : "");
                s += Parts(child, p + "/");
            }
            return s;
        }
    }
}
