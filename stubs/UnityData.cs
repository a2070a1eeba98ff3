// Stand-in for Unity's assets, rendering data, audio data and physics (UnityEngine and
// UnityEngine.Rendering). No GPU, audio device or physics engine stands behind them: meshes,
// materials and textures keep their data; rigidbodies integrate forces without collisions;
// raycasts hit the world bounds of box colliders. Resources is a registry the host part fills.
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly List<(string Path, Object Asset)> Assets = new();

        /// <summary>Host side: registers an asset under a path; a GameObject becomes a prefab, in no scene.</summary>
        public static void Add(string path, Object asset)
        {
            if (asset is GameObject go)
            {
                go._asset = true;
            }
            Assets.Add((path, asset));
        }

        public static T Load<T>(string path) where T : Object =>
            Assets.Where(a => a.Path == path && a.Asset).Select(a => a.Asset).OfType<T>().FirstOrDefault()!;

        // Like Unity, a folder's subfolders are included.
        public static T[] LoadAll<T>(string folder) where T : Object =>
            Assets.Where(a => a.Path.StartsWith(folder + "/") && a.Asset).Select(a => a.Asset).OfType<T>().ToArray();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();

        internal static void Clear() => Assets.Clear();
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// These are plain fields, so changing an element changes the mesh; Unity's properties hand
        /// out copies that take effect only when assigned back.
        /// </summary>
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public int[] triangles = Array.Empty<int>();
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public int vertexCount => vertices.Length;

        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        /// <summary>
        /// The channel is ignored and uv is always filled; Unity writes the channel given, so
        /// channel 1 goes to uv2.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> list) => uv = list.ToArray();
        /// <summary>
        /// The submesh is ignored and the bounds stay as they were; Unity sets only that submesh
        /// and recalculates the bounds by default.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();
        public void SetNormals(List<Vector3> list) => normals = list.ToArray();

        // Each vertex gets the normalised sum of its triangles' face normals (clockwise front faces).
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            for (var i = 0; i + 2 < triangles.Length; i += 3)
            {
                var (a, b, c) = (triangles[i], triangles[i + 1], triangles[i + 2]);
                var face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                sums[a] += face;
                sums[b] += face;
                sums[c] += face;
            }
            normals = sums.Select(n => n.magnitude > 0f ? n / n.magnitude : Vector3.up).ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var min = vertices.Aggregate(Vector3.Min);
            var max = vertices.Aggregate(Vector3.Max);
            bounds = new Bounds((min + max) / 2f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Shader : Object
    {
        internal static readonly List<Shader> Registered = new();
        private readonly (string Name, ShaderPropertyType Type, TextureDimension Dimension)[] _properties;

        private Shader(string name, (string, ShaderPropertyType, TextureDimension)[] properties)
        {
            this.name = name;
            _properties = properties;
        }

        /// <summary>Host side: registers a shader with its property list, so Find can return it.</summary>
        public static Shader Add(string name, params (string Name, ShaderPropertyType Type, TextureDimension Dimension)[] properties)
        {
            var shader = new Shader(name, properties);
            Registered.Add(shader);
            return shader;
        }

        public static Shader Find(string name) => Registered.FirstOrDefault(s => s.name == name)!;
        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int index) => _properties[index].Name;
        public ShaderPropertyType GetPropertyType(int index) => _properties[index].Type;
        public TextureDimension GetPropertyTextureDimension(int index) => _properties[index].Dimension;
        internal bool Has(string property) => _properties.Any(p => p.Name == property);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object?> _values;

        public Material(Shader shader)
        {
            this.shader = shader;
            _values = new Dictionary<string, object?>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _values = new Dictionary<string, object?>(source._values);
        }

        public Shader shader { get; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture? mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string property) => shader != null && shader.Has(property);
        public void SetFloat(string property, float value) => _values[property] = value;
        public void SetColor(string property, Color value) => _values[property] = value;
        /// <summary>
        /// An unset property reads as all zeros here, where Unity gives the shader's default value.
        /// </summary>
        public Color GetColor(string property) => _values.GetValueOrDefault(property) is Color c ? c : default;
        // Only colours are ever set, so a vector reads back as one.
        public Vector4 GetVector(string property)
        {
            var c = GetColor(property);
            return new Vector4(c.r, c.g, c.b, c.a);
        }
        public void SetTexture(string property, Texture? value) => _values[property] = value;
        public Texture? GetTexture(string property) => _values.GetValueOrDefault(property) as Texture;

        // Nothing enables a keyword in the stand-in, so there is none to turn off.
        public void DisableKeyword(string keyword)
        {
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        /// <summary>
        /// The format, mip chain and linear flag are ignored here, while Unity's texture keeps
        /// them; pixels start as transparent black.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            (this.width, this.height) = (width, height);
            _pixels = new Color[width * height];
        }

        /// <summary>
        /// Unity rejects an array whose length is not width times height; this stub stores any
        /// array.
        /// </summary>
        public void SetPixels(Color[] colors) => _pixels = colors.ToArray();

        // No GPU to upload the pixels to.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        internal void Load(int newWidth, int newHeight, Color[] pixels) => (width, height, _pixels) = (newWidth, newHeight, pixels);
    }

    public static class ImageConversion
    {
        // Decodes PNG or JPEG data into the texture and resizes it; false when the bytes are no image.
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            ImageResult image;
            try
            {
                // StbImageSharp also decodes formats such as BMP and TGA, which Unity's LoadImage
                // does not accept.
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            var pixels = new Color[image.Width * image.Height];
            for (var i = 0; i < pixels.Length; i++)
            {
                // Unity's rows run bottom to top; the decoder's run top to bottom.
                var source = ((image.Height - 1 - i / image.Width) * image.Width + i % image.Width) * 4;
                pixels[i] = new Color(image.Data[source] / 255f, image.Data[source + 1] / 255f, image.Data[source + 2] / 255f, image.Data[source + 3] / 255f);
            }
            texture.Load(image.Width, image.Height, pixels);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        /// <summary>
        /// The pivot is stored as given; Unity's Create takes a pivot normalised to the rect, and
        /// its pivot property reports it in pixels.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new() { texture = texture, rect = rect, pivot = pivot, name = texture.name };
    }

    public sealed class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new()
        {
            name = name,
            samples = lengthSamples,
            channels = channels,
            frequency = frequency,
            _data = new float[lengthSamples * channels],
        };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>
    /// Unity also has Acceleration and VelocityChange, which this stub lacks.
    /// </summary>
    public enum ForceMode { Force, Impulse = 1 }

    public sealed class Rigidbody : Component
    {
        private Vector3 _force;

        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        // An impulse changes velocity at once; a force acts over the next fixed step.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // Unity ignores forces on a kinematic body; here an impulse still changes its
            // velocity.
            if (mode == ForceMode.Impulse)
            {
                velocity += force / mass;
            }
            else
            {
                _force += force;
            }
        }

        // Besides the push, a force off the body's origin spins it (unit inertia per kilogram).
        public void AddForceAtPosition(Vector3 force, Vector3 point, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            var scale = mode == ForceMode.Impulse ? 1f : Time.fixedDeltaTime;
            angularVelocity += Vector3.Cross(point - position, force) * (scale / mass);
        }

        /// <summary>
        /// No drag or collisions, and angularVelocity never turns the body, unlike Unity, which
        /// integrates it each fixed step.
        /// </summary>
        internal void Step(float dt)
        {
            if (!isKinematic)
            {
                velocity += ((useGravity ? Physics.gravity : Vector3.zero) + _force / mass) * dt;
                position += velocity * dt;
            }
            _force = Vector3.zero;
        }
    }

    public sealed class PhysicsMaterial : Object
    {
    }

    public class Collider : Component
    {
        public PhysicsMaterial? sharedMaterial { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        public Vector3 center { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Collider collider;
    }

    public struct LayerMask
    {
        // The game's layer names; any other name is unknown (-1).
        private static readonly string[] Names =
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "PhysGrabObject", "Enemy", "StaticGrabObject" };

        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, layer) => mask | (1 << layer));
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

        // Hits the nearest world-space box of an active BoxCollider on a masked layer; a ray that
        // starts inside a box does not hit it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            var dir = direction / direction.magnitude;
            var best = maxDistance;
            foreach (var box in Object.Live.OfType<BoxCollider>().Where(b => b.gameObject.Running && (layerMask & (1 << b.gameObject.layer)) != 0))
            {
                // A turned box is tested by the world axis-aligned bounds of its corners, so a ray
                // can hit it where Unity's oriented box would miss.
                var half = box.size / 2f;
                var corners = Enumerable.Range(0, 8).Select(i => box.transform.TransformPoint(box.center + new Vector3(
                    (i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z))).ToList();
                var (min, max) = (corners.Aggregate(Vector3.Min), corners.Aggregate(Vector3.Max));
                var (near, far) = (0f, float.MaxValue);
                var inside = true;
                for (var axis = 0; axis < 3; axis++)
                {
                    float o = Get(origin, axis), d = Get(dir, axis), lo = Get(min, axis), hi = Get(max, axis);
                    inside &= o > lo && o < hi;
                    if (MathF.Abs(d) < 1e-8f)
                    {
                        if (o < lo || o > hi) { far = -1f; }
                        continue;
                    }
                    var (t1, t2) = ((lo - o) / d, (hi - o) / d);
                    near = MathF.Max(near, MathF.Min(t1, t2));
                    far = MathF.Min(far, MathF.Max(t1, t2));
                }
                if (!inside && near <= far && near <= best)
                {
                    best = near;
                    hitInfo = new RaycastHit { point = origin + dir * near, collider = box };
                }
            }
            return hitInfo.collider != null;
        }

        private static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }
}
