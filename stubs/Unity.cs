// Plain stand-in for the Unity engine (UnityEngine, TMPro, UnityEngine.UI): only what the plug-in and the
// game stand-in call. No rendering: objects, components and textures are plain managed objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        /// <summary>Copie le GameObject et ses composants ; les références vers l'original pointent vers les copies.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only the object's own components are copied, not child objects, unlike Unity, which
            // clones the whole hierarchy.
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = new GameObject(source.name + "(Clone)");
            var map = new Dictionary<Object, Object> { [source] = copy, [source.transform] = copy.transform };
            foreach (var c in source.Components.Where(c => c != source.transform))
            {
                // Every field is copied here, private and non-serialized ones too, and lists stay
                // shared. Unity copies only serialized fields and gives the copy its own lists.
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                clone._id = ++_nextId;
                copy.Components.Add(clone);
                map[c] = clone;
            }
            foreach (var clone in copy.Components.Where(c => c != copy.transform))
                for (var type = clone.GetType(); type != null; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(clone) is Object target && map.TryGetValue(target, out var mapped))
                            field.SetValue(clone, mapped);
            copy.transform.parent = parent;
            return (T)map[original];
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public T AddComponent<T>() where T : Component, new()
        {
            // Awake is not run here, unlike Unity, which runs it when a MonoBehaviour is added to
            // an active object.
            var component = new T { gameObject = this };
            Components.Add(component);
            return component;
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) => (this.width, this.height) = (width, height);
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
    }

    public record struct Rect(float x, float y, float width, float height);
    public record struct Vector2(float x, float y);

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Lit la taille dans l'en-tête IHDR du PNG ; false si ce n'est pas un PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only the size is read and no pixels are decoded, whereas Unity fills the texture
            // with the image.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
