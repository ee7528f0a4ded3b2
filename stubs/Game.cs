// Stand-in for the game itself (its classes live in the global namespace), which cannot be had
// here: the base item prefabs that the plugin clones, ObjectDB, a player with a helmet slot, its
// inventory, status effects and equipment visuals, and StandInGame.Start for the host to start a
// fresh game. Every member that the plugin patches is NoInlining, so that the patch takes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the characters alone (FNV-1a), the same in every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
    }

    [Serializable]
    public struct DamageModPair
    {
    }
}

public class StatusEffect : ScriptableObject
{
    public Sprite m_icon;

    public int NameHash() => name.GetStableHashCode();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public bool m_equipped;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsEquipable() => m_shared.m_itemType != ItemType.None && Enum.IsDefined(m_shared.m_itemType);

        public enum ItemType
        {
            None,
            OneHandedWeapon,
            TwoHandedWeapon,
            Shield,
            Tool,
            Helmet,
            Shoulder,
            Utility,
            Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public ItemType m_attachOverride;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public bool m_useDurability = true;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_fullAdrenalineSE;
            public float m_maxAdrenaline;
            public float m_movementModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public bool m_centerCamera;
        }
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(int hash) => m_items.Find(item => item != null && item.name.GetStableHashCode() == hash);
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>An effect whose name hash is already active is not added twice.</summary>
    public void AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (!m_statusEffects.Exists(effect => effect.NameHash() == statusEffect.NameHash())) m_statusEffects.Add(statusEffect);
    }

    public void RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash);

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Makes an item as the game does: the prefab's data, with the prefab to drop.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab)
    {
        ItemDrop.ItemData source = prefab.GetComponent<ItemDrop>().m_itemData;
        var item = new ItemDrop.ItemData { m_shared = source.m_shared, m_dropPrefab = prefab };
        m_inventory.Add(item);
        Changed();
        return item;
    }

    public void RemoveItem(ItemDrop.ItemData item)
    {
        m_inventory.Remove(item);
        Changed();
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Where the game tells its listeners that the inventory changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Changed()
    {
    }
}

public class Character : MonoBehaviour
{
    public SEMan m_seman = new SEMan();
}

/// <summary>A character with one equipment slot, the helmet.</summary>
public class Humanoid : Character
{
    public VisEquipment m_visEquipment;
    private readonly Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_helmetItem;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Only a helmet is equipped here. Any other type, weapons and shields included, returns
        // false and stays unequipped, whereas the game equips such items into their own slots.
        if (item == null || !item.IsEquipable() || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Helmet) return false;
        if (m_helmetItem != null) UnequipItem(m_helmetItem, triggerEquipEffects);
        m_helmetItem = item;
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_helmetItem) m_helmetItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipAllItems() => UnequipItem(m_helmetItem, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item == m_helmetItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentWeight() => m_helmetItem != null ? m_helmetItem.m_shared.m_weight : 0f;

    private void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) =>
        visEq.SetHelmetItem(m_helmetItem != null ? m_helmetItem.m_dropPrefab.name : "");
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

/// <summary>Shows what a character wears: the helmet item's "attach" under the head joint.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_helmetJoint;
    public Transform m_backJoint;
    private string m_helmetItem = "";
    private int m_currentHelmetHash;
    private GameObject m_helmetItemInstance;

    public void SetHelmetItem(string name) => m_helmetItem = name;

    private void LateUpdate() => UpdateEquipmentVisuals();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        int hash = string.IsNullOrEmpty(m_helmetItem) ? 0 : m_helmetItem.GetStableHashCode();
        if (hash != m_currentHelmetHash) SetHelmetEquipped(hash);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetHelmetEquipped(int hash)
    {
        m_currentHelmetHash = hash;
        UnityEngine.Object.Destroy(m_helmetItemInstance);
        m_helmetItemInstance = hash == 0 ? null : AttachItem(hash, "attach", m_helmetJoint);
    }

    /// <summary>Attaches the item's "attach_back" under the back joint and returns it.</summary>
    private GameObject AttachBackItem(int hash, int variant, bool isRagdoll, int itemLevel) => AttachItem(hash, "attach_back", m_backJoint);

    private static GameObject AttachItem(int hash, string childName, Transform joint)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        Transform source = prefab != null ? prefab.transform.Find(childName) : null;
        return source != null ? UnityEngine.Object.Instantiate(source.gameObject, joint, false) : null;
    }
}

