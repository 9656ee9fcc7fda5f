// Stand-in for the Unity engine: only the members that Makomo Desktop calls, and a player that
// opens its window, runs the AfterSceneLoad start, then frames fed by the window's input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace UnityEngine;

public enum RuntimeInitializeLoadType { AfterSceneLoad }
public enum CameraClearFlags { SolidColor }
public enum KeyCode { Escape = Keys.Escape, F1 = Keys.F1 }

public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
{
    /// <summary>
    /// The load type is ignored here. Player.Start calls every marked method once, right after the
    /// window is shown, whereas Unity picks the timing from the load type.
    /// </summary>
    public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
}

public class UnityException : Exception { }

public static class Player
{
    private const BindingFlags Methods = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    private static bool _inFrame;

    public static Form Window;

    [STAThread]
    public static void Main()
    {
        Start();
        // Frames are paced only by a Forms timer; vSyncCount and runInBackground have no effect in
        // this stub.
        var timer = new Timer { Interval = 1000 / Application.targetFrameRate };
        timer.Tick += (sender, e) => Frame();
        timer.Start();
        System.Windows.Forms.Application.Run(Window);
    }

    public static void Start()
    {
        Object.Live.Clear();
        Application.quitting = false;
        PlayerPrefs.Load();
        Window = new Form { Text = "Makomo Desktop" };
        Input.Attach(Window);
        Window.Show();
        foreach (var method in typeof(Player).Assembly.GetTypes().SelectMany(t => t.GetMethods(Methods)).Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))))
        {
            method.Invoke(null, null);
        }
    }

    // No frame starts while another runs, as while a menu is open inside one.
    public static void Frame()
    {
        if (_inFrame || Window.IsDisposed)
        {
            return;
        }

        _inFrame = true;
        Time.unscaledDeltaTime = (float)_clock.Elapsed.TotalSeconds - Time.unscaledTime;
        Time.unscaledTime += Time.unscaledDeltaTime;
        // Only Update is sent. Unlike Unity, Start and LateUpdate are never called.
        Send(Object.Live.OfType<MonoBehaviour>().Where(b => b.enabled), "Update");
        Input.EndFrame();
        if (Application.quitting)
        {
            Send(Object.Live.OfType<MonoBehaviour>(), "OnApplicationQuit");
            Object.Live.ToList().ForEach(Object.Destroy);
            Window.Close();
        }
        _inFrame = false;
    }

    internal static void Send(IEnumerable<Component> targets, string message)
    {
        foreach (var target in targets.ToList())
        {
            target.GetType().GetMethod(message, Methods)?.Invoke(target, null);
        }
    }
}

public static class Application
{
    internal static bool quitting;
    public static bool runInBackground;
    public static int targetFrameRate = 60;

    public static void Quit() => quitting = true;
}

public static class QualitySettings
{
    public static int vSyncCount;
}

public static class Time
{
    public static float unscaledTime, unscaledDeltaTime;
}

public static class Debug
{
    public static void LogError(object message) => Console.Error.WriteLine(message);
    public static void LogWarning(object message) => Console.Error.WriteLine(message);
}

public static class Input
{
    private static readonly bool[] _held = new bool[3], _down = new bool[3], _up = new bool[3];
    private static readonly HashSet<KeyCode> _keys = new();
    private static float _wheel;

    public static Vector3 mousePosition;
    public static Vector2 mouseScrollDelta => new(0f, _wheel);

    public static bool GetMouseButtonDown(int button) => _down[button];
    public static bool GetMouseButton(int button) => _held[button];
    public static bool GetMouseButtonUp(int button) => _up[button];
    public static bool GetKeyDown(KeyCode key) => _keys.Contains(key);

    internal static void Attach(Form window)
    {
        window.MouseMove += (sender, e) => Move(e);
        window.MouseDown += (sender, e) => Press(e, true);
        window.MouseUp += (sender, e) => Press(e, false);
        window.MouseWheel += (sender, e) => _wheel += e.Delta / 120f;
        window.KeyDown += (sender, e) => _keys.Add((KeyCode)e.KeyCode);
    }

    private static void Move(MouseEventArgs e) => mousePosition = new(e.X, Player.Window.ClientSize.Height - e.Y, 0f);

    private static void Press(MouseEventArgs e, bool down)
    {
        Move(e);
        var button = e.Button == MouseButtons.Left ? 0 : e.Button == MouseButtons.Right ? 1 : 2;
        _held[button] = down;
        (down ? _down : _up)[button] = true;
    }

    internal static void EndFrame()
    {
        Array.Clear(_down, 0, 3);
        Array.Clear(_up, 0, 3);
        _keys.Clear();
        _wheel = 0f;
    }
}

public static class PlayerPrefs
{
    private static readonly string _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prefs.txt");
    private static Dictionary<string, string> _values;

