// Stand-in for the modding library Jotunn (Jotunn, Jotunn.Configs, Jotunn.Entities, Jotunn.Managers,
// Jotunn.Utils), which cannot be had here: it finds and clones the game's prefabs, adds items to the
// game's ObjectDB, raises OnVanillaPrefabsAvailable when the host says so, and hooks the game's
// helmet attach for its bone reorder. Only what the plugin, the example and the tests use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public sealed class ItemConfig
    {
        public int Amount;
        public string CraftingStation;
        public int MinStationLevel;
        public string Name;
        public string Description;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirement) => Requirements = Requirements.Append(requirement).ToArray();
    }

    public sealed class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemConfig = itemConfig;
        }

        public GameObject ItemPrefab { get; }
        public ItemConfig ItemConfig { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        private readonly GameObject container = new GameObject("PrefabContainer");
        private readonly Dictionary<string, GameObject> clones = new Dictionary<string, GameObject>();

        private PrefabManager() => container.SetActive(false);

        /// <summary>A fresh game makes the managers anew.</summary>
        public static PrefabManager Instance { get; private set; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        internal static void Reset() => Instance = new PrefabManager();

        /// <summary>What the host calls once the game's prefabs are loaded.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) =>
            clones.TryGetValue(name, out GameObject clone) ? clone : ObjectDB.instance?.m_items.Find(item => item.name == name);

        /// <summary>Clones the prefab under an inactive container, so the clone stays out of the scene.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null) return null;
            GameObject clone = UnityEngine.Object.Instantiate(source, container.transform);
            clone.name = name;
            clones[name] = clone;
            return clone;
        }
    }

    public sealed class ItemManager
    {
        private readonly List<CustomItem> items = new List<CustomItem>();

        public static ItemManager Instance { get; private set; } = new ItemManager();

        internal static void Reset() => Instance = new ItemManager();

        /// <summary>Refuses a second item of one name; puts the prefab into the game's ObjectDB.</summary>
        public bool AddItem(CustomItem item)
        {
            if (GetItem(item.ItemPrefab.name) != null) return false;
            items.Add(item);
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            return true;
        }

        public CustomItem GetItem(string name) => items.Find(item => item.ItemPrefab.name == name);
    }
}

namespace Jotunn.Utils
{
    public static class BoneReorder
    {
        private static bool enabled;

        /// <summary>Hooks the game's helmet attach, once, so that each attach calls ReorderBones.</summary>
        public static void ApplyOnEquipmentChanged()
        {
            if (enabled) return;
            new Harmony("com.jotunn.bonereorder").Patch(
                AccessTools.Method(typeof(VisEquipment), "SetHelmetEquipped"),
                postfix: new HarmonyMethod(typeof(BoneReorder), nameof(AfterHelmetAttached)));
            enabled = true;
        }

        public static bool IsReorderingEnabled() => enabled;

        private static void AfterHelmetAttached(VisEquipment __instance, int hash, GameObject ___m_helmetItemInstance)
        {
            if (___m_helmetItemInstance != null)
                ReorderBones(__instance, hash, new List<GameObject> { ___m_helmetItemInstance });
        }

        /// <summary>
        /// Points the skinned meshes of the attached instances at the character's bones. The engine
        /// stand-in has no skeletons, so there is nothing to point them at.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ReorderBones(VisEquipment visEquipment, int itemHash, List<GameObject> instances)
        {
        }
    }
}
