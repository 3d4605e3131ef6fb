// Stand-in for the LethalLib library's network prefab and scrap registration (LethalLib.Modules).
// A network prefab is a registered prefab tree that is not live in the world; registered scrap
// waits in scrapItems for the round, which lists it after the game's own items. Not LethalLib.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name) { isPrefab = true };
            prefab.AddComponent<NetworkObject>().PrefabName = name;
            NetworkManager.Singleton?.AddNetworkPrefab(prefab);
            return prefab;
        }
    }

    public static class Items
    {
        public sealed class ScrapItem
        {
            public Item item;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
        }

        public static readonly List<ScrapItem> scrapItems = new List<ScrapItem>();

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags) =>
            scrapItems.Add(new ScrapItem { item = spawnableItem, rarity = rarity, spawnLevels = levelFlags });
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes { None = 0, All = ~0 }
    }
}
