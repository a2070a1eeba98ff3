// Stand-in for the Unity engine's object model (UnityEngine): objects, the GameObject hierarchy,
// components, MonoBehaviour's lifecycle and the frame loop. It is not Unity: it does only what the
// plugin calls, in one process, and the host part (example/, tests/) runs its frames through Engine.
using System.Collections;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags
{
    None = 0,
    DontUnloadUnusedAsset = 32,
    HideAndDontSave = 61,
}

public enum Space { World, Self }

public class Object
{
    // Every object that is not destroyed, in creation order, for FindObjectsOfTypeAll.
    internal static readonly List<Object> Live = new();
    internal bool _destroyed;

    public Object() => Live.Add(this);

    public virtual string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }

    // Unity's rule: a destroyed object compares equal to null and is false.
    public static bool operator ==(Object? a, Object? b) => ReferenceEquals(Alive(a), Alive(b));
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public static implicit operator bool(Object? o) => Alive(o) is not null;
    public override bool Equals(object? other) => other is Object o ? this == o : other is null && !this;
    public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    private static Object? Alive(Object? o) => o is null || o._destroyed ? null : o;

    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Copy(original, null, (position, rotation));

    public static T Instantiate<T>(T original, Transform? parent) where T : Object => Copy(original, parent, null);

    // The copy is placed before it wakes, so its Awake already sees where it stands.
    private static T Copy<T>(T original, Transform? parent, (Vector3 Position, Quaternion Rotation)? pose) where T : Object
    {
        var source = original as GameObject ?? (original as Component)?.gameObject;
        if (source == null)
        {
            var copy = (Object)original.MemberwiseClone();
            copy._destroyed = false;
            copy.name = original.name + "(Clone)";
            Live.Add(copy);
            return (T)copy;
        }

        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var clone = CloneTree(source, parent, map);
        clone.name = source.name + "(Clone)";
        if (pose is { } place)
        {
            clone.transform.position = place.Position;
            clone.transform.rotation = place.Rotation;
        }
        foreach (var component in map.Values.OfType<Component>().Where(c => c is not Transform).ToList())
        {
            Remap(component, component.GetType(), map);
        }
        Engine.Wake(clone);
        return (T)map[original];
    }

    private static GameObject CloneTree(GameObject source, Transform? parent, Dictionary<object, object> map)
    {
        var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
        copy._activeSelf = source._activeSelf;
        var t = copy.transform;
        t.SetParent(parent, false);
        t.localPosition = source.transform.localPosition;
        t.localRotation = source.transform.localRotation;
        t.localScale = source.transform.localScale;
        map[source] = copy;
        map[source.transform] = t;
        foreach (var component in source._components.Skip(1))
        {
            var c = (Component)component.MemberwiseClone();
            c._destroyed = false;
            c._gameObject = copy;
            if (c is MonoBehaviour b)
            {
                b._awoken = b._started = false;
            }
            copy._components.Add(c);
            Live.Add(c);
            map[component] = c;
        }
        foreach (var child in source.transform._children.ToList())
        {
            CloneTree(child.gameObject, t, map);
        }
        return copy;
    }

    // References into the cloned hierarchy point at the clones, also inside arrays, lists and
    // serializable class fields; anything else (assets such as an Item) stays shared.
    private static void Remap(object target, Type type, Dictionary<object, object> map)
    {
        for (var t = type; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
        {
            foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var value = field.GetValue(target);
                if (value != null && !field.FieldType.IsValueType)
                {
                    field.SetValue(target, RemapValue(value, map));
                }
            }
        }
    }

    private static object RemapValue(object value, Dictionary<object, object> map)
    {
        if (map.TryGetValue(value, out var mapped))
        {
            return mapped;
        }
        switch (value)
        {
            case Object or string or Delegate:
                return value;
            case Array array:
                var arrayCopy = (Array)array.Clone();
                for (var i = 0; i < arrayCopy.Length; i++)
                {
                    if (arrayCopy.GetValue(i) is { } item)
                    {
                        arrayCopy.SetValue(RemapValue(item, map), i);
                    }
                }
                return arrayCopy;
            case IList list when value.GetType().IsGenericType:
                var listCopy = (IList)Activator.CreateInstance(value.GetType())!;
                foreach (var item in list)
                {
                    listCopy.Add(item == null ? null : RemapValue(item, map));
                }
                return listCopy;
        }
        if (!value.GetType().IsDefined(typeof(SerializableAttribute), false))
        {
            return value;
        }
        var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(value, null)!;
        map[value] = copy;
        Remap(copy, copy.GetType(), map);
        return copy;
    }

    public static void DestroyImmediate(Object obj)
    {
        switch (obj)
        {
            case GameObject go:
                // Destroyed before it is detached, so that leaving an inactive parent wakes nothing.
                Engine.Destroy(go);
                go.transform.SetParent(null, false);
                break;
            case Transform:
                throw new InvalidOperationException("Can't destroy a Transform; destroy its GameObject.");
            case Component component:
                Engine.Destroy(component);
                component.gameObject._components.Remove(component);
                break;
            default:
                obj._destroyed = true;
                Live.Remove(obj);
                break;
        }
    }

    // The stand-in never unloads scenes, so every object already survives; nothing to mark.
    public static void DontDestroyOnLoad(Object target)
    {
    }

    public override string ToString() => $"{name} ({GetType().Name})";
}

