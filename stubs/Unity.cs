// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI): only the types and members that the
// plug-in uses, plus what the stand-in game needs to run them. Not Unity's code: objects live in
// one list, a destroyed object compares equal to null, and StandIn.Engine plays the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_all = new();
        internal bool _destroyed;
        public string name;

        protected Object() => s_all.Add(this);

        public static bool operator ==(Object a, Object b)
            => ReferenceEquals(a, b) || (a is null ? b._destroyed : b is null && a._destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Unity applies Destroy after the current Update loop. This stub destroys at once, so the
        /// object compares equal to null as soon as the call returns.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            if (obj is GameObject go) foreach (Component c in go._components.ToArray()) Destroy(c);
            obj._destroyed = true;
            s_all.Remove(obj);
            if (obj is MonoBehaviour b) { StandIn.Engine.Call(b, "OnDestroy"); StandIn.Engine.s_coroutines.RemoveAll(c => c._owner == b); }
        }

        // Live scene objects only: prefabs and assets are left out, as in Unity.
        public static T[] FindObjectsOfType<T>() where T : Object
            => s_all.OfType<T>().Where(x => x is not Component c || !c.gameObject._prefab).ToArray();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Unity names the copy after the original with "(Clone)" added; this stub keeps the
            // name unchanged.
            var copy = new GameObject(original.name) { layer = original.layer, tag = original.tag };
            copy.transform.position = position;
            copy.transform.eulerAngles = rotation.eulerAngles;
            foreach (Component c in original._components.Skip(1))
            {
                // MemberwiseClone is shallow, so lists and arrays in fields stay shared with the
                // original. Unity's Instantiate gives the copy its own serialized lists and
                // arrays.
                var clone = (Component)c.MemberwiseClone();
                clone._destroyed = false;
                clone.gameObject = copy;
                if (clone is MonoBehaviour b) b._started = false;
                s_all.Add(clone);
                copy._components.Add(clone);
            }
            foreach (MonoBehaviour b in copy._components.OfType<MonoBehaviour>().ToArray()) StandIn.Engine.Call(b, "Awake");
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        // A prefab is an asset: it is not in the scene, gets no Awake, Start or Update.
        internal bool _prefab;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, bool prefab)
        {
            this.name = name;
            _prefab = prefab;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            if (c is MonoBehaviour b && !_prefab) StandIn.Engine.Call(b, "Awake");
            return c;
        }

        public T GetComponent<T>() => _components.Where(c => !c._destroyed).OfType<T>().FirstOrDefault();
        /// <summary>
        /// Unity also searches child objects; this stub looks only at the object itself.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponent<T>();

        /// <summary>
        /// Unity throws for a tag that is not defined; this stub returns an empty array for any
        /// unknown tag.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
            => s_all.OfType<GameObject>().Where(x => !x._prefab && x.tag == tag).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Vector3 eulerAngles;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { _routine = routine, _owner = this };
            StandIn.Engine.s_coroutines.Add(coroutine);
            // Runs to its first yield at once, as Unity does.
            StandIn.Engine.Resume(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => StandIn.Engine.s_coroutines.Remove(routine);
    }

    public sealed class Coroutine
    {
        internal IEnumerator _routine;
        internal MonoBehaviour _owner;
        internal int _frame;
        internal float _time;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float _seconds;
        public WaitForSeconds(float seconds) => _seconds = seconds;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_all.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new() { eulerAngles = new(x, y, z) };
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public bool Contains(Vector3 point)
            => point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;

        public Vector3 ClosestPoint(Vector3 point)
            => new(Math.Clamp(point.x, min.x, max.x), Math.Clamp(point.y, min.y, max.y), Math.Clamp(point.z, min.z, max.z));
    }

    public class Collider : Component
    {
        /// <summary>
        /// Unity's Collider.bounds is read-only and follows the collider's shape and transform.
        /// Here it is a plain field that stays wherever it was set.
        /// </summary>
        public Bounds bounds;
    }

    public sealed class Camera : Behaviour { }

    public sealed class Material : Object { }

    public sealed class AudioSource : Behaviour
    {
        public float volume = 1f;
        public bool isPlaying;
        public void Stop() => isPlaying = false;
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent = 0, float outTangent = 0)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    public sealed class AnimationCurve
    {
        private Keyframe[] _keys;
        public WrapMode preWrapMode = WrapMode.ClampForever, postWrapMode = WrapMode.ClampForever;

        public AnimationCurve(params Keyframe[] keys) => _keys = keys.ToArray();
        public Keyframe[] keys { get => _keys.ToArray(); set => _keys = value.ToArray(); }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => new(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        // Hermite between the two keys around t, clamped at both ends; an infinite tangent holds
        // the left key's value.
        public float Evaluate(float t)
        {
            if (_keys.Length == 0) return 0;
            if (t <= _keys[0].time) return _keys[0].value;
            for (int i = 1; i < _keys.Length; i++)
            {
                Keyframe a = _keys[i - 1], b = _keys[i];
                if (t > b.time) continue;
                if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
                float dt = b.time - a.time, s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
                return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
                    + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
            }
            return _keys[^1].value;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        // The stand-in's whole world: flat ground at y = 0 outside and the interior's floor at
        // y = -100.
        internal static readonly float[] s_floors = { 0f, -100f };

        // Only rays cast straight down hit anything: the first floor below the origin in range.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            if (direction != Vector3.down) return false;
            foreach (float floor in s_floors)
                if (floor <= origin.y && origin.y - floor <= maxDistance)
                {
                    hitInfo.point = new Vector3(origin.x, floor, origin.z);
                    return true;
                }
            return false;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // Every floor is walkable: the nearest one within range, straight above or below.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            foreach (float floor in Physics.s_floors)
                if (Math.Abs(sourcePosition.y - floor) <= maxDistance)
                {
                    hit.position = new Vector3(sourcePosition.x, floor, sourcePosition.z);
                    return true;
                }
            return false;
        }
    }
}