    internal static void Load()
    {
        _values = File.Exists(_path) ? File.ReadAllLines(_path).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]) : new();
    }

    private static T Get<T>(string key, T fallback) => _values.TryGetValue(key, out var v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : fallback;
    private static void Set(string key, IConvertible value) => _values[key] = value.ToString(CultureInfo.InvariantCulture);

    public static float GetFloat(string key, float fallback) => Get(key, fallback);
    public static int GetInt(string key, int fallback) => Get(key, fallback);
    public static string GetString(string key, string fallback) => Get(key, fallback);
    public static void SetFloat(string key, float value) => Set(key, value);
    public static void SetInt(string key, int value) => Set(key, value);
    public static void SetString(string key, string value) => Set(key, value);
    /// <summary>
    /// Prefs reach disk only through Save; Unity also writes them on quit.
    /// </summary>
    public static void Save() => File.WriteAllLines(_path, _values.Select(p => p.Key + "=" + p.Value));
}

public static class Resources
{
    public static T Load<T>(string path) where T : Object
    {
        // Only PNG files are read, from a Resources folder beside the executable, and any T other
        // than Texture2D gives null. Unity loads from built assets instead.
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", path + ".png");
        var texture = new Texture2D(2, 2);
        return File.Exists(file) && texture.LoadImage(File.ReadAllBytes(file)) ? texture as T : null;
    }
}

public class Object
{
    internal static readonly List<Component> Live = new();

    public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Removal and OnDestroy happen at once rather than at the end of the frame as in Unity.
    /// Passing a GameObject does nothing here.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (target is Component component && Live.Remove(component))
        {
            Player.Send(new[] { component }, "OnDestroy");
        }
    }
}

public sealed class GameObject : Object
{
    public readonly Transform transform = new();
    public string tag;

    public GameObject(string name) { }

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        Live.Add(component);
        Player.Send(new[] { component }, "Awake");
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject;
    public Transform transform => gameObject.transform;
}

public class Behaviour : Component
{
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour { }

public sealed class SpriteRenderer : Behaviour
{
    public Sprite sprite;
}

public sealed class Camera : Behaviour
{
    public bool orthographic;
    public float orthographicSize = 5f;
    public CameraClearFlags clearFlags;
    public Color backgroundColor;

    public static Camera main => Live.OfType<Camera>().FirstOrDefault(c => c.gameObject.tag == "MainCamera");

    public Vector3 ScreenToWorldPoint(Vector3 p)
    {
        var size = Player.Window.ClientSize;
        var unit = 2f * orthographicSize / size.Height;
        var at = transform.position;
        // The orthographic flag is ignored: the window height always spans 2 × orthographicSize
        // units around the camera's position.
        return new Vector3(at.x + (p.x - size.Width / 2f) * unit, at.y + (p.y - size.Height / 2f) * unit, at.z + p.z);
    }
}

public sealed class Transform
{
    public Vector3 localPosition;
    public Quaternion localRotation;
    public Vector3 localScale = Vector3.one;

    /// <summary>
    /// There is no parent hierarchy here, so the world position is the local position.
    /// </summary>
    public Vector3 position { get => localPosition; set => localPosition = value; }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var d = p - localPosition;
        var cos = (float)Math.Cos(localRotation.z * Mathf.PI / 180f);
        var sin = Mathf.Sin(localRotation.z * Mathf.PI / 180f);
        return new Vector3((d.x * cos + d.y * sin) / localScale.x, (d.y * cos - d.x * sin) / localScale.y, d.z / localScale.z);
    }
}

public struct Quaternion
{
    internal float z;

    /// <summary>
    /// Only the z angle in degrees is kept, unlike Unity's full rotation; InverseTransformPoint
    /// reads it as a 2D turn.
    /// </summary>
    public static Quaternion Euler(float x, float y, float z) => new Quaternion { z = z };
}

public sealed class Sprite : Object
{
    public Texture2D texture;
    public Rect rect;
    public Bounds bounds;

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
    {
        var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
        var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
        return new Sprite { texture = texture, rect = rect, bounds = new Bounds { center = center, size = size } };
    }
}

public sealed class Texture2D : Object
{
    private Bitmap _image;

    public Texture2D(int width, int height) => _image = new Bitmap(width, height);

    public int width => _image.Width;
    public int height => _image.Height;

    public Color GetPixel(int x, int y)
    {
        var c = _image.GetPixel(x, height - 1 - y);
        return new Color(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f);
    }

    public bool LoadImage(byte[] data)
    {
        try
        {
            _image = new Bitmap(new MemoryStream(data));
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
}

public struct Bounds
{
    public Vector3 center, size;

    public Vector3 min => center - size * 0.5f;
    public Vector3 max => center + size * 0.5f;

    public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
}

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y) => (this.x, this.y) = (x, y);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
}

public struct Vector3
{
    public static readonly Vector3 one = new(1f, 1f, 1f), up = new(0f, 1f, 0f);
    public float x, y, z;

    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1f;
    public static Vector3 operator *(Vector3 a, float k) => new(a.x * k, a.y * k, a.z * k);
}

public static class Mathf
{
    public const float PI = (float)Math.PI;

    public static float Abs(float v) => Math.Abs(v);
    public static float Sin(float v) => (float)Math.Sin(v);
    public static float Clamp(float v, float min, float max) => Math.Max(min, Math.Min(max, v));
    public static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));
    public static int RoundToInt(float v) => (int)Math.Round(v);
    public static int FloorToInt(float v) => (int)Math.Floor(v);
    public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp((v - a) / (b - a), 0f, 1f);
    public static float MoveTowards(float current, float target, float maxDelta) => current + Clamp(target - current, -maxDelta, maxDelta);
}
