// Stand-in for the Unity engine (UnityEngine), which can't be had outside the game. It keeps a
// scene in memory: objects, components, positions, a destroyed flag and the frame clock, so that
// the plug-in's code runs as it would inside the engine. It renders and simulates nothing.
namespace UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public enum FindObjectsSortMode { None, InstanceID }

public class Object
{
    static int nextId;
    readonly int id = ++nextId;
    string ownName;
    public virtual string name { get => ownName; set => ownName = value; }
    protected virtual bool Destroyed => false;
    public int GetInstanceID() => id;
    static bool Dead(Object o) => ReferenceEquals(o, null) || o.Destroyed;
    public static implicit operator bool(Object o) => !Dead(o);
    public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => id;

    /// <summary>The live components of type T on active GameObjects, as Unity returns them.</summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
    {
        var found = GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>());
        return (sortMode == FindObjectsSortMode.InstanceID ? found.OrderBy(o => o.GetInstanceID()) : found).ToArray();
    }

    /// <summary>Destroys a GameObject (or a component's GameObject), calling OnDestroy on its behaviours as Unity does.</summary>
    public static void Destroy(Object obj)
    {
        var gameObject = obj as GameObject ?? (obj as Component)?.gameObject;
        if (!gameObject) return;
        foreach (var behaviour in gameObject.Components.OfType<MonoBehaviour>()) behaviour.Call("OnDestroy");
        gameObject.destroyed = true; GameObject.Live.Remove(gameObject);
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> Live = new List<GameObject>();
    internal readonly List<Component> Components = new List<Component>();
    internal bool destroyed;
    bool active = true;
    public GameObject(string name) { this.name = name; Live.Add(this); }
    protected override bool Destroyed => destroyed;
    public bool activeInHierarchy => active && !destroyed;
    public void SetActive(bool value) => active = value;
    public Transform transform { get; } = new Transform();
    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    /// <summary>Adds a component and, for a MonoBehaviour, calls its Awake as Unity does.</summary>
    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        Components.Add(component);
        (component as MonoBehaviour)?.Call("Awake");
        return component;
    }

    /// <summary>Calls the named message (Update, for one frame) on every behaviour of this object.</summary>
    public void SendMessage(string methodName)
    { foreach (var behaviour in Components.OfType<MonoBehaviour>().ToArray()) behaviour.Call(methodName); }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    protected override bool Destroyed => gameObject.destroyed;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component
{
    internal void Call(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
}

public sealed class Transform
{
    public Vector3 position;
    public Vector3 forward = new Vector3(0f, 0f, 1f);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public float sqrMagnitude => x * x + y * y + z * z;
    public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);
}

/// <summary>The frame clock. The host advances it between frames.</summary>
public static class Time
{
    public static float unscaledTime { get; set; }
}
