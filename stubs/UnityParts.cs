// Stand-in for the Unity engine's scene parts (UnityEngine): transforms, bodies, colliders,
// renderers, materials, meshes and textures as plain data holders; no physics or rendering runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable<Transform>
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int i) => m_children[i];
        public IEnumerator<Transform> GetEnumerator() => m_children.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Only direct children are matched by exact name here; Unity's Find also accepts a
        /// slash-separated path into deeper descendants.
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);
        public void SetAsFirstSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Insert(0, this); } }
        public void SetAsLastSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Add(this); } }
        public bool IsChildOf(Transform t) { for (var p = this; p != null; p = p.m_parent) if (p == t) return true; return false; }
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// With keepWorld, only world position and rotation are restored here; Unity also adjusts
        /// localScale so the world scale stays the same.
        /// </summary>
        public void SetParent(Transform p, bool keepWorld)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (keepWorld) { position = wp; rotation = wr; }
        }
        public Matrix4x4 localToWorldMatrix => m_parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : m_parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void LookAt(Vector3 p) => rotation = Quaternion.LookRotation(p - position);
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity, centerOfMass;
        public float mass = 1f, linearDamping, angularDamping;
        public bool isKinematic, useGravity = true, detectCollisions = true;
        public RigidbodyInterpolation interpolation;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        /// <summary>
        /// The velocity is changed at once here, using Time.fixedDeltaTime for Force and
        /// Acceleration; Unity applies added forces during the next physics step.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode m = ForceMode.Force)
        {
            float dt = Time.fixedDeltaTime;
            linearVelocity += m == ForceMode.VelocityChange ? f : m == ForceMode.Impulse ? f / mass : m == ForceMode.Acceleration ? f * dt : f / mass * dt;
        }
        /// <summary>
        /// The position argument is ignored, so no torque is added; Unity adds torque when the
        /// point is off the centre of mass.
        /// </summary>
        public void AddForceAtPosition(Vector3 f, Vector3 p, ForceMode m = ForceMode.Force) => AddForce(f, m);
        public void WakeUp() { }
        public void Sleep() { }
        /// <summary>
        /// The result is always linearVelocity; Unity also includes the angular velocity's
        /// contribution at the given point.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 p) => linearVelocity;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct RaycastHit { public Collider collider; public Vector3 point; public float distance; }
    /// <summary>Queries against the box colliders of active objects; no physics simulation.</summary>
    public static class Physics
    {
        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
            .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));
        /// <summary>
        /// Hits are tested against axis-aligned bounds, and colliders other than BoxCollider have
        /// zero-size bounds. A ray starting inside a box is reported at distance 0, while Unity
        /// skips colliders that contain the ray's origin. Results are sorted by distance here, but
        /// Unity does not guarantee any order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (var c in Live(layerMask, q))
            {
                var b = c.bounds; float tmin = 0f, tmax = maxDistance; bool hit = true;
                for (int a = 0; a < 3 && hit; a++)
                {
                    float o = origin[a], d = direction[a], lo = b.min[a], hi = b.max[a];
                    if (Mathf.Abs(d) < 1e-6f) { if (o < lo || o > hi) hit = false; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    tmin = Mathf.Max(tmin, Mathf.Min(t1, t2)); tmax = Mathf.Min(tmax, Mathf.Max(t1, t2));
                    if (tmin > tmax) hit = false;
                }
                if (hit) hits.Add(new RaycastHit { collider = c, distance = tmin, point = origin + direction * tmin });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
        /// <summary>
        /// The orientation argument is ignored and the test is axis-aligned bounds overlap; Unity
        /// tests the rotated box against the real collider shapes.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var box = new Bounds(center, halfExtents * 2f);
            return Live(layerMask, q).Where(c => box.Intersects(c.bounds)).ToArray();
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }
    public class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; }
    public class CapsuleCollider : Collider { public Vector3 center; public float radius = 0.5f, height = 2f; }
    public class SphereCollider : Collider { public Vector3 center; public float radius = 0.5f; }
    public class Collision
    {
        public Collider collider;
        public Vector3 relativeVelocity;
        public GameObject gameObject => collider ? collider.gameObject : null;
    }

    public static class LayerMask
    {
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "character_net", "character_ghost", "hitbox", "skybox", "Hidden", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_noenv", "vehicle", "", "", "smoke" };
        public static string LayerToName(int l) => l >= 0 && l < s_names.Length ? s_names[l] : "";
        public static int NameToLayer(string n) => Array.IndexOf(s_names, n);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        public static int PropertyToID(string n) { lock (s_ids) { if (!s_ids.TryGetValue(n, out int i)) s_ids[n] = i = s_ids.Count + 1; return i; } }
        /// <summary>
        /// A new Shader is returned for any name; Unity returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string n) => new Shader { name = n };
        internal static string[] Names() { lock (s_ids) return s_ids.Keys.ToArray(); }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> m_props = new Dictionary<int, object>();
        public Shader shader;
        public Material(Shader s) { shader = s; }
        public Material(Material m) { shader = m.shader; name = m.name; foreach (var kv in m.m_props) m_props[kv.Key] = kv.Value; }
        public bool HasProperty(int id) => m_props.ContainsKey(id);
        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        public void SetFloat(int id, float v) => m_props[id] = v;
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public float GetFloat(int id) => m_props.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public void SetColor(int id, Color c) => m_props[id] = c;
        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        public Color GetColor(int id) => m_props.TryGetValue(id, out var v) && v is Color c ? c : Color.clear;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public void SetTexture(int id, Texture t) => m_props[id] = t;
        public void SetTexture(string n, Texture t) => SetTexture(Shader.PropertyToID(n), t);
        public Texture GetTexture(int id) => m_props.TryGetValue(id, out var v) ? v as Texture : null;
        readonly Dictionary<string, Vector2> m_texScale = new Dictionary<string, Vector2>();
        public Texture GetTexture(string n) => GetTexture(Shader.PropertyToID(n));
        /// <summary>
        /// Only properties that currently hold a texture are listed, taken from every name ever
        /// passed to PropertyToID; Unity lists the texture properties that the shader declares.
        /// </summary>
        public string[] GetTexturePropertyNames() => Shader.Names().Where(n => GetTexture(n) != null).ToArray();
        public Vector2 GetTextureScale(string n) => m_texScale.TryGetValue(n, out var v) ? v : Vector2.one;
        public void SetTextureScale(string n, Vector2 v) => m_texScale[n] = v;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public int renderQueue;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material material
        {
            get { if (sharedMaterials.Length == 0) return null; if (!m_own) { m_own = true; sharedMaterials = sharedMaterials.Select(m => m ? new Material(m) : m).ToArray(); } return sharedMaterials[0]; }
            set => sharedMaterials = new[] { value };
        }
        public Material[] materials { get { var _ = material; return sharedMaterials; } set => sharedMaterials = value; }
        bool m_own;
        internal override void Rebind() { m_own = false; }
        /// <summary>
        /// The result is a zero-size box at the transform position; Unity's renderer bounds enclose
        /// the rendered geometry.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public int sortingOrder;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public class ParticleSystem : Component
    {
        public class MainModule { public ParticleSystemScalingMode scalingMode; public int maxParticles = 1000; }
        public class EmissionModule { public float rateOverTimeMultiplier = 10f, rateOverDistanceMultiplier; }
        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        internal override void Rebind() { main = new MainModule { scalingMode = main.scalingMode, maxParticles = main.maxParticles }; emission = new EmissionModule { rateOverTimeMultiplier = emission.rateOverTimeMultiplier, rateOverDistanceMultiplier = emission.rateOverDistanceMultiplier }; }
        public bool isPlaying;
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
    public class Light : Behaviour { public Color color = Color.white; public float intensity = 1f, range = 10f; }
    public class AudioSource : Behaviour { public float volume = 1f, minDistance = 1f, maxDistance = 500f; }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color32[] colors32 = new Color32[0];
        public Bounds bounds;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); bounds = b;
        }
        /// <summary>
        /// Every normal is set to up; Unity computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals() => normals = vertices.Select(_ => Vector3.up).ToArray();
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int sub) => triangles = t.ToArray();
        public void SetUVs(int ch, List<Vector2> u) => uv = u.ToArray();
        /// <summary>
        /// Normals, uv and colors32 are kept here; Unity's Clear removes all vertex data.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, R16 = 9, RHalf = 15, RGBA64 = 74 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        byte[] m_data;
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, false) { }
        public Texture2D(int w, int h, TextureFormat f, bool mip) { Reinitialize(w, h, f); }
        int Bpp => format == TextureFormat.RGB24 ? 3 : format == TextureFormat.RGBAHalf || format == TextureFormat.RGBA64 ? 8 : format == TextureFormat.R16 || format == TextureFormat.RHalf ? 2 : format == TextureFormat.Alpha8 ? 1 : 4;
        public bool Reinitialize(int w, int h, TextureFormat f, bool mip = false) { width = w; height = h; format = f; m_data = new byte[w * h * Bpp]; return true; }
        public bool Reinitialize(int w, int h) => Reinitialize(w, h, format);
        public static Texture2D blackTexture => new Texture2D(4, 4);
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); return t; } }
        public byte[] GetRawTextureData() => (byte[])m_data.Clone();
        public void LoadRawTextureData(byte[] d) => m_data = (byte[])d.Clone();
        public void SetPixelData<T>(T[] d, int mip) where T : struct
        {
            var bytes = new byte[System.Runtime.InteropServices.Marshal.SizeOf<T>() * d.Length];
            Buffer.BlockCopy(d, 0, bytes, 0, bytes.Length); m_data = bytes;
        }
        public void SetPixels32(Color32[] c)
        {
            if (format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32) { for (int i = 0; i < c.Length && i * 4 + 3 < m_data.Length; i++) { m_data[i * 4] = c[i].r; m_data[i * 4 + 1] = c[i].g; m_data[i * 4 + 2] = c[i].b; m_data[i * 4 + 3] = c[i].a; } }
            else for (int i = 0; i < c.Length; i++) SetPixel(i % width, i / width, c[i]);
        }
        public void SetPixels(Color[] c) => SetPixels32(c.Select(x => (Color32)x).ToArray());
        public Color32[] GetPixels32() { var r = new Color32[width * height]; for (int i = 0; i < r.Length; i++) r[i] = GetPixel(i % width, i / width); return r; }
        public Color[] GetPixels() => GetPixels32().Select(c => (Color)c).ToArray();
        /// <summary>
        /// For formats of 2 or 8 bytes per pixel, only the first byte is written, holding the red
        /// channel. Unity encodes the colour in the texture's own format.
        /// </summary>
        public void SetPixel(int x, int y, Color c)
        {
            int b = Bpp, o = (y * width + x) * b; if (o < 0 || o + b > m_data.Length) return; Color32 k = c;
            if (b >= 3) { m_data[o] = k.r; m_data[o + 1] = k.g; m_data[o + 2] = k.b; if (b == 4) m_data[o + 3] = k.a; } else m_data[o] = k.r;
        }
        public Color GetPixel(int x, int y)
        {
            int b = Bpp, o = (Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)) * b;
            if (b == 4) return new Color32(m_data[o], m_data[o + 1], m_data[o + 2], m_data[o + 3]);
            if (b == 3) return new Color32(m_data[o], m_data[o + 1], m_data[o + 2], 255);
            return new Color32(m_data[o], m_data[o], m_data[o], 255);
        }
        public void Apply() { }
        public void Apply(bool mip) { }
    }

    public class RenderTexture : Texture { }
    public class Sprite : Object { public Texture2D texture; }

    public class Camera : Behaviour { public static Camera main; public float fieldOfView = 60f; }

    /// <summary>
    /// Screen size is fixed at 1920 by 1080 unless assigned; Unity reports the actual display size.
    /// </summary>
    public static class Screen { public static int width = 1920, height = 1080; }
    public static class Application { public static bool isBatchMode = true; public static string persistentDataPath = System.IO.Path.GetTempPath(); }
    public static class Debug
    {
        public static void Log(object o) => System.Console.WriteLine(o);
        public static void LogWarning(object o) => System.Console.WriteLine(o);
        public static void LogError(object o) => System.Console.Error.WriteLine(o);
    }
    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, pivot = new Vector2(0.5f, 0.5f), sizeDelta, anchoredPosition;
        public Rect rect => new Rect(0, 0, sizeDelta.x > 0 ? sizeDelta.x : Screen.width, sizeDelta.y > 0 ? sizeDelta.y : Screen.height);
    }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
    public class CanvasGroup : Behaviour { public float alpha = 1f; public bool blocksRaycasts = true, interactable = true; }
}
