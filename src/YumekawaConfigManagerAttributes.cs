using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using static Jotunn.Managers.SynchronizationManager;

namespace VelraNix
{
    internal sealed class YumekawaConfigManagerAttributes
    {
        /// <summary>
        /// Null means no step size has been set.
        /// </summary>
        public float? Step = null;
    }
}
