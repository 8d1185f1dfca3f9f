// The engine stand-in: Unity does not run here and is not rebuilt. This holds only the members that
// PixelRenderer, WeaponAudio, Game and the example call, doing just what those callers rely on.
// The host's part (examples/Host or a test) sets Time, Input and Screen, and reads what was drawn and played.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        /// <summary>
        /// Removes the component at once and does nothing for a GameObject, whereas Unity defers
        /// destruction to the end of the frame and also destroys whole GameObjects.
        /// </summary>
        public static void Destroy(Object o) { if (o is Component c) c.gameObject.components.Remove(c); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public readonly Transform transform = new();
        public GameObject(string name = "GameObject") { this.name = name; }
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }
        /// <summary>Calls the method of that name on every component, as Unity calls Start, Update and OnDestroy.</summary>
        public void SendMessage(string methodName)
        {
            // A component without the method is skipped silently, whereas Unity's default
            // SendMessage logs an error when no receiver is found.
            foreach (var c in components.ToArray())
                c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component { }
    public sealed class Transform { public Vector3 position; }
    public sealed class Camera : Component { public bool orthographic; public float orthographicSize; }

    public sealed class AudioClip : Object
    {
        float[] data;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new() { name = name, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { Array.Copy(data, 0, this.data, offsetSamples, data.Length); return true; }
    }

    public sealed class AudioSource : Component
    {
        /// <summary>Every Play, with the clip and the settings it was played with.</summary>
        public static readonly List<(AudioClip clip, float volume, float panStereo)> Played = new();
        public bool playOnAwake = true;
        public float spatialBlend, panStereo, volume = 1, pitch = 1;
        public AudioClip clip;
        /// <summary>
        /// Only records the call and makes no sound, unlike Unity, which plays the clip.
        /// </summary>
        public void Play() => Played.Add((clip, volume, panStereo));
    }

    public sealed class Shader : Object { }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        readonly Color32[] pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored, while Unity uses them for the texture's
        /// pixel layout and mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { pixels = new Color32[width * height]; }
        public void SetPixelData<T>(T[] data, int mipLevel) where T : struct => MemoryMarshal.Cast<T, Color32>(data).CopyTo(pixels);
        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply(bool updateMipmaps) { }
    }

    public sealed class Material : Object
    {
        public readonly Shader shader;
        public Texture mainTexture;
        public Vector2 mainTextureScale = Vector2.one, mainTextureOffset;
        public Material(Shader shader) { this.shader = shader ?? throw new ArgumentNullException(nameof(shader)); }
    }

    public sealed class Mesh : Object
    {
        readonly List<SubMeshDescriptor> subMeshes = new();
        Array vertexData;
        public IndexFormat indexFormat;
        public Bounds bounds;
        public Vector3[] vertices;
        public Vector2[] uv;
        public Color32[] colors32;
        public int[] triangles;
        public int vertexCount { get; private set; }
        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count < value) subMeshes.Add(default); subMeshes.RemoveRange(value, subMeshes.Count - value); }
        }
        public void MarkDynamic() { }
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) => this.vertexCount = vertexCount;
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream, MeshUpdateFlags flags) where T : struct
        {
            vertexData ??= new T[vertexCount];
            Array.Copy(data, dataStart, vertexData, meshBufferStart, count);
        }
        public void SetIndexBufferParams(int indexCount, IndexFormat format) => indexFormat = format;
        /// <summary>
        /// Discards the indices, which Unity writes into the mesh's index buffer.
        /// </summary>
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags) where T : struct { }
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags) => subMeshes[index] = desc;
        public SubMeshDescriptor GetSubMesh(int index) => subMeshes[index];
    }

    public static class Graphics
    {
        /// <summary>Every DrawMesh since the host last cleared it.</summary>
        public static readonly List<(Mesh mesh, Material material)> Drawn = new();
        /// <summary>
        /// Only records the mesh and material and ignores matrix and layer, while Unity renders the
        /// mesh.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) => Drawn.Add((mesh, material));
    }

    public static class Resources
    {
        /// <summary>Loads from the Resources folder beside the program; null where no such asset is, as in Unity.</summary>
        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".shader");
            // Any type but Shader gives null, and only a .shader file counts, while Unity's
            // Resources.Load finds assets of any type.
            return typeof(T) == typeof(Shader) && File.Exists(file) ? (T)(Object)new Shader { name = path } : null;
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);

        /// <summary>2-D gradient noise in 0..1.</summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
            float fx = x - xi, fy = y - yi, u = fx * fx * (3 - 2 * fx), v = fy * fy * (3 - 2 * fy);
            float a = Gradient(xi, yi, fx, fy) + (Gradient(xi + 1, yi, fx - 1, fy) - Gradient(xi, yi, fx, fy)) * u;
            float b = Gradient(xi, yi + 1, fx, fy - 1) + (Gradient(xi + 1, yi + 1, fx - 1, fy - 1) - Gradient(xi, yi + 1, fx, fy - 1)) * u;
            return Clamp01((a + (b - a) * v) * .7071f + .5f);
        }

        static float Gradient(int x, int y, float dx, float dy)
        {
            int h = x * 374761393 + y * 668265263; h = (h ^ (h >> 13)) * 1274126177;
            float angle = (h & 1023) * (2 * PI / 1024);
            return dx * Cos(angle) + dy * Sin(angle);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public struct Matrix4x4
    {
        public float m00, m11, m22, m33;
        public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
    }

    public static class Time { public static float unscaledTime, deltaTime; }
    /// <summary>
    /// Fixed sizes that change only when the host sets them, whereas Unity reports the real screen
    /// or window size.
    /// </summary>
    public static class Screen { public static int width = 960, height = 540; }
    public enum KeyCode { Tab, Space, Alpha1, Alpha2, Alpha3, Alpha4, A, D, E, S, W, LeftShift, Mouse0, Mouse1 }

    public static class Input
    {
        /// <summary>The keys the host holds down now.</summary>
        public static readonly HashSet<KeyCode> Held = new();
        public static Vector3 mousePosition;
        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Color, TexCoord0 }
    public enum VertexAttributeFormat { Float32, UNorm8 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontRecalculateBounds = 8 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension;
        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format, int dimension) { this.attribute = attribute; this.format = format; this.dimension = dimension; }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount;
        public SubMeshDescriptor(int indexStart, int indexCount) { this.indexStart = indexStart; this.indexCount = indexCount; }
    }
}
