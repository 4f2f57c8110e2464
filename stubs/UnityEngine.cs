// Stand-in for the Unity engine: objects, components and the transform hierarchy as plain C#
// objects, with real matrix maths and PNG decoding, and no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// Only this conversion sees destroyed objects; == null stays a reference test here, while
        /// Unity's overloaded == also treats a destroyed object as null.
        /// </summary>
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        /// <summary>
        /// The object is marked at once, while Unity destroys it at the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) => o.destroyed = true;

        // Scenes are not modelled, so every object already outlives a scene load.
        public static void DontDestroyOnLoad(Object o)
        {
        }

        /// <summary>
        /// The copy keeps the original's name, gets no Awake call and still points at objects
        /// inside the original, while Unity adds (Clone) to the name, calls Awake and points
        /// references inside the hierarchy at the copies.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = original.Copy();
            copy.transform.SetParent(parent, false);
            return copy;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes, and no OnEnable or OnDisable is called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // The object's own components, then those of every object below it; every caller asks
        // for inactive ones too.
        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>()
            .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        /// <summary>
        /// Awake runs even on an inactive object and OnEnable never runs, while Unity waits for the
        /// object to be active before calling either.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.Call("Awake");
            return component;
        }

        // The host's part: Unity calls Start and LateUpdate on each component that has them.
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray())
            {
                component.Call(methodName);
            }
        }

        // A deep copy: components are copied field by field, so renderers share their materials.
        internal GameObject Copy()
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copy.components.AddRange(components.Where(c => !(c is Transform)).Select(c => c.CopyTo(copy)));
            foreach (var child in transform.children)
            {
                child.gameObject.Copy().transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component CopyTo(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        internal void Call(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = new Quaternion(0f, 0f, 0f, 1f);
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent { get; private set; }

        // World positions are not tracked, so worldPositionStays changes nothing.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so setting it calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity calls Awake and OnEnable on the new instance and gives it an empty name; here no
        /// message runs and the name starts as null.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        // As in Unity, the getter hands out a copy of the array.
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        /// <summary>
        /// These arrays are handed out and taken as they are, while Unity's Mesh getters return
        /// copies, so writing into an array that was read changes the mesh only here.
        /// </summary>
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;
        public int[] triangles;

        public int vertexCount => vertices.Length;

        // Bounds and tangents only serve rendering, which the stand-in does not do.
        public void RecalculateBounds()
        {
        }

        public void RecalculateTangents()
        {
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct Matrix4x4
    {
        // Mij holds row i, column j of Unity's matrix (translation in column 3); products and
        // inverses are plain matrix maths, whichever convention the vectors follow.
        private System.Numerics.Matrix4x4 m;

        public float this[int row, int column]
        {
            get => MemoryMarshal.CreateSpan(ref m.M11, 16)[row * 4 + column];
            set => MemoryMarshal.CreateSpan(ref m.M11, 16)[row * 4 + column] = value;
        }

        public Matrix4x4 inverse
        {
            get
            {
                System.Numerics.Matrix4x4.Invert(m, out var result);
                return new Matrix4x4 { m = result };
            }
        }

        public Quaternion rotation
        {
            get
            {
                Decompose(out _, out var q);
                return new Quaternion(q.X, q.Y, q.Z, q.W);
            }
        }

        public Vector3 lossyScale
        {
            get
            {
                Decompose(out var s, out _);
                return new Vector3(s.X, s.Y, s.Z);
            }
        }

        public static Matrix4x4 Translate(Vector3 v) =>
            new Matrix4x4 { m = System.Numerics.Matrix4x4.Transpose(System.Numerics.Matrix4x4.CreateTranslation(v.x, v.y, v.z)) };

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = a.m * b.m };

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

        // System.Numerics reads the axes from rows, so it is given the transpose.
        private void Decompose(out System.Numerics.Vector3 scale, out System.Numerics.Quaternion rotation) =>
            System.Numerics.Matrix4x4.Decompose(System.Numerics.Matrix4x4.Transpose(m), out scale, out rotation, out _);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }

        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public static class Mathf
    {
        // The sRGB transfer curve.
        public static float GammaToLinearSpace(float value) =>
            value <= 0.04045f ? value / 12.92f : (float)Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }

    public class Texture2D : Object
    {
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            Reinitialize(width, height);
        }

        public TextureWrapMode wrapMode { get; set; }

        public int width { get; private set; }

        public int height { get; private set; }

        internal void Reinitialize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();

        // Uploading to the GPU is the renderer's part; the pixels are already in place.
        public void Apply(bool updateMipmaps = true)
        {
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Unity's rows run from the bottom up.
            StbImage.stbi_set_flip_vertically_on_load(1);
            var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            var d = image.Data;
            tex.Reinitialize(image.Width, image.Height);
            tex.SetPixels(Enumerable.Range(0, image.Width * image.Height)
                .Select(i => new Color(d[4 * i] / 255f, d[4 * i + 1] / 255f, d[4 * i + 2] / 255f, d[4 * i + 3] / 255f)).ToArray());
            return true;
        }
    }

    public struct Rect
    {
        /// <summary>
        /// The values are dropped, and Sprite.Create ignores its rect and pivot, while a Unity
        /// sprite covers only that rect of the texture.
        /// </summary>
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        // The properties set on the material, by name.
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        // Nothing is drawn, so the shader is not kept.
        public Material(Shader shader)
        {
        }

        public Material(Material source)
        {
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
        }

        /// <summary>
        /// This answers only for properties set on this material, while Unity asks the shader;
        /// reading an unset property throws here, while Unity gives a default value.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);

        public Color GetColor(string name) => (Color)properties[name];

        public void SetColor(string name, Color value) => properties[name] = value;

        public Texture2D GetTexture(string name) => (Texture2D)properties[name];

        public void SetTexture(string name, Texture2D value) => properties[name] = value;

        public float GetFloat(string name) => (float)properties[name];

        public void SetFloat(string name, float value) => properties[name] = value;
    }

    public class ParticleSystem : Component
    {
        private Color startColor;

        public MainModule main => new MainModule(this);

        // As in Unity, the module is a handle: setting through it changes the system.
        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value.color; }
        }

        public struct MinMaxGradient
        {
            public Color color;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
        }
    }

    public class Light : Behaviour
    {
        public Color color;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        TwoSided = 2
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // No asset store stands behind it: loading gives an empty asset named by its key.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new() =>
            new AsyncOperationHandle<T>(new T { name = key.ToString() });
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion() => result;
    }
}
