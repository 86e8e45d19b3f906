// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.Networking): objects,
// the GameObject/Component hierarchy, the lifecycle messages, Instantiate/Destroy, the maths types,
// rendering and physics data, Time and Application. Written from the mod's callers; it is not an engine: nothing is drawn,
// heard or simulated beyond what the mod's code reads back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        internal string m_name = "";
        public string name
        {
            get => this is Component c && c.go != null ? c.go.m_name : m_name;
            set { if (this is Component c && c.go != null) c.go.m_name = value; else m_name = value; }
        }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static void Destroy(Object o) => Engine.Destroy(o, 0f);
        public static void Destroy(Object o, float delay) => Engine.Destroy(o, delay);
        public static void DestroyImmediate(Object o) => Engine.DestroyNow(o);
        /// <summary>
        /// An empty body: nothing here survives or is lost between scene loads, so this call has no
        /// effect, while Unity moves the object out of the scene so that a scene load does not
        /// destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Instantiate(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Engine.Instantiate(original, position, rotation);
        internal Object CopyAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId; copy.destroyed = false; copy.m_name = m_name + "(Clone)";
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here, so Awake and OnEnable are never sent to the new
        /// instance, unlike Unity, whose CreateInstance calls both on a ScriptableObject as it is
        /// created.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;
        public Transform transform { get; }
        public GameObject(string name)
        {
            m_name = name;
            transform = new Transform();
            Attach(transform);
            Engine.objects.Add(this);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (var t = transform; t != null; t = t.parentTransform) if (!t.go.active) return false;
                return true;
            }
        }
        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            // Switching an object on reaches the components only as Awake, through
            // Engine.ActivationChanged, and never as OnEnable, while Unity sends OnEnable to each
            // enabled behaviour that becomes active; switching off sends OnDisable, as Unity does.
            Engine.ActivationChanged(this, was);
        }
        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is Collider collider) Engine.colliders.Add(collider);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // A component added to an active object gets Awake at once but no OnEnable, unlike
            // Unity, which calls both before AddComponent returns.
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }
        public T GetComponent<T>() where T : class
        {
            foreach (var c in components) if (!c.destroyed && c is T t) return t;
            return null;
        }
        public T[] GetComponents<T>() where T : class => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : class
        {
            // Inactive objects (activeSelf false) are skipped with their children unless asked for.
            if (t.destroyed || (!includeInactive && !t.go.active)) return;
            found.AddRange(t.go.components.Where(c => !c.destroyed).OfType<T>());
            foreach (var child in t.children.ToArray()) Collect(child, includeInactive, found);
        }
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>().FirstOrDefault();
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parentTransform)
            {
                var c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is only a named, empty Mesh with no vertices or triangles, unlike Unity's
            // built-in primitive meshes; the material is the Standard shader with no values set.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public T GetComponent<T>() where T : class => go.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => go.GetComponents<T>();
        public T GetComponentInChildren<T>() where T : class => go.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                // Turning a behaviour back on sends nothing here, unlike Unity, which sends
                // OnEnable (and Awake first, if the object is active and Awake has not run yet);
                // only turning it off sends a message.
                isEnabled = value;
                if (!value && awoken && go.activeInHierarchy) Engine.Send(this, "OnDisable");
            }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;
        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Transform parent => parentTransform;
        Matrix4x4 LocalMatrix => Matrix4x4.TRS(localPos, localRot, localScl);
        public Matrix4x4 localToWorldMatrix => parentTransform == null ? LocalMatrix : parentTransform.localToWorldMatrix * LocalMatrix;
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.localToWorldMatrix.MultiplyPoint(localPos);
            set => localPos = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 TransformDirection(Vector3 v) => rotation * v;
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            bool was = go.activeInHierarchy;
            Link(parent);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                localScl = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            Engine.ActivationChanged(go, was);
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? a : a / b;
        internal void Link(Transform parent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }
        /// <summary>
        /// Only a direct child whose whole name equals n is found, unlike Unity's Transform.Find,
        /// which also takes a path such as "a/b" and walks down it.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => !c.destroyed && c.name == n);
        public IEnumerator GetEnumerator() => children.Where(c => !c.destroyed).ToList().GetEnumerator();
    }

    // ---- Rendering data ----
    public class Renderer : Component
    {
        public Material sharedMaterial;
        public bool enabled = true;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
    }
    public sealed class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f, startWidth, endWidth;
        public Color startColor, endColor;
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public Vector3 GetPosition(int index) => points[index];
    }
    public sealed class TrailRenderer : Renderer
    {
        public float time, startWidth, endWidth, minVertexDistance;
        public bool emitting = true;
        public Color startColor, endColor;
    }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public int[] triangles = new int[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>One index list is kept; the mod fills submesh 0 only.</summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
    }

    public sealed class Shader : Object
    {
        internal readonly HashSet<string> properties;
        internal Shader(string name, params string[] properties) { m_name = name; this.properties = new HashSet<string>(properties); }
        static Shader standard;
        internal static readonly string[] StandardProperties = { "_Color", "_MainTex", "_NormalTex", "_EmColor", "_EmTex", "_EmPower", "_SpecularStrength", "_NormalStrength" };
        /// <summary>
        /// Only the name Standard is known, and it gets the fixed property list above, which is all
        /// that Material.HasProperty looks at; Unity instead checks the shader's real property
        /// block, and other names give null here as they do there when a shader is missing.
        /// </summary>
        public static Shader Find(string name) => name == "Standard" ? standard ??= new Shader("Standard", StandardProperties) : null;
    }

    public sealed class Material : Object
    {
        public readonly Shader shader;
        internal readonly Dictionary<string, object> values;
        public Material(Shader shader) { this.shader = shader; values = new Dictionary<string, object>(); m_name = shader ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; values = new Dictionary<string, object>(source.values); m_name = source.name; }
        public bool HasProperty(string property) => shader && shader.properties.Contains(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture2D value) => values[property] = value;
    }

    public sealed class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        Color[] pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored, and every pixel starts as a Color of all
        /// zeros.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }
        void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        static Texture2D white;
        /// <summary>
        /// Its sixteen pixels are never set, so they stay at Color zero, transparent black, unlike
        /// Unity's whiteTexture, whose pixels are opaque white; only the name marks it as white.
        /// </summary>
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { m_name = "white" };
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        /// <summary>
        /// An empty body: pixels written with SetPixel stay in the array and nothing is sent to the
        /// GPU, unlike Unity, where Apply uploads the changes.
        /// </summary>
        public void Apply() { }
        /// <summary>PNG only: checks the signature and the IHDR chunk and takes its size; pixels are not decoded.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            if (System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int w = BigEndian(data, 16), h = BigEndian(data, 20);
            if (w <= 0 || h <= 0) return false;
            Resize(w, h);
            return true;
        }
        static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot arguments are ignored; the sprite keeps only the texture and its
        /// name, while Unity cuts the sprite from that rectangle and places its origin at the
        /// pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, m_name = texture.name };
    }

    public sealed class Camera : Behaviour { }
    /// <summary>
    /// Stop has an empty body, as nothing is ever played here.
    /// </summary>
    public sealed class AudioSource : Behaviour { public void Stop() { } }

    public sealed class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public int forcedLod = -1;
        public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        /// <summary>
        /// Both calls only store data: the bounds are not recomputed, and ForceLOD just records the
        /// index in forcedLod, since no level is ever picked for drawing.
        /// </summary>
        public void RecalculateBounds() { }
        public void ForceLOD(int index) => forcedLod = index;
    }
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    // ---- Physics data and queries ----
    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        /// <summary>The point of this shape nearest p, in world space; p itself when p is inside.</summary>
        public abstract Vector3 ClosestPoint(Vector3 p);
        internal virtual Vector3 Normal(Vector3 surfacePoint, Vector3 outside) => (outside - surfacePoint).normalized;
    }
    /// <summary>A segment swept by a radius: a capsule along local Y, or a sphere when the segment is a point.</summary>
    public abstract class RoundCollider : Collider
    {
        internal abstract void Shape(out Vector3 a, out Vector3 b, out float r);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Shape(out var a, out var b, out var r);
            var q = Physics.OnSegment(a, b, p);
            var d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }
        internal override Vector3 Normal(Vector3 surfacePoint, Vector3 outside)
        {
            Shape(out var a, out var b, out _);
            return (surfacePoint - Physics.OnSegment(a, b, surfacePoint)).normalized;
        }
    }
    public sealed class CapsuleCollider : RoundCollider
    {
        public float radius = .5f, height = 2f;
        public Vector3 center;
        internal override void Shape(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(0f, height * Math.Abs(s.y) * .5f - r);
            var c = transform.TransformPoint(center);
            var axis = transform.up;
            a = c - axis * half; b = c + axis * half;
        }
    }
    public sealed class SphereCollider : RoundCollider
    {
        public float radius = .5f;
        internal override void Shape(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            a = b = transform.position;
        }
    }
    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Vector3 ClosestPoint(Vector3 p)
        {
            var local = transform.worldToLocalMatrix.MultiplyPoint(p);
            Vector3 min = center - size * .5f, max = center + size * .5f;
            var clamped = new Vector3(Mathf.Clamp(local.x, min.x, max.x), Mathf.Clamp(local.y, min.y, max.y), Mathf.Clamp(local.z, min.z, max.z));
            return transform.TransformPoint(clamped);
        }
        internal override Vector3 Normal(Vector3 surfacePoint, Vector3 outside)
        {
            // The face of the box that the outside point lies beyond.
            var local = transform.worldToLocalMatrix.MultiplyPoint(outside) - center;
            var half = size * .5f;
            float x = Math.Abs(local.x) - half.x, y = Math.Abs(local.y) - half.y, z = Math.Abs(local.z) - half.z;
            var n = x >= y && x >= z ? new Vector3(Math.Sign(local.x), 0, 0) : y >= z ? new Vector3(0, Math.Sign(local.y), 0) : new Vector3(0, 0, Math.Sign(local.z));
            return (transform.rotation * n).normalized;
        }
    }
    /// <summary>
    /// Only a record of settings: velocity, angularVelocity and mass are never applied to any
    /// transform, and no joint is solved, unlike Unity's physics step, which moves the bodies.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public float mass = 1f, maxAngularVelocity = 7f, drag, angularDrag = .05f;
        public bool isKinematic;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 velocity, angularVelocity;
    }
    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public bool enableCollision;
    }
    public sealed class FixedJoint : Joint { }
    public sealed class CharacterJoint : Joint
    {
        public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit, swing2Limit;
        public bool enableProjection;
    }
    public struct SoftJointLimit { public float limit; }

    public static class Physics
    {
        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }
        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction triggers) =>
            Engine.colliders.ToArray().Where(c => !c.destroyed && c.enabled && c.go.activeInHierarchy && (mask & (1 << c.go.layer)) != 0 &&
                !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));
        /// <summary>Distance between a segment and a collider, by alternating projections (both are convex).</summary>
        static float Distance(Collider c, Vector3 a, Vector3 b, out Vector3 onSegment, out Vector3 onCollider)
        {
            onSegment = (a + b) * .5f;
            onCollider = c.ClosestPoint(onSegment);
            for (int i = 0; i < 12; i++)
            {
                onSegment = OnSegment(a, b, onCollider);
                onCollider = c.ClosestPoint(onSegment);
            }
            return (onSegment - onCollider).magnitude;
        }
        /// <summary>First distance along a sweep at which the segment comes within radius of the collider.</summary>
        static bool Sweep(Collider c, Vector3 a, Vector3 b, float radius, Vector3 direction, float max, out float at)
        {
            at = 0f;
            float Gap(float t) => Distance(c, a + direction * t, b + direction * t, out _, out _) - radius;
            // A shape already touched at the start is not reported, as the engine's casts do.
            if (Gap(0f) <= 1e-4f) return false;
            float lo = 0f, hi = max;
            for (int i = 0; i < 50; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Gap(m1) <= Gap(m2)) hi = m2; else lo = m1;
            }
            float nearest = (lo + hi) * .5f;
            if (Gap(nearest) > 1e-4f) return false;
            lo = 0f; hi = nearest;
            for (int i = 0; i < 40; i++) { float m = (lo + hi) * .5f; if (Gap(m) <= 1e-4f) hi = m; else lo = m; }
            at = hi;
            return true;
        }
        internal static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float max, int mask, QueryTriggerInteraction triggers, Func<Collider, bool> skip = null)
        {
            hit = default;
            direction = direction.normalized;
            bool found = false;
            foreach (var c in Candidates(mask, triggers))
            {
                if (skip != null && skip(c)) continue;
                if (!Sweep(c, origin, origin, 0f, direction, max, out float t) || (found && t >= hit.distance)) continue;
                var point = origin + direction * t;
                var surface = c.ClosestPoint(point);
                hit = new RaycastHit { point = surface, distance = t, collider = c, normal = c.Normal(surface, origin + direction * (t - .01f)) };
                found = true;
            }
            return found;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction triggers) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, triggers);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hit = default;
            direction = direction.normalized;
            bool found = false;
            foreach (var c in Candidates(layerMask, triggers))
            {
                if (!Sweep(c, point1, point2, radius, direction, maxDistance, out float t) || (found && t >= hit.distance)) continue;
                Distance(c, point1 + direction * t, point2 + direction * t, out var onSegment, out var onCollider);
                hit = new RaycastHit { point = onCollider, distance = t, collider = c, normal = c.Normal(onCollider, onSegment) };
                found = true;
            }
            return found;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers) =>
            Candidates(layerMask, triggers).Where(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToArray();
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction triggers) =>
            Candidates(layerMask, triggers).Where(c => Distance(c, point0, point1, out _, out _) <= radius).ToArray();
        static int Fill(Collider[] found, Collider[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction triggers) =>
            Fill(OverlapSphere(position, radius, layerMask, triggers), results);
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction triggers) =>
            Fill(OverlapCapsule(point0, point1, radius, layerMask, triggers), results);
        /// <summary>
        /// An empty body: Physics queries here still report both colliders, and no simulation
        /// exists for the pair to be kept apart in, while Unity stops them from colliding with each
        /// other.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b) { }
    }

    // ---- Time, Application, JSON ----
    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = .02f;
        public static float timeScale { get; internal set; } = 1f;
    }

    public static class Application
    {
        public static bool isBatchMode { get; internal set; }
        public static bool isFocused { get; internal set; } = true;
        /// <summary>
        /// A fixed string, unlike Unity, where version is the version set in the project's player
        /// settings.
        /// </summary>
        public static string version => "stand-in";
    }

    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json writes public properties as well as fields, and private fields are left
        /// out even when they carry SerializeField, unlike Unity's JsonUtility, which writes
        /// serialized fields only and never properties.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) =>
            JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions { IncludeFields = true, WriteIndented = prettyPrint });
    }

    public enum KeyCode { None }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RigidbodyInterpolation { None, Interpolate }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic = 2 }
    public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }

    /// <summary>
    /// The engine's own loop: the object list, lifecycle messages found by name, Instantiate and
    /// Destroy. The host (RoR2.StandIn) drives it.
    /// </summary>
    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<(Object target, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            return methods[(type, name)] = m;
        }
        internal static void Send(Component c, string name, object argument = null)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, m.GetParameters().Length == 1 ? new[] { argument } : null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("Exception in " + c.GetType().Name + "." + name + ": " + e.InnerException); }
        }
        internal static void Awake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Send(c, "Awake");
        }
        static IEnumerable<GameObject> Tree(GameObject root)
        {
            yield return root;
            foreach (var child in root.transform.children.ToArray())
                foreach (var g in Tree(child.go)) yield return g;
        }
        internal static void ActivationChanged(GameObject root, bool was)
        {
            bool now = root.activeInHierarchy;
            if (was == now) return;
            foreach (var g in Tree(root).ToArray())
            {
                if (!g.activeInHierarchy && now) continue;
                foreach (var c in g.components.ToArray())
                {
                    if (now) Awake(c);
                    else if (c.awoken && c is Behaviour b && b.enabled && g.active) Send(c, "OnDisable");
                }
            }
        }
        /// <summary>Active, enabled behaviours in creation order; Start runs before a behaviour's first update.</summary>
        internal static void Run(string message)
        {
            foreach (var g in objects.ToArray())
            {
                if (!g.activeInHierarchy) continue;
                foreach (var c in g.components.ToArray())
                {
                    if (!(c is Behaviour b) || !b.enabled || c.destroyed || !g.activeInHierarchy) continue;
                    if (!c.started) { c.started = true; Send(c, "Start"); if (c.destroyed || !b.enabled) continue; }
                    Send(c, message);
                }
            }
        }
        internal static void Broadcast(string message, object argument)
        {
            foreach (var g in objects.ToArray())
                if (g.activeInHierarchy)
                    foreach (var c in g.components.ToArray())
                        if (c is Behaviour && c.awoken && !c.destroyed) Send(c, message, argument);
        }
        internal static void Destroy(Object o, float delay)
        {
            if (o) doomed.Add((o, Time.time + delay));
        }
        /// <summary>End of frame: deferred destroys, and timed ones whose time has come.</summary>
        internal static void EndFrame()
        {
            foreach (var d in doomed.ToArray())
                if (d.at <= Time.time + 1e-5f) { doomed.Remove(d); DestroyNow(d.target); }
        }
        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToArray()) DestroyNow(child.go);
                bool active = g.activeInHierarchy;
                foreach (var c in g.components.ToArray()) Remove(c, active);
                g.destroyed = true;
                g.transform.Link(null);
                objects.Remove(g);
            }
            else if (o is Component c) { Remove(c, c.go.activeInHierarchy); c.go.components.Remove(c); }
            else o.destroyed = true;
        }
        static void Remove(Component c, bool active)
        {
            if (c.destroyed) return;
            if (c.awoken && active && c is Behaviour b && b.enabled) Send(c, "OnDisable");
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
            if (c is Collider collider) colliders.Remove(collider);
        }
        internal static void Clear()
        {
            doomed.Clear();
            foreach (var g in objects.ToArray()) if (g.transform.parent == null) DestroyNow(g);
            objects.Clear(); colliders.Clear();
        }

        // ---- Instantiate ----
        internal static Object Instantiate(Object original, Vector3? position, Quaternion? rotation, Transform parent = null)
        {
            if (original is ScriptableObject || !(original is GameObject || original is Component)) return original.CopyAsset();
            var source = original is Component oc ? oc.go : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            var copy = CopyTree(source, parent, map, pairs);
            copy.m_name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            // Components of the copy get Awake but no OnEnable, unlike Unity's Instantiate, which
            // sends both to each enabled behaviour of an active copy.
            if (copy.activeInHierarchy) ActivationChanged(copy, false);
            return original is Component ? (Object)map[original] : copy;
        }
        static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name) { active = source.active, layer = source.layer };
            copy.transform.Link(parent);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source] = copy; map[source.transform] = copy.transform;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(made);
                map[c] = made; pairs.Add((c, made));
            }
            foreach (var child in source.transform.children.ToArray())
                if (!child.destroyed) CopyTree(child.go, copy.transform, map, pairs);
            return copy;
        }
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Copies every field declared below Component. References into the copied hierarchy are
        /// pointed at the copies, through arrays, lists and structs; assets and outside objects stay
        /// shared. Other class instances (collections, caches, delegates) keep the fresh object's own.
        /// </summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Private fields are copied whether or not Unity would serialize them, unlike Unity's
            // Instantiate, which copies serialized fields only and leaves other fields at the
            // values the fresh instance got from its constructor and initializers.
            for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    var value = f.GetValue(from);
                    if (value == null || Copyable(value.GetType())) f.SetValue(to, Remap(value, map));
                }
        }
        static bool Copyable(Type type) => type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || type.IsArray ||
            type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    {
                        var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                        return copy;
                    }
                case IList list when value.GetType().IsGenericType:
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var item in list) copy.Add(Remap(item, map));
                        return copy;
                    }
            }
            var type = value.GetType();
            if (!type.IsValueType || type.IsPrimitive || type.IsEnum) return value;
            foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var inner = f.GetValue(value);
                if (inner != null && !inner.GetType().IsPrimitive && Copyable(inner.GetType())) f.SetValue(value, Remap(inner, map));
            }
            return value;
        }
    }
}