public readonly struct Scene
{
    private readonly bool _valid;
    internal Scene(bool valid) => _valid = valid;
    public bool IsValid() => _valid;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> _components = new();
    internal bool _activeSelf = true;
    // Set on a root registered with Resources: an asset is in no scene and never runs.
    internal bool _asset;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { _gameObject = this };
        _components.Add(transform);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public Scene scene => new(!Root._asset);
    internal GameObject Root => transform.parent == null ? this : transform.parent.gameObject.Root;
    internal bool Running => !_destroyed && !Root._asset && activeInHierarchy;

    public void SetActive(bool value)
    {
        _activeSelf = value;
        Engine.Wake(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true)!;
        component._gameObject = this;
        _components.Add(component);
        if (component is MonoBehaviour behaviour && Running)
        {
            Engine.Awake(behaviour);
        }
        return component;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault()!;
    public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g._components.OfType<T>()).ToArray();

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.parent)
        {
            var found = t.gameObject.GetComponent<T>();
            if (found != null)
            {
                return found;
            }
        }
        return default!;
    }

    // This object and its descendants, depth first; inactive ones only when asked for.
    internal IEnumerable<GameObject> Tree(bool includeInactive = true)
    {
        if (!includeInactive && !activeInHierarchy)
        {
            yield break;
        }
        yield return this;
        foreach (var child in transform._children.ToList())
        {
            foreach (var go in child.gameObject.Tree(includeInactive))
            {
                yield return go;
            }
        }
    }
}

public class Component : Object
{
    internal GameObject _gameObject = null!;

    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject.transform;
    public override string name { get => _gameObject.name; set => _gameObject.name = value; }
    public string tag => _gameObject.tag;

    public T GetComponent<T>() => _gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    internal bool _awoken;
    internal bool _started;

    // Runs the routine up to its first yield now; each yield waits one frame.
    public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
}

public static class Time
{
    public static float deltaTime { get; set; } = 0.02f;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static int frameCount { get; internal set; }
}

/// <summary>
/// The frame loop the host part drives. One RunFrame is one frame: pending Starts, one fixed step
/// (FixedUpdate, then physics), Update, then the coroutines that waited since an earlier frame.
/// </summary>
public static class Engine
{
    private static readonly List<(MonoBehaviour Owner, IEnumerator Routine, int Frame)> Coroutines = new();
    private static readonly Dictionary<(Type, string), MethodInfo?> Methods = new();

