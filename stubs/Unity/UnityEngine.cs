// Stand-in for Unity's engine (UnityEngine): the scene graph, values and assets as the mod and the game stand-in use
// them. It draws nothing; MelonLoader's stand-in sets the frame times and the active scene.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object
    {
        private static readonly ConditionalWeakTable<Object, object> Live = new ConditionalWeakTable<Object, object>();

        public Object() => Live.Add(this, null);

        public virtual string name { get; set; }

        // Takes the object out of the scene and out of what Resources finds.
        public static void Destroy(Object obj)
        {
            // Removal takes effect at once, and the object still compares unequal to null
            // afterwards, whereas Unity destroys it after the current Update loop and makes it
            // compare equal to null.
            Live.Remove(obj);
            (obj as GameObject)?.transform.SetParent(null, false);
        }

        internal static IEnumerable<Object> All => Live.Select(pair => pair.Key);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public int layer { get; set; }
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity also calls OnEnable or OnDisable on the object's scripts.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            if (component is RectTransform rectTransform)
            {
                rectTransform.TakePlaceOf(transform);
                _components.Remove(transform);
                transform = rectTransform;
            }
            _components.Add(component);
            (component as MonoBehaviour)?.Awake();
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        protected internal virtual void Awake() { }
    }

    public class Transform : Component
    {
        private List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        /// <summary>
        /// Only a direct child with that exact name matches, unlike Unity's Find, which also
        /// follows a '/'-separated path.
        /// </summary>
        public Transform Find(string childName) => _children.FirstOrDefault(child => child.name == childName);

        internal void TakePlaceOf(Transform old)
        {
            parent = old.parent;
            if (parent != null) parent._children[parent._children.IndexOf(old)] = this;
            _children = old._children;
            _children.ForEach(child => child.parent = this);
            localScale = old.localScale;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public record struct Vector2(float x, float y);

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator *(Vector3 v, float d) => new Vector3(v.x * d, v.y * d, v.z * d);

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }
    }

    public record struct Rect(float x, float y, float width, float height);

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds) => Seconds = seconds;

        internal float Seconds { get; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Every argument is ignored, so the sprite holds no texture, rect or pivot, unlike Unity's
        /// Sprite.Create.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };

        // Takes the size from the PNG's header; false for bytes that are no PNG.
        public static bool LoadImage(Texture2D texture, Il2CppStructArray<byte> data)
        {
            byte[] bytes = data.Items;
            // Only PNG bytes are accepted here, while Unity's LoadImage also decodes JPG.
            if (bytes.Length < 24 || !bytes.Take(8).SequenceEqual(PngSignature)) return false;
            texture.width = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16));
            texture.height = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20));
            return true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public class Scene
    {
        private readonly GameObject[] _roots;

        public Scene(string name, int buildIndex, params GameObject[] roots)
        {
            this.name = name;
            this.buildIndex = buildIndex;
            _roots = roots;
        }

        public string name { get; }
        public int buildIndex { get; }

        public GameObject[] GetRootGameObjects() => _roots.ToArray();
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static Scene GetActiveScene() => _active;

        internal static void SetActiveScene(Scene scene) => _active = scene;
    }
}
