// Stand-in for the Unity engine, headless: the members CreatureBait and its host call, a world of
// live objects that a loop updates as the engine does, and textures that hold real pixels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool m_destroyed;

        public virtual string name { get => _name; set => _name = value; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name;

        /// <summary>Clones a GameObject into the world as "name(Clone)" and runs its Awake methods.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Only Awake runs here, and it runs at once. Unity would also call OnEnable at once
            // and Start just before the copy's first Update; this stub never calls either of them.
            GameObject copy = World.Clone(original, original.name + "(Clone)", position, rotation);
            World.Enter(copy);
            return copy;
        }

        /// <summary>Takes an object out of the world (a component: off its GameObject), running OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once, so the object reads as null and leaves the world
            // within this same call. Unity's Destroy waits until after the current frame's Update
            // loop.
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Component c in go.m_components.ToArray()) Destroy(c);
                go.m_destroyed = true;
                World.Leave(go);
                return;
            }
            Component component = (Component)obj;
            GameObject owner = component.gameObject;
            if (owner != null && owner.m_inWorld && component is MonoBehaviour) World.Call(component, "OnDestroy");
            owner?.m_components.Remove(component);
            component.m_destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_inWorld;

        /// <summary>A new GameObject is a prefab, outside the world; Instantiate puts a copy in it.</summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
        }

        public Transform transform { get; }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs at once for an object in the world, never for a prefab.</summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            if (m_inWorld) World.Call(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is built without running Awake or OnEnable, unlike Unity, whose
        /// CreateInstance calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>The engine's loop: the live objects, their Awake, Update and OnDestroy calls.</summary>
    public static class World
    {
        private static readonly List<GameObject> _live = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        public static IReadOnlyList<GameObject> Objects => _live;

        /// <summary>One frame: each live behaviour's Update, private or not.</summary>
        public static void Update()
        {
            foreach (GameObject go in _live.ToArray())
                foreach (Component c in go.m_components.ToArray())
                    if (go.m_inWorld && c is MonoBehaviour && c) Call(c, "Update");
        }

        internal static void Enter(GameObject go)
        {
            go.m_inWorld = true;
            _live.Add(go);
            foreach (Component c in go.m_components.ToArray()) Call(c, "Awake");
        }

        internal static void Leave(GameObject go)
        {
            go.m_inWorld = false;
            _live.Remove(go);
        }

        internal static void Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!_methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[(type, method)] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException ex) { Console.WriteLine($"[Error  : Unity] {type.Name}.{method}: {ex.InnerException}"); }
        }

        /// <summary>A copy of a GameObject and its components: public plain data copied (serializable
        /// classes, lists and arrays by value), references to other engine objects kept, references
        /// into the original pointed at the copy.</summary>
        internal static GameObject Clone(GameObject original, string name, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new GameObject(name);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy, [original.transform] = copy.transform };
            var pairs = new List<(Component, Component)>();
            foreach (Component c in original.m_components)
            {
                if (c is Transform) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = copy;
                copy.m_components.Add(n);
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach ((Component from, Component to) in pairs) CopyFields(from, to, map);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (v is Array a)
            {
                Array c = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i);
                return c;
            }
            if (v is IList list && t.IsGenericType)
            {
                IList c = (IList)Activator.CreateInstance(t);
                foreach (object e in list) c.Add(CopyValue(e, map));
                return c;
            }
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return v;
            object copy = Activator.CreateInstance(t, true);
            CopyFields(v, copy, map);
            return copy;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>
        /// Reads the running clock on every access, so two reads in the same frame give different
        /// values. Unity's Time.time keeps the value from the start of the frame.
        /// </summary>
        public static float time => (float)_clock.Elapsed.TotalSeconds;

        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        public static double realtimeSinceStartupAsDouble => _clock.Elapsed.TotalSeconds;
    }

    public static class Random
    {
        private static readonly System.Random _rng = new System.Random();

        /// <summary>
        /// Never returns max, because NextDouble stays below 1. Unity's float Range can return max
        /// itself.
        /// </summary>
        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotation by z, then x, then y degrees, as the engine composes Euler angles.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class ColorUtility
    {
        /// <summary>Reads "#RRGGBB" or "#RRGGBBAA".</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Accepts only the six- and eight-digit forms after '#'. Unity also reads the short
            // '#RGB' and '#RGBA' forms and color names such as "red".
            if (htmlString == null || htmlString.Length is not (7 or 9) || htmlString[0] != '#'
                || !uint.TryParse(htmlString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
                return false;
            if (htmlString.Length == 7) v = (v << 8) | 0xFF;
            color = new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color c) =>
            $"{(int)Math.Round(c.r * 255):X2}{(int)Math.Round(c.g * 255):X2}{(int)Math.Round(c.b * 255):X2}";
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    /// <summary>Headless: there is no main camera.</summary>
    public sealed class Camera : Component
    {
        public static Camera main => null;
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    /// <summary>Pixels row by row from the bottom left, as the engine stores them.</summary>
    public class Texture : Object
    {
        internal Color[] m_pixels;

        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public Color[] GetPixels() => (Color[])m_pixels.Clone();

        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, m_pixels.Length);

        /// <summary>
        /// Does nothing, because the pixels already live in the managed array that GetPixels and
        /// ReadPixels use. In Unity, Apply uploads changed pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>Copies a region of the active render texture into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height)
                        m_pixels[dy * width + dx] = rt.m_pixels[sy * rt.width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture { width = width, height = height, m_pixels = new Color[width * height] };

        public static void ReleaseTemporary(RenderTexture temp) => temp.m_pixels = null;
    }

    public static class Graphics
    {
        /// <summary>Copies the source region that scale and offset (fractions of the source) give
        /// onto the whole destination, nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Math.Min(source.width - 1, (int)((offset.x + (x + 0.5f) / dest.width * scale.x) * source.width));
                    int sy = Math.Min(source.height - 1, (int)((offset.y + (y + 0.5f) / dest.height * scale.y) * source.height));
                    dest.m_pixels[y * dest.width + x] = source.m_pixels[sy * source.width + sx];
                }
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor) Array.Fill(RenderTexture.active.m_pixels, backgroundColor);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect textureRect { get; private set; }

        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
    }
}
