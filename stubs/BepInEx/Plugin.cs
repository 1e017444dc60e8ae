// Stand-in for the BepInEx loader: plugin attributes, BaseUnityPlugin, Paths and loading a plugin.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID)
        {
            this.IncompatibilityGUID = IncompatibilityGUID;
        }

        public string IncompatibilityGUID { get; }
    }

    public static class Paths
    {
        /// <summary>The game's folder; the loader's folders lie under it.</summary>
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        /// <summary>Stand-in only: where the game lives (host/ and tests set it before loading).</summary>
        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(info != null ? info.Name : GetType().Name);
        }

        public ManualLogSource Logger { get; }
    }

    /// <summary>Stand-in only: what the loader does with a plugin assembly.</summary>
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Reads the plugin's attributes, refuses it when an incompatible plugin is loaded, and adds
        /// it to the loader's persistent object (its Awake runs). Returns the plugin, or null.
        /// </summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var info = pluginType.GetCustomAttribute<BepInPlugin>();
            if (info == null)
            {
                throw new ArgumentException(pluginType + " has no BepInPlugin attribute");
            }
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (var other in ManagerObject.GetComponents<BaseUnityPlugin>())
            {
                var otherInfo = other.GetType().GetCustomAttribute<BepInPlugin>();
                foreach (var refused in pluginType.GetCustomAttributes<BepInIncompatibility>())
                {
                    if (otherInfo != null && otherInfo.GUID == refused.IncompatibilityGUID)
                    {
                        Logging.Logger.CreateLogSource("BepInEx").LogError("Could not load [" + info.Name + "] because it is incompatible with: " + refused.IncompatibilityGUID);
                        return null;
                    }
                }
            }
            Logging.Logger.CreateLogSource("BepInEx").LogInfo("Loading [" + info.Name + " " + info.Version + "]");
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}
