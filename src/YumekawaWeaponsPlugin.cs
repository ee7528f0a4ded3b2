/*
 * Adds custom weapons and wearables to Valheim through Jotunn. Each item is a clone of a vanilla
 * item prefab whose visuals are swapped for models and icons from an asset bundle. Awake binds the
 * config entries, loads the bundle and subscribes RegisterAllItems to
 * PrefabManager.OnVanillaPrefabsAvailable; RegisterAllItems runs once and passes each weapon and
 * wearable definition through RegisterItem. Every live wearable model is recorded in its
 * definition's ActiveModels list, so config SettingChanged handlers can reposition models that
 * already exist. A nested Harmony patch on Jotunn's BoneReorder.ReorderBones skips reordering for
 * mesh-only head items, then queues an end-of-frame coroutine that places the runtime head model.
 * The static Instance field connects that static patch code to this plugin's state.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VelraNix
{
    /// <summary>
    /// BepInDependency on Jotunn's GUID makes BepInEx load Jotunn's plugin before this one, so
    /// PrefabManager and ItemManager exist by the time Awake runs.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class YumekawaWeaponsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Identifies the plugin to BepInEx; the Harmony instance in Awake uses its own id built on
        /// the same prefix.
        /// </summary>
        public const string PluginGUID = "com.brinolix.yumekawaweapons";
        public const string PluginName = "Brinolix's Yumekawa Weapons";
        public const string PluginVersion = "0.0.5";

        /// <summary>
        /// Bundle file name, resolved in Awake against the folder that holds the plugin assembly.
        /// </summary>
        private const string ASSET_BUNDLE_NAME = "yumekawa";

        /// <summary>
        /// Recipe cost for every weapon in BoneFragments: 500 to craft, and 50 more per upgrade
        /// level through AmountPerLevel.
        /// </summary>
        private const int BONE_CRAFT_AMOUNT = 500;
        private const int BONE_UPGRADE_AMOUNT = 50;

        /// <summary>
        /// Every item, weapon or wearable, is crafted at the workbench from station level 1.
        /// </summary>
        private const string CRAFTING_STATION = "piece_workbench";
        private const int CRAFTING_STATION_LEVEL = 1;

        /// <summary>
        /// Set in Awake. If loading fails, RegisterAllItems is never subscribed, so no item is
        /// registered, though config and Harmony patches stay active.
        /// </summary>
        private AssetBundle assetBundle;
        /// <summary>
        /// Makes the body of RegisterAllItems run at most once, even if the vanilla-prefab event
        /// fires again.
        /// </summary>
        private bool registrationStarted;
        /// <summary>
        /// Instance IDs of attach roots that already have an end-of-frame head attach pending.
        /// QueueMeshOnlyHeadAttach adds an ID and the coroutine removes it, so each root gets at
        /// most one coroutine at a time.
        /// </summary>
        private readonly HashSet<int> pendingHeadAttachRoots = new HashSet<int>();

        /// <summary>
        /// Config values read only while RegisterAllItems and RegisterItem run, so a change affects
        /// items only after the next registration, which is a game restart.
        /// </summary>
        private ConfigEntry<float> railgunLightningDamageMultiplier;
        private ConfigEntry<float> yumekawaMiningMultiplier;
        private ConfigEntry<float> minecraftMiningMultiplier;
        private ConfigEntry<bool> minecraftUnbreakable;
        private ConfigEntry<float> maguroFrostMultiplier;
        private ConfigEntry<float> maguroFireMultiplier;

        /// <summary>
        /// Created and patched in Awake, unpatched and cleared in OnDestroy.
        /// </summary>
        private Harmony wearableVisualHarmony;
        /// <summary>
        /// Static handle that the static Harmony patch and ApplyRibbonRuntimeTransform use to reach
        /// instance state; null before Awake and after OnDestroy, and every static entry point
        /// returns early in that case.
        /// </summary>
        private static YumekawaWeaponsPlugin Instance;
        /// <summary>
        /// Lazy cache for an optional external head-refit method found by reflection. The resolved
        /// flag is set before the first search and is never reset, so the assemblies are scanned at
        /// most once per session.
        /// </summary>
        private static bool headRefitBridgeResolved;
        /// <summary>
        /// Null when no matching method was found, and set to null again after any failed
        /// invocation, so later calls skip it.
        /// </summary>
        private static System.Reflection.MethodInfo headRefitBridge;

        /// <summary>
        /// Static description of one weapon; RegisterAllItems turns each entry into one
        /// RegisterItem call.
        /// </summary>
        private sealed class WeaponDefinition
        {
            public string PrefabName;
            public string BasePrefabName;
            public string ModelAssetName;
            public string IconAssetName;
            public string DisplayName;
            public string Description;
            /// <summary>
            /// Tried only when ModelAssetName does not load from the bundle.
            /// </summary>
            public string FallbackModelAssetName;
            /// <summary>
            /// RegisterItem scales lightning only when this is above 1, so the default 1 leaves the
            /// base damage unchanged.
            /// </summary>
            public float LightningDamageMultiplier = 1f;
        }

        /// <summary>
        /// Registration order follows this list. Several entries share a base prefab, such as
        /// ShieldGold, which works because each clone gets its own PrefabName. The railgun's 10 is
        /// replaced by the config value in RegisterAllItems.
        /// </summary>
        private readonly List<WeaponDefinition> weapons = new List<WeaponDefinition>
        {
            new WeaponDefinition
            {
                PrefabName = "armor_heartstick",
                BasePrefabName = "MaceGold_BloodLightning",
                ModelAssetName = "armor_heartstick",
                IconAssetName = "icon_heartstick",
                DisplayName = "ハートの杖",
                Description = "ハートと翼が可愛い。意外と実用的な棍棒のようだ。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_yumekawapickaxe",
                BasePrefabName = "PickaxeBlackMetal",
                ModelAssetName = "armor_yumekawapickaxe",
                IconAssetName = "icon_yumekawapickaxe",
                DisplayName = "ゆめかわツルハシ",
                Description = "キラキラしたツルハシ。可愛いさと裏腹に採掘力は抜群。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_pizzashield",
                BasePrefabName = "ShieldGold",
                ModelAssetName = "armor_pizzashield",
                IconAssetName = "icon_pizzashield",
                DisplayName = "ピザシールド",
                Description = "ピザ型の盾。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_strawberryshield",
                BasePrefabName = "ShieldGold",
                ModelAssetName = "armor_strawberryshield",
                IconAssetName = "icon_strawberryshield",
                DisplayName = "ストロベリーシールド",
                Description = "イチゴ好きによるいちご好きのためのゆめかわ盾。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_starshield",
                BasePrefabName = "ShieldGoldTower",
                ModelAssetName = "armor_starshield",
                IconAssetName = "icon_starshield",
                DisplayName = "星の盾",
                Description = "星の形の可愛い盾。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_pikopikohammer",
                BasePrefabName = "SledgeGold_BloodLightning",
                ModelAssetName = "armor_pikopikohammer",
                IconAssetName = "icon_pikopikohammer",
                DisplayName = "ピコピコハンマー",
                Description = "おなじみのピコハン。見た目に寄らずガチつよである。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_yumekawasword",
                BasePrefabName = "SwordGold_BloodLightning",
                ModelAssetName = "armor_yumekawasword",
                IconAssetName = "icon_yumekawasword",
                DisplayName = "片翼のソード",
                Description = "羽根の着いたかっこかわいい片手剣。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_ikayaki",
                BasePrefabName = "SwordGold",
                ModelAssetName = "armor_ikayaki",
                IconAssetName = "icon_ikayaki",
                DisplayName = "イカ焼き",
                Description = "美味しい片手剣。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_darkstick",
                BasePrefabName = "StaffFireball",
                ModelAssetName = "armor_darkstick",
                IconAssetName = "icon_darkstick",
                DisplayName = "闇墜ちステッキ",
                Description = "悪魔っぽい杖。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_karaagebou",
                BasePrefabName = "AxeGold_BloodLightning",
                ModelAssetName = "armor_karaagebou",
                IconAssetName = "icon_karaagebou",
                DisplayName = "唐揚げ棒",
                Description = "コンビニでお馴染みの唐揚げ棒。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_triprice",
                BasePrefabName = "SwordGold_BloodLightning",
                ModelAssetName = "armor_triprice",
                IconAssetName = "icon_triprice",
                DisplayName = "トリプルアイス",
                Description = "三段重ねのアイスクリーム。見かけほど甘くない魔法武器"
            },
            new WeaponDefinition
            {
                PrefabName="armor_maguro",
                BasePrefabName="THSwordGold_FrostFire",
                ModelAssetName="armor_maguro",
                IconAssetName="icon_maguro",
                DisplayName="冷凍本マグロ",
                Description="冷凍マグロ。ある世界ではお馴染み。"
            },
            new WeaponDefinition
            {
                PrefabName="armor_minecraftPickaxe",
                BasePrefabName="PickaxeBlackMetal",
                ModelAssetName="armor_minecraftPickaxe",
                IconAssetName="icon_minecraftPickaxe",
                DisplayName="異世界のツルハシ",
                Description="どこかの世界のボクセルツルハシ。修繕のエンチャント付き。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_konbinionigiri",
                BasePrefabName = "ShieldGoldBuckler",
                ModelAssetName = "armor_konbinionigiri",
                IconAssetName = "icon_konbinionigiri",
                DisplayName = "コンビニおにぎり",
                Description = "いつのまにこんなに高級品になったんだろう・・・"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_haruyokoihou",
                BasePrefabName = "StaffLightning",
                ModelAssetName = "armor_haruyokoihou",
                IconAssetName = "icon_haruyokoihou",
                DisplayName = "鯉のショットガン",
                Description = "どこかで見たことがあるような？"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_railgun",
                BasePrefabName = "StaffLightning",
                ModelAssetName = "armor_railgun",
                IconAssetName = "icon_railgun",
                DisplayName = "レールガン。",
                Description = "どこかで見たような気がする強力な武器。",
                LightningDamageMultiplier = 10f
            },
            new WeaponDefinition
            {
                PrefabName = "armor_heartsheild",
                BasePrefabName = "ShieldGoldBuckler",
                ModelAssetName = "armor_heartsheild",
                IconAssetName = "icon_heartsheild",
                DisplayName = "ハートの盾",
                Description = "ハート型のカワイイ盾"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_rion",
                BasePrefabName = "MaceGold",
                ModelAssetName = "armor_rion",
                IconAssetName = "icon_rion",
                DisplayName = "かのんの棍棒",
                Description = "夢野花音を振り回す。可愛いのに激つよ棍棒"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_magicrion",
                BasePrefabName = "StaffThunderBlood",
                ModelAssetName = "armor_magicrion",
                IconAssetName = "icon_rionstick",
                DisplayName = "かのんの杖",
                Description = "夢野花音の可愛い魔法の杖。可愛さとは裏腹にめちゃ強い"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_moonstick",
                BasePrefabName = "StaffShield",
                ModelAssetName = "armor_moonstick",
                IconAssetName = "icon_monnstick",
                DisplayName = "月の杖",
                Description = "月とお花の可愛い杖。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_heartmagicstick",
                BasePrefabName = "StaffOrbofAhri",
                ModelAssetName = "armor_heartmagicstick",
                IconAssetName = "icon_heartmagicstick",
                DisplayName = "ハートの魔法杖",
                Description = "可愛いクセにつよつよな武器。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_yumekawasword2",
                BasePrefabName = "THSwordGold_BloodLightning",
                ModelAssetName = "armor_yumekawasword2",
                FallbackModelAssetName = "yumekawasword2",
                IconAssetName = "icon_yumekawasword2",
                DisplayName = "ゆめかわソード",
                Description = "ゆめかわいい剣。"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_yumekawaono",
                BasePrefabName = "AxeGold_BloodLightning",
                ModelAssetName = "armor_yumekawaono",
                FallbackModelAssetName = "yumekawaono",
                IconAssetName = "icon_yumekawaono",
                DisplayName = "ゆめかわ斧",
                Description = "ファンシーな斧"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_mirrorball",
                BasePrefabName = "SledgeGold_BloodLightning",
                ModelAssetName = "armor_mirrorball",
                FallbackModelAssetName = "mirrorball",
                IconAssetName = "icon_mirrorball",
                DisplayName = "ミラーボーリズム",
                Description = "キラキラしながらヴァルハラを進もう"
            },
            new WeaponDefinition
            {
                PrefabName = "armor_berrysword",
                BasePrefabName = "THSwordGold_FrostFire",
                ModelAssetName = "armor_berrysword",
                FallbackModelAssetName = "berrysword",
                IconAssetName = "icon_berrysword",
                DisplayName = "ミックスベリーソード",
                Description = "ミックスベリーをモチーフにした両手剣。"
            }
        };

        /// <summary>
        /// One wearable's data plus its runtime state. BindWearablePositionConfigs fills the config
        /// entries for every wearable except head_minihut, whose entries stay null because the
        /// getters route it to the mini hat presets. PrepareWearablePrefab sets ModelSource.
        /// </summary>
        private sealed class WearableDefinition
        {
            public string PrefabName;
            public string BasePrefabName;
            public string ModelAssetName;
            public string IconAssetName;
            public string DisplayName;
            public string Description;
            /// <summary>
            /// Recipe material for this wearable, used in place of the BoneFragments that weapons
            /// use; amounts follow the same craft and per-level pattern.
            /// </summary>
            public string RequirementItem;
            public int CraftAmount;
            public int UpgradeAmount;
            /// <summary>
            /// Local position, rotation (degrees) and size entries read by the GetOffset,
            /// GetRotation and GetSize helpers. SettingChanged on each of them re-transforms every
            /// model in ActiveModels.
            /// </summary>
            public ConfigEntry<float> OffsetX;
            public ConfigEntry<float> OffsetY;
            public ConfigEntry<float> OffsetZ;
            public ConfigEntry<float> RotationX;
            public ConfigEntry<float> RotationY;
            public ConfigEntry<float> RotationZ;
            public ConfigEntry<float> SizeMultiplier;
            /// <summary>
            /// Bundle prefab that every drop, back-slot and runtime model of this wearable is
            /// instantiated from; its own localScale is the base that SizeMultiplier multiplies.
            /// </summary>
            public GameObject ModelSource;
            /// <summary>
            /// Clones currently tied to this wearable: prefab drop models, back ribbons and runtime
            /// head models. Destroyed entries are not removed when they die; the apply loops prune
            /// them as they find them.
            /// </summary>
            public readonly List<Transform> ActiveModels = new List<Transform>();
        }

        /// <summary>
        /// Four wearables: three with the head_ prefix, which must clone a Helmet-type item and
        /// pass through the head bone-reorder patch, and one back ribbon that takes its equip
        /// effect from CapeFeather.
        /// </summary>
        private readonly List<WearableDefinition> wearables = new List<WearableDefinition>
        {
            new WearableDefinition
            {
                PrefabName="head_minihut",
                BasePrefabName="HelmetCrownofValheim",
                ModelAssetName="head_minihut",
                IconAssetName="icon_minihut",
                DisplayName="ミニハット",
                Description="うさ耳付きのミニハット。",
                RequirementItem="Feathers",
                CraftAmount=200,
                UpgradeAmount=25
            },
            new WearableDefinition
            {
                PrefabName="head_catear",
                BasePrefabName="HelmetCrownofValheim",
                ModelAssetName="head_catear",
                IconAssetName="icon_nekomimi",
                DisplayName="ねこみみ",
                Description="ねこみみをつけよう。かわいい。",
                RequirementItem="Feathers",
                CraftAmount=200,
                UpgradeAmount=25
            },
            new WearableDefinition
            {
                PrefabName="head_rabbitear",
                BasePrefabName="HelmetCrownofValheim",
                ModelAssetName="head_rabbitear",
                IconAssetName="icon_usamimi",
                DisplayName="うさみみ",
                Description="バニーの耳。かわいい。",
                RequirementItem="Feathers",
                CraftAmount=200,
                UpgradeAmount=25
            },
            new WearableDefinition
            {
                PrefabName="access_brooch2",
                BasePrefabName="Lantern_DN",
                ModelAssetName="access_brooch2",
                IconAssetName="icon_brooch2",
                DisplayName="りぼんのブローチ",
                Description="羽根ケープの装備効果を受け継いだ、背中に飾るリボンブローチ。",
                RequirementItem="Feathers",
                CraftAmount=200,
                UpgradeAmount=25
            }
        };

        /// <summary>
        /// Startup order matters: Instance is set before patching, config is bound before it is
        /// saved, and the bundle must load before registration is subscribed.
        /// </summary>
        private void Awake()
        {
            // The patch prefix and postfix return immediately while Instance is null, so this must
            // come before PatchAll.
            Instance = this;

            wearableVisualHarmony = new Harmony("com.brinolix.yumekawaweapons.WearableVisuals");
            // PatchAll scans the whole assembly, which picks up the nested
            // YumekawaSkipMeshOnlyHeadBoneReorderPatch through its HarmonyPatch attribute.
            wearableVisualHarmony.PatchAll(typeof(YumekawaWeaponsPlugin).Assembly);

            try
            {
                // Turns on Jotunn's bone reordering on equipment change, which is the ReorderBones
                // call the nested patch intercepts. Failures are only logged, so the rest of Awake
                // still runs.
                Jotunn.Utils.BoneReorder.ApplyOnEquipmentChanged();
                bool jotunnBoneReorderEnabled = Jotunn.Utils.BoneReorder.IsReorderingEnabled();
                Logger.LogInfo("[Brinolix's Yumekawa Weapons] Jotunn BoneReorder explicitly enabled by this mod. IsReorderingEnabled=" + jotunnBoneReorderEnabled);
                if (!jotunnBoneReorderEnabled)
                {
                    Logger.LogWarning("[Brinolix's Yumekawa Weapons] Jotunn BoneReorder remains disabled after ApplyOnEquipmentChanged().");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("[Brinolix's Yumekawa Weapons] Jotunn BoneReorder initialization failed: " + ex);
            }

            // Range 1 to 100, default 10, matching the railgun's LightningDamageMultiplier.
            // RegisterAllItems reads it in place of the definition's value.
            railgunLightningDamageMultiplier = Config.Bind(
                "Weapon - レールガン",
                "雷ダメージ倍率",
                10f,
                new ConfigDescription(
                    "Dundr由来の12発すべてに適用する雷ダメージ倍率。10なら元の10倍。",
                    new AcceptableValueRange<float>(1f, 100f))
            );


            // Both binding steps must come before Config.Save so that newly created entries are
            // written with their defaults.
            BindWeaponTuningConfigs();
            BindWearablePositionConfigs();
            Config.Save();
            Logger.LogInfo("[Brinolix's Yumekawa Weapons] 設定ファイル保存先: " + Config.ConfigFilePath);
            Logger.LogInfo("[Brinolix's Yumekawa Weapons] Wearable transform mode: Light-style absolute local position/rotation; existing cfg values are retained.");

            // Info.Location is the plugin assembly path; if it has no directory part, the empty
            // string leaves a bare relative file name.
            string assetPath = Path.Combine(
                Path.GetDirectoryName(Info.Location) ?? string.Empty,
                ASSET_BUNDLE_NAME
            );

            // LoadFromFile returns null when the file is missing or unreadable, and this method
            // then stops before subscribing registration.
            assetBundle = AssetBundle.LoadFromFile(assetPath);
            if (assetBundle == null)
            {
                Logger.LogError("[Brinolix's Yumekawa Weapons] AssetBundle読み込み失敗: " + assetPath);
                return;
            }

            Logger.LogInfo("[Brinolix's Yumekawa Weapons] AssetBundle読み込み成功: " + assetPath);

            // Registration waits for Jotunn's vanilla prefabs because every item is cloned from
            // one of them.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterAllItems;
        }

        /// <summary>
        /// Tears down in order: save config, stop listening for registration, remove patches,
        /// release the static handle, and unload the bundle.
        /// </summary>
        private void OnDestroy()
        {
            // A failed save is logged rather than thrown, so the cleanup below still runs.
            try
            {
                Config.Save();
            }
            catch (Exception ex)
            {
                Logger.LogError("[Brinolix's Yumekawa Weapons] 終了時の設定保存失敗: " + ex);
            }


            // Removing a handler that is no longer attached does nothing, so this is fine even
            // after RegisterAllItems has unsubscribed itself.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterAllItems;
            if (wearableVisualHarmony != null)
            {
                wearableVisualHarmony.UnpatchSelf();
                wearableVisualHarmony = null;
            }

            // Cleared only when it still points at this object, so another plugin instance's
            // handle is left alone.
            if (Instance == this)
            {
                Instance = null;
            }

            if (assetBundle != null)
            {
                // Unload(false) releases the bundle but leaves assets already loaded or
                // instantiated from it in place.
                assetBundle.Unload(false);
                assetBundle = null;
            }
        }


        /// <summary>
        /// Binds the per-weapon tuning entries: mining multipliers default to 3 and the frozen
        /// tuna's frost and fire multipliers to 2, all limited to 1 to 100, and the no-durability
        /// switch defaults to true.
        /// </summary>
        private void BindWeaponTuningConfigs()
        {
            yumekawaMiningMultiplier = Config.Bind("Weapon - ゆめかわツルハシ", "採掘力倍率", 3f, new ConfigDescription("採掘ダメージ（基礎値・強化増加値）の倍率。刺しダメージは変更しません。ゲーム再起動で反映。", new AcceptableValueRange<float>(1f, 100f)));
            minecraftMiningMultiplier = Config.Bind("Weapon - 異世界のツルハシ", "採掘力倍率", 3f, new ConfigDescription("採掘ダメージ（基礎値・強化増加値）の倍率。刺しダメージは変更しません。ゲーム再起動で反映。", new AcceptableValueRange<float>(1f, 100f)));
            minecraftUnbreakable = Config.Bind("Weapon - 異世界のツルハシ", "修繕エンチャント（耐久消費なし）", true, "有効にすると耐久値を使用しません。経験値による修理ではなく、耐久消費そのものを無効化します。ゲーム再起動で反映。");
            maguroFrostMultiplier = Config.Bind("Weapon - 冷凍本マグロ", "冷気ダメージ倍率", 2f, new ConfigDescription("冷気ダメージ（基礎値・強化増加値）の倍率。ゲーム再起動で反映。", new AcceptableValueRange<float>(1f, 100f)));
            maguroFireMultiplier = Config.Bind("Weapon - 冷凍本マグロ", "炎ダメージ倍率", 2f, new ConfigDescription("炎ダメージ（基礎値・強化増加値）の倍率。ゲーム再起動で反映。", new AcceptableValueRange<float>(1f, 100f)));
        }

        /// <summary>
        /// The three prefab names that ApplyWeaponTuning changes; RegisterItem also checks this to
        /// decide whether the clone needs its own SharedData.
        /// </summary>
        private static bool HasWeaponTuning(string prefabName)
        {
            return prefabName == "armor_yumekawapickaxe" || prefabName == "armor_minecraftPickaxe" || prefabName == "armor_maguro";
        }

        /// <summary>
        /// Scales selected damage fields of a clone's SharedData using the config values. It reads
        /// the base and per-level damages into locals, changes them, and assigns both back at the
        /// end.
        /// </summary>
        private void ApplyWeaponTuning(string prefabName, ItemDrop.ItemData.SharedData shared)
        {
            // Any other prefab, or missing shared data, leaves the item untouched.
            if (!HasWeaponTuning(prefabName) || shared == null) return;

            HitData.DamageTypes damages = shared.m_damages;
            HitData.DamageTypes perLevel = shared.m_damagesPerLevel;

            // Frost and fire scale independently in both base and per-level damage; other damage
            // types stay as cloned. Example: frost 10 with multiplier 2 becomes 20.
            if (prefabName == "armor_maguro")
            {
                float frostMultiplier = maguroFrostMultiplier.Value;
                float fireMultiplier = maguroFireMultiplier.Value;
                damages.m_frost *= frostMultiplier;
                perLevel.m_frost *= frostMultiplier;
                damages.m_fire *= fireMultiplier;
                perLevel.m_fire *= fireMultiplier;
                Logger.LogInfo("[WeaponTuning] " + prefabName + " Frost=" + damages.m_frost + " (+" + perLevel.m_frost + "/level), Fire=" + damages.m_fire + " (+" + perLevel.m_fire + "/level)");
            }
            else
            {
                // Only pickaxe (mining) damage changes, so other damage such as pierce is
                // untouched. Example: pickaxe 100 with the default 3 becomes 300, and a per-level
                // 5 becomes 15.
                bool minecraftPickaxe = prefabName == "armor_minecraftPickaxe";
                float multiplier = minecraftPickaxe ? minecraftMiningMultiplier.Value : yumekawaMiningMultiplier.Value;
                float previous = damages.m_pickaxe;
                damages.m_pickaxe *= multiplier;
                perLevel.m_pickaxe *= multiplier;
                // Durability use is turned off only for the voxel pickaxe, and only while its
                // switch is on; the other pickaxe keeps the base value.
                if (minecraftPickaxe && minecraftUnbreakable.Value) shared.m_useDurability = false;
                Logger.LogInfo("[WeaponTuning] " + prefabName + " Pickaxe=" + previous + " -> " + damages.m_pickaxe + " (+" + perLevel.m_pickaxe + "/level), UseDurability=" + shared.m_useDurability);
            }

            // Writing both structures back is what makes the changes above take effect on the
            // item.
            shared.m_damages = damages;
            shared.m_damagesPerLevel = perLevel;
        }

        /// <summary>
        /// Registers every weapon and then every wearable, each inside its own try/catch so that
        /// one failure does not stop the rest, and logs the success and failure counts at the end.
        /// </summary>
        private void RegisterAllItems()
        {
            if (registrationStarted)
            {
                return;
            }

            registrationStarted = true;
            // Unsubscribing inside the handler, together with the flag, keeps later event raises
            // from running registration again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterAllItems;

            int successCount = 0;
            int failureCount = 0;

            foreach (var weapon in weapons)
            {
                try
                {
                    // Starts from the definition's value. For the railgun the bound config
                    // replaces it, so a config value of 25 gives 25 times the base lightning
                    // instead of the default 10.
                    float lightningMultiplier = weapon.LightningDamageMultiplier;

                    if (string.Equals(
                            weapon.PrefabName,
                            "armor_railgun",
                            StringComparison.Ordinal)
                        && railgunLightningDamageMultiplier != null)
                    {
                        lightningMultiplier = railgunLightningDamageMultiplier.Value;
                    }

                    // Weapons all share the BoneFragments recipe constants and a zero offset, so
                    // each model sits at the origin of the clone's attach transform.
                    bool registered = RegisterItem(
                        weapon.PrefabName,
                        weapon.BasePrefabName,
                        weapon.ModelAssetName,
                        weapon.IconAssetName,
                        weapon.DisplayName,
                        weapon.Description,
                        "BoneFragments",
                        BONE_CRAFT_AMOUNT,
                        BONE_UPGRADE_AMOUNT,
                        Vector3.zero,
                        lightningMultiplier,
                        weapon.FallbackModelAssetName
                    );

                    if (registered)
                    {
                        successCount++;
                    }
                    else
                    {
                        failureCount++;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions count as failures just like a false return.
                    failureCount++;
                    Logger.LogError("[Brinolix's Yumekawa Weapons] 登録例外: " + weapon.PrefabName + "\n" + ex);
                }
            }

            foreach (var wearable in wearables)
            {
                try
                {
                    // For wearables, RegisterItem takes the PrepareWearablePrefab path, where
                    // placement comes from ApplyFinalWearableTransform rather than this vector;
                    // here the vector only reaches the success log.
                    var modelOffset = new Vector3(GetOffsetX(wearable), GetOffsetY(wearable), GetOffsetZ(wearable));
                    // A multiplier of 1 means no lightning scaling, and wearables have no fallback
                    // model name.
                    bool registered = RegisterItem(wearable.PrefabName, wearable.BasePrefabName, wearable.ModelAssetName, wearable.IconAssetName, wearable.DisplayName, wearable.Description, wearable.RequirementItem, wearable.CraftAmount, wearable.UpgradeAmount, modelOffset, 1f, null);
                    if (registered) successCount++; else failureCount++;
                }
                catch (Exception ex)
                {
                    failureCount++;
                    Logger.LogError("[Brinolix's Yumekawa Weapons] 装備登録例外: " + wearable.PrefabName + "\n" + ex);
                }
            }

            Logger.LogInfo(
                "[Brinolix's Yumekawa Weapons] 登録終了 成功="
                + successCount
                + " / 失敗="
                + failureCount
            );
        }

        /// <summary>
        /// Writes the whole config file right away; the mini hat handlers call it so that preset
        /// edits persist without waiting for OnDestroy.
        /// </summary>
        private void SaveWearableConfig(string settingName)
        {
            Config.Save();
        }


        /// <summary>
        /// Binds placement settings for wearables. The mini hat goes through BindMiniHatPresets
        /// first; every other wearable gets a "Position - &lt;display name&gt;" section with X, Y,
        /// Z, three angles and a size, and each entry re-applies the transform to live models when
        /// it changes.
        /// </summary>
        private void BindWearablePositionConfigs()
        {
            BindMiniHatPresets();

            foreach (WearableDefinition def in wearables)
            {
                // The mini hat's own Offset and Rotation entries are left null; its getters read
                // the active preset instead.
                if (def.PrefabName == "head_minihut") continue;
                string section = "Position - " + def.DisplayName;
                bool heartBrooch = def.PrefabName == "access_brooch1";
                // Per-item defaults picked by prefab name, for example head_rabbitear gets X
                // -0.0042, Y 0.189, Z 0.0168. A name with no match falls through to 0.
                float defaultX = def.PrefabName == "head_catear" ? 0f : def.PrefabName == "head_rabbitear" ? -0.004201681f : def.PrefabName == "access_brooch1" ? -1.7403410f : def.PrefabName == "access_brooch2" ? 0.09663869f : 0f;
                float defaultY = def.PrefabName == "head_catear" ? 0.105042f : def.PrefabName == "head_rabbitear" ? 0.1890756f : def.PrefabName == "access_brooch1" ? 0.004201584f : def.PrefabName == "access_brooch2" ? 0.5f : 0f;
                float defaultZ = def.PrefabName == "head_catear" ? -0.008403362f : def.PrefabName == "head_rabbitear" ? 0.01680672f : def.PrefabName == "access_brooch1" ? 0.004201679f : def.PrefabName == "access_brooch2" ? -0.1554622f : 0f;
                float offsetXMin = heartBrooch ? -1.7874f : -0.5f;
                float offsetXMax = heartBrooch ? -1.6874f : 0.5f;
                float offsetYZMin = heartBrooch ? -0.0458f : -0.5f;
                float offsetYZMax = heartBrooch ? 0.0542f : 0.5f;
                object[] configAttributes = heartBrooch ? new object[] { new YumekawaConfigManagerAttributes { Step = 0.0001f } } : new object[0];
                // Bind returns the value already stored in the config file when the key exists, so
                // these defaults apply only to new keys.
                def.OffsetX = Config.Bind(section, "X", defaultX, new ConfigDescription("装着モデルの左右位置（ハートのブローチは0.0001刻み）", new AcceptableValueRange<float>(offsetXMin, offsetXMax), configAttributes));
                def.OffsetY = Config.Bind(section, "Y", defaultY, new ConfigDescription("装着モデルの上下位置（ハートのブローチは0.0001刻み）", new AcceptableValueRange<float>(offsetYZMin, offsetYZMax), configAttributes));
                def.OffsetZ = Config.Bind(section, "Z", defaultZ, new ConfigDescription("装着モデルの前後位置（ハートのブローチは0.0001刻み）", new AcceptableValueRange<float>(offsetYZMin, offsetYZMax), configAttributes));
                // Only the back ribbon has nonzero default angles; the head items start unrotated.
                float defaultRotationX = def.PrefabName == "head_catear" ? 0f : def.PrefabName == "head_rabbitear" ? 0f : def.PrefabName == "access_brooch2" ? -6.050422f : 0f;
                float defaultRotationY = def.PrefabName == "head_catear" ? 0f : def.PrefabName == "head_rabbitear" ? 0f : def.PrefabName == "access_brooch2" ? 69.57986f : 0f;
                float defaultRotationZ = def.PrefabName == "head_catear" ? 0f : def.PrefabName == "head_rabbitear" ? 0f : def.PrefabName == "access_brooch2" ? 22.68907f : 0f;
                // Default size multipliers, for example 1.545 for the cat ears and 0.79 for the
                // rabbit ears; other names default to 1.
                float defaultSize = def.PrefabName == "head_catear" ? 1.545126f : def.PrefabName == "head_rabbitear" ? 0.7903361f : def.PrefabName == "access_brooch1" ? 2.5678990f : def.PrefabName == "access_brooch2" ? 1.775757f : 1f;
                // Angles are limited to -180 to 180 degrees and size to 0.01 to 5, the same clamp
                // ApplyFinalWearableTransform applies.
                def.RotationX = Config.Bind(section, "角度X", defaultRotationX, new ConfigDescription("装着モデルのローカルX軸回転（度）", new AcceptableValueRange<float>(-180f, 180f)));
                def.RotationY = Config.Bind(section, "角度Y", defaultRotationY, new ConfigDescription("装着モデルのローカルY軸回転（度）", new AcceptableValueRange<float>(-180f, 180f)));
                def.RotationZ = Config.Bind(section, "角度Z", defaultRotationZ, new ConfigDescription("装着モデルのローカルZ軸回転（度）", new AcceptableValueRange<float>(-180f, 180f)));
                def.SizeMultiplier = Config.Bind(section, "サイズ倍率", defaultSize, new ConfigDescription("モデル本来のインポート縮尺に掛ける倍率。小さくすると縮小", new AcceptableValueRange<float>(0.01f, 5f)));
                // Each lambda captures its own def, because a foreach loop variable is fresh on
                // every iteration, so a change to one wearable's entry moves only that wearable's
                // models.
                def.OffsetX.SettingChanged += (object sender, EventArgs args) => ApplyWearableOffset(def);
                def.OffsetY.SettingChanged += (object sender, EventArgs args) => ApplyWearableOffset(def);
                def.OffsetZ.SettingChanged += (object sender, EventArgs args) => ApplyWearableOffset(def);
                def.RotationX.SettingChanged += (object sender, EventArgs args) => ApplyWearableOffset(def);
                def.RotationY.SettingChanged += (object sender, EventArgs args) => ApplyWearableOffset(def);
                def.RotationZ.SettingChanged += (object sender, EventArgs args) => ApplyWearableOffset(def);
                def.SizeMultiplier.SettingChanged += (object sender, EventArgs args) => ApplyWearableOffset(def);
                // The two ear items also get a preset switch: "カスタム" (the default) keeps the
                // stored values, and "頭基準" resets them.
                if (def.PrefabName == "head_catear" || def.PrefabName == "head_rabbitear")
                {
                    ConfigEntry<string> preset = Config.Bind(
                        "Headwear Presets - " + def.DisplayName,
                        "位置プリセット",
                        "カスタム",
                        new ConfigDescription(
                            "『頭基準』は位置・角度をゼロ、サイズを1.0に戻します。『カスタム』は保存済みの数値を使用します。",
                            new AcceptableValueList<string>("カスタム", "頭基準"))
                    );

                    // Selecting the head preset writes seven values, and each write raises that
                    // entry's own SettingChanged, so the transform is applied again several times
                    // before the final call. Switching back to custom does not restore earlier
                    // numbers; it only re-applies whatever is stored now.
                    preset.SettingChanged += (object sender, EventArgs args) =>
                    {
                        if (preset.Value == "頭基準")
                        {
                            // シンプルに頭蓋骨そのものの位置へ設定。ゲーム設定ファイルにも保存される。
                            def.OffsetX.Value = 0f;
                            def.OffsetY.Value = 0f;
                            def.OffsetZ.Value = 0f;
                            def.RotationX.Value = 0f;
                            def.RotationY.Value = 0f;
                            def.RotationZ.Value = 0f;
                            def.SizeMultiplier.Value = 1f;
                        }

                        ApplyWearableOffset(def);
                    };
                }
            }
        }

        /// <summary>
        /// Mini hat state. The selection chooses which of the two presets GetActiveMiniHatPreset
        /// returns.
        /// </summary>
        private ConfigEntry<string> miniHatPresetSelection;
        private MiniHatPreset miniHatDeepPreset;
        private MiniHatPreset miniHatTopPreset;
        private bool changingMiniHatPreset;

        /// <summary>
        /// One stored placement for the mini hat. Both presets are bound at the same time, so
        /// switching presets does not lose either set of numbers.
        /// </summary>
        private sealed class MiniHatPreset
        {
            public ConfigEntry<float> X;
            public ConfigEntry<float> Y;
            public ConfigEntry<float> Z;
            public ConfigEntry<float> RotX;
            public ConfigEntry<float> RotY;
            public ConfigEntry<float> RotZ;
            public ConfigEntry<float> Scale;
        }

        /// <summary>
        /// Binds the preset selector and its two presets, then hooks change handlers: changing the
        /// selection re-applies and saves, and editing a preset entry re-applies only when that
        /// preset is active.
        /// </summary>
        private void BindMiniHatPresets()
        {
            miniHatPresetSelection = Config.Bind(
                "ミニハット専用",
                "表示プリセット",
                "深くかぶる",
                new ConfigDescription(
                    "ミニハットの装着位置を切り替えます。各プリセットの座標は個別に保存されます。",
                    new AcceptableValueList<string>("深くかぶる", "上に乗せる"))
            );

            // Defaults for the deep-fit preset, in the order X, Y, Z, X angle, Y angle, Z angle,
            // scale.
            miniHatDeepPreset = BindMiniHatPreset(
                "ミニハット専用 - 深くかぶる",
                -0.000006887346f,
                0.1596639f,
                -0.004201711f,
                4.537815f,
                6.43271f,
                -18.151f,
                2.362808f
            );

            // Defaults for the on-top preset in the same order; note its smaller scale of about
            // 1.08 against about 2.36 for the deep fit.
            miniHatTopPreset = BindMiniHatPreset(
                "ミニハット専用 - 上に乗せる",
                -0.06302521f,
                0.1554622f,
                0.02100841f,
                27.22689f,
                -4.537815f,
                12.10084f,
                1.079286f
            );

            // Moves the live mini hat models to the newly selected preset and saves immediately.
            miniHatPresetSelection.SettingChanged += (sender, args) =>
            {
                ApplyMiniHatPreset();
                SaveWearableConfig("ミニハット 表示プリセット");
            };

            BindMiniHatPresetEvents(miniHatDeepPreset);
            BindMiniHatPresetEvents(miniHatTopPreset);
        }

        private MiniHatPreset BindMiniHatPreset(string section, float x, float y, float z, float rx, float ry, float rz, float scale)
        {
            return new MiniHatPreset
            {
                X = Config.Bind(section, "X", x, new ConfigDescription("左右位置", new AcceptableValueRange<float>(-0.5f, 0.5f))),
                Y = Config.Bind(section, "Y", y, new ConfigDescription("上下位置", new AcceptableValueRange<float>(-0.5f, 0.5f))),
                Z = Config.Bind(section, "Z", z, new ConfigDescription("前後位置", new AcceptableValueRange<float>(-0.5f, 0.5f))),
                RotX = Config.Bind(section, "角度X", rx, new ConfigDescription("ローカルX回転（度）", new AcceptableValueRange<float>(-180f, 180f))),
                RotY = Config.Bind(section, "角度Y", ry, new ConfigDescription("ローカルY回転（度）", new AcceptableValueRange<float>(-180f, 180f))),
                RotZ = Config.Bind(section, "角度Z", rz, new ConfigDescription("ローカルZ回転（度）", new AcceptableValueRange<float>(-180f, 180f))),
                Scale = Config.Bind(section, "サイズ倍率", scale, new ConfigDescription("モデル本来の縮尺に掛ける倍率", new AcceptableValueRange<float>(0.01f, 5f)))
            };
        }

        /// <summary>
        /// Hooks all seven entries of one preset. For example, editing the on-top preset's X while
        /// the deep fit is selected saves the file but does not move the hat.
        /// </summary>
        private void BindMiniHatPresetEvents(MiniHatPreset preset)
        {
            foreach (ConfigEntry<float> entry in new ConfigEntry<float>[] { preset.X, preset.Y, preset.Z, preset.RotX, preset.RotY, preset.RotZ, preset.Scale })
            {
                entry.SettingChanged += (sender, args) =>
                {
                    // The reference comparison against the two stored presets tells which preset
                    // this closure belongs to.
                    if (miniHatPresetSelection != null &&
                        ((miniHatPresetSelection.Value == "深くかぶる" && preset == miniHatDeepPreset) ||
                         (miniHatPresetSelection.Value == "上に乗せる" && preset == miniHatTopPreset)))
                    {
                        ApplyMiniHatPreset();
                    }

                    SaveWearableConfig("ミニハット プリセット座標");
                };
            }
        }

        /// <summary>
        /// Every selection value other than the on-top preset, including a null selector, yields
        /// the deep-fit preset.
        /// </summary>
        private MiniHatPreset GetActiveMiniHatPreset()
        {
            return (miniHatPresetSelection != null && miniHatPresetSelection.Value == "上に乗せる") ? miniHatTopPreset : miniHatDeepPreset;
        }

        /// <summary>
        /// Sets absolute local position, rotation and scale, replacing whatever the clone had.
        /// Scale is the source prefab's localScale times the clamped size: a source scale of 0.5
        /// with size 2 gives 1, and a size of 7 is clamped to 5. Quaternion.Euler takes degrees.
        /// </summary>
        private void ApplyFinalWearableTransform(Transform model, WearableDefinition def)
        {
            if (model == null || def == null) return;
            model.localPosition = new Vector3(GetOffsetX(def), GetOffsetY(def), GetOffsetZ(def));
            model.localRotation = Quaternion.Euler(GetRotationX(def), GetRotationY(def), GetRotationZ(def));
            // ModelAsset prefab自体のlocalScaleを維持し、
            // cfgサイズ倍率だけで調整する。
            Vector3 sourceScale = def.ModelSource != null ? def.ModelSource.transform.localScale : Vector3.one;
            model.localScale = sourceScale * Mathf.Clamp(GetSize(def), 0.01f, 5f);
        }


        /// <summary>
        /// Passes a runtime head model to an optional static method in another loaded assembly, if
        /// one exists. Only objects named "yumekawa_runtime_head_..." qualify, so drop models and
        /// the ribbon are ignored. configChanged is true from config handlers and false right after
        /// an attach.
        /// </summary>
        private void NotifyHeadRefit(Transform model, bool configChanged)
        {
            if (model == null || !model.name.StartsWith("yumekawa_runtime_head_", StringComparison.Ordinal)) return;
            try
            {
                if (!headRefitBridgeResolved)
                {
                    headRefitBridgeResolved = true;
                    // Scans the loaded assemblies once and stops at the first one that contains
                    // the type, whether or not the method is found there.
                    foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type bridge = assembly.GetType("SakeysEquipmentSlots.SakeysOtherUtilityVisuals", false);
                        if (bridge == null) continue;
                        // Requires a public static method taking (Transform, bool); the invocation
                        // below also requires it to return void.
                        headRefitBridge = bridge.GetMethod("NotifyYumekawaHeadChanged", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(Transform), typeof(bool) }, null);
                        break;
                    }
                }
                if (headRefitBridge != null && headRefitBridge.ReturnType == typeof(void))
                    headRefitBridge.Invoke(null, new object[] { model, configChanged });
            }
            catch (Exception ex)
            {
                // The method reference is dropped after a failure, and since the resolved flag
                // stays set, it is never looked up again.
                Logger.LogWarning("[YumeHead] Optional refit notification failed: " + ex.Message);
                headRefitBridge = null;
            }
        }

        /// <summary>
        /// Re-applies the mini hat transform to its live models after a preset switch or edit; the
        /// getters read the preset that is now active.
        /// </summary>
        private void ApplyMiniHatPreset()
        {
            WearableDefinition def = wearables.Find(w => w.PrefabName == "head_minihut");
            MiniHatPreset preset = GetActiveMiniHatPreset();
            if (def == null || preset == null) return;

            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = def.ActiveModels.Count - 1; i >= 0; i--)
            {
                Transform model = def.ActiveModels[i];
                // Unity's overloaded equality makes destroyed objects compare equal to null, so
                // dead clones are pruned here.
                if (model == null)
                {
                    def.ActiveModels.RemoveAt(i);
                    continue;
                }

                ApplyFinalWearableTransform(model, def);
                NotifyHeadRefit(model, true);
            }
        }

        /// <summary>
        /// Each getter sends head_minihut to the active preset and every other wearable to its own
        /// entries, which are bound only after BindWearablePositionConfigs has run.
        /// </summary>
        private float GetOffsetX(WearableDefinition def) { return def.PrefabName == "head_minihut" ? GetActiveMiniHatPreset().X.Value : def.OffsetX.Value; }
        private float GetOffsetY(WearableDefinition def) { return def.PrefabName == "head_minihut" ? GetActiveMiniHatPreset().Y.Value : def.OffsetY.Value; }
        private float GetOffsetZ(WearableDefinition def) { return def.PrefabName == "head_minihut" ? GetActiveMiniHatPreset().Z.Value : def.OffsetZ.Value; }
        private float GetRotationX(WearableDefinition def) { return def.PrefabName == "head_minihut" ? GetActiveMiniHatPreset().RotX.Value : def.RotationX.Value; }
        private float GetRotationY(WearableDefinition def) { return def.PrefabName == "head_minihut" ? GetActiveMiniHatPreset().RotY.Value : def.RotationY.Value; }
        private float GetRotationZ(WearableDefinition def) { return def.PrefabName == "head_minihut" ? GetActiveMiniHatPreset().RotZ.Value : def.RotationZ.Value; }
        private float GetSize(WearableDefinition def) { return def.PrefabName == "head_minihut" ? GetActiveMiniHatPreset().Scale.Value : def.SizeMultiplier.Value; }

        /// <summary>
        /// Pushes the current config onto every live model of one wearable, prunes destroyed ones,
        /// and notifies head refits. It then also updates the matching model on item drops in the
        /// world.
        /// </summary>
        private void ApplyWearableOffset(WearableDefinition def)
        {
            if (def == null) return;
            for (int i = def.ActiveModels.Count - 1; i >= 0; i--)
            {
                Transform model = def.ActiveModels[i];
                if (model == null)
                {
                    def.ActiveModels.RemoveAt(i);
                    continue;
                }
                ApplyFinalWearableTransform(model, def);
                NotifyHeadRefit(model, true);
            }

            // 地面に落ちている同一アイテムにも、設定変更時の確認用として反映する。
            string dropName = "yumekawa_drop_model_" + def.PrefabName;
            // FindObjectsOfType scans the whole scene for active ItemDrops on every call, so this
            // cost applies to each config change.
            ItemDrop[] drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>();
            foreach (ItemDrop drop in drops)
            {
                if (drop == null) continue;
                // The drop model is found by name anywhere under the drop, with case ignored.
                Transform model = FindChildRecursive(drop.transform, dropName);
                if (model == null) continue;
                ApplyFinalWearableTransform(model, def);
            }
        }

        /// <summary>
        /// Hides original visuals under a holder, including inactive children. It skips renderers
        /// whose own GameObject name starts with "yumekawa_" and returns how many it disabled.
        /// Callers run it before adding their clone.
        /// </summary>
        private int DisableHolderRenderersOnly(Transform holder)
        {
            if (holder == null) return 0;
            int disabled = 0;
            foreach (Renderer renderer in holder.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                if (renderer.transform.name.StartsWith("yumekawa_", StringComparison.Ordinal)) continue;
                renderer.enabled = false;
                disabled++;
            }
            return disabled;
        }

        /// <summary>
        /// Builds a slash-joined path from root down to target, for example "attach/model/mesh". If
        /// root is not an ancestor, the walk goes up to the scene root.
        /// </summary>
        private string GetTransformPath(Transform target, Transform root)
        {
            if (target == null) return "<null>";
            var parts = new List<string>();
            Transform current = target;
            while (current != null)
            {
                parts.Add(current.name);
                if (current == root) break;
                current = current.parent;
            }
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// 子オブジェクトのアクティブ状態と、各Rendererの有効状態を供給元からコピーする。
        /// </summary>
        private void CopyModelVisualStatesRecursive(Transform source, Transform clone, bool isRoot)
        {
            if (source == null || clone == null) return;
            if (!isRoot)
            {
                clone.gameObject.SetActive(source.gameObject.activeSelf);
            }

            // GetComponents looks only at this transform; deeper renderers are handled by the
            // recursion below.
            Renderer[] sourceRenderers = source.GetComponents<Renderer>();
            Renderer[] cloneRenderers = clone.GetComponents<Renderer>();
            int rendererCount = Math.Min(sourceRenderers.Length, cloneRenderers.Length);
            for (int i = 0; i < rendererCount; i++)
            {
                Renderer from = sourceRenderers[i];
                Renderer to = cloneRenderers[i];
                if (from == null || to == null) continue;

                // 描画状態のみをコピーする。materials/sharedMaterials/material等には一切触れないため、
                // 元モデルの_Dissolve値やマテリアルプロパティ/参照を変更しない。
                to.enabled = from.enabled;
            }

            int childCount = Math.Min(source.childCount, clone.childCount);
            for (int i = 0; i < childCount; i++)
            {
                CopyModelVisualStatesRecursive(source.GetChild(i), clone.GetChild(i), false);
            }
        }

        /// <summary>
        /// Entry point for the recursive copy; the recursion skips SetActive for the root, and the
        /// root is set active afterwards.
        /// </summary>
        private void CopyModelVisualStates(GameObject source, GameObject clone)
        {
            if (source == null || clone == null) return;
            CopyModelVisualStatesRecursive(source.transform, clone.transform, true);
            // ルートは、/spawnitem等の正常なドロップ生成を妨げないようアクティブのままにする。
            clone.SetActive(true);
        }


        /// <summary>
        /// Puts a fresh clone of ModelSource under holder with the given name and the configured
        /// transform, turns off its colliders and physics, and records it in ActiveModels. Returns
        /// null without doing anything if the definition, model source or holder is missing.
        /// </summary>
        private Transform AddWearableModel(WearableDefinition def, Transform holder, string objectName)
        {
            if (def == null || def.ModelSource == null || holder == null)
            {
                return null;
            }

            // Transform.Find with a plain name checks direct children only, so an older clone with
            // the same name deeper in the hierarchy is not replaced.
            Transform old = holder.Find(objectName);
            if (old != null)
            {
                // DestroyImmediate removes the old clone right away, so the name is free for the
                // new one at once, whereas Destroy would wait until the end of the frame.
                UnityEngine.Object.DestroyImmediate(old.gameObject);
            }

            // Passing false keeps the prefab's local values relative to holder;
            // ApplyFinalWearableTransform overwrites them just after.
            GameObject clone = UnityEngine.Object.Instantiate(def.ModelSource, holder, false);
            clone.name = objectName;
            CopyModelVisualStates(def.ModelSource, clone);

            ApplyFinalWearableTransform(clone.transform, def);

            // The cosmetic clone should not collide or be pushed around, so colliders are disabled
            // and rigidbodies made kinematic with collision detection off.
            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null) collider.enabled = false;
            }

            foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body == null) continue;

                body.isKinematic = true;
                body.detectCollisions = false;
            }

            // Drop models created on the registered prefab land in ActiveModels too, so config
            // changes also move the prefab's own copy, and later drops spawn with the new
            // placement.
            def.ActiveModels.Add(clone.transform);

            Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true);
            int enabledCount = 0;

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null) continue;

                // Counts renderers that are enabled on an object whose own active flag is set; a
                // parent's state is not checked.
                if (renderer.enabled && renderer.gameObject.activeSelf)
                {
                    enabledCount++;
                }
            }

            if (renderers.Length == 0)
            {
                Logger.LogError("[Brinolix's Yumekawa Weapons] 独自モデルにRendererがありません: " + def.ModelAssetName);
            }
            else if (enabledCount == 0)
            {
                Logger.LogWarning("[Brinolix's Yumekawa Weapons] 有効なRendererがありません。AssetBundle側のRenderer設定を確認: " + def.ModelAssetName);
            }

            return clone.transform;
        }

        /// <summary>
        /// Makes a copy of an equip status effect so that its icon and name can change without
        /// altering the source effect that the vanilla item still uses. Returns null when there is
        /// no source.
        /// </summary>
        private StatusEffect CloneWearableStatusEffect(StatusEffect sourceEffect, Sprite itemIcon, string prefabName, string effectSuffix)
        {
            if (sourceEffect == null)
            {
                return null;
            }

            StatusEffect clonedEffect = UnityEngine.Object.Instantiate(sourceEffect);
            if (clonedEffect == null)
            {
                return null;
            }

            // For example, head_catear with the suffix "extreme" becomes
            // "BrinolixYumekawa_head_catear_extreme".
            clonedEffect.name = "BrinolixYumekawa_" + prefabName + "_" + effectSuffix;

            if (itemIcon != null)
            {
                clonedEffect.m_icon = itemIcon;
            }

            Logger.LogInfo(
                "[Brinolix's Yumekawa Weapons] 装備効果アイコンを独自アイコンへ変更: "
                + prefabName
                + " / sourceEffect="
                + sourceEffect.name
                + " / clonedEffect="
                + clonedEffect.name
                + " / icon="
                + (clonedEffect.m_icon != null ? clonedEffect.m_icon.name : "null")
            );

            return clonedEffect;
        }

        /// <summary>
        /// Gives a wearable the passive effects of its effect source: a renamed copy of the equip
        /// status effect with the item's icon, plus adrenaline, movement and damage modifier
        /// fields. RegisterItem calls it after PrepareWearablePrefab, so these values overwrite any
        /// set there, including the ribbon's movement modifier.
        /// </summary>
        private void CopyWearableEffectData(
            ItemDrop.ItemData.SharedData sourceShared,
            ItemDrop.ItemData.SharedData targetShared,
            Sprite itemIcon,
            string prefabName
        )
        {
            if (sourceShared == null || targetShared == null)
            {
                return;
            }

            // バフ・ステータス補正等の常時効果をWearableへ継承する。
            targetShared.m_equipStatusEffect =
                CloneWearableStatusEffect(
                    sourceShared.m_equipStatusEffect,
                    itemIcon,
                    prefabName,
                    prefabName.StartsWith("head_", StringComparison.Ordinal) ? "extreme" : "cape"
                );

            // These fields are assigned straight from the source item, without the cloning used
            // for the status effect.
            targetShared.m_fullAdrenalineSE = sourceShared.m_fullAdrenalineSE;
            targetShared.m_maxAdrenaline = sourceShared.m_maxAdrenaline;
            targetShared.m_movementModifier = sourceShared.m_movementModifier;
            targetShared.m_damageModifiers = sourceShared.m_damageModifiers;
        }

        /// <summary>
        /// This sets up a wearable prefab: the drop model under "model", placement by item type,
        /// and checks that throw InvalidOperationException. RegisterAllItems counts those
        /// exceptions as failures.
        /// </summary>
        private void PrepareWearablePrefab(WearableDefinition def, GameObject prefab, GameObject modelSource, ItemDrop.ItemData.SharedData shared, ItemDrop.ItemData.SharedData effectSourceShared)
        {
            // Stored on the definition because later runtime clones made in
            // ReplaceRuntimeEquipmentVisual use the same source.
            def.ModelSource = modelSource;
            if (def.ModelSource == null)
            {
                throw new InvalidOperationException("AssetBundle内モデルがありません: " + def.ModelAssetName);
            }

            bool isCapeRibbon = def.PrefabName == "access_brooch2";
            // The ribbon gets an item type given as a raw numeric value, attaches as a tool, and
            // starts with no movement penalty.
            if (isCapeRibbon)
            {
                shared.m_itemType = (ItemDrop.ItemData.ItemType)56;
                shared.m_attachOverride = ItemDrop.ItemData.ItemType.Tool;
                shared.m_movementModifier = 0f;
            }

            // Read after the ribbon override, so these flags describe the type the item now has.
            bool isHelmet = shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet;
            bool isTrinket = shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;
            bool isShoulder = shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;

            // Head items depend on the helmet equip path, so a base prefab of any other type stops
            // registration of that item.
            if (def.PrefabName.StartsWith("head_", StringComparison.Ordinal) && !isHelmet)
            {
                throw new InvalidOperationException("頭装備のItemTypeがHelmetではありません: " + shared.m_itemType);
            }

            // The ribbon cannot work without the cape's equip effect, so it fails here instead of
            // registering an item with no effect.
            if (def.PrefabName == "access_brooch2" && (effectSourceShared == null || effectSourceShared.m_equipStatusEffect == null))
            {
                throw new InvalidOperationException("CapeFeatherの装備効果 m_equipStatusEffect が取得できません。");
            }

            // "model" is the drop-visual child; one is created when the base prefab has none, so
            // the drop model always has a parent.
            Transform dropHolder = prefab.transform.Find("model");
            if (dropHolder == null)
            {
                GameObject holder = new GameObject("model");
                holder.transform.SetParent(prefab.transform, false);
                dropHolder = holder.transform;

                Logger.LogWarning("[Brinolix's Yumekawa Weapons] " + def.PrefabName + " にmodelがないため標準名modelを追加しました。");
            }

            // Hiding comes before adding, so the original drop mesh disappears and the new clone
            // keeps its renderers.
            DisableHolderRenderersOnly(dropHolder);
            AddWearableModel(def, dropHolder, "yumekawa_drop_model_" + def.PrefabName);

            if (isTrinket)
            {
                // Prefab側のdropモデルだけを表示源にする。
                Transform trinketDrop = FindChildRecursive(prefab.transform, "yumekawa_drop_model_" + def.PrefabName);
                // IsChildOf is also true for the transform itself, so renderers on the drop model
                // root stay visible along with its subtree.
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null) continue;
                    if (trinketDrop != null && renderer.transform.IsChildOf(trinketDrop)) continue;
                    renderer.enabled = false;
                }
            }

            // Both lookups happen before the ribbon branch destroys attach, and the log at the end
            // reads them.
            Transform oldAttach = prefab.transform.Find("attach");
            Transform oldAttachSkin = prefab.transform.Find("attach_skin");

            // The ribbon drops the base item's attach child and shows its model under
            // attach_back/default instead, creating both levels if they are missing.
            if (isCapeRibbon)
            {
                if (oldAttach != null)
                {
                    UnityEngine.Object.DestroyImmediate(oldAttach.gameObject);
                }

                Transform attachBack = prefab.transform.Find("attach_back");
                if (attachBack == null)
                {
                    GameObject attachBackObject = new GameObject("attach_back");
                    attachBackObject.transform.SetParent(prefab.transform, false);
                    attachBack = attachBackObject.transform;
                }

                Transform attachBackDefault = attachBack.Find("default");
                if (attachBackDefault == null)
                {
                    GameObject attachBackDefaultObject = new GameObject("default");
                    attachBackDefaultObject.transform.SetParent(attachBack, false);
                    attachBackDefault = attachBackDefaultObject.transform;
                }

                DisableHolderRenderersOnly(attachBackDefault);
                AddWearableModel(def, attachBackDefault, "yumekawa_back_ribbon");
            }
            else if (!isTrinket)
            {
                // Helmets show only the drop model; every other renderer on the prefab is hidden,
                // as for trinkets.
                if (isHelmet)
                {
                    // Prefab側のdropモデルだけを表示源にする。
                    Transform helmetDrop = FindChildRecursive(prefab.transform, "yumekawa_drop_model_" + def.PrefabName);
                    foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        if (renderer == null) continue;
                        if (helmetDrop != null && renderer.transform.IsChildOf(helmetDrop)) continue;
                        renderer.enabled = false;
                    }
                }
                else if (isShoulder)
                {
                    if (oldAttach != null)
                    {
                        DisableHolderRenderersOnly(oldAttach);
                    }
                    if (oldAttachSkin != null)
                    {
                        DisableHolderRenderersOnly(oldAttachSkin);
                    }
                }
            }

            Logger.LogInfo(
                "[Brinolix's Yumekawa Weapons] Wearable prefab prepared: "
                + def.PrefabName
                + " ItemType=" + shared.m_itemType
                + " EquipHolder=" + (isTrinket ? "SetTrinketItem/chest-bone" : "runtime VisEquipment result")
                + " AttachExists=" + (oldAttach != null || def.PrefabName == "access_brooch2")
                + " AttachSkinExists=" + (oldAttachSkin != null)
                + " DropHolder=" + dropHolder.name
                + " ImportedScale=" + modelSource.transform.localScale
                + " ConfigScale=" + GetSize(def)
                + " EquipSE=" + (shared.m_equipStatusEffect != null ? shared.m_equipStatusEffect.name : "none")
                + " FullAdrenalineSE=" + (shared.m_fullAdrenalineSE != null ? shared.m_fullAdrenalineSE.name : "none")
                + " MaxAdrenaline=" + shared.m_maxAdrenaline
                + " MovementModifier=" + shared.m_movementModifier
                + " CenterCamera=" + shared.m_centerCamera
            );
        }

        /// <summary>
        /// Re-applies the configured transform to a ribbon model that already exists under an
        /// equipped root, without cloning a new one, and registers it in ActiveModels so later
        /// config changes reach it. Returns quietly when the plugin, ribbon definition, model
        /// source or model is missing.
        /// </summary>
        internal static void ApplyRibbonRuntimeTransform(GameObject attachedRoot)
        {
            if (Instance == null || attachedRoot == null) return;

            WearableDefinition ribbon = Instance.wearables.Find(w => w.PrefabName == "access_brooch2");
            if (ribbon == null || ribbon.ModelSource == null) return;

            Transform ribbonModel = Instance.FindChildRecursive(attachedRoot.transform, "yumekawa_back_ribbon");
            if (ribbonModel == null) return;

            // 装着済みリボンはModelAssetから新規生成せず、既存モデルへ最終座標/回転/縮尺のみを戻す。
            Instance.ApplyFinalWearableTransform(ribbonModel, ribbon);
            // Contains keeps the same model from being added twice when this runs again for the
            // same root.
            if (!ribbon.ActiveModels.Contains(ribbonModel)) ribbon.ActiveModels.Add(ribbonModel);
            Instance.Logger.LogInfo("[Brinolix's Yumekawa Weapons] Ribbon back-slot visual attached: root=" + attachedRoot.name + " model=" + ribbonModel.name + " position=" + ribbonModel.localPosition + " scale=" + ribbonModel.localScale);
        }

        /// <summary>
        /// Coroutine started by QueueMeshOnlyHeadAttach. It waits for the end of the frame, then
        /// creates or restores the runtime head model under the attach root, logs how many of its
        /// renderers are visible, and notifies any external refit method.
        /// </summary>
        private IEnumerator AttachMeshOnlyHeadAfterPose(GameObject attachedRoot, WearableDefinition def, int rootId)
        {
            yield return new WaitForEndOfFrame();
            // The pending mark is cleared before the checks, so even an early exit lets the same
            // root be queued again later.
            pendingHeadAttachRoots.Remove(rootId);
            if (attachedRoot == null || def == null || def.ModelSource == null) yield break;

            ReplaceRuntimeEquipmentVisual(attachedRoot, def);
            // Same name that ReplaceRuntimeEquipmentVisual gives its clone. For head items it
            // begins "yumekawa_runtime_head_", which is the prefix NotifyHeadRefit requires.
            string modelName = "yumekawa_runtime_" + def.PrefabName;
            Transform runtime = attachedRoot.transform.Find(modelName);
            if (runtime == null)
            {
                Logger.LogError("[Brinolix's Yumekawa Weapons] Runtime head visual missing after attach: item=" + def.PrefabName + ", root=" + attachedRoot.name);
                yield break;
            }
            Renderer[] renderers = runtime.GetComponentsInChildren<Renderer>(true);
            int enabled = 0;
            foreach (Renderer renderer in renderers)
            {
                if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy) enabled++;
            }
            Logger.LogInfo("[Brinolix's Yumekawa Weapons] Runtime head visual attach result: item=" + def.PrefabName + ", model=" + runtime.name + ", active=" + runtime.gameObject.activeInHierarchy + ", renderers=" + renderers.Length + ", enabledRenderers=" + enabled + ", localPosition=" + runtime.localPosition + ", localRotation=" + runtime.localEulerAngles + ", localScale=" + runtime.localScale);
            NotifyHeadRefit(runtime, false);
        }

        /// <summary>
        /// HashSet.Add returns false when the root already has a pending coroutine, so repeated
        /// equip callbacks in one frame start only one. The coroutine runs on this plugin's
        /// MonoBehaviour.
        /// </summary>
        private void QueueMeshOnlyHeadAttach(GameObject attachedRoot, WearableDefinition def)
        {
            if (attachedRoot == null || def == null) return;
            int rootId = attachedRoot.GetInstanceID();
            if (!pendingHeadAttachRoots.Add(rootId)) return;
            StartCoroutine(AttachMeshOnlyHeadAfterPose(attachedRoot, def, rootId));
        }

        /// <summary>
        /// Shows a wearable's bundle model on an equipped instance root. It reuses an existing
        /// runtime clone when one is there; otherwise it hides the root's other renderers and
        /// creates the clone.
        /// </summary>
        private void ReplaceRuntimeEquipmentVisual(GameObject attachedRoot, WearableDefinition def)
        {
            if (attachedRoot == null || def == null || def.ModelSource == null) return;

            string modelName = "yumekawa_runtime_" + def.PrefabName;
            Transform runtimeModel = attachedRoot.transform.Find(modelName);

            // Reuse path: reactivate the clone if needed, restore its renderer states only when
            // the source has a visible renderer and the clone has none, then re-apply the
            // transform. Other renderers under the root are not hidden again here.
            if (runtimeModel != null)
            {
                bool wasActive = runtimeModel.gameObject.activeSelf;
                if (!wasActive) runtimeModel.gameObject.SetActive(true);

                bool sourceHadVisibleRenderer = false;
                foreach (Renderer sourceRenderer in def.ModelSource.GetComponentsInChildren<Renderer>(true))
                {
                    if (sourceRenderer != null && sourceRenderer.enabled && sourceRenderer.gameObject.activeInHierarchy)
                    {
                        sourceHadVisibleRenderer = true;
                        break;
                    }
                }

                bool runtimeHadVisibleRenderer = false;
                foreach (Renderer runtimeRenderer in runtimeModel.GetComponentsInChildren<Renderer>(true))
                {
                    if (runtimeRenderer != null && runtimeRenderer.enabled && runtimeRenderer.gameObject.activeInHierarchy)
                    {
                        runtimeHadVisibleRenderer = true;
                        break;
                    }
                }

                if (sourceHadVisibleRenderer && !runtimeHadVisibleRenderer)
                {
                    CopyModelVisualStates(def.ModelSource, runtimeModel.gameObject);
                }

                ApplyFinalWearableTransform(runtimeModel, def);

                if (!def.ActiveModels.Contains(runtimeModel))
                {
                    def.ActiveModels.Add(runtimeModel);
                }

                if (!wasActive)
                {
                    Logger.LogInfo("[Brinolix's Yumekawa Weapons] Runtime wearable visual reactivated: " + def.PrefabName + " AttachedRoot=" + attachedRoot.name);
                }

                return;
            }

            // 再利用できる既存Runtimeがない場合のみ、装備例・本体の表示を整理してから最初の正規モデルを生成する。
            foreach (Renderer renderer in attachedRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                if (renderer.transform.name.StartsWith("yumekawa_", StringComparison.Ordinal)) continue;
                renderer.enabled = false;
            }

            // The runtime clone is a direct child of the attach root, which is where the reuse
            // lookup above and the coroutine look for it.
            GameObject clone = UnityEngine.Object.Instantiate(def.ModelSource, attachedRoot.transform, false);
            clone.name = modelName;
            CopyModelVisualStates(def.ModelSource, clone);
            ApplyFinalWearableTransform(clone.transform, def);

            foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                {
                    collider.enabled = false;
                }
            }

            foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body == null) continue;

                body.isKinematic = true;
                body.detectCollisions = false;
            }

            def.ActiveModels.Add(clone.transform);
        }

        /// <summary>
        /// Maps an item hash to this plugin's wearable definition by looking up the prefab in
        /// ObjectDB and comparing names exactly. Returns null while ObjectDB is not ready, for
        /// unknown hashes, and for items that are not wearables.
        /// </summary>
        private WearableDefinition FindWearableByHash(int itemHash)
        {
            if (ObjectDB.instance == null) return null;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
            if (prefab == null) return null;

            foreach (WearableDefinition def in wearables)
            {
                if (string.Equals(def.PrefabName, prefab.name, StringComparison.Ordinal))
                {
                    return def;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds a chest-area bone on a character. A humanoid Animator's Chest is tried first, then
        /// UpperChest, then Spine; otherwise known bone names are searched in order. Returns null
        /// when nothing matches.
        /// </summary>
        private Transform FindTrinketAnchor(VisEquipment visEquipment)
        {
            // GetComponentInParent also checks the VisEquipment's own GameObject before its
            // parents; a child Animator is tried only after that.
            Animator animator = visEquipment.GetComponentInParent<Animator>();
            if (animator == null)
            {
                animator = visEquipment.GetComponentInChildren<Animator>(true);
            }

            if (animator != null && animator.isHuman)
            {
                Transform chest = animator.GetBoneTransform(HumanBodyBones.Chest);
                if (chest == null)
                {
                    chest = animator.GetBoneTransform(HumanBodyBones.UpperChest);
                }
                if (chest == null)
                {
                    chest = animator.GetBoneTransform(HumanBodyBones.Spine);
                }
                if (chest != null)
                {
                    return chest;
                }
            }

            // Matched through FindChildRecursive, so case is ignored and the first name in this
            // order that exists anywhere under the VisEquipment wins.
            string[] names =
            {
                "Spine2",
                "Chest",
                "spine2",
                "Spine1",
                "spine1",
                "Spine"
            };

            foreach (string name in names)
            {
                Transform result = FindChildRecursive(visEquipment.transform, name);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first, pre-order search that includes root itself and compares names ignoring
        /// case, so "model" also matches "Model". Returns the first hit, or null.
        /// </summary>
        private Transform FindChildRecursive(Transform root, string targetName)
        {
            if (root == null) return null;

            if (string.Equals(root.name, targetName, StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform result = FindChildRecursive(root.GetChild(i), targetName);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds and registers one item. It checks the base prefab, loads the model (trying the
        /// fallback name) and icon, clones the prefab, optionally gives the clone its own
        /// SharedData, sets up wearable or weapon visuals, scales damage, sets name, icon and
        /// recipe, and adds it through Jotunn. Returns false on each failure that is logged and
        /// checked; PrepareWearablePrefab signals its failures by throwing.
        /// </summary>
        private bool RegisterItem(
            string prefabName,
            string basePrefabName,
            string modelAssetName,
            string iconAssetName,
            string displayName,
            string description,
            string requirementItem,
            int craftAmount,
            int upgradeAmount,
            Vector3 modelOffset,
            float lightningDamageMultiplier = 1f,
            string fallbackModelAssetName = null)
        {
            GameObject basePrefab =
                PrefabManager.Instance.GetPrefab(basePrefabName);

            if (basePrefab == null)
            {
                Logger.LogError(
                    "[Brinolix's Yumekawa Weapons] クローン元Prefabなし: "
                    + basePrefabName + " / " + prefabName
                );
                return false;
            }

            ItemDrop baseDrop =
                basePrefab.GetComponent<ItemDrop>();

            if (baseDrop == null
                || baseDrop.m_itemData == null
                || baseDrop.m_itemData.m_shared == null)
            {
                Logger.LogError(
                    "[Brinolix's Yumekawa Weapons] クローン元ItemDrop/SharedDataなし: "
                    + basePrefabName
                );
                return false;
            }

            // Example: if armor_yumekawasword2 is not in the bundle, yumekawasword2 is tried, and
            // on success the name is updated for the logs.
            GameObject modelSource =
                assetBundle.LoadAsset<GameObject>(modelAssetName);

            if (modelSource == null
                && !string.IsNullOrEmpty(fallbackModelAssetName))
            {
                modelSource =
                    assetBundle.LoadAsset<GameObject>(
                        fallbackModelAssetName
                    );

                if (modelSource != null)
                {
                    modelAssetName = fallbackModelAssetName;
                }
            }

            Sprite icon =
                assetBundle.LoadAsset<Sprite>(iconAssetName);

            // Model and icon are both required; nothing is cloned until both have loaded.
            if (modelSource == null || icon == null)
            {
                Logger.LogError(
                    "[Brinolix's Yumekawa Weapons] AssetBundle内アセット不足: model="
                    + modelAssetName + " icon=" + iconAssetName
                );
                return false;
            }

            // Jotunn clones the base prefab under the new name; everything below changes this
            // clone.
            GameObject prefab =
                PrefabManager.Instance.CreateClonedPrefab(
                    prefabName,
                    basePrefabName
                );

            if (prefab == null)
            {
                Logger.LogError(
                    "[Brinolix's Yumekawa Weapons] クローン失敗: " + prefabName
                );
                return false;
            }

            ItemDrop drop =
                prefab.GetComponent<ItemDrop>();

            if (drop == null
                || drop.m_itemData == null
                || drop.m_itemData.m_shared == null)
            {
                Logger.LogError(
                    "[Brinolix's Yumekawa Weapons] クローン後ItemDrop/SharedDataなし: "
                    + prefabName
                );
                return false;
            }


            // When stats will change and the clone still points at the very same SharedData object
            // as the base, a shallow copy is put on the clone so that fields assigned afterwards
            // land on its own object.
            if ((HasWeaponTuning(prefabName) || lightningDamageMultiplier > 1f) && ReferenceEquals(drop.m_itemData.m_shared, baseDrop.m_itemData.m_shared))
            {
                // MemberwiseClone is protected on object, so it is reached through reflection with
                // the NonPublic and Instance flags.
                var memberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (memberwiseCloneMethod == null) throw new InvalidOperationException("SharedData clone unavailable: " + prefabName);
                drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)memberwiseCloneMethod.Invoke(baseDrop.m_itemData.m_shared, null);
            }
            // Wearables inherit their passive effects from the base item by default; the ribbon
            // switches to CapeFeather below.
            ItemDrop.ItemData.SharedData effectSourceShared = baseDrop.m_itemData.m_shared;

            if (string.Equals(prefabName, "access_brooch2", StringComparison.Ordinal))
            {
                GameObject capeFeatherObject = PrefabManager.Instance.GetPrefab("CapeFeather");
                ItemDrop capeFeatherDrop = capeFeatherObject != null ? capeFeatherObject.GetComponent<ItemDrop>() : null;
                if (capeFeatherDrop == null || capeFeatherDrop.m_itemData == null || capeFeatherDrop.m_itemData.m_shared == null || capeFeatherDrop.m_itemData.m_shared.m_equipStatusEffect == null)
                {
                    Logger.LogError("[Brinolix's Yumekawa Weapons] CapeFeatherの装備効果を取得できません。リボン登録を中止します。");
                    return false;
                }

                effectSourceShared = capeFeatherDrop.m_itemData.m_shared;
            }

            // A prefab name that matches a wearable definition selects the wearable path;
            // otherwise the item is treated as a weapon.
            WearableDefinition wearableDef = null;
            foreach (WearableDefinition candidate in wearables)
            {
                if (string.Equals(candidate.PrefabName, prefabName, StringComparison.Ordinal))
                {
                    wearableDef = candidate;
                    break;
                }
            }

            if (wearableDef != null)
            {
                PrepareWearablePrefab(
                    wearableDef,
                    prefab,
                    modelSource,
                    drop.m_itemData.m_shared,
                    effectSourceShared
                );
            }
            else
            {
                // Weapons need an "attach" child: its original renderers are hidden and the bundle
                // model is placed under it at modelOffset, with no rotation and unit scale, so the
                // imported scale is not kept as it is for wearables.
                Transform attach = prefab.transform.Find("attach");
                if (attach == null)
                {
                    Logger.LogError(
                        "[Brinolix's Yumekawa Weapons] attach Transformなし: "
                        + basePrefabName + " / " + prefabName
                    );
                    return false;
                }

                foreach (Renderer renderer in
                         attach.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null)
                    {
                        renderer.enabled = false;
                    }
                }

                GameObject model =
                    UnityEngine.Object.Instantiate(modelSource, attach);

                model.name = "yumekawa_model";
                model.transform.localPosition = modelOffset;
                model.transform.localRotation = Quaternion.identity;
                model.transform.localScale = Vector3.one;
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;

            // Lightning scaling applies only above 1. Example: 30 base and 5 per level with
            // multiplier 10 become 300 and 50. A railgun config value of exactly 1 skips this
            // block.
            if (lightningDamageMultiplier > 1f)
            {
                HitData.DamageTypes damages = shared.m_damages;
                HitData.DamageTypes perLevel = shared.m_damagesPerLevel;
                float previousLightning = damages.m_lightning;
                float previousPerLevel = perLevel.m_lightning;
                damages.m_lightning = previousLightning * lightningDamageMultiplier;
                perLevel.m_lightning = previousPerLevel * lightningDamageMultiplier;
                shared.m_damages = damages;
                shared.m_damagesPerLevel = perLevel;
                Logger.LogInfo("[Brinolix's Yumekawa Weapons] 雷ダメージ倍率適用: " + prefabName + " Base=" + previousLightning + " PerLevel=" + previousPerLevel + " Multiplier=" + lightningDamageMultiplier + " Result=" + damages.m_lightning + " PerLevelResult=" + perLevel.m_lightning);
            }

            // Tuning runs after lightning scaling and touches other damage fields, so the two do
            // not interfere. The display name and description are used as they are, not as
            // localization keys.
            ApplyWeaponTuning(prefabName, shared);
            shared.m_name = displayName;
            shared.m_description = description;
            shared.m_icons = new[] { icon };

            // Points dropped instances at the clone rather than at the base prefab.
            drop.m_itemData.m_dropPrefab = prefab;

            // One item per craft, at the workbench from level 1.
            ItemConfig itemConfig = new ItemConfig
            {
                Amount = 1,
                CraftingStation = CRAFTING_STATION,
                MinStationLevel = CRAFTING_STATION_LEVEL,
                Name = shared.m_name,
                Description = shared.m_description
            };

            // Single material requirement: for example, wearables cost 200 Feathers plus 25 per
            // upgrade level, with recovery off.
            itemConfig.AddRequirement(new RequirementConfig
            {
                Item = requirementItem,
                Amount = craftAmount,
                AmountPerLevel = upgradeAmount,
                Recover = false
            });

            // The true argument asks Jotunn to fix references on the prefab during registration.
            CustomItem customItem =
                new CustomItem(prefab, true, itemConfig);

            // A rejected item counts as a failure; the cloned prefab is not removed.
            if (!ItemManager.Instance.AddItem(customItem))
            {
                Logger.LogError(
                    "[Brinolix's Yumekawa Weapons] ItemManager登録失敗: " + prefabName
                );
                return false;
            }

            // Read again after registration; the drop prefab is reassigned and the wearable
            // effects are copied now, which overwrites anything the earlier steps set in those
            // fields.
            ItemDrop registeredDrop =
                prefab.GetComponent<ItemDrop>();

            if (registeredDrop != null
                && registeredDrop.m_itemData != null)
            {
                registeredDrop.m_itemData.m_dropPrefab = prefab;

                if (wearableDef != null)
                {
                    CopyWearableEffectData(
                        effectSourceShared,
                        registeredDrop.m_itemData.m_shared,
                        icon,
                        wearableDef.PrefabName
                    );

                    Logger.LogInfo(
                        "[Brinolix's Yumekawa Weapons] 継承効果確認: "
                        + wearableDef.PrefabName
                        + " EquipSE=" + (registeredDrop.m_itemData.m_shared.m_equipStatusEffect != null ? registeredDrop.m_itemData.m_shared.m_equipStatusEffect.name : "none")
                        + " DamageModifiers=" + (registeredDrop.m_itemData.m_shared.m_damageModifiers != null ? registeredDrop.m_itemData.m_shared.m_damageModifiers.Count : 0)
                        + " MovementModifier=" + registeredDrop.m_itemData.m_shared.m_movementModifier
                        + " EffectIcon=" + ((registeredDrop.m_itemData.m_shared.m_equipStatusEffect != null && registeredDrop.m_itemData.m_shared.m_equipStatusEffect.m_icon == icon) ? "CustomItemIcon" : "NotCustomItemIcon")
                    );
                }
            }

            Logger.LogInfo(
                "[Brinolix's Yumekawa Weapons] 登録成功: " + prefabName
                + " Base=" + basePrefabName
                + " Material=" + requirementItem + "="
                + craftAmount + " + "
                + upgradeAmount + "/level"
                + " Offset=" + modelOffset
                + " WearableSize=" + (wearableDef != null ? GetSize(wearableDef).ToString() : "n/a")
                + " LightningMultiplier=" + lightningDamageMultiplier
            );

            return true;
        }

        /// <summary>
        /// Patches Jotunn's bone reorder so that head wearables made only of ordinary meshes skip
        /// it, and afterwards hands the equipped instance to the end-of-frame head attach.
        /// Priority.First puts this prefix ahead of other prefixes on the same method.
        /// </summary>
        [HarmonyPatch]
        [HarmonyPriority(Priority.First)]
        private static class YumekawaSkipMeshOnlyHeadBoneReorderPatch
        {
            /// <summary>
            /// Resolves BoneReorder.ReorderBones(VisEquipment, int, List&lt;GameObject&gt;) by name
            /// at patch time, so Jotunn's types need not be referenced at compile time.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
            {
                Type jotunnBoneReorder = AccessTools.TypeByName("Jotunn.Utils.BoneReorder");
                if (jotunnBoneReorder == null) return null;
                return AccessTools.Method(jotunnBoneReorder, "ReorderBones", new Type[] { typeof(VisEquipment), typeof(int), typeof(List<GameObject>) });
            }

            /// <summary>
            /// Returning false skips the original method. That happens only for this plugin's head_
            /// wearables whose instances contain no SkinnedMeshRenderer; everything else runs the
            /// original.
            /// </summary>
            private static bool Prefix(object[] __args)
            {
                if (Instance == null || __args == null) return true;

                int itemHash = 0;
                List<GameObject> instances = null;
                // Arguments are picked by type: the int is the item hash and the List<GameObject>
                // holds the equipped instances. If no int is found, the hash stays 0.
                foreach (object arg in __args)
                {
                    if (arg is int)
                    {
                        itemHash = (int)arg;
                    }

                    if (arg is List<GameObject>)
                    {
                        instances = (List<GameObject>)arg;
                    }
                }

                WearableDefinition def = Instance.FindWearableByHash(itemHash);
                if (def == null || !def.PrefabName.StartsWith("head_", StringComparison.Ordinal)) return true;

                // Any skinned mesh in any instance keeps the original reorder, since skinned
                // meshes need their bones matched.
                bool hasSkinnedMesh = false;
                if (instances != null)
                {
                    foreach (GameObject instance in instances)
                    {
                        if (instance != null && instance.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0)
                        {
                            hasSkinnedMesh = true;
                            break;
                        }
                    }
                }

                if (hasSkinnedMesh) return true;

                Instance.Logger.LogInfo("[Brinolix's Yumekawa Weapons] Jotunn BoneReorder skipped: mesh-only wearable=" + def.PrefabName + " itemHash=" + itemHash + " instances=" + (instances != null ? instances.Count : 0));
                return false;
            }

            /// <summary>
            /// Harmony postfixes run even when the prefix skipped the original, so mesh-only head
            /// items always reach the queueing below.
            /// </summary>
            private static void Postfix(object[] __args)
            {
                if (Instance == null || __args == null) return;

                int itemHash = 0;
                List<GameObject> instances = null;
                foreach (object arg in __args)
                {
                    if (arg is int)
                    {
                        itemHash = (int)arg;
                    }

                    if (arg is List<GameObject>)
                    {
                        instances = (List<GameObject>)arg;
                    }
                }

                WearableDefinition def = Instance.FindWearableByHash(itemHash);
                if (def == null || !def.PrefabName.StartsWith("head_", StringComparison.Ordinal)) return;

                if (instances == null || instances.Count == 0)
                {
                    Instance.Logger.LogWarning("[Brinolix's Yumekawa Weapons] Mesh-only head attach skipped: no runtime instances. item=" + def.PrefabName + " hash=" + itemHash);
                    return;
                }

                // Uses the first non-null instance unless one is named "attach", ignoring case;
                // that one is chosen and the search stops.
                GameObject attachedRoot = null;
                foreach (GameObject instance in instances)
                {
                    if (instance == null) continue;
                    if (attachedRoot == null) attachedRoot = instance;
                    if (string.Equals(instance.name, "attach", StringComparison.OrdinalIgnoreCase))
                    {
                        attachedRoot = instance;
                        break;
                    }
                }

                if (attachedRoot == null)
                {
                    Instance.Logger.LogWarning("[Brinolix's Yumekawa Weapons] Mesh-only head attach skipped: runtime instance is null. item=" + def.PrefabName + " hash=" + itemHash);
                    return;
                }

                Instance.Logger.LogInfo("[Brinolix's Yumekawa Weapons] Head attach callback: item=" + def.PrefabName + ", hash=" + itemHash + ", candidates=" + instances.Count + ", selected=" + attachedRoot.name + ", parent=" + (attachedRoot.transform.parent != null ? attachedRoot.transform.parent.name : "<none>"));
                // Placement is deferred to the end of the frame; duplicate callbacks for the same
                // root in one frame are collapsed.
                Instance.QueueMeshOnlyHeadAttach(attachedRoot, def);
            }
        }
    }
}
