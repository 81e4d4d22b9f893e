// Stands in for PEAKLib.Core (ModDefinition, NetworkPrefabManager) and PEAKLib.Items
// (ItemContent): registering a mod's network prefabs and items. Written from the callers in
// src/Runtime only. Prefabs become instantiable through the Photon stand-in's prefab registry
// (PhotonNetwork.RegisterPrefab).
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace PEAKLib.Core
{
    /// <summary>One definition per plugin GUID.</summary>
    public class ModDefinition
    {
        private static readonly Dictionary<string, ModDefinition> definitions = new Dictionary<string, ModDefinition>();

        public string Id { get; }
        public string Name { get; }
        public string Version { get; }
        /// <summary>What the mod registered (ItemContent and prefab names).</summary>
        public List<object> Content { get; } = new List<object>();

        private ModDefinition(string id, string name, string version)
        {
            Id = id;
            Name = name;
            Version = version;
        }

        public static ModDefinition GetOrCreate(BepInPlugin bepInPlugin)
        {
            string id = bepInPlugin == null ? "" : bepInPlugin.GUID;
            if (!definitions.TryGetValue(id, out ModDefinition mod))
            {
                mod = new ModDefinition(id, bepInPlugin == null ? "" : bepInPlugin.Name, bepInPlugin == null || bepInPlugin.Version == null ? "" : bepInPlugin.Version.ToString());
                definitions.Add(id, mod);
            }
            return mod;
        }

        /// <summary>Stand-in only: forgets every definition (test reset).</summary>
        public static void ClearAll() => definitions.Clear();
    }

    public static class NetworkPrefabManager
    {
        /// <summary>Makes the prefab instantiable over the network as folder + prefab.name.</summary>
        public static void RegisterNetworkPrefab(ModDefinition mod, string folder, GameObject prefab)
        {
            string name = (folder ?? "") + prefab.name;
            PhotonNetwork.RegisterPrefab(name, prefab);
            if (mod != null) mod.Content.Add(name);
        }
    }
}

namespace PEAKLib.Items
{
    using PEAKLib.Core;

    /// <summary>An item a mod adds to the game.</summary>
    public class ItemContent
    {
        public const string ItemFolder = "0_Items/";

        public Item Item { get; }

        public ItemContent(Item item) { Item = item; }

        /// <summary>
        /// Gives the item a fresh unused itemID, puts it into ItemDatabase and makes it
        /// instantiable as "0_Items/" + item.name. Registering the same item again changes nothing.
        /// </summary>
        public ItemContent Register(ModDefinition owner)
        {
            if (ItemDatabase.TryGetItem(Item.itemID, out Item existing) && existing == Item) return this;
            Item.itemID = ItemDatabase.NextFreeID();
            ItemDatabase.Add(Item);
            NetworkPrefabManager.RegisterNetworkPrefab(owner, ItemFolder, Item.gameObject);
            if (owner != null) owner.Content.Add(this);
            return this;
        }
    }
}
