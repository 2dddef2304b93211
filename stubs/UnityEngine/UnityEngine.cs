// Stand-in for the Unity engine: only what the plugin and its host call. Plain objects, no scene,
// no renderer; the host sets the clock and calls Update each frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine;

public class Object
{
  public virtual string name { get; set; }
}

public class GameObject : Object
{
  public readonly Transform transform;
  private readonly List<Component> components = new();

  public GameObject(string name = "GameObject")
  {
    this.name = name;
    // The Transform is not in the component list, so GetComponent<Transform>() gives null here,
    // while Unity returns the object's transform.
    transform = new Transform { gameObject = this };
  }

  // creates the component and runs its Awake, as Unity does
  public Component AddComponent(Type type)
  {
    var c = (Component)Activator.CreateInstance(type, true);
    c.gameObject = this;
    components.Add(c);
    Call(c, "Awake");
    return c;
  }

  public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

  public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

  public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

  // calls the named method (private ones too) on every component that has it
  public void SendMessage(string method)
  {
    // When no component has the method nothing happens here; Unity's default SendMessage logs an
    // error for a missing receiver.
    foreach (var c in components.ToArray()) Call(c, method);
  }

  private static void Call(Component c, string method)
  {
    for (var t = c.GetType(); t != null; t = t.BaseType)
    {
      var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
      if (m == null) continue;
      m.Invoke(c, null);
      return;
    }
  }
}

public class Component : Object
{
  public GameObject gameObject;
  public Transform transform => gameObject.transform;
  // a component's name is its GameObject's, as in Unity
  public override string name { get => gameObject.name; set => gameObject.name = value; }

  public Component GetComponent(Type type) => gameObject.GetComponent(type);
  public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

  public T GetComponentInParent<T>() where T : Component
  {
    for (var t = transform; t != null; t = t.parent)
      if (t.gameObject.GetComponent<T>() is T found) return found;
    return null;
  }
}

public class Transform : Component
{
  public Transform parent;
  public Vector3 position;
  public Vector3 forward = new(0f, 0f, 1f);
}

public class MonoBehaviour : Component { }
public class Collider : Component { }

public static class Time
{
  public static float time;
  public static float realtimeSinceStartup;
}

public struct Vector3 : IFormattable
{
  public float x, y, z;
  public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

  public static Vector3 down => new(0f, -1f, 0f);
  public float sqrMagnitude => x * x + y * y + z * z;
  public float magnitude => MathF.Sqrt(sqrMagnitude);
  public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : default;

  public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
  public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
  public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

  public override string ToString() => ToString("F2", CultureInfo.InvariantCulture);
  public string ToString(string format, IFormatProvider provider) =>
    $"({x.ToString(format, provider)}, {y.ToString(format, provider)}, {z.ToString(format, provider)})";
}

public struct Quaternion
{
  public static Quaternion identity => default;
}

public struct Color
{
  public float r, g, b, a;
  public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
}

public class Texture2D : Object
{
  private readonly int width;
  private readonly Color[] pixels;

  public Texture2D(int width, int height)
  {
    this.width = width;
    pixels = new Color[width * height];
  }

  /// <summary>
  /// Coordinates outside the texture throw or land in another row here; Unity's GetPixel clamps or
  /// repeats them by the wrap mode.
  /// </summary>
  public Color GetPixel(int x, int y) => pixels[y * width + x];
  public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
}

public static class Mathf
{
  public static float Abs(float f) => Math.Abs(f);
  public static float Max(float a, float b) => Math.Max(a, b);
  public static int Max(int a, int b) => Math.Max(a, b);
  public static float Min(float a, float b) => Math.Min(a, b);
  public static int Min(int a, int b) => Math.Min(a, b);
  public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
  public static float Clamp01(float v) => Clamp(v, 0f, 1f);
  public static int RoundToInt(float f) => (int)Math.Round(f);
  public static int CeilToInt(float f) => (int)Math.Ceiling(f);
  public static float Sqrt(float f) => MathF.Sqrt(f);
  public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
}
