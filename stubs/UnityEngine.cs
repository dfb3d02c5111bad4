// Stand-in for the Unity engine (namespace UnityEngine), which is not part of RaidMaster and is
// not served by a package registry. It holds only what the plug-in and its host (the example and
// the tests) use: objects and components, math types, input, a box-only physics query, and
// JsonUtility, which hands on to System.Text.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Instantiate also copies the original's field values and applies the rotation; this
    /// stub does neither, so each copied component starts from its own defaults.
    /// </summary>
    public class Object
    {
        public string name;

        /// <summary>
        /// A new GameObject named "&lt;name&gt;(Clone)" at the position, with a new component of
        /// each type the original has; each new component's Awake runs at once, as the engine does.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            foreach (Component component in original.Components)
            {
                copy.AddComponent(component.GetType());
            }
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>() where T : Component
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        /// <summary>Calls the method, private or not, on each component that has it.</summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in Components.ToList())
            {
                Call(component, methodName);
            }
        }

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            Call(component, "Awake");
            return component;
        }

        private static void Call(Component component, string methodName)
        {
            // The lookup walks up the hierarchy, since a private method is not inherited.
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform
    {
        public Vector3 position;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public static Vector2 zero => new Vector2();
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    /// <summary>Only kept, never applied: nothing is rendered.</summary>
    public struct Matrix4x4
    {
        public Vector3 scale;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { scale = s };
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class RectOffset
    {
        /// <summary>
        /// The offsets are dropped in this stub, unlike Unity, which keeps them in left, right, top
        /// and bottom.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        private static System.Random _generator = new System.Random();

        /// <summary>The host seeds the generator for repeatable runs.</summary>
        public static void InitState(int seed)
        {
            _generator = new System.Random(seed);
        }

        /// <summary>Both ends included.</summary>
        public static float Range(float min, float max) => min + (float)_generator.NextDouble() * (max - min);

        /// <summary>The max is excluded.</summary>
        public static int Range(int min, int max) => max > min ? _generator.Next(min, max) : min;
    }

    public static class Time
    {
        /// <summary>The host sets it each frame.</summary>
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, while Unity reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum KeyCode
    {
        None,
        Escape,
        F9
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => _pressed.Contains(key);

        /// <summary>The host presses a key for the next frame and ends the frame after it.</summary>
        public static void Press(KeyCode key) => _pressed.Add(key);
        public static void EndFrame() => _pressed.Clear();
    }

    /// <summary>Public fields only, enums as numbers and lists as arrays.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions _compact = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };
        private static readonly JsonSerializerOptions _pretty = new JsonSerializerOptions(_compact) { WriteIndented = true };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? _pretty : _compact);
        }

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, _compact);
        }

        private static void FieldsOnly(JsonTypeInfo typeInfo)
        {
            foreach (JsonPropertyInfo property in typeInfo.Properties.Where(p => p.AttributeProvider is PropertyInfo).ToList())
            {
                typeInfo.Properties.Remove(property);
            }
        }
    }

    public static class LayerMask
    {
        private static readonly List<string> _layers = new List<string>();

        public static int GetMask(params string[] layerNames)
        {
            return layerNames.Aggregate(0, (mask, layer) => mask | 1 << NameToLayer(layer));
        }

        /// <summary>
        /// Unity gives -1 for a layer name that is not defined; this stub defines any new name on
        /// first use, so GetMask never fails.
        /// </summary>
        internal static int NameToLayer(string layerName)
        {
            if (!_layers.Contains(layerName))
            {
                _layers.Add(layerName);
            }
            return _layers.IndexOf(layerName);
        }
    }

    /// <summary>
    /// The world's colliders are axis-aligned boxes that the host places on named layers.
    /// </summary>
    public static class Physics
    {
        private static readonly List<(Vector3 min, Vector3 max, int layer)> _boxes = new List<(Vector3, Vector3, int)>();

        public static void AddBox(Vector3 center, Vector3 size, string layerName)
        {
            Vector3 half = size * 0.5f;
            _boxes.Add((center - half, center + half, LayerMask.NameToLayer(layerName)));
        }

        public static void ClearBoxes() => _boxes.Clear();

        /// <summary>True when the ray meets a box on a layer in the mask within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            float length = Vector3.Distance(direction, Vector3.zero);
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { direction.x / length, direction.y / length, direction.z / length };
            foreach (var box in _boxes.Where(b => (layerMask & 1 << b.layer) != 0))
            {
                float[] lo = { box.min.x, box.min.y, box.min.z };
                float[] hi = { box.max.x, box.max.y, box.max.z };
                float near = 0f;
                float far = maxDistance;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    if (d[i] == 0f)
                    {
                        if (o[i] < lo[i] || o[i] > hi[i])
                        {
                            far = -1f;
                        }
                        continue;
                    }
                    float t1 = (lo[i] - o[i]) / d[i];
                    float t2 = (hi[i] - o[i]) / d[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
