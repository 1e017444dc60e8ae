// Stand-in for the engine's scene management (UnityEngine.SceneManagement) and Resources.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Imitates scene loading with an in-memory list of build scene names: LoadScene only queues a
    /// request, RunPendingLoads later performs the requests in order, and a Single load destroys
    /// root objects other than assets and DontDestroyOnLoad ones before handing the new Scene to
    /// every sceneLoaded handler. Scene compares by the identity of its shared SceneData record,
    /// and its hash is that record's handle.
    /// </summary>
    internal sealed class SceneData
    {
        internal string Name;
        internal int BuildIndex;
        internal int Handle;
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string name
        {
            get { return data?.Name; }
        }

        public int handle
        {
            get { return data == null ? 0 : data.Handle; }
        }

        public bool IsValid()
        {
            return data != null;
        }

        public static bool operator ==(Scene a, Scene b)
        {
            return a.data == b.data;
        }

        public static bool operator !=(Scene a, Scene b)
        {
            return a.data != b.data;
        }

        public bool Equals(Scene other)
        {
            return data == other.data;
        }

        public override bool Equals(object other)
        {
            return other is Scene s && s.data == data;
        }

        public override int GetHashCode()
        {
            return handle;
        }
    }

    public static class SceneManager
    {
        private static readonly List<string> buildScenes = new List<string>();
        private static int nextHandle;
        internal static SceneData ActiveData = NewData("Main", 0);
        internal static readonly SceneData DontDestroyScene = NewData("DontDestroyOnLoad", -1);

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        private static SceneData NewData(string name, int index)
        {
            return new SceneData { Name = name, BuildIndex = index, Handle = ++nextHandle };
        }

        internal static void AddBuildScene(string name)
        {
            buildScenes.Add(name);
            if (buildScenes.Count == 1 && ActiveData.Name == "Main")
            {
                ActiveData.Name = name;
            }
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        }

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= buildScenes.Count)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded.");
                return;
            }
            Queue(buildScenes[sceneBuildIndex], sceneBuildIndex, mode);
        }

        public static void LoadScene(string sceneName)
        {
            LoadScene(sceneName, LoadSceneMode.Single);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            int index = buildScenes.IndexOf(sceneName);
            if (index < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            Queue(sceneName, index, mode);
        }

        private sealed class PendingLoad
        {
            internal string Name;
            internal int Index;
            internal LoadSceneMode Mode;
        }

        private static readonly List<PendingLoad> pending = new List<PendingLoad>();

        // As in the engine, a load asked for during a frame happens at the start of the next one.
        private static void Queue(string name, int index, LoadSceneMode mode)
        {
            pending.Add(new PendingLoad { Name = name, Index = index, Mode = mode });
        }

        internal static void RunPendingLoads()
        {
            while (pending.Count > 0)
            {
                PendingLoad load = pending[0];
                pending.RemoveAt(0);
                Load(load.Name, load.Index, load.Mode);
            }
        }

        // Single: every object of the loaded scenes except the DontDestroyOnLoad ones is destroyed, the
        // new scene becomes active; then sceneLoaded is raised (its handlers build the scene's contents).
        private static void Load(string name, int index, LoadSceneMode mode)
        {
            SceneData data = NewData(name, index);
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in Registry.GameObjects.ToArray())
                {
                    if (!go.destroyed && go.transform.parent == null && !go.IsAsset && go.SceneRef != DontDestroyScene)
                    {
                        Loop.DestroyNow(go);
                    }
                }
                ActiveData = data;
            }
            if (sceneLoaded == null)
            {
                return;
            }
            foreach (Action<Scene, LoadSceneMode> handler in sceneLoaded.GetInvocationList())
            {
                try
                {
                    handler(new Scene(data), mode);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}

namespace UnityEngine
{
    public static class Resources
    {
        // Live objects, inactive ones, prefabs/assets and other live Objects of the type.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = Registry.Find(typeof(T), true);
            var result = new T[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                result[i] = (T)list[i];
            }
            return result;
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Registry.Find(type, true).ToArray();
        }
    }
}
