// Stand-in for Unity's asset loading: AsyncOperation, AssetBundle (files read from disk; art is missing, so what
// a bundle holds is blank placeholders named by the bundle's manifest lines), Resources (views from UI/*.uxml,
// blank art), and UnityEngine.SceneManagement (scenes as named groups of root GameObjects).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Operations finish on the next frame through PlayerLoop.Post: the posted work runs first,
    /// then Complete sets isDone and calls the completed handlers once. AssetBundle keeps a static
    /// list of open bundles, which LoadSceneAsync searches for a scene path. Resources and
    /// LoadAsset hand out blank objects cached per type and name. SceneManager tracks scenes by
    /// integer handle, so a Scene value is only an id whose data lives in SceneManager.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;

        public bool isDone { get; private set; }
        /// <summary>
        /// Stays 0 until Complete sets it to 1, unlike Unity, whose operations report progress
        /// along the way.
        /// </summary>
        public float progress { get; private set; }

        // Raised on the main thread when the operation finishes; a handler added afterwards runs at once.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value(this);
                }
                else
                {
                    completedHandlers += value;
                }
            }
            remove { completedHandlers -= value; }
        }

        internal void SetProgress(float p) { progress = p; }

        internal void Complete()
        {
            if (isDone)
            {
                return;
            }
            progress = 1f;
            isDone = true;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            handlers?.Invoke(this);
        }

        // Finishes on the next frame, after work done now.
        internal void CompleteNextFrame(Action work = null)
        {
            PlayerLoop.Post(() =>
            {
                work?.Invoke();
                Complete();
            });
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRecompressOperation : AsyncOperation
    {
        public bool success { get; internal set; }
    }

    public struct BuildCompression
    {
        public static BuildCompression Uncompressed { get { return new BuildCompression(); } }
    }

    // A bundle file starts with "UnityFS"; its lines "scene PATH" and "asset NAME" say what it holds.
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        private readonly List<string> scenePaths = new List<string>();
        private readonly List<string> assetNames = new List<string>();
        private readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();
        private string source;

        private static AssetBundle Open(byte[] data, string path)
        {
            if (data == null || data.Length < 7 || Encoding.ASCII.GetString(data, 0, 7) != "UnityFS")
            {
                Debug.LogError("Unable to read header from archive file: " + path);
                return null;
            }
            if (path != null && loaded.Any(b => b.source == path))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            AssetBundle bundle = new AssetBundle { source = path, name = path != null ? Path.GetFileName(path) : "" };
            foreach (string line in Encoding.UTF8.GetString(data).Split('\n'))
            {
                string l = line.Trim();
                if (l.StartsWith("scene "))
                {
                    bundle.scenePaths.Add(l.Substring(6).Trim());
                }
                else if (l.StartsWith("asset "))
                {
                    bundle.assetNames.Add(l.Substring(6).Trim().ToLowerInvariant());
                }
            }
            loaded.Add(bundle);
            return bundle;
        }

        private static byte[] Read(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
        }

        public static AssetBundle LoadFromFile(string path) { return Open(Read(path), path); }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            AssetBundleCreateRequest request = new AssetBundleCreateRequest();
            request.CompleteNextFrame(() => request.assetBundle = LoadFromFile(path));
            return request;
        }

        // Rewrites the file with another compression: the content stays as it is.
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputBundlePath, string outputBundlePath, BuildCompression method, uint expectedCRC = 0, ThreadPriority priority = ThreadPriority.Low)
        {
            // The method, expectedCRC and priority are ignored, unlike Unity, which recompresses
            // the data and checks the CRC when it is non-zero; a failed copy logs its message and
            // leaves success false.
            AssetBundleRecompressOperation op = new AssetBundleRecompressOperation();
            op.CompleteNextFrame(() =>
            {
                try
                {
                    if (Path.GetFullPath(inputBundlePath) != Path.GetFullPath(outputBundlePath))
                    {
                        File.Copy(inputBundlePath, outputBundlePath, true);
                    }
                    op.success = File.Exists(outputBundlePath);
                }
                catch (Exception e)
                {
                    Debug.LogError(e.Message);
                }
            });
            return op;
        }

        public string[] GetAllScenePaths() { return scenePaths.ToArray(); }
        public string[] GetAllAssetNames() { return assetNames.ToArray(); }

        public T LoadAsset<T>(string name) where T : Object { return (T)LoadAsset(name, typeof(T)); }

        // A GameObject asset is a blank template (a prefab: in no scene, never awake) drawn as a unit box (its mesh
        // is missing); other art is a blank placeholder.
        public Object LoadAsset(string name, Type type)
        {
            string key = (name ?? "").ToLowerInvariant();
            if (destroyed || !assetNames.Any(a => a == key || Path.GetFileNameWithoutExtension(a) == key))
            {
                return null;
            }
            if (type == typeof(GameObject) || type == typeof(Object))
            {
                GameObject t;
                if (!templates.TryGetValue(key, out t))
                {
                    t = new GameObject(Path.GetFileNameWithoutExtension(key));
                    t.isPrefabAsset = true;
                    t.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = t.name, bounds = new Bounds(Vector3.zero, Vector3.one) };
                    t.AddComponent<MeshRenderer>();
                    templates[key] = t;
                }
                return t;
            }
            // A listed name yields a placeholder of whatever type is asked for, where Unity gives
            // null for an asset that is not of that type.
            return Resources.Placeholder(type, name);
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            // unloadAllLoadedObjects is ignored: the templates are always destroyed, whereas Unity
            // with false leaves objects already loaded alive.
            loaded.Remove(this);
            foreach (GameObject t in templates.Values)
            {
                DestroyImmediate(t);
            }
            templates.Clear();
            destroyed = true;
        }

        internal static string ScenePath(string nameOrPath)
        {
            return loaded.SelectMany(b => b.scenePaths).FirstOrDefault(p => p == nameOrPath || Path.GetFileNameWithoutExtension(p) == nameOrPath);
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> art = new Dictionary<string, Object>();

        // Views (VisualTreeAsset) are the UXML files; art is missing, so it is a blank placeholder of the asked type.
        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (systemTypeInstance == typeof(UIElements.VisualTreeAsset))
            {
                return UIElements.VisualTreeAsset.Load(path);
            }
            // A path with no asset still yields a placeholder here, where Unity's Resources.Load
            // gives null.
            return Placeholder(systemTypeInstance, path);
        }

        internal static Object Placeholder(Type type, string path)
        {
            string key = type.FullName + "|" + path;
            Object o;
            if (art.TryGetValue(key, out o))
            {
                return o;
            }
            if (type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Object))
            {
                o = new Texture2D(8, 8);
            }
            else if (type == typeof(Sprite))
            {
                o = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
            }
            else if (type == typeof(Material))
            {
                o = new Material(Shader.Find("Standard"));
            }
            else if (type == typeof(GameObject))
            {
                GameObject g = new GameObject(Path.GetFileName(path));
                g.isPrefabAsset = true;
                o = g;
            }
            else if (typeof(Object).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
            {
                o = (Object)Activator.CreateInstance(type);
            }
            if (o != null)
            {
                o.name = Path.GetFileName(path);
                art[key] = o;
            }
            return o;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Registry.Find(typeof(T), true).Cast<T>().ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type type) { return Registry.Find(type, true).ToArray(); }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Frees nothing and only completes on the next frame, where Unity unloads the assets
            // no longer referenced.
            AsyncOperation op = new AsyncOperation();
            op.CompleteNextFrame();
            return op;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int id;

        private SceneManager.SceneData Data { get { return SceneManager.DataOf(id); } }

        public int handle { get { return id; } }
        public string name { get { return Data != null ? Data.name : null; } set { if (Data != null) { Data.name = value; } } }
        public string path { get { return Data != null ? Data.path : ""; } }
        public int buildIndex { get { return Data != null ? Data.buildIndex : -1; } }
        public bool isLoaded { get { return Data != null && Data.loaded; } }
        public bool IsValid() { return Data != null; }

        public GameObject[] GetRootGameObjects()
        {
            int me = id;
            return Registry.gameObjects.Where(g => !g.destroyed && !g.isPrefabAsset && g.transform.parent == null && g.sceneRef.id == me).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) { return a.id == b.id; }
        public static bool operator !=(Scene a, Scene b) { return a.id != b.id; }
        public bool Equals(Scene other) { return id == other.id; }
        public override bool Equals(object other) { return other is Scene && Equals((Scene)other); }
        public override int GetHashCode() { return id; }
    }

    public static class SceneManager
    {
        internal class SceneData
        {
            public string name;
            public string path;
            public int buildIndex = -1;
            public bool loaded;
        }

        private static readonly Dictionary<int, SceneData> scenes = new Dictionary<int, SceneData>();
        private static readonly List<int> order = new List<int>();
        private static int nextHandle = 1;
        private static int activeId;
        private static int dontDestroyId;

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneData DataOf(int id)
        {
            SceneData d;
            return scenes.TryGetValue(id, out d) ? d : null;
        }

        private static Scene Add(string name, string path, bool loaded)
        {
            int id = nextHandle++;
            scenes[id] = new SceneData { name = name, path = path, loaded = loaded };
            order.Add(id);
            return new Scene { id = id };
        }

        internal static Scene DontDestroyOnLoadScene()
        {
            if (dontDestroyId == 0)
            {
                dontDestroyId = nextHandle++;
                scenes[dontDestroyId] = new SceneData { name = "DontDestroyOnLoad", path = "", loaded = true };
            }
            return new Scene { id = dontDestroyId };
        }

        // The scenes in the player's list (the DontDestroyOnLoad scene is not one of them).
        public static int sceneCount { get { return order.Count(id => scenes[id].loaded); } }
        public static Scene[] GetAllScenes() { return order.Where(id => scenes[id].loaded).Select(id => new Scene { id = id }).ToArray(); }

        // The scene new GameObjects go into; a first, unnamed scene exists until the start creates its own.
        public static Scene GetActiveScene()
        {
            if (activeId == 0 || DataOf(activeId) == null || !DataOf(activeId).loaded)
            {
                int first = order.FirstOrDefault(id => scenes[id].loaded);
                activeId = first != 0 ? first : Add("", "", true).id;
            }
            return new Scene { id = activeId };
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded)
            {
                return false;
            }
            Scene old = GetActiveScene();
            activeId = scene.id;
            if (old != scene)
            {
                activeSceneChanged?.Invoke(old, scene);
            }
            return true;
        }

        public static Scene CreateScene(string sceneName)
        {
            Scene s = Add(sceneName, "", true);
            sceneLoaded?.Invoke(s, LoadSceneMode.Additive);
            return s;
        }

        public static Scene GetSceneByName(string name)
        {
            return new Scene { id = order.FirstOrDefault(id => scenes[id].loaded && (scenes[id].name == name || scenes[id].path == name)) };
        }

        public static Scene GetSceneByPath(string scenePath)
        {
            return new Scene { id = order.FirstOrDefault(id => scenes[id].loaded && scenes[id].path == scenePath) };
        }

        // Scenes that can be loaded are those of the loaded asset bundles; they load blank (their art is missing).
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            string path = AssetBundle.ScenePath(sceneName);
            if (path == null)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            AsyncOperation op = new AsyncOperation();
            op.CompleteNextFrame(() =>
            {
                if (mode == LoadSceneMode.Single)
                {
                    foreach (int id in order.Where(i => scenes[i].loaded).ToList())
                    {
                        Unload(id);
                    }
                }
                Scene s = Add(Path.GetFileNameWithoutExtension(path), path, true);
                // The scene's art is missing: it holds a blank ground (a box whose top is at height 0) and the
                // player's spawn point above it.
                GameObject ground = new GameObject("Ground");
                ground.MoveToScene(s);
                BoxCollider box = ground.AddComponent<BoxCollider>();
                box.size = new Vector3(100, 1, 100);
                box.center = new Vector3(0, -0.5f, 0);
                GameObject spawn = new GameObject("PlayerSpawn");
                spawn.MoveToScene(s);
                spawn.transform.position = new Vector3(0, 1.5f, 0);
                if (mode == LoadSceneMode.Single)
                {
                    SetActiveScene(s);
                }
                sceneLoaded?.Invoke(s, mode);
            });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            Scene s = GetSceneByPath(sceneName);
            return UnloadSceneAsync(s.IsValid() ? s : GetSceneByName(sceneName));
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded || sceneCount <= 1)
            {
                Debug.LogError("Unloading the last loaded scene " + scene.path + "(" + scene.name + "), is not supported.");
                return null;
            }
            AsyncOperation op = new AsyncOperation();
            int id = scene.id;
            op.CompleteNextFrame(() => Unload(id));
            return op;
        }

        // Destroys the scene's objects and drops it from the list.
        private static void Unload(int id)
        {
            SceneData d = DataOf(id);
            if (d == null || !d.loaded)
            {
                return;
            }
            Scene s = new Scene { id = id };
            foreach (GameObject g in s.GetRootGameObjects())
            {
                Object.DestroyImmediate(g);
            }
            d.loaded = false;
            order.Remove(id);
            sceneUnloaded?.Invoke(s);
            if (activeId == id)
            {
                Scene old = s;
                activeId = 0;
                Scene now = GetActiveScene();
                activeSceneChanged?.Invoke(old, now);
            }
        }
    }
}
