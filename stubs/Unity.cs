/*
 * Stand-in for the Unity engine and the IL2CPP interop types as the plug-in sees them; Time is
 * advanced by the host's frame loop.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes {
    public class Il2CppObjectBase {
        public T Cast<T>() => (T)(object)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays {
    public sealed class Il2CppStructArray<T>(T[] items) {
        public static implicit operator T[](Il2CppStructArray<T> array) => array.items;
        private readonly T[] items = items;
    }
}

namespace Il2CppSystem.Collections {
    public interface IEnumerator {
        bool MoveNext();
    }
}

namespace Il2CppSystem.Collections.Generic {
    public sealed class IEnumerable<T>(System.Collections.Generic.IEnumerable<T> items) {
        public IEnumerator<T> GetEnumerator() => new(items.GetEnumerator());
    }

    public sealed class IEnumerator<T>(System.Collections.Generic.IEnumerator<T> items) : Il2CppObjectBase, Collections.IEnumerator {
        public T Current => items.Current;
        public bool MoveNext() => items.MoveNext();
    }
}

namespace UnityEngine {
    public class Object : Il2CppObjectBase {
        private bool destroyed;
        public static implicit operator bool(Object o) => o is { destroyed: false };

        /// <summary>
        /// Marks the object and its components dead at once. Unity destroys only at the end of the
        /// current frame, so there the object still tests true until then.
        /// </summary>
        public static void Destroy(Object o) {
            o.destroyed = true;
            if (o is GameObject g) g.components.ForEach(c => c.destroyed = true);
        }
    }

    public sealed class GameObject(string name) : Object {
        internal readonly List<Component> components = [];
        public string name = name;
        /// <summary>
        /// Settable here, whereas in Unity activeInHierarchy is read-only and changes through
        /// SetActive on the object or its parents.
        /// </summary>
        public bool activeInHierarchy { get; set; } = true;

        public T AddComponent<T>() where T : Component, new() {
            var c = new T { gameObject = this };
            components.Add(c);
            return c;
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }

    public static class Time {
        public static float unscaledTime;
        public static int frameCount;
    }
}

namespace UnityEngine.Events {
    public abstract class UnityEventBase { }

    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase {
        private System.Action<T0, T1, T2, T3> calls;
        public void AddListener(System.Action<T0, T1, T2, T3> call) => calls += call;
        public void Invoke(T0 a, T1 b, T2 c, T3 d) => calls?.Invoke(a, b, c, d);
    }
}

namespace UnityEngine.UI {
    public class Button : MonoBehaviour {
        public bool interactable = true;
    }
}

namespace TMPro {
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour {
        public string text = "";
    }
}
