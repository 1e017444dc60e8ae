using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MuckAscendant.Core
{
    // One place for "a run starts" and "the map was left". The run begins when
    // the ResourceManager wakes up and ends when a scene is loaded singly while
    // no ResourceManager exists. Features read this instead of each keeping
    // their own static-init and disconnect code.
    public static class Session
    {
        public static event Action Starting;
        public static event Action Ended;

        private static bool active;

        /// <summary>Hooks scene loading; called once at startup.</summary>
        public static void Init()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        public static bool InGame
        {
            get
            {
                // Requires the game's singletons as well as active, so early in a run, before they
                // exist, this is still false.
                return active && GameManager.state == GameManager.GameState.Playing
                    && GameManager.instance != null && PlayerMovement.Instance != null
                    && PlayerStatus.Instance != null;
            }
        }

        public static bool IsHost
        {
            get { return LocalClient.serverOwner; }
        }

        public static int Day
        {
            get { return GameManager.instance != null ? GameManager.instance.currentDay : 0; }
        }

        /// <summary>In game with the local player alive.</summary>
        public static bool LocalPlayerAlive
        {
            // InGame is evaluated first, so PlayerStatus.Instance is non-null whenever
            // IsPlayerDead is called.
            get { return InGame && !PlayerStatus.Instance.IsPlayerDead(); }
        }

        [HarmonyPatch(typeof(ResourceManager), "Awake")]
        private static class ResourceManagerAwakePatch
        {
            private static void Postfix()
            {
                // Set before raising, so Starting handlers already see active as true.
                active = true;
                Raise(Starting, "Session.Starting");
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads never end a run, and neither does a load while a ResourceManager
            // still exists. The active check stops Ended from firing twice.
            if (mode == LoadSceneMode.Additive || ResourceManager.Instance != null || !active)
            {
                return;
            }
            active = false;
            Raise(Ended, "Session.Ended");
        }

        // One subscriber's exception must neither skip the others nor escape into
        // an unrelated game call stack. Guarded per invocation list entry.
        private static void Raise(Action handlers, string name)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                Log.Guard(name + " -> " + handler.Method.DeclaringType?.Name, handler);
            }
        }
    }
}
