/*
 * Adds one extra equipment slot for a single item prefab on top of a humanoid's normal gear, using
 * Harmony patches on the game's equip, unequip, equipped-check, weight and visual methods. Slot
 * contents per humanoid and visual state per VisEquipment live in weak tables, so entries
 * disappear with their objects. Equipping records the item, re-runs SetupEquipment by reflection
 * and adds the item's status effect through whichever SEMan.AddStatusEffect overload exists. The
 * unequip, unequip-all and inventory paths reverse this. SetupVisEquipment stores the prefab name,
 * and the next UpdateEquipmentVisuals call attaches or destroys the back-item instance when that
 * name's hash changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace VelraNix
{
    internal static class YumekawaRibbonState
    {
        /// <summary>
        /// Identifies the ribbon by an exact, case-sensitive drop prefab name. A null item, or an
        /// item with no drop prefab, is not a ribbon.
        /// </summary>
        internal static bool Is(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null &&
                string.Equals(item.m_dropPrefab.name, "access_brooch2", StringComparison.Ordinal);
        }

        /// <summary>
        /// GetOrCreateValue means a humanoid never seen before gets an empty entry, so this returns
        /// null rather than throwing.
        /// </summary>
        internal static ItemDrop.ItemData Get(Humanoid humanoid)
        {
            return humanoid == null ? null : Humanoids.GetOrCreateValue(humanoid).Item;
        }

        internal static void Set(Humanoid humanoid, ItemDrop.ItemData item)
        {
            if (humanoid != null)
                Humanoids.GetOrCreateValue(humanoid).Item = item;
        }

        /// <summary>
        /// Invoked by reflection because the method is looked up by name. If that lookup failed at
        /// type init, this does nothing. Re-running it after the slot changes lets the game rebuild
        /// its equipment-dependent state.
        /// </summary>
        internal static void SetupEquipment(Humanoid humanoid)
        {
            if (humanoid != null && SetupEquipmentMethod != null)
                SetupEquipmentMethod.Invoke(humanoid, null);
        }

        /// <summary>
        /// Reads the non-public m_seman field declared on Character. Returns null if the field
        /// cannot be found.
        /// </summary>
        private static object GetSEMan(Humanoid humanoid)
        {
            if (humanoid == null)
                return null;

            FieldInfo field = AccessTools.Field(typeof(Character), "m_seman");
            return field == null ? null : field.GetValue(humanoid);
        }

        internal static void ApplyEquipEffect(Humanoid humanoid, ItemDrop.ItemData item)
        {
            StatusEffect effect = item?.m_shared?.m_equipStatusEffect;
            if (humanoid == null || effect == null)
                return;

            object seMan = GetSEMan(humanoid);
            if (seMan == null)
                return;

            // Makes two passes over the methods. The five-parameter AddStatusEffect overload is
            // preferred, and the four-parameter one is tried only when no five-parameter match
            // exists. If neither exists, an error is logged and no effect is added.
            MethodInfo[] methods = seMan.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (MethodInfo method in methods)
            {
                if (method.Name != "AddStatusEffect")
                    continue;

                ParameterInfo[] p = method.GetParameters();
                if (p.Length != 5 ||
                    p[0].ParameterType != typeof(StatusEffect) ||
                    p[1].ParameterType != typeof(bool) ||
                    p[2].ParameterType != typeof(int) ||
                    p[3].ParameterType != typeof(float) ||
                    p[4].ParameterType != typeof(short))
                    continue;

                // Passes the effect, false, 0, 0f and -1 as a short. The meaning of each argument
                // is defined by the game's method.
                method.Invoke(seMan, new object[] { effect, false, 0, 0f, (short)(-1) });
                Debug.Log("[Brinolix's Yumekawa Weapons] Ribbon equip effect applied: " + effect.name + " hash=" + effect.NameHash());
                return;
            }

            foreach (MethodInfo method in methods)
            {
                if (method.Name != "AddStatusEffect")
                    continue;

                ParameterInfo[] p = method.GetParameters();
                if (p.Length != 4 ||
                    p[0].ParameterType != typeof(StatusEffect) ||
                    p[1].ParameterType != typeof(bool) ||
                    p[2].ParameterType != typeof(int) ||
                    p[3].ParameterType != typeof(float))
                    continue;

                method.Invoke(seMan, new object[] { effect, false, 0, 0f });
                Debug.Log("[Brinolix's Yumekawa Weapons] Ribbon equip effect applied: " + effect.name + " hash=" + effect.NameHash());
                return;
            }

            Debug.LogError("[Brinolix's Yumekawa Weapons] Compatible SEMan.AddStatusEffect(StatusEffect, ...) overload not found for ribbon.");
        }

        /// <summary>
        /// Removes the effect by its name hash. The first overload in the reflected array that
        /// matches either (int, bool) or (int) is used. If none matches, nothing is removed and
        /// nothing is logged.
        /// </summary>
        internal static void RemoveEquipEffect(Humanoid humanoid, ItemDrop.ItemData item)
        {
            StatusEffect effect = item?.m_shared?.m_equipStatusEffect;
            if (humanoid == null || effect == null)
                return;

            object seMan = GetSEMan(humanoid);
            if (seMan == null)
                return;

            int hash = effect.NameHash();
            MethodInfo[] methods = seMan.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (MethodInfo method in methods)
            {
                if (method.Name != "RemoveStatusEffect")
                    continue;

                ParameterInfo[] p = method.GetParameters();
                if (p.Length == 2 && p[0].ParameterType == typeof(int) && p[1].ParameterType == typeof(bool))
                {
                    method.Invoke(seMan, new object[] { hash, false });
                    Debug.Log("[Brinolix's Yumekawa Weapons] Ribbon equip effect removed: hash=" + hash);
                    return;
                }
                if (p.Length == 1 && p[0].ParameterType == typeof(int))
                {
                    method.Invoke(seMan, new object[] { hash });
                    Debug.Log("[Brinolix's Yumekawa Weapons] Ribbon equip effect removed: hash=" + hash);
                    return;
                }
            }
        }

        /// <summary>
        /// A null name is stored as an empty string, which UpdateVisual treats as "no ribbon" (hash
        /// 0).
        /// </summary>
        internal static void SetVisualItem(VisEquipment vis, string name)
        {
            if (vis != null)
                Visuals.GetOrCreateValue(vis).ItemName = name ?? "";
        }

        internal static void UpdateVisual(VisEquipment vis)
        {
            if (vis == null)
                return;

            // Skips all work when the hash of the stored name equals the hash last handled, so
            // repeated visual updates are cheap. Example: after an unequip the name becomes "",
            // giving hash 0. That differs from the old hash, so the old instances are destroyed,
            // and the method returns before attaching anything.
            VisState state = Visuals.GetOrCreateValue(vis);
            int hash = string.IsNullOrEmpty(state.ItemName) ? 0 : StringExtensionMethods.GetStableHashCode(state.ItemName);
            if (state.CurrentHash == hash)
                return;

            if (state.Instances != null)
            {
                foreach (GameObject instance in state.Instances)
                {
                    if (instance != null)
                        UnityEngine.Object.Destroy(instance);
                }
                state.Instances = null;
            }

            // The hash is recorded before the attach is attempted. If the method is missing or
            // returns null, the attach is not retried until the name changes.
            state.CurrentHash = hash;
            if (hash == 0)
                return;

            if (AttachBackItemMethod == null)
            {
                Debug.LogError("[Brinolix's Yumekawa Weapons] VisEquipment.AttachBackItem(int,int,bool,int) not found; ribbon visual cannot be attached.");
                return;
            }

            // Passes the name hash, -1, false and 0. The returned GameObject is the spawned
            // instance, which is tracked so it can be destroyed later.
            GameObject instanceGo = AttachBackItemMethod.Invoke(vis, new object[] { hash, -1, false, 0 }) as GameObject;
            if (instanceGo != null)
            {
                state.Instances = new List<GameObject> { instanceGo };
                YumekawaWeaponsPlugin.ApplyRibbonRuntimeTransform(instanceGo);
            }
            else
            {
                Debug.LogWarning("[Brinolix's Yumekawa Weapons] AttachBackItem returned null for ribbon hash=" + hash);
            }
        }

        /// <summary>
        /// Entries in these tables live only as long as their key object.
        /// </summary>
        private static readonly ConditionalWeakTable<Humanoid, HumanoidState> Humanoids =
            new ConditionalWeakTable<Humanoid, HumanoidState>();
        private static readonly ConditionalWeakTable<VisEquipment, VisState> Visuals =
            new ConditionalWeakTable<VisEquipment, VisState>();
        /// <summary>
        /// Both methods are resolved once at type init and are null if the game type lacks them.
        /// </summary>
        private static readonly MethodInfo SetupEquipmentMethod =
            AccessTools.Method(typeof(Humanoid), "SetupEquipment");
        private static readonly MethodInfo AttachBackItemMethod =
            AccessTools.Method(typeof(VisEquipment), "AttachBackItem", new[] { typeof(int), typeof(int), typeof(bool), typeof(int) });

        private sealed class HumanoidState
        {
            internal ItemDrop.ItemData Item;
        }

        private sealed class VisState
        {
            internal List<GameObject> Instances;
            internal int CurrentHash;
            internal string ItemName = "";
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class YumekawaRibbonEquipPatch
    {
        /// <summary>
        /// Runs after the original EquipItem and, for a ribbon, forces __result to true. A
        /// different ribbon already in the slot is unequipped first through the patched
        /// UnequipItem, which clears the slot and removes its effect, and the visuals are then
        /// refreshed. Re-equipping the same item skips that step but re-applies the effect.
        /// </summary>
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result,
            bool triggerEquipEffects, VisEquipment ___m_visEquipment)
        {
            if (!YumekawaRibbonState.Is(item))
                return;

            ItemDrop.ItemData current = YumekawaRibbonState.Get(__instance);
            if (current != null && current != item)
            {
                __instance.UnequipItem(current, triggerEquipEffects);
                if (___m_visEquipment != null)
                    ___m_visEquipment.UpdateEquipmentVisuals();
            }

            // The slot is set before SetupEquipment and ApplyEquipEffect run, so anything reading
            // it through the patches here already sees the new item.
            YumekawaRibbonState.Set(__instance, item);
            item.m_equipped = true;
            __result = true;
            YumekawaRibbonState.SetupEquipment(__instance);
            YumekawaRibbonState.ApplyEquipEffect(__instance, item);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class YumekawaRibbonUnequipPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Acts only when the item is the one recorded in the ribbon slot. The original
            // UnequipItem has already run. The order is: clear the slot, rebuild equipment, then
            // remove the effect.
            if (item != null && item == YumekawaRibbonState.Get(__instance))
            {
                YumekawaRibbonState.Set(__instance, null);
                YumekawaRibbonState.SetupEquipment(__instance);
                YumekawaRibbonState.RemoveEquipEffect(__instance, item);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipAllItems")]
    internal static class YumekawaRibbonUnequipAllPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            // Routes through UnequipItem, passing false, so the unequip postfix does the cleanup.
            ItemDrop.ItemData item = YumekawaRibbonState.Get(__instance);
            if (item != null)
                __instance.UnequipItem(item, false);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "IsItemEquiped")]
    internal static class YumekawaRibbonIsEquippedPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Can only turn the result to true for the recorded ribbon. It never reports an item
            // as not equipped.
            if (item != null && item == YumekawaRibbonState.Get(__instance))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "IsEquipable")]
    internal static class YumekawaRibbonIsEquipablePatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref bool __result)
        {
            // Makes the ribbon equipable whatever the original check returned.
            if (YumekawaRibbonState.Is(__instance))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "GetEquipmentWeight")]
    internal static class YumekawaRibbonWeightPatch
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            // Adds the ribbon's shared weight on top of the game's total for the normal slots.
            ItemDrop.ItemData item = YumekawaRibbonState.Get(__instance);
            if (item != null)
                __result += item.m_shared.m_weight;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    internal static class YumekawaRibbonSetupVisPatch
    {
        private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            ItemDrop.ItemData item = YumekawaRibbonState.Get(__instance);
            // Stores the ribbon prefab name, or "" when the slot is empty or holds a non-ribbon,
            // for this VisEquipment. The actual attach happens later in UpdateVisual.
            YumekawaRibbonState.SetVisualItem(visEq, YumekawaRibbonState.Is(item) ? item.m_dropPrefab.name : "");
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    internal static class YumekawaRibbonUpdateVisualPatch
    {
        private static void Prefix(VisEquipment __instance)
        {
            // Runs as a prefix, so the ribbon instance is synced before the original visual update
            // runs.
            YumekawaRibbonState.UpdateVisual(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class YumekawaRibbonInventoryPatch
    {
        /// <summary>
        /// Checks only the local player's own inventory. If the recorded ribbon is no longer in it,
        /// the slot is cleared directly rather than through UnequipItem, then equipment is rebuilt
        /// and the effect removed.
        /// </summary>
        private static void Prefix(Inventory __instance)
        {
            Player player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory())
                return;

            ItemDrop.ItemData item = YumekawaRibbonState.Get(player);
            if (item != null && !__instance.ContainsItem(item))
            {
                YumekawaRibbonState.Set(player, null);
                YumekawaRibbonState.SetupEquipment(player);
                YumekawaRibbonState.RemoveEquipEffect(player, item);
            }
        }
    }
}
