// Stand-in for Unity's scene management (UnityEngine.SceneManagement): loaded scenes by name, the
// active scene and the persistent "DontDestroyOnLoad" scene. Loading a scene adds an empty scene
// with that name; the stand-in world builder fills it. Not Unity's code.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public string name => SceneManager.NameOf(m_Handle);
        public bool isLoaded => SceneManager.IsLoadedHandle(m_Handle);
        public bool IsValid() => SceneManager.IsLoadedHandle(m_Handle);
        public GameObject[] GetRootGameObjects()
        {
            int handle = m_Handle;
            return EngineLoop.Live().OfType<GameObject>().Where(g => g.transform.m_Parent == null && g.sceneHandle == handle).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyOnLoadHandle = 1;
        const string FirstSceneName = "Main";
        static readonly Dictionary<int, string> loaded = new Dictionary<int, string>();
        static int nextHandle, activeHandle;

        static SceneManager() => ResetScenes();

        internal static void ResetScenes()
        {
            loaded.Clear();
            loaded[DontDestroyOnLoadHandle] = "DontDestroyOnLoad";
            nextHandle = 2;
            activeHandle = Add(FirstSceneName);
        }

        static int Add(string name)
        {
            int handle = nextHandle++;
            loaded[handle] = name;
            return handle;
        }

        internal static int ActiveHandle => activeHandle;
        internal static bool IsLoadedHandle(int handle) => loaded.ContainsKey(handle);
        internal static string NameOf(int handle) => loaded.TryGetValue(handle, out var n) ? n : null;
        internal static Scene SceneOf(int handle) => new Scene(handle);

        public static Scene GetSceneByName(string name) =>
            new Scene(loaded.Where(kv => kv.Key != DontDestroyOnLoadHandle && kv.Value == name).Select(kv => kv.Key).FirstOrDefault());

        /// <summary>Loads an empty scene of that name. Single unloads every other scene (destroying its objects) first.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// The scene is loaded at once; Unity's LoadScene finishes only on the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var handle in loaded.Keys.Where(h => h != DontDestroyOnLoadHandle).ToArray()) Unload(handle);
            int added = Add(sceneName);
            if (mode == LoadSceneMode.Single) activeHandle = added;
        }
        /// <summary>Unloads at once, destroying the scene's objects; the operation is already done.</summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            // The last loaded scene is unloaded too and leaves handle 0 active, while Unity
            // refuses to unload the only loaded scene.
            var scene = GetSceneByName(sceneName);
            if (!scene.IsValid()) return null;
            Unload(scene.m_Handle);
            return new AsyncOperation();
        }

        static void Unload(int handle)
        {
            foreach (var root in new Scene(handle).GetRootGameObjects()) EngineLoop.DestroyNow(root);
            loaded.Remove(handle);
            if (activeHandle == handle) activeHandle = loaded.Keys.Where(h => h != DontDestroyOnLoadHandle).DefaultIfEmpty(0).First();
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid()) throw new System.ArgumentException("Invalid game object or scene.");
            if (go.transform.m_Parent != null) throw new System.ArgumentException("Only root game objects can be moved to another scene.");
            go.sceneHandle = scene.m_Handle;
            EngineLoop.Refresh(go);
        }
    }
}
