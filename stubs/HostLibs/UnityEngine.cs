/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events): plain data
 * holders for the members that src/ calls, with no rendering. Button clicks really invoke their
 * listeners, and the example start advances Time.unscaledTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// unscaledTime is settable here and changes only when set, unlike Unity, where it is read-only
    /// and advances with real time.
    /// </summary>
    public static class Time { public static float unscaledTime { get; set; } }

    public static class Mathf
    {
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Abs(float f) => MathF.Abs(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextureFormat { RGBA32 }

    public class Object { }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();
        public string name;
        public Transform transform { get; }
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; _components.Add(c); return c; }
        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault()!;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new();
        public Transform? parent { get; private set; }
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];
        /// <summary>
        /// worldPositionStays is ignored and only the parent links change, unlike Unity, which
        /// adjusts the local position to keep or drop the world position.
        /// </summary>
        public void SetParent(Transform? p, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }
    }

    public class RectTransform : Component
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
    }

    public class Texture2D : Object
    {
        private Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => _pixels = new Color[width * height];
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        /// <summary>
        /// Apply does nothing here; Unity uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Create ignores its texture, rect and pivot and returns an empty Sprite, unlike Unity,
        /// which builds the sprite from that texture region.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
    }

    public class Font : Object { }

    public static class Resources
    {
        /// <summary>
        /// The path is ignored and a new empty object is returned, unlike Unity, which loads the
        /// named built-in resource.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction a) => _listeners.Add(a);
        public void Invoke() { foreach (var a in _listeners.ToList()) a(); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Component
    {
        public Color color = Color.white;
        public RectTransform rectTransform => gameObject.GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text = "";
        public Font? font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool supportRichText;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public class Button : Component
    {
        public Graphic? targetGraphic;
        public UnityEvent onClick { get; } = new();
    }
}