// ---- Maths ----
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static float Distance(Vector2 a, Vector2 b) { float dx = a.x - b.x, dy = a.y - b.y; return (float)Math.Sqrt(dx * dx + dy * dy); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal)
        {
            float n = Dot(normal, normal);
            return n < 1e-12f ? v : v - normal * (Dot(v, normal) / n);
        }
        public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = (float)Math.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            if (d < 1e-15f) return 0f;
            return (float)(Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * 180.0 / Math.PI);
        }
        /// <summary>Rotates a toward b by at most maxRadians, and moves its length by at most maxMagnitude.</summary>
        public static Vector3 RotateTowards(Vector3 a, Vector3 b, float maxRadians, float maxMagnitude)
        {
            float la = a.magnitude, lb = b.magnitude;
            if (la < 1e-6f || lb < 1e-6f) return Vector3.MoveLength(a, b, maxMagnitude);
            float angle = Angle(a, b) * Mathf.Deg2Rad;
            float length = la + Mathf.Clamp(lb - la, -maxMagnitude, maxMagnitude);
            if (angle < 1e-6f) return b / lb * length;
            float t = Math.Min(1f, maxRadians / angle);
            return Slerp(a / la, b / lb, t).normalized * length;
        }
        static Vector3 MoveLength(Vector3 a, Vector3 b, float max) { var d = b - a; return d.magnitude <= max ? b : a + d.normalized * max; }
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float la = a.magnitude, lb = b.magnitude;
            if (la < 1e-6f || lb < 1e-6f) return Lerp(a, b, t);
            Vector3 na = a / la, nb = b / lb;
            float dot = Mathf.Clamp(Dot(na, nb), -1f, 1f), omega = (float)Math.Acos(dot);
            float length = la + (lb - la) * t;
            if (omega < 1e-5f) return Lerp(na, nb, t).normalized * length;
            if (Math.PI - omega < 1e-4f)
            {
                // Opposite directions: turn about any axis at right angles to a.
                var axis = Cross(na, Math.Abs(na.x) < .9f ? right : up).normalized;
                return (Quaternion.AngleAxis(omega * t * Mathf.Rad2Deg, axis) * na) * length;
            }
            float s = (float)Math.Sin(omega);
            return (na * ((float)Math.Sin((1 - t) * omega) / s) + nb * ((float)Math.Sin(t * omega) / s)) * length;
        }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (n < 1e-12f) return identity;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }
        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            axis = axis.normalized;
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }
        /// <summary>Rotation about Z, then X, then Y, as the engine orders Euler angles.</summary>
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            forward = forward.normalized;
            if (forward.sqrMagnitude < 1e-10f) return identity;
            var right = Vector3.Cross(up, forward);
            if (right.sqrMagnitude < 1e-10f) right = Vector3.Cross(Math.Abs(forward.y) < .9f ? Vector3.up : Vector3.forward, forward);
            right = right.normalized;
            var newUp = Vector3.Cross(forward, right);
            return FromBasis(right, newUp, forward);
        }
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            from = from.normalized; to = to.normalized;
            if (from.sqrMagnitude < 1e-10f || to.sqrMagnitude < 1e-10f) return identity;
            float dot = Vector3.Dot(from, to);
            if (dot < -0.999999f)
            {
                var axis = Vector3.Cross(Math.Abs(from.x) < .9f ? Vector3.right : Vector3.up, from).normalized;
                return AngleAxis(180f, axis);
            }
            var c = Vector3.Cross(from, to);
            var q = new Quaternion(c.x, c.y, c.z, 1f + dot);
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }
        static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, .25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, .25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float s2 = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / s2, (f.y + u.z) / s2, .25f * s2, (r.y - u.x) / s2);
        }
    }

    public struct Matrix4x4
    {
        // Row-major: m[row * 4 + column].
        float[] m;
        /// <summary>
        /// A Matrix4x4 made with new Matrix4x4() or default holds no array, so it reads as the
        /// identity matrix here, unlike Unity, where such a matrix is all zeros; TRS and the
        /// operators rely on this identity start.
        /// </summary>
        float[] M => m ??= new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public float this[int row, int column] { get => M[row * 4 + column]; set => M[row * 4 + column] = value; }
        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            var r = new Matrix4x4();
            Vector3 x = q * Vector3.right * s.x, y = q * Vector3.up * s.y, z = q * Vector3.forward * s.z;
            r[0, 0] = x.x; r[1, 0] = x.y; r[2, 0] = x.z;
            r[0, 1] = y.x; r[1, 1] = y.y; r[2, 1] = y.z;
            r[0, 2] = z.x; r[1, 2] = z.y; r[2, 2] = z.z;
            r[0, 3] = t.x; r[1, 3] = t.y; r[2, 3] = t.z;
            return r;
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    float sum = 0;
                    for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                    r[i, j] = sum;
                }
            return r;
        }
        public Vector3 MultiplyPoint(Vector3 p) => new Vector3(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            this[0, 0] * v.x + this[0, 1] * v.y + this[0, 2] * v.z,
            this[1, 0] * v.x + this[1, 1] * v.y + this[1, 2] * v.z,
            this[2, 0] * v.x + this[2, 1] * v.y + this[2, 2] * v.z);
        /// <summary>General inverse by Gauss-Jordan elimination; a singular matrix gives zeros.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, 4 + i] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    if (Math.Abs(a[p, c]) < 1e-12) { var zero = new Matrix4x4(); for (int i = 0; i < 4; i++) zero[i, i] = 0; return zero; }
                    for (int j = 0; j < 8; j++) { var t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
                    double d = a[c, c];
                    for (int j = 0; j < 8; j++) a[c, j] /= d;
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == c) continue;
                        double f = a[r, c];
                        for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j];
                    }
                }
                var result = new Matrix4x4();
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) result[i, j] = (float)a[i, 4 + j];
                return result;
            }
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class ColorUtility
    {
        static int Byte(float v) => (int)Math.Round(Mathf.Clamp01(v) * 255f);
        public static string ToHtmlStringRGB(Color c) => Byte(c.r).ToString("X2") + Byte(c.g).ToString("X2") + Byte(c.b).ToString("X2");
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public struct BoneWeight
    {
        public int boneIndex0;
        public float weight0;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Networking
{
    /// <summary>
    /// active is fixed at true, unlike Unity's networking, where it turns true only while a server
    /// is running.
    /// </summary>
    public static class NetworkServer
    {
        /// <summary>The one host is the server.</summary>
        public static bool active => true;
    }
    public sealed class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
        public void Write(bool v) => writer.Write(v);
        public void Write(float v) => writer.Write(v);
        public void Write(int v) => writer.Write(v);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }
    public sealed class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        public bool ReadBoolean() => reader.ReadBoolean();
        public float ReadSingle() => reader.ReadSingle();
        public int ReadInt32() => reader.ReadInt32();
    }
}
