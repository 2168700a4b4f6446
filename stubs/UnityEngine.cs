// Stand-in for the Unity engine (UnityEngine, SceneManagement, uGUI's RawImage): plain objects in one process,
// no renderer. Only the members that the plugin and example/ call.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        // 이 stand-in 의 씬은 오브젝트를 부수지 않으므로 모든 오브젝트가 이미 로드 사이를 살아남는다
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        static readonly List<GameObject> All = new List<GameObject>();
        bool _active = true;
        public GameObject(string name) { this.name = name; All.Add(this); }
        // uGUI 가 쓰는 RectTransform 을 모든 오브젝트에 준다
        public Transform transform { get; } = new RectTransform();
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        // Unity 처럼 컴포넌트를 이 오브젝트에 만들고, MonoBehaviour 면 곧바로 Awake 를 돌린다
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType);
            c.gameObject = this;
            if (c is MonoBehaviour) componentType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }
        public void SetActive(bool value) { _active = value; }
        public static GameObject Find(string name) { return All.FirstOrDefault(g => g._active && g.name == name); }
    }

    public class Component : Object
    {
        internal GameObject gameObject;
    }

    public class MonoBehaviour : Component { }

    public class Transform
    {
        public Transform parent { get; private set; }
        public void SetParent(Transform parent, bool worldPositionStays) { this.parent = parent; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        // PNG 만 읽는다: 서명을 확인하고 IHDR 의 폭과 높이로 텍스처 크기를 바꾼다
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    // 번들 stand-in: 첫 줄이 "UnityFS" 인 텍스트 파일. 그 뒤 빈 줄과 # 주석이 아닌 줄마다 TMP 폰트 에셋 하나
    // (name|familyName|atlasWidth|atlasHeight|characters)
    public class AssetBundle : Object
    {
        readonly Object[] _assets;
        AssetBundle(Object[] assets) { _assets = assets; }
        public static AssetBundle LoadFromFile(string path)
        {
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0] != "UnityFS") return null;
            return new AssetBundle(lines.Skip(1).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => (Object)new TMP_FontAsset(l.Split('|'))).ToArray());
        }
        public T[] LoadAllAssets<T>() where T : Object { return _assets.OfType<T>().ToArray(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        readonly string _name;
        internal Scene(string name) { _name = name; }
        public bool isLoaded => SceneManager.Loaded.Contains(_name);
    }

    public static class SceneManager
    {
        internal static readonly List<string> Loaded = new List<string>();
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static Scene GetSceneByName(string name) { return new Scene(name); }
        // Single 은 로드된 씬을 모두 내리고 (내려간 뒤 하나씩 sceneUnloaded) 새 씬을 올린다. Additive 는 올리기만 한다
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var old in Loaded.ToArray()) { Loaded.Remove(old); sceneUnloaded?.Invoke(new Scene(old)); }
            Loaded.Add(sceneName);
            sceneLoaded?.Invoke(new Scene(sceneName), mode);
        }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Component
    {
        public Texture texture { get; set; }
        public bool raycastTarget { get; set; }
        public RectTransform rectTransform => (RectTransform)gameObject.transform;
    }
}
