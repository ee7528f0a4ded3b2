/*
 * Checks the wearables: their prefabs, effects and recipes after registration, how headwear sits
 * on the worn helmet at the end of a frame, and how the ribbon is worn apart from the normal
 * slots. Equip and unequip calls are followed by Frame.End before the visible models are checked.
 * Status effects and weight are read from the player directly.
 */
using System.Linq;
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
            // The crown's effect is read so its icon can be checked after the wearables are built;
            // it stays null, so the icons went only onto the cloned effects.
            StatusEffect crownEffect = Host.Shared("HelmetCrownofValheim").m_equipStatusEffect;

            foreach (string name in new[] { "head_minihut", "head_catear", "head_rabbitear", "access_brooch2" })
            {
                GameObject prefab = Host.Prefab(name);
                ItemDrop.ItemData.SharedData shared = Host.Shared(name);
                Transform drop = prefab.transform.Find("model/yumekawa_drop_model_" + name);
                Assert.True(drop.GetComponent<Renderer>().enabled);
                Assert.False(prefab.transform.Find("model").GetComponent<Renderer>().enabled);
                // Head items get a cloned effect ending in _extreme, the ribbon one ending in
                // _cape, and each effect uses the item's single icon.
                Assert.EndsWith(name + (name.StartsWith("head_") ? "_extreme" : "_cape"), shared.m_equipStatusEffect.name);
                Assert.Same(shared.m_icons.Single(), shared.m_equipStatusEffect.m_icon);
                RequirementConfig feathers = ItemManager.Instance.GetItem(name).ItemConfig.Requirements.Single();
                // Each wearable needs 200 feathers plus 25 per level.
                Assert.Equal(("Feathers", 200, 25), (feathers.Item, feathers.Amount, feathers.AmountPerLevel));
            }

            Assert.Equal(ItemDrop.ItemData.ItemType.Helmet, Host.Shared("head_catear").m_itemType);
            Assert.False(Host.Prefab("head_catear").transform.Find("attach").GetComponent<Renderer>().enabled);
            Assert.Null(crownEffect.m_icon);
            // The ribbon's item type is compared as the raw number 56, and its model sits under
            // attach_back while attach is gone.
            Assert.Equal(56, (int)Host.Shared("access_brooch2").m_itemType);
            Assert.Null(Host.Prefab("access_brooch2").transform.Find("attach"));
            Assert.NotNull(Host.Prefab("access_brooch2").transform.Find("attach_back/default/yumekawa_back_ribbon"));
        }

        [Fact]
        public void HeadWear_IsPlacedOnTheWornHelmet_AtTheEndOfTheFrame()
        {
            using var host = new Host().StartGame();

            ItemDrop.ItemData catEars = host.Take("head_catear");
            Assert.True(host.Player.EquipItem(catEars));
            // The runtime model is looked up only after the frame ends.
            Frame.End();

            Transform helmet = host.Player.m_visEquipment.m_helmetJoint.GetChild(0);
            Transform model = helmet.Find("yumekawa_runtime_head_catear");
            // Bone reordering is logged as skipped for this mesh-only wearable.
            Assert.Contains("Jotunn BoneReorder skipped: mesh-only wearable=head_catear", host.Log);
            Host.Placed(host.Plugin.Config, "Position - ねこみみ", model);
            Assert.True(model.GetComponent<Renderer>().enabled);
            // The worn helmet's own renderer is hidden while the added model shows.
            Assert.False(helmet.GetComponent<Renderer>().enabled);

            host.Player.UnequipItem(catEars);
            Frame.End();
            // After unequipping and another frame, nothing is left under the helmet joint.
            Assert.Equal(0, host.Player.m_visEquipment.m_helmetJoint.childCount);
        }

        [Fact]
        public void Ribbon_IsWornOutsideTheSlots_WithItsEffectWeightAndBackModel_UntilTakenOff()
        {
            using var host = new Host().StartGame();
            Player player = host.Player;
            // These local functions read the effects and back models again on each call, and the
            // back model search includes inactive transforms.
            string[] Effects() => player.m_seman.GetStatusEffects().Select(effect => effect.name).ToArray();
            Transform[] BackModels() => player.m_visEquipment.m_backJoint.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name == "yumekawa_back_ribbon").ToArray();

            ItemDrop.ItemData ribbon = host.Take("access_brooch2");
            Assert.True(player.EquipItem(ribbon));
            Frame.End();
            Assert.True(player.IsItemEquiped(ribbon));
            Assert.EndsWith("access_brooch2_cape", Effects().Single());
            // The ribbon's weight alone makes up the whole equipment weight.
            Assert.Equal(ribbon.m_shared.m_weight, player.GetEquipmentWeight());
            Transform back = BackModels().Single();
            Host.Placed(host.Plugin.Config, "Position - りぼんのブローチ", back);

            player.UnequipItem(ribbon);
            Frame.End();
            Assert.Empty(Effects());
            Assert.Empty(BackModels());

            ItemDrop.ItemData second = host.Take("access_brooch2");
            // Equipping a second ribbon replaces the first, so one effect and one back model
            // remain.
            player.EquipItem(ribbon);
            player.EquipItem(second);
            Frame.End();
            Assert.False(player.IsItemEquiped(ribbon));
            Assert.Single(Effects());
            Assert.Single(BackModels());

            // UnequipAllItems removes the effect without needing a frame end.
            player.UnequipAllItems();
            Assert.Empty(Effects());

            player.EquipItem(second);
            // Removing the worn ribbon from the inventory also takes it off, along with its effect
            // and back model.
            player.GetInventory().RemoveItem(second);
            Frame.End();
            Assert.False(player.IsItemEquiped(second));
            Assert.Empty(Effects());
            Assert.Empty(BackModels());
        }
    }
}
