// Stand-in for the game's items: items and their data, actions, slots, the player's inventory and the item database.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        public bool IsSome { get; private set; }
        public T Value { get; private set; }
        public static Optionable<T> Some(T v) => new Optionable<T> { IsSome = true, Value = v };
        public static Optionable<T> None => default;
    }
}

[Serializable]
public class ItemUIData
{
    public string itemName;
    public Texture2D icon;
    public bool hasAltIcon, hasMainInteract, hasSecondInteract, canBackpack, canPocket;
    public string mainInteractPrompt;
}

public enum DataEntryKey { UsesHP }

public abstract class DataEntryValue { }

public class FloatItemData : DataEntryValue
{
    public float Value;
}

public class ItemInstanceData
{
    public readonly Dictionary<DataEntryKey, DataEntryValue> data = new();

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out var v) ? v as T : null;
        return value != null;
    }
}

public class Item : MonoBehaviour
{
    public ushort itemID;
    public int carryWeight = 1;
    public ItemUIData UIData = new();
    public ItemInstanceData data;
    public Character holderCharacter;

    public string GetItemName(ItemInstanceData instanceData = null) => UIData.itemName;

    public void SetUseRemainingPercentage(float p)
    {
        if (!data.TryGetDataEntry(DataEntryKey.UsesHP, out FloatItemData hp)) data.data[DataEntryKey.UsesHP] = hp = new FloatItemData();
        hp.Value = p;
    }

    // Stand-in rule: eating removes the item from the holder's hand and empties its slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Consume(int consumerID)
    {
        Character ch = holderCharacter;
        if (ch == null) { Destroy(gameObject); return; }
        var slot = ch.refs.items.currentSelectedSlot;
        if (ch.data.currentItem == this) ch.refs.items.DestroyHeldItemRpc();
        if (slot.IsSome) ch.player.EmptySlot(slot, true);
        ch.refs.afflictions.UpdateWeight();
    }
}

public class Backpack : Item { }

public abstract class ItemActionBase : MonoBehaviour
{
    public Item item => GetComponent<Item>();
    public abstract void RunAction();
}

public class Action_Consume : ItemActionBase
{
    public override void RunAction() => item.Consume(item.holderCharacter.photonView.ViewID);
}

public class Action_RestoreHunger : ItemActionBase
{
    public float restorationAmount = 0.2f;
    public override void RunAction()
    {
        var aff = item.holderCharacter.refs.afflictions;
        aff.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, aff.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger) - restorationAmount);
    }
}

public class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;
    public bool IsEmpty() => prefab == null;
    public void EmptyOut() { prefab = null; data = null; }
}

public class Player : MonoBehaviour
{
    public Character character;
    public ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot() };

    public void EmptySlot(Optionable<byte> slot, bool fromRPC)
    {
        if (!slot.IsSome) return;
        var items = character.refs.items;
        if (items.currentSelectedSlot.IsSome && items.currentSelectedSlot.Value == slot.Value) items.DestroyHeldItemRpc();
        itemSlots[slot.Value].EmptyOut();
    }
}

public class CharacterItems : MonoBehaviour
{
    public Character character;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;

    // Holds the slot's item: a copy of its prefab in the hand, sharing the slot's data.
    public void EquipSlot(Optionable<byte> slot)
    {
        DestroyHeldItemRpc();
        currentSelectedSlot = slot;
        if (!slot.IsSome || character.player.itemSlots[slot.Value].IsEmpty()) return;
        ItemSlot s = character.player.itemSlots[slot.Value];
        Item item = Instantiate(s.prefab, transform);
        item.transform.localPosition = new Vector3(0.3f, 1.2f, 0.4f);
        item.data = s.data;
        item.holderCharacter = character;
        character.data.currentItem = item;
    }

    public void DestroyHeldItemRpc()
    {
        if (character.data.currentItem != null) Destroy(character.data.currentItem.gameObject);
        character.data.currentItem = null;
    }

    // Stand-in rule: the new item goes into the first free slot and is held; with none free, the held item is
    // dropped into the world and the new one takes its slot.
    void SpawnItemInHand(string prefabName)
    {
        if (!ItemDatabase.TryGetItem(prefabName, out Item prefab)) return;
        ItemSlot[] slots = character.player.itemSlots;
        int free = Array.FindIndex(slots, s => s.IsEmpty());
        if (free < 0)
        {
            free = currentSelectedSlot.IsSome ? currentSelectedSlot.Value : 0;
            ItemDatabase.Add(slots[free].prefab, character.Center + character.data.lookDirection);
        }
        slots[free].prefab = prefab;
        slots[free].data = new ItemInstanceData();
        EquipSlot(Optionable<byte>.Some((byte)free));
        character.refs.afflictions.UpdateWeight();
    }

    // Stand-in rule: a primary use runs each of the held item's actions.
    internal void UseHeld()
    {
        Item item = character.data.currentItem;
        if (item == null || !character.input.usePrimaryWasPressed) return;
        foreach (var action in item.GetComponents<ItemActionBase>()) action.RunAction();
    }
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new();

    public static bool TryGetItem(ushort id, out Item item) => Instance.itemLookup.TryGetValue(id, out item);

    public static bool TryGetItem(string prefabName, out Item item)
    {
        foreach (var it in Instance.itemLookup.Values)
            if (it != null && it.name == prefabName) { item = it; return true; }
        item = null;
        return false;
    }

    // Into the world, lying at that position.
    public static Item Add(Item item, Vector3 position)
    {
        Item copy = Instantiate(item);
        copy.transform.position = position;
        copy.data = new ItemInstanceData();
        return copy;
    }
}
