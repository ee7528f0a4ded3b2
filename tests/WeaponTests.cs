/*
 * Checks the weapon clones the plugin registers: their names, icons, bundle models and recipes,
 * and damage scaled from the base items they copy. It also checks how an out-of-range config value
 * is handled and that one missing model fails only its own item. Base values are read before
 * registration, so the tests can show the clones are scaled and the base items stay unchanged.
 */
using System.IO;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace YumekawaWeapons.Tests
{
    public class WeaponTests
    {
        [Fact]
        public void Weapons_AreClonedWithTheBundleModel_NameIconAndRecipe()
        {
            using var host = new Host().StartGame();

            // With the full bundle the summary counts 29 registered items and no failures.
            Assert.Contains("登録終了 成功=29 / 失敗=0", host.Log);
            ItemDrop.ItemData.SharedData railgun = Host.Shared("armor_railgun");
            Assert.Equal("レールガン。", railgun.m_name);
            Assert.Equal("icon_railgun", railgun.m_icons.Single().name);
            Transform attach = Host.Prefab("armor_railgun").transform.Find("attach");
            // The base model's renderer on attach is hidden and the bundle model beneath it is
            // shown.
            Assert.False(attach.GetComponent<Renderer>().enabled);
            Assert.True(attach.Find("yumekawa_model").GetComponent<Renderer>().enabled);

            ItemConfig recipe = ItemManager.Instance.GetItem("armor_railgun").ItemConfig;
            // Tuples let one assertion compare several fields; the single requirement is 500 bone
            // fragments plus 50 per level, not recovered.
            Assert.Equal(("piece_workbench", 1), (recipe.CraftingStation, recipe.MinStationLevel));
            RequirementConfig bones = recipe.Requirements.Single();
            Assert.Equal(("BoneFragments", 500, 50, false), (bones.Item, bones.Amount, bones.AmountPerLevel, bones.Recover));

            // The bundle has only the fallback model of this sword.
            Assert.NotNull(Host.Prefab("armor_yumekawasword2").transform.Find("attach/yumekawa_model"));
        }

        [Fact]
        public void WeaponSettings_ChangeTheClones_AndLeaveTheBaseItems()
        {
            using var host = new Host();
            // The game starts without the prefab event, so base damages can be read before any
            // clone exists.
            StandInGame.Start();
            HitData.DamageTypes staff = Host.Shared("StaffLightning").m_damages;
            HitData.DamageTypes staffPerLevel = Host.Shared("StaffLightning").m_damagesPerLevel;
            HitData.DamageTypes pickaxe = Host.Shared("PickaxeBlackMetal").m_damages;
            HitData.DamageTypes tuna = Host.Shared("THSwordGold_FrostFire").m_damagesPerLevel;
            // Raising the event now registers the clones from these bases.
            PrefabManager.RaiseVanillaPrefabsAvailable();

            // Railgun lightning is ten times the staff's, both base and per level; for instance a
            // base of 60 gives 600.
            Assert.Equal(staff.m_lightning * 10, Host.Shared("armor_railgun").m_damages.m_lightning);
            Assert.Equal(staffPerLevel.m_lightning * 10, Host.Shared("armor_railgun").m_damagesPerLevel.m_lightning);
            Assert.Equal(pickaxe.m_pickaxe * 3, Host.Shared("armor_yumekawapickaxe").m_damages.m_pickaxe);
            // Both pickaxes triple the base pickaxe damage, but only armor_minecraftPickaxe has
            // durability turned off.
            Assert.Equal(pickaxe.m_pickaxe * 3, Host.Shared("armor_minecraftPickaxe").m_damages.m_pickaxe);
            Assert.False(Host.Shared("armor_minecraftPickaxe").m_useDurability);
            Assert.True(Host.Shared("armor_yumekawapickaxe").m_useDurability);
            // The tuna doubles the base frost and fire damage per level.
            Assert.Equal(tuna.m_frost * 2, Host.Shared("armor_maguro").m_damagesPerLevel.m_frost);
            Assert.Equal(tuna.m_fire * 2, Host.Shared("armor_maguro").m_damagesPerLevel.m_fire);

            // The base items keep their name, damages and durability, so the changes made to the
            // clones did not reach them.
            Assert.Equal("StaffLightning", Host.Shared("StaffLightning").m_name);
            Assert.Equal(staff, Host.Shared("StaffLightning").m_damages);
            Assert.Equal(pickaxe, Host.Shared("PickaxeBlackMetal").m_damages);
            Assert.True(Host.Shared("PickaxeBlackMetal").m_useDurability);
            Assert.Equal(tuna, Host.Shared("THSwordGold_FrostFire").m_damagesPerLevel);
        }

        [Fact]
        public void RailgunMultiplier_IsReadFromTheFile_AndHeldInsideItsRange()
        {
            // The file asks for 500, but the multiplier used is 100 and the file is rewritten with
            // 100.
            using var host = new Host("[Weapon - レールガン]\n雷ダメージ倍率 = 500\n").StartGame();

            Assert.Equal(Host.Shared("StaffLightning").m_damages.m_lightning * 100, Host.Shared("armor_railgun").m_damages.m_lightning);
            Assert.Contains("雷ダメージ倍率 = 100", File.ReadAllText(host.ConfigPath));
        }

        [Fact]
        public void AnItemWhoseModelIsMissing_FailsAlone()
        {
            // Removing this name line from the bundle text leaves that model out.
            string bundle = File.ReadAllText(Host.BundlePath).Replace("armor_heartstick\n", "");
            Host.WithBundle(bundle, () =>
            {
                using var host = new Host().StartGame();

                Assert.Contains("AssetBundle内アセット不足: model=armor_heartstick", host.Log);
                // Only the heart stick fails, 28 to 1, and another item such as the pizza shield
                // is still registered.
                Assert.Contains("登録終了 成功=28 / 失敗=1", host.Log);
                Assert.Null(Host.Prefab("armor_heartstick"));
                Assert.NotNull(Host.Prefab("armor_pizzashield"));
            });
        }
    }
}
