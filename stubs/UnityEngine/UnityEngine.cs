// Stand-in for the engine (UnityEngine): only what src/ and the start call, written from those
// callers. It renders nothing; the start sets the key state and the pointer.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    // Ends an object's life in the engine; nothing here draws it, so there is nothing to remove.
    public static void Destroy(Object obj)
    {
    }
}

public class Component : Object
{
    public Transform transform { get; } = new();
}

public class MonoBehaviour : Component
{
}

public class GameObject : Object
{
    // Creates the component and runs its Awake, as the engine does when a component is added.
    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true)!;
        type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(component, null);
        return component;
    }
}

public class Transform
{
    public Vector3 position { get; set; }

    public Vector3 InverseTransformPoint(Vector3 point) =>
        new(point.x - position.x, point.y - position.y, point.z - position.z);
}

public class RectTransform : Transform
{
    public Rect rect { get; set; }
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

    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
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
}

public struct Quaternion
{
    public static Quaternion identity => new();
}

public struct Rect
{
    public float x;
    public float y;
    public float width;
    public float height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }

    public bool Contains(Vector2 point) =>
        point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
}

public enum KeyCode
{
    None,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
}

public static class Input
{
    // This frame's keys, set by the start: the keys held, and those that went down this frame.
    public static readonly HashSet<KeyCode> Held = new();
    public static readonly HashSet<KeyCode> Down = new();

    public static bool GetKey(KeyCode key) => Held.Contains(key);

    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
}
