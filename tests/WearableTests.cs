using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace YumekawaWeapons.Tests
{
    public class WearableTests
    {
        [Fact]
        public void Wearables_HaveTheirDropModel_HiddenBaseVisuals_AndAClonedEffectWithTheirIcon()
        {
            using var host = new Host().StartGame();
            StatusEffect crownEffect = Host.Shared("HelmetCrownofValheim").m_equipStatusEffect;

            foreach (string name in new[] { "head_minihut", "head_catear", "head_rabbitear", "access_brooch2" })
            {
                GameObject prefab = Host.Prefab(name);
                ItemDrop.ItemData.SharedData shared = Host.Shared(name);
                Transform drop = prefab.transform.Find("model/yumekawa_drop_model_" + name);
                Assert.True(drop.GetComponent<Renderer>().enabled);
                Assert.False(prefab.transform.Find("model").GetComponent<Renderer>().enabled);
                Assert.EndsWith(name + (name.StartsWith("head_") ? "_extreme" : "_cape"), shared.m_equipStatusEffect.name);
                Assert.Same(shared.m_icons.Single(), shared.m_equipStatusEffect.m_icon);
                RequirementConfig feathers = ItemManager.Instance.GetItem(name).ItemConfig.Requirements.Single();
                Assert.Equal(("Feathers", 200, 25), (feathers.Item, feathers.Amount, feathers.AmountPerLevel));
            }

            Assert.Equal(ItemDrop.ItemData.ItemType.Helmet, Host.Shared("head_catear").m_itemType);
            Assert.False(Host.Prefab("head_catear").transform.Find("attach").GetComponent<Renderer>().enabled);
            Assert.Null(crownEffect.m_icon);
            Assert.Equal(56, (int)Host.Shared("access_brooch2").m_itemType);
            Assert.Null(Host.Prefab("access_brooch2").transform.Find("attach"));
            Assert.NotNull(Host.Prefab("access_brooch2").transform.Find("attach_back/default/yumekawa_back_ribbon"));
        }

        [Fact]
        public void HeadWear_IsPlacedOnTheWornHelmet_AtTheEndOfTheFrame()
        {
            using var host = new Host().StartGame();
            ConfigFile config = host.Plugin.Config;
            const string section = "Position - ねこみみ";

            ItemDrop.ItemData catEars = host.Take("head_catear");
            Assert.True(host.Player.EquipItem(catEars));
            Frame.End();

            Transform helmet = host.Player.m_visEquipment.m_helmetJoint.GetChild(0);
            Transform model = helmet.Find("yumekawa_runtime_head_catear");
            Assert.Contains("Jotunn BoneReorder skipped: mesh-only wearable=head_catear", host.Log);
            Host.Near(new Vector3(config.Bind(section, "X", 0f).Value, config.Bind(section, "Y", 0f).Value, config.Bind(section, "Z", 0f).Value), model.localPosition);
            Host.Near(new Vector3(config.Bind(section, "角度X", 0f).Value, config.Bind(section, "角度Y", 0f).Value, config.Bind(section, "角度Z", 0f).Value), model.localEulerAngles);
            Host.Near(Vector3.one * config.Bind(section, "サイズ倍率", 0f).Value, model.localScale);
            Assert.True(model.GetComponent<Renderer>().enabled);
            Assert.False(helmet.GetComponent<Renderer>().enabled);

            host.Player.UnequipItem(catEars);
            Frame.End();
            Assert.Equal(0, host.Player.m_visEquipment.m_helmetJoint.childCount);
        }

        [Fact]
        public void Ribbon_IsWornOutsideTheSlots_WithItsEffectWeightAndBackModel_UntilTakenOff()
        {
            using var host = new Host().StartGame();
            Player player = host.Player;
            ConfigFile config = host.Plugin.Config;
            const string section = "Position - りぼんのブローチ";
            string[] Effects() => player.m_seman.GetStatusEffects().Select(effect => effect.name).ToArray();
            Transform[] BackModels() => player.m_visEquipment.m_backJoint.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name == "yumekawa_back_ribbon").ToArray();

            ItemDrop.ItemData ribbon = host.Take("access_brooch2");
            Assert.True(player.EquipItem(ribbon));
            Frame.End();
            Assert.True(player.IsItemEquiped(ribbon));
            Assert.EndsWith("access_brooch2_cape", Effects().Single());
            Assert.Equal(ribbon.m_shared.m_weight, player.GetEquipmentWeight());
            Transform back = BackModels().Single();
            Host.Near(new Vector3(config.Bind(section, "X", 0f).Value, config.Bind(section, "Y", 0f).Value, config.Bind(section, "Z", 0f).Value), back.localPosition);
            Host.Near(new Vector3(config.Bind(section, "角度X", 0f).Value, config.Bind(section, "角度Y", 0f).Value, config.Bind(section, "角度Z", 0f).Value), back.localEulerAngles);
            Host.Near(Vector3.one * config.Bind(section, "サイズ倍率", 0f).Value, back.localScale);

            player.UnequipItem(ribbon);
            Frame.End();
            Assert.Empty(Effects());
            Assert.Empty(BackModels());

            ItemDrop.ItemData second = host.Take("access_brooch2");
            player.EquipItem(ribbon);
            player.EquipItem(second);
            Frame.End();
            Assert.False(player.IsItemEquiped(ribbon));
            Assert.Single(Effects());
            Assert.Single(BackModels());

            player.UnequipAllItems();
            Assert.Empty(Effects());

            player.EquipItem(second);
            player.GetInventory().RemoveItem(second);
            Frame.End();
            Assert.False(player.IsItemEquiped(second));
            Assert.Empty(Effects());
            Assert.Empty(BackModels());
        }
    }
}
