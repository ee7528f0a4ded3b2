/*
 * Checks loading and unloading: the log lines Awake writes, the sections that land in the config
 * file, what happens with no bundle, and what destroying the loader object does to saving and
 * registration.
 */
using System.IO;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace YumekawaWeapons.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Every section the file must contain after Awake, including the hat's two preset sections
        /// and the two headwear preset sections.
        /// </summary>
        private static readonly string[] Sections =
        {
            "Weapon - レールガン", "Weapon - ゆめかわツルハシ", "Weapon - 異世界のツルハシ", "Weapon - 冷凍本マグロ",
            "ミニハット専用", "ミニハット専用 - 深くかぶる", "ミニハット専用 - 上に乗せる",
            "Position - ねこみみ", "Position - うさみみ", "Position - りぼんのブローチ",
            "Headwear Presets - ねこみみ", "Headwear Presets - うさみみ"
        };

        [Fact]
        public void Awake_EnablesBoneReorder_WritesEverySection_AndLoadsTheBundle()
        {
            // No game is started, so the log and file checked here come from Awake alone.
            using var host = new Host();

            Assert.Contains("Jotunn BoneReorder explicitly enabled by this mod. IsReorderingEnabled=True", host.Log);
            Assert.Contains("AssetBundle読み込み成功", host.Log);
            string file = File.ReadAllText(host.ConfigPath);
            foreach (string section in Sections)
                Assert.Contains("[" + section + "]", file);
        }

        [Fact]
        public void WithoutTheBundle_NothingIsRegistered_ButTheFileIsWritten()
        {
            // Null deletes the bundle for the action and restores it afterward, even when an
            // assertion throws.
            Host.WithBundle(null, () =>
            {
                using var host = new Host().StartGame();

                Assert.Contains("AssetBundle読み込み失敗", host.Log);
                Assert.DoesNotContain("登録成功", host.Log);
                Assert.Null(Host.Prefab("armor_railgun"));
                Assert.Contains("[Position - りぼんのブローチ]", File.ReadAllText(host.ConfigPath));
            });
        }

        [Fact]
        public void OnDestroy_SavesTheFile_RemovesThePatches_AndDropsTheHandler()
        {
            using (var host = new Host().StartGame())
            {
                // Deleting the file first means its presence afterward can only come from the save
                // on destroy.
                File.Delete(host.ConfigPath);
                Object.Destroy(host.Loader);

                Assert.True(File.Exists(host.ConfigPath));
                // Once the loader is destroyed, equipping the ribbon fails.
                Assert.False(host.Player.EquipItem(host.Take("access_brooch2")));
            }

            using (var host = new Host())
            {
                // Destroying the loader before the game starts and the prefab event is raised
                // shows no clone gets registered afterward.
                Object.Destroy(host.Loader);
                StandInGame.Start();
                PrefabManager.RaiseVanillaPrefabsAvailable();

                Assert.Null(Host.Prefab("armor_railgun"));
            }
        }
    }
}
