// Stand-in for PEAKLib (PEAKLib.Core, PEAKLib.Items), the modding library that registers new items with the game.
using System.Collections.Generic;
using BepInEx;

namespace PEAKLib.Core
{
    public class ModDefinition
    {
        static readonly Dictionary<string, ModDefinition> mods = new();
        public List<Items.ItemContent> Content { get; } = new();

        public static ModDefinition GetOrCreate(BepInPlugin metadata)
        {
            if (!mods.TryGetValue(metadata.GUID, out var mod)) mods[metadata.GUID] = mod = new ModDefinition();
            return mod;
        }
    }
}

namespace PEAKLib.Items
{
    public class ItemContent
    {
        public Item Item { get; }
        public ItemContent(Item item) { Item = item; }

        // Into the game's item database under the first free item ID.
        public void Register(Core.ModDefinition mod)
        {
            var db = SingletonAsset<ItemDatabase>.Instance;
            ushort id = 1;
            while (db.itemLookup.ContainsKey(id)) id++;
            Item.itemID = id;
            db.itemLookup[id] = Item;
            mod.Content.Add(this);
        }
    }
}
