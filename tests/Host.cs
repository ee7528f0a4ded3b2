using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using VelraNix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YumekawaWeapons.Tests
{
    /// <summary>
    /// Joins the plugin as the loader and the game do: the plugin is added to a loader object in a
    /// config folder of its own, a fresh game starts and says its prefabs are available. The
    /// console, where the plugin logs, is read back.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        internal static readonly string BundlePath =
            Path.Combine(Path.GetDirectoryName(typeof(YumekawaWeaponsPlugin).Assembly.Location), "yumekawa");

        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        internal readonly string ConfigPath;
        internal readonly GameObject Loader = new GameObject("BepInEx_Manager");
        internal readonly YumekawaWeaponsPlugin Plugin;
        internal Player Player;

        internal Host(string configText = null)
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "yumekawa-tests", Guid.NewGuid().ToString("N"));
            ConfigPath = Path.Combine(Paths.ConfigPath, YumekawaWeaponsPlugin.PluginGUID + ".cfg");
            if (configText != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(ConfigPath, configText);
            }
            Console.SetOut(log);
            Plugin = Loader.AddComponent<YumekawaWeaponsPlugin>();
        }

        internal string Log => log.ToString();

        internal Host StartGame()
        {
            Player = StandInGame.Start();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            return this;
        }

        internal static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name.GetStableHashCode());

        internal static ItemDrop.ItemData.SharedData Shared(string name) => Prefab(name).GetComponent<ItemDrop>().m_itemData.m_shared;

        internal ItemDrop.ItemData Take(string name) => Player.GetInventory().AddItem(Prefab(name));

        /// <summary>Runs the action with the bundle beside the plugin replaced by the text, or removed for null.</summary>
        internal static void WithBundle(string text, Action action)
        {
            string original = File.ReadAllText(BundlePath);
            try
            {
                if (text == null) File.Delete(BundlePath);
                else File.WriteAllText(BundlePath, text);
                action();
            }
            finally
            {
                File.WriteAllText(BundlePath, original);
            }
        }

        /// <summary>The model stands at its section's X/Y/Z and angles, at its size (the placeholder models' own scale is 1).</summary>
        internal static void Placed(ConfigFile config, string section, Transform model)
        {
            Near(new Vector3(config.Bind(section, "X", 0f).Value, config.Bind(section, "Y", 0f).Value, config.Bind(section, "Z", 0f).Value), model.localPosition);
            Near(new Vector3(config.Bind(section, "角度X", 0f).Value, config.Bind(section, "角度Y", 0f).Value, config.Bind(section, "角度Z", 0f).Value), model.localEulerAngles);
            Near(Vector3.one * config.Bind(section, "サイズ倍率", 0f).Value, model.localScale);
        }

        internal static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.x, actual.x, 5);
            Assert.Equal(expected.y, actual.y, 5);
            Assert.Equal(expected.z, actual.z, 5);
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Loader);
            Console.SetOut(console);
        }
    }
}