    public static void RunFrame()
    {
        // Counted first, so that a coroutine started between frames resumes in the next one.
        Time.frameCount++;
        foreach (var behaviour in Behaviours().Where(b => !b._started))
        {
            behaviour._started = true;
            if (Call(behaviour, "Start") is IEnumerator routine)
            {
                StartCoroutine(behaviour, routine);
            }
        }
        foreach (var behaviour in Behaviours())
        {
            Call(behaviour, "FixedUpdate");
        }
        foreach (var body in Object.Live.OfType<Rigidbody>().Where(b => b.gameObject.Running).ToList())
        {
            body.Step(Time.fixedDeltaTime);
        }
        foreach (var behaviour in Behaviours().Where(b => b._started))
        {
            Call(behaviour, "Update");
        }
        foreach (var entry in Coroutines.Where(c => c.Frame < Time.frameCount).ToList())
        {
            Coroutines.Remove(entry);
            if (entry.Owner.gameObject.Running)
            {
                StartCoroutine(entry.Owner, entry.Routine);
            }
        }
    }

    /// <summary>Destroys every GameObject and forgets all registered state, for a fresh host.</summary>
    public static void Reset()
    {
        foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
        {
            Object.DestroyImmediate(go);
        }
        // Assets that a plugin still holds (a cached shader or mesh) stay usable, as in a game
        // that goes on running; they are only no longer found.
        Object.Live.Clear();
        Coroutines.Clear();
        Resources.Clear();
        Shader.Registered.Clear();
        Time.deltaTime = Time.fixedDeltaTime = 0.02f;
        Physics.gravity = new Vector3(0f, -9.81f, 0f);
    }

    internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine.MoveNext())
        {
            Coroutines.Add((owner, routine, Time.frameCount));
        }
    }

    // Awake for each behaviour under root that is now running and has not woken yet.
    internal static void Wake(GameObject root)
    {
        if (!root.Running)
        {
            return;
        }
        foreach (var behaviour in root.Tree(false).SelectMany(g => g._components.OfType<MonoBehaviour>()).ToList())
        {
            if (!behaviour._awoken && behaviour.gameObject.Running)
            {
                Awake(behaviour);
            }
        }
    }

    internal static void Awake(MonoBehaviour behaviour)
    {
        behaviour._awoken = true;
        Call(behaviour, "Awake");
    }

    internal static void Destroy(GameObject go)
    {
        foreach (var node in go.Tree().ToList())
        {
            foreach (var component in node._components.ToList())
            {
                Destroy(component);
            }
            node._destroyed = true;
            Object.Live.Remove(node);
        }
    }

    internal static void Destroy(Component component)
    {
        if (component._destroyed)
        {
            return;
        }
        if (component is MonoBehaviour { _awoken: true } behaviour)
        {
            Call(behaviour, "OnDestroy");
        }
        component._destroyed = true;
        Object.Live.Remove(component);
        Coroutines.RemoveAll(c => ReferenceEquals(c.Owner, component));
    }

    private static List<MonoBehaviour> Behaviours() =>
        Object.Live.OfType<MonoBehaviour>().Where(b => b._awoken && b.enabled && b.gameObject.Running).ToList();

    // Calls a parameterless lifecycle method by name, private ones of base classes included.
    private static object? Call(MonoBehaviour behaviour, string method)
    {
        if (behaviour._destroyed || !behaviour.gameObject.Running)
        {
            return null;
        }
        var type = behaviour.GetType();
        if (!Methods.TryGetValue((type, method), out var info))
        {
            for (var t = type; info == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            }
            Methods[(type, method)] = info;
        }
        try
        {
            return info?.Invoke(behaviour, null);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Like Unity, an exception in one script is logged and the frame goes on.
            Console.Error.WriteLine($"{type.Name}.{method}: {ex.InnerException}");
            return null;
        }
    }
}
