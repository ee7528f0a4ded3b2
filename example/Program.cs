// The host's part, on the stand-ins under stubs/: the loader creates the plugin (Awake runs), the
// game starts and its prefabs become available, the local player takes each item named on the
// command line into the inventory and equips it, one frame runs, and at exit the loader's object is
// destroyed (OnDestroy runs). The config folder is BepInEx/config under the current folder.
using Jotunn.Managers;
using UnityEngine;
using VelraNix;

var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<YumekawaWeaponsPlugin>();

Player player = StandInGame.Start();
PrefabManager.RaiseVanillaPrefabsAvailable();
foreach (string itemName in args)
{
    GameObject prefab = ObjectDB.instance.GetItemPrefab(itemName.GetStableHashCode());
    if (prefab == null)
    {
        System.Console.WriteLine("No such item: " + itemName);
        continue;
    }
    player.EquipItem(player.GetInventory().AddItem(prefab));
}
Frame.End();

Object.Destroy(loader);
