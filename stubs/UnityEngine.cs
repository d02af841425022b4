// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events, UnityEngine.UI): objects with
// names and instance ids, game objects with components, transforms, the real-time clock, events and
// the few UI components the mod builds. No rendering; the engine is not available here.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int nextId;
        private readonly int instanceId = ++nextId;
        private bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => instanceId;

        /// <summary>Destroys the object; from then on it compares equal to null, as in the engine.</summary>
        public static void Destroy(Object target)
        {
            if (target is null || target.destroyed) return;
            target.destroyed = true;
            target.OnDestroyed();
        }

        protected virtual void OnDestroyed() { }

        private static bool IsNull(Object value) => value is null || value.destroyed;
        public static bool operator ==(Object left, Object right) =>
            IsNull(left) ? IsNull(right) : !IsNull(right) && ReferenceEquals(left, right);
        public static bool operator !=(Object left, Object right) => !(left == right);
        public static implicit operator bool(Object value) => !IsNull(value);
        public override bool Equals(object other) => other is Object value ? this == value : other is null && IsNull(this);
        public override int GetHashCode() => instanceId;
    }

    public sealed class Sprite : Object { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        protected override void OnDestroyed() => gameObject?.Detach(this);
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public bool activeSelf { get; private set; } = true;
        public Transform transform => components.OfType<Transform>().First();
        /// <summary>
        /// Only a flag is stored here; in Unity, deactivating also deactivates the children in the
        /// hierarchy and calls OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            // A RectTransform replaces the plain Transform, keeping its place in the hierarchy.
            if (component is Transform replacement)
            {
                var old = transform;
                components.Remove(old);
                old.SetParent(null, false);
                replacement.position = old.position;
                foreach (var child in old.Children.ToArray()) child.SetParent(replacement, false);
            }
            Attach(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c != null);

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal void Detach(Component component) => components.Remove(component);

        protected override void OnDestroyed()
        {
            // Children and components go with their object.
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (var component in components.ToArray()) Destroy(component);
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new();

        public Vector3 position { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; } = new(1, 1, 1);
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        internal IReadOnlyList<Transform> Children => children;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored here, and position is one value with no local or world
        /// split; in Unity, passing true adjusts the local position, rotation and scale so the
        /// world pose is kept.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    /// <summary>Seconds since the start, advanced by the host once per frame.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }
        public static void Advance(float seconds) => realtimeSinceStartup += seconds;
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static Vector2 zero => new(0, 0);
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;

        public static float Distance(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;

        /// <summary>Rotation by Euler angles in degrees, applied Z, then X, then Y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            static (float s, float c) Half(float degrees) =>
                (MathF.Sin(degrees * MathF.PI / 360f), MathF.Cos(degrees * MathF.PI / 360f));
            var (sx, cx) = Half(x);
            var (sy, cy) = Half(y);
            var (sz, cz) = Half(z);
            return new Quaternion(
                cy * sx * cz + sy * cx * sz,
                sy * cx * cz - cy * sx * sz,
                cy * cx * sz - sy * sx * cz,
                cy * cx * cz + sy * sx * sz);
        }
    }

    public struct Color(float r, float g, float b, float a)
    {
        public float r = r, g = g, b = b, a = a;
    }
}

namespace UnityEngine.Events
{
    /// <summary>A callback; made implicitly from a System.Action, as the interop layer does.</summary>
    public sealed class UnityAction(Action action)
    {
        public void Invoke() => action();
        public static implicit operator UnityAction(Action action) => new(action);
    }

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke()
        {
            foreach (var call in listeners.ToArray()) call.Invoke();
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new(1, 1, 1, 1);
        public bool preserveAspect { get; set; }
        public bool raycastTarget { get; set; } = true;
    }

    public sealed class Outline : Behaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Nothing is laid out or drawn here.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
