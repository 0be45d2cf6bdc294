// Stand-in for the Unity engine's components, physics queries and input (not Unity): colliders are
// boxes (ray and overlap tests) and capsules (overlap tests); meshes, materials and sprites are data only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true;
        /// <summary>
        /// Only boxes override this, so a capsule never stops a ray in this stub, while Unity's
        /// raycasts hit every collider shape.
        /// </summary>
        internal virtual bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal) { distance = 0; normal = default; return false; }
        internal virtual bool Overlaps(Vector3 center, Vector3 half, Quaternion rotation) => false;

        // Whether a world point is within a distance of an oriented box.
        internal static bool Near(Vector3 p, Vector3 center, Vector3 half, Quaternion rotation, float distance)
        {
            Vector3 q = Quaternion.Inverse(rotation) * (p - center);
            Vector3 inside = Vector3.Max(-half, Vector3.Min(half, q));
            return Vector3.Distance(q, inside) <= distance;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        internal override bool Ray(Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyPoint3x4(origin + dir) - o;
            Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            float side = 0;
            normal = default;
            distance = 0;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i], s = -1;
                if (t1 > t2) (t1, t2, s) = (t2, t1, 1);
                if (t1 > near) (near, axis, side) = (t1, i, s);
                far = MathF.Min(far, t2);
            }
            // a ray that starts inside a collider doesn't hit it
            if (near > far || near < 0) return false;
            distance = near;
            normal = transform.rotation * new Vector3(axis == 0 ? side : 0, axis == 1 ? side : 0, axis == 2 ? side : 0);
            return true;
        }

        internal override bool Overlaps(Vector3 c, Vector3 half, Quaternion rotation)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            // Only the box's eight corners and its centre are tested, so a query box that crosses
            // just a face or edge, or lies wholly inside, is missed; Unity's test is exact.
            for (int i = 0; i < 9; i++)
            {
                Vector3 corner = i == 8 ? center : center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1));
                if (Near(m.MultiplyPoint3x4(corner), c, half, rotation, 0)) return true;
            }
            return false;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;

        // Up the capsule's axis, a point every tenth of its length.
        internal override bool Overlaps(Vector3 c, Vector3 half, Quaternion rotation)
        {
            Vector3 scale = transform.lossyScale;
            float r = radius * MathF.Max(scale.x, scale.z), reach = MathF.Max(0, height * scale.y / 2 - r);
            Vector3 mid = transform.TransformPoint(center), up = transform.rotation * Vector3.up;
            for (int i = 0; i <= 10; i++)
                if (Near(mid + up * (reach * (i / 5f - 1)), c, half, rotation, r)) return true;
            return false;
        }
    }

    /// <summary>
    /// With no Ray or Overlaps of its own, a sphere is never found by raycasts or OverlapBox here,
    /// unlike in Unity.
    /// </summary>
    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class Rigidbody : Component { }
    public class Joint : Component { }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Enabled(int mask) => GameObject.all.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0).ToList();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            foreach (Collider c in Enabled(layerMask))
                if (c.Ray(origin, direction.normalized, out float d, out Vector3 normal) && d <= maxDistance)
                {
                    maxDistance = d;
                    hit = new RaycastHit { point = origin + direction.normalized * d, normal = normal, distance = d, collider = c };
                }
            return hit.collider;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) =>
            Enabled(layerMask).Where(c => c.Overlaps(center, halfExtents, orientation)).ToArray();
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer numbers are positions in this list, so Water is 11 and UI is 12, while Unity's
        /// built-in Water and UI layers are 4 and 5.
        /// </summary>
        private static readonly string[] names = { "Default", "static_solid", "Default_small", "piece", "terrain", "character",
            "character_net", "character_ghost", "character_noenv", "item", "ghost", "Water", "UI" };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Tab, Escape, LeftAlt, RightAlt, LeftShift, RightShift, LeftControl, RightControl }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => pressed.Contains(key);
        /// <summary>
        /// Here a held key counts as down in every frame, while Unity's GetKeyDown is true only in
        /// the frame the key goes down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

        /// <summary>Stand-in only: the host presses keys for one frame, then lets them go.</summary>
        public static void Press(params KeyCode[] keys) => pressed.UnionWith(keys);
        public static void Release() => pressed.Clear();
    }

    public class Shader : Object
    {
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        public Shader shader;
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { name = source.name; shader = source.shader; floats = new Dictionary<int, float>(source.floats); }
        /// <summary>
        /// This is true only after SetFloat has set the property, while Unity answers from the
        /// material's shader.
        /// </summary>
        public bool HasProperty(int id) => floats.ContainsKey(id);
        public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
        public void SetFloat(int id, float value) => floats[id] = value;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class Sprite : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        public LOD[] lods = Array.Empty<LOD>();
        public LOD[] GetLODs() => lods;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public RectTransform rectTransform => transform as RectTransform;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text = "";
        public float fontSize = 36f, fontSizeMax = 72f, fontSizeMin = 18f;
        public bool enableAutoSizing;
    }
}
