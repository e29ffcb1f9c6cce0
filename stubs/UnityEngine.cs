/*
 * Stand-in for the parts of the Unity engine that the mod calls. It renders, plays and decodes
 * nothing: objects only hold the values set on them. There is no hierarchy math, so a
 * transform's local values are its world values. Destroying an object makes it compare equal to
 * null, as in Unity, and takes its components and children with it.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        internal virtual bool IsDestroyed => _destroyed;

        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) obj._destroyed = true;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.IsDestroyed;
            bool bNull = ReferenceEquals(b, null) || b.IsDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return other is Object o && this == o; }

        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal override bool IsDestroyed => base.IsDestroyed || gameObject.IsDestroyed;
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform { get; private set; }

        internal override bool IsDestroyed =>
            base.IsDestroyed || (!ReferenceEquals(transform.parent, null) && transform.parent.gameObject.IsDestroyed);

        public T AddComponent<T>() where T : Component, new()
        {
            // UI components need a RectTransform, which replaces the plain one
            if ((typeof(T) == typeof(Canvas) || typeof(T) == typeof(UI.RawImage)) && !(transform is RectTransform))
            {
                Transform old = transform;
                _components.Remove(old);
                Attach(new RectTransform());
                transform.SetParent(old.parent, false);
                transform.position = old.position;
                transform.rotation = old.rotation;
                transform.localScale = old.localScale;
            }
            T component = new T();
            Attach(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in _components)
                if (c is T t) return t;
            return null;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            if (component is Transform t) transform = t;
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localPosition { get => position; set => position = value; }
        public Quaternion localRotation { get => rotation; set => rotation = value; }
        public Vector3 forward => rotation * Vector3.forward;
        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays) { this.parent = parent; }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        internal static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        internal Vector3 normalized
        {
            get
            {
                float length = MathF.Sqrt(x * x + y * y + z * z);
                return length > 1e-6f ? this * (1f / length) : zero;
            }
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Yaw about world up, then pitch; up is taken as world up, the only one the mod passes
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            float yaw = MathF.Atan2(f.x, f.z) / 2f, pitch = -MathF.Asin(f.y) / 2f;
            return new Quaternion(MathF.Cos(yaw) * MathF.Sin(pitch), MathF.Sin(yaw) * MathF.Cos(pitch),
                                  -MathF.Sin(yaw) * MathF.Sin(pitch), MathF.Cos(yaw) * MathF.Cos(pitch));
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(q x v) + 2 q x (q x v)
            Vector3 axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }

        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Clamp(float value, float min, float max) { return Math.Min(Math.Max(value, min), max); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        // max is excluded for ints and included for floats
        public static int Range(int min, int max) { return min < max ? Source.Next(min, max) : min; }
        public static float Range(float min, float max) { return min + (float)Source.NextDouble() * (max - min); }
    }

    public static class Time
    {
        // The game clock in seconds; the host advances it each frame
        public static float time { get; set; }
    }

    public enum RenderMode { WorldSpace }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Texture : Object { }

    public enum RenderTextureFormat { ARGB32 }

    public enum FilterMode { Bilinear }

    public class RenderTexture : Texture
    {
        // Nothing is allocated, so creating and releasing do nothing
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { }

        public FilterMode filterMode { get; set; }

        public bool Create() { return true; }

        public void Release() { }
    }

    public class AudioSource : Component
    {
        public bool playOnAwake { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float volume { get; set; }
        public float dopplerLevel { get; set; }
        public bool ignoreListenerPause { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Component
    {
        public Texture texture { get; set; }
        public Color color { get; set; }
        public bool raycastTarget { get; set; }
    }
}