/// <summary>What the host calls to start a fresh game: the game's prefabs, ObjectDB and a local player.</summary>
public static class StandInGame
{
    private static readonly (string name, ItemDrop.ItemData.ItemType type, float lightning, float pickaxe, float frost, float fire)[] BaseItems =
    {
        ("MaceGold_BloodLightning", ItemDrop.ItemData.ItemType.OneHandedWeapon, 6f, 0f, 0f, 0f),
        ("PickaxeBlackMetal", ItemDrop.ItemData.ItemType.Tool, 0f, 20f, 0f, 0f),
        ("ShieldGold", ItemDrop.ItemData.ItemType.Shield, 0f, 0f, 0f, 0f),
        ("ShieldGoldTower", ItemDrop.ItemData.ItemType.Shield, 0f, 0f, 0f, 0f),
        ("SledgeGold_BloodLightning", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 8f, 0f, 0f, 0f),
        ("SwordGold_BloodLightning", ItemDrop.ItemData.ItemType.OneHandedWeapon, 6f, 0f, 0f, 0f),
        ("SwordGold", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0f, 0f, 0f, 0f),
        ("StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 0f, 0f, 0f, 0f),
        ("AxeGold_BloodLightning", ItemDrop.ItemData.ItemType.OneHandedWeapon, 6f, 0f, 0f, 0f),
        ("THSwordGold_FrostFire", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 0f, 0f, 12f, 10f),
        ("ShieldGoldBuckler", ItemDrop.ItemData.ItemType.Shield, 0f, 0f, 0f, 0f),
        ("StaffLightning", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 5f, 0f, 0f, 0f),
        ("MaceGold", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0f, 0f, 0f, 0f),
        ("StaffThunderBlood", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 7f, 0f, 0f, 0f),
        ("StaffShield", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 0f, 0f, 0f, 0f),
        ("StaffOrbofAhri", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 0f, 0f, 0f, 0f),
        ("THSwordGold_BloodLightning", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 9f, 0f, 0f, 0f),
        ("HelmetCrownofValheim", ItemDrop.ItemData.ItemType.Helmet, 0f, 0f, 0f, 0f),
        ("Lantern_DN", ItemDrop.ItemData.ItemType.Utility, 0f, 0f, 0f, 0f),
        ("CapeFeather", ItemDrop.ItemData.ItemType.Shoulder, 0f, 0f, 0f, 0f)
    };

    /// <summary>Ends the last game's player and makes ObjectDB and the modding library's managers anew.</summary>
    public static Player Start()
    {
        if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        PrefabManager.Reset();
        ItemManager.Reset();
        ObjectDB.instance = new ObjectDB();

        var container = new GameObject("GamePrefabs");
        container.SetActive(false);
        foreach (var item in BaseItems)
        {
            var prefab = new GameObject(item.name);
            prefab.transform.SetParent(container.transform, false);
            NewChild(prefab.transform, "model").AddComponent<Renderer>();
            NewChild(prefab.transform, "attach").AddComponent<Renderer>();
            var damages = new HitData.DamageTypes { m_lightning = item.lightning, m_pickaxe = item.pickaxe, m_frost = item.frost, m_fire = item.fire };
            ItemDrop.ItemData data = prefab.AddComponent<ItemDrop>().m_itemData;
            ItemDrop.ItemData.SharedData shared = data.m_shared;
            shared.m_name = item.name;
            shared.m_itemType = item.type;
            shared.m_damages = damages;
            shared.m_damagesPerLevel = new HitData.DamageTypes { m_lightning = damages.m_lightning / 2, m_pickaxe = damages.m_pickaxe / 4, m_frost = damages.m_frost / 2, m_fire = damages.m_fire / 2 };
            if (item.name == "CapeFeather" || item.name == "HelmetCrownofValheim")
                shared.m_equipStatusEffect = new StatusEffect { name = "SetEffect_" + item.name };
            data.m_dropPrefab = prefab;
            ObjectDB.instance.m_items.Add(prefab);
        }

        var playerObject = new GameObject("Player");
        VisEquipment visEquipment = playerObject.AddComponent<VisEquipment>();
        visEquipment.m_helmetJoint = NewChild(playerObject.transform, "Head").transform;
        visEquipment.m_backJoint = NewChild(playerObject.transform, "BackTool").transform;
        Player player = playerObject.AddComponent<Player>();
        player.m_visEquipment = visEquipment;
        Player.m_localPlayer = player;
        return player;
    }

    private static GameObject NewChild(Transform parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }
}
