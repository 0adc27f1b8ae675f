// Stand-in for the Unity engine that BONELAB runs on (UnityEngine): objects, components and the
// transform hierarchy, vector and quaternion math in Unity's conventions (left-handed, Y up,
// Z forward), the clock, the camera's viewport projection and raycasts against axis-aligned box
// colliders. Nothing is rendered. Audio, pictures, rendering volumes and UI text are in
// UnityEngine.Media.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1
    }

    public class Object
    {
        private static int lastInstanceId;
        internal static readonly List<Object> Live = new List<Object>();
        private readonly int instanceId = ++lastInstanceId;
        private bool destroyed;
        internal bool KeptOnLoad;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; } = string.Empty;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        /// <summary>Destroys at once; a GameObject takes its components and children with it.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            // Unity defers Destroy to the end of the frame and refuses to destroy a Transform;
            // here the object is gone at once, and a Transform is removed like any other
            // component.
            obj.destroyed = true;
            Live.Remove(obj);
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target != null)
            {
                // Only the object passed is flagged, and StandInLevel.Load checks the flag on root
                // GameObjects alone. A component passed here therefore does not keep its
                // GameObject, unlike Unity, where it keeps the whole GameObject.
                target.KeptOnLoad = true;
            }
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        // Nothing is inactive in the stand-in, so includeInactive changes nothing.
        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            // Results come in creation order; Unity promises no order.
            return new Il2CppArrayBase<T>(Live.OfType<T>().Where(o => o is GameObject || o is Component).ToArray());
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed;
            bool bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => instanceId;
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object
        {
            return new Il2CppArrayBase<T>(Object.Live.OfType<T>().ToArray());
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public struct Scene
    {
        private readonly GameObject owner;

        internal Scene(GameObject owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// This is true for every GameObject that has not been destroyed; in Unity, a GameObject in
        /// a prefab asset has an invalid scene.
        /// </summary>
        public bool IsValid() => owner != null;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public Scene scene => new Scene(this);

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return new Il2CppArrayBase<T>(SelfAndDescendants().SelectMany(g => g.Components.OfType<T>()).ToArray());
        }

        private IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in transform.Children)
            {
                foreach (GameObject descendant in child.gameObject.SelfAndDescendants())
                {
                    yield return descendant;
                }
            }
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray())
            {
                Destroy(child.gameObject);
            }

            foreach (Component component in Components.ToArray())
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        internal override void OnDestroyed()
        {
            gameObject.Components.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            // World position and rotation are kept but world scale is not, which Unity's SetParent
            // also keeps by adjusting localScale.
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        /// <summary>True for this transform itself and for any transform below the given one.</summary>
        public bool IsChildOf(Transform other)
        {
            return other != null && (this == other || (parent != null && parent.IsChildOf(other)));
        }

        private Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        private Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent == null ? point : parent.InverseTransformPoint(point);
            Vector3 unscaled = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unscaled.x / localScale.x, unscaled.y / localScale.y, unscaled.z / localScale.z);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            parent?.Children.Remove(this);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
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
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        public void Normalize()
        {
            this = normalized;
        }

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>The unsigned angle in degrees between two directions.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float lengths = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (lengths < 1e-15f)
            {
                return 0f;
            }

            return MathF.Acos(Math.Clamp(Dot(from, to) / lengths, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float normalLength = Dot(planeNormal, planeNormal);
            return normalLength < 1e-15f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / normalLength);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Vector3 axis = new Vector3(rotation.x, rotation.y, rotation.z);
            Vector3 twice = 2f * Vector3.Cross(axis, point);
            return point + rotation.w * twice + Vector3.Cross(axis, twice);
        }

        public static Quaternion Inverse(Quaternion rotation) => new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 unit = axis.normalized;
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float sine = MathF.Sin(half);
            return new Quaternion(unit.x * sine, unit.y * sine, unit.z * sine, MathF.Cos(half));
        }

        /// <summary>Rotates about Z, then X, then Y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude == 0f)
            {
                return identity;
            }

            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude == 0f)
            {
                r = new Vector3(1f, 0f, 0f);
            }

            Vector3 u = Vector3.Cross(f, r);

            // The rotation matrix has the columns r, u and f.
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }

            if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }

            if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }

            float t = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);

        /// <summary>
        /// Each channel is compared exactly, unlike Unity, whose Color equality counts colors
        /// within a small tolerance as equal.
        /// </summary>
        public static bool operator ==(Color lhs, Color rhs) => lhs.r == rhs.r && lhs.g == rhs.g && lhs.b == rhs.b && lhs.a == rhs.a;

        public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);

        public override bool Equals(object other) => other is Color color && this == color;

        public override int GetHashCode() => HashCode.Combine(r, g, b, a);

        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})");
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float value) => Math.Abs(value);
        public static float Sqrt(float value) => MathF.Sqrt(value);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Log10(float value) => MathF.Log10(value);
        public static float Sin(float radians) => MathF.Sin(radians);
        public static float Cos(float radians) => MathF.Cos(radians);
        public static float Tan(float radians) => MathF.Tan(radians);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int CeilToInt(float value) => (int)MathF.Ceiling(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public static class Random
    {
        private static readonly System.Random Generator = new System.Random();

        public static float Range(float minInclusive, float maxInclusive)
        {
            // NextDouble stays below 1, so maxInclusive is reached only through float rounding,
            // while Unity's float Range can return it.
            return minInclusive + (float)Generator.NextDouble() * (maxInclusive - minInclusive);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : Generator.Next(minInclusive, maxExclusive);
        }
    }

    /// <summary>Game time and unscaled time run together (time scale 1), advanced by the host's frame step.</summary>
    public static class Time
    {
        private static double now;

        public static float time => (float)now;

        public static float unscaledTime => (float)now;

        public static float unscaledDeltaTime { get; private set; }

        internal static double Now => now;

        internal static void Advance(float deltaSeconds)
        {
            now += deltaSeconds;
            unscaledDeltaTime = deltaSeconds;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float time)
        {
            Seconds = time;
        }
    }

    public sealed class Camera : Component
    {
        /// <summary>
        /// This returns the first live Camera in creation order, whatever its tag, unlike Unity,
        /// which returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault();

        /// <summary>The vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// The aspect is fixed unless set, whereas Unity works it out from the screen or target
        /// size.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;

        /// <summary>x and y run 0..1 across the view; z is the depth in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            return new Vector3(
                0.5f + 0.5f * local.x / (halfHeight * aspect),
                0.5f + 0.5f * local.y / halfHeight,
                local.z);
        }
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Transform transform;
    }

    /// <summary>An axis-aligned box around its object's position (rotation and scale are not applied).</summary>
    public sealed class BoxCollider : Component
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 Min => transform.position + center - size * 0.5f;

        internal Vector3 Max => transform.position + center + size * 0.5f;
    }

    // Every object lies on the default layer, which each layer mask the mod passes includes.
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is ignored; no BoxCollider here is a trigger, so every box
            // can be hit.
            hitInfo = default;
            Vector3 unit = direction.normalized;
            bool found = false;
            foreach (BoxCollider box in Object.Live.OfType<BoxCollider>())
            {
                if (EnterBox(box, origin, unit, out float distance, out Vector3 normal)
                    && distance <= maxDistance && (!found || distance < hitInfo.distance))
                {
                    hitInfo = new RaycastHit
                    {
                        point = origin + unit * distance,
                        normal = normal,
                        distance = distance,
                        transform = box.transform
                    };
                    found = true;
                }
            }

            return found;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            // The segment is sampled at points at most a quarter radius apart: with start and end
            // 1 apart and radius 0.5, there are 8 steps and 9 points. A box counts once any point
            // lies within radius of it, where Unity tests the capsule exactly. layerMask and
            // queryTriggerInteraction are not used.
            int steps = Math.Max(1, (int)MathF.Ceiling(Vector3.Distance(start, end) / (radius * 0.25f)));
            foreach (BoxCollider box in Object.Live.OfType<BoxCollider>())
            {
                Vector3 min = box.Min;
                Vector3 max = box.Max;
                for (int step = 0; step <= steps; step++)
                {
                    Vector3 point = start + (end - start) * ((float)step / steps);
                    Vector3 closest = new Vector3(
                        Math.Clamp(point.x, min.x, max.x),
                        Math.Clamp(point.y, min.y, max.y),
                        Math.Clamp(point.z, min.z, max.z));
                    if ((point - closest).sqrMagnitude <= radius * radius)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Slab test; a ray that starts inside a box does not hit it, as in Unity.
        private static bool EnterBox(BoxCollider box, Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { direction.x, direction.y, direction.z };
            Vector3 boxMin = box.Min;
            Vector3 boxMax = box.Max;
            float[] min = { boxMin.x, boxMin.y, boxMin.z };
            float[] max = { boxMax.x, boxMax.y, boxMax.z };
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                if (MathF.Abs(d[axis]) < 1e-8f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis])
                    {
                        exit = float.NegativeInfinity;
                    }

                    continue;
                }

                float near = ((d[axis] > 0f ? min[axis] : max[axis]) - o[axis]) / d[axis];
                float far = ((d[axis] > 0f ? max[axis] : min[axis]) - o[axis]) / d[axis];
                if (near > enter)
                {
                    enter = near;
                    float[] face = new float[3];
                    face[axis] = d[axis] > 0f ? -1f : 1f;
                    normal = new Vector3(face[0], face[1], face[2]);
                }

                exit = MathF.Min(exit, far);
            }

            distance = enter;
            return enter >= 0f && enter <= exit;
        }
    }
}
