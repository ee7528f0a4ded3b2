/*
 * Checks that changing bound config values while the game runs moves models that already exist.
 * Each test starts a game through Host, equips a headwear item and ends a frame so the worn model
 * exists. It then sets an entry through the plugin's own ConfigFile and reads back the transforms
 * and a fresh ConfigFile of the saved file.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace YumekawaWeapons.Tests
{
    public class LiveSettingsTests
    {
        [Fact]
        public void CatEarSettings_MoveTheWornDroppedAndPrefabModels_AndTheHeadPresetResetsThem()
        {
            using var host = new Host().StartGame();
            host.Player.EquipItem(host.Take("head_catear"));
            // The worn model is looked up only after the frame ends, since headwear is placed
            // then.
            Frame.End();
            // The dropped copy exists before the setting changes, so it shows that live instances
            // follow the setting, not only new ones.
            GameObject dropped = Object.Instantiate(Host.Prefab("head_catear"));
            Transform[] models =
            {
                host.Player.m_visEquipment.m_helmetJoint.GetChild(0).Find("yumekawa_runtime_head_catear"),
                dropped.transform.Find("model/yumekawa_drop_model_head_catear"),
                Host.Prefab("head_catear").transform.Find("model/yumekawa_drop_model_head_catear")
            };

            // One value change must reach all three models: worn, dropped and the prefab itself.
            host.Plugin.Config.Bind("Position - ねこみみ", "X", 0f).Value = 0.25f;
            foreach (Transform model in models)
                Assert.Equal(0.25f, model.localPosition.x);

            // Choosing this preset resets the position section, so every model returns to zero
            // position and angles at unit scale.
            host.Plugin.Config.Bind("Headwear Presets - ねこみみ", "位置プリセット", "").Value = "頭基準";
            foreach (Transform model in models)
            {
                Host.Near(Vector3.zero, model.localPosition);
                Host.Near(Vector3.zero, model.localEulerAngles);
                Host.Near(Vector3.one, model.localScale);
            }
            // Reading with a default of 9 means a key missing from the saved file would fail, so
            // the preset's X of 0 and size of 1 must really be written.
            var saved = new ConfigFile(host.ConfigPath);
            Assert.Equal(0f, saved.Bind("Position - ねこみみ", "X", 9f).Value);
            Assert.Equal(1f, saved.Bind("Position - ねこみみ", "サイズ倍率", 9f).Value);
        }

        [Fact]
        public void MiniHat_SwitchesBetweenItsPresets_AndEditingTheInactiveOneOnlyStoresIt()
        {
            using var host = new Host().StartGame();
            ConfigFile config = host.Plugin.Config;
            host.Player.EquipItem(host.Take("head_minihut"));
            Frame.End();
            Transform hat = host.Player.m_visEquipment.m_helmetJoint.GetChild(0).Find("yumekawa_runtime_head_minihut");
            const string top = "ミニハット専用 - 上に乗せる";

            // Selecting this preset makes the hat follow the values of its own section.
            config.Bind("ミニハット専用", "表示プリセット", "").Value = "上に乗せる";
            Host.Placed(config, top, hat);

            // Editing the inactive preset leaves the hat at the active preset's values, yet its X
            // of 0.3 is still saved to the file.
            config.Bind("ミニハット専用 - 深くかぶる", "X", 0f).Value = 0.3f;
            Host.Placed(config, top, hat);
            Assert.Equal(0.3f, new ConfigFile(host.ConfigPath).Bind("ミニハット専用 - 深くかぶる", "X", 0f).Value);
        }
    }
}
