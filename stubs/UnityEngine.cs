// Stand-in for the Unity engine: only the members that this project calls. A host (example/,
// the tests) drives the main-thread player loop through Player.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine;

/// <summary>The host's side: Play sessions, and frames on the thread that starts them.</summary>
public static class Player
{
    static readonly List<(SendOrPostCallback callback, object state)> posted = new();
    static readonly MainThreadContext context = new();
    static readonly Stopwatch clock = new();
    internal static readonly List<AsyncOperation> operations = new();

    sealed class MainThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object state)
        {
            lock (posted) posted.Add((callback, state));
        }
    }

    internal static void Post(Action action) => context.Post(_ => action(), null);

    /// <summary>A fresh player, then the loaded assemblies' [RuntimeInitializeOnLoadMethod] methods.</summary>
    public static void Play()
    {
        SynchronizationContext.SetSynchronizationContext(context);
        lock (posted) posted.Clear();
        operations.Clear();
        SceneManager.scenes.Clear();
        SceneManager.active = null;
        GameObject.all.Clear();
        AssetBundle.loaded.Clear();
        EventSystem.current = null;
        Time.deltaTime = 0;
        clock.Restart();
        string engine = typeof(Player).Assembly.GetName().Name;
        var methods = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => assembly.GetReferencedAssemblies().Any(name => name.Name == engine))
            .SelectMany(assembly => assembly.GetTypes())
            .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(method => method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)));
        foreach (MethodInfo method in methods) method.Invoke(null, null);
    }

    /// <summary>What was posted before it began, Awake and Start once, Update, LateUpdate, due operations.</summary>
    public static void Frame()
    {
        Time.deltaTime = (float)clock.Elapsed.TotalSeconds;
        clock.Restart();
        (SendOrPostCallback callback, object state)[] due;
        lock (posted)
        {
            due = posted.ToArray();
            posted.Clear();
        }
        foreach (var (callback, state) in due)
        {
            try { callback(state); }
            catch (Exception exception) { Debug.LogException(exception); }
        }
        var behaviours = GameObject.all.Where(gameObject => gameObject.scene.isLoaded)
            .SelectMany(gameObject => gameObject.components.OfType<MonoBehaviour>()).ToArray();
        foreach (MonoBehaviour behaviour in behaviours)
        {
            if (!behaviour.started && behaviour.isActiveAndEnabled)
            {
                behaviour.started = true;
                // Awake is delayed to the behaviour's first frame and runs just before Start;
                // Unity calls Awake as soon as an active object is created.
                Send(behaviour, "Awake");
                Send(behaviour, "Start");
            }
            Send(behaviour, "Update");
        }
        foreach (MonoBehaviour behaviour in behaviours) Send(behaviour, "LateUpdate");
        foreach (AsyncOperation operation in operations.ToArray()) operation.Tick();
    }

    static void Send(MonoBehaviour behaviour, string message)
    {
        if (!behaviour.isActiveAndEnabled) return;
        try { behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null); }
        catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException); }
    }
}

public class Object
{
    internal bool destroyed;
    public string name { get; set; }

    static bool Dead(Object value) => value is null || value.destroyed;
    public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object value) => !Dead(value);

    public static void Destroy(Object value)
    {
        if (Dead(value)) return;
        // This stub destroys the object and its children at once; Unity delays actual destruction
        // until after the current Update loop.
        value.destroyed = true;
        if (value is GameObject gameObject)
        {
            foreach (GameObject child in gameObject.children.ToArray()) Destroy(child);
            GameObject.all.Remove(gameObject);
            foreach (Component component in gameObject.components.ToArray()) Destroy(component);
        }
        else if (value is Component component)
        {
            component.gameObject.components.Remove(component);
            (component as MonoBehaviour)?.destroyedSource.Cancel();
        }
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    /// <summary>The scene of a root object.</summary>
    internal SceneData root = SceneManager.active;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = (Transform)Add(typeof(Transform));
        all.Add(this);
        foreach (Type type in components) Add(type);
    }

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    internal bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    public Scene scene => transform.parent is null ? new Scene(root) : transform.parent.gameObject.scene;
    internal IEnumerable<GameObject> children => all.Where(child => ReferenceEquals(child.transform.parent, transform));

    Component Add(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        return component;
    }

    /// <summary>
    /// Only the flag changes: no OnEnable or OnDisable message is sent, unlike Unity.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;
    public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();

    public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();

    IEnumerable<GameObject> Tree(bool includeInactive) => includeInactive || activeInHierarchy
        ? children.SelectMany(child => child.Tree(includeInactive)).Prepend(this)
        : Enumerable.Empty<GameObject>();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
}

public sealed class Transform : Component
{
    public Transform parent { get; private set; }
    public Vector3 localEulerAngles { get; set; }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        // worldPositionStays is ignored and Transform has no position, whereas Unity keeps the
        // world position when it is true.
        gameObject.root = gameObject.scene.data;
        this.parent = parent;
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => !destroyed && enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal readonly CancellationTokenSource destroyedSource = new();
    internal bool started;
    public CancellationToken destroyCancellationToken => destroyedSource.Token;
}

public class ScriptableObject : Object { }

public struct Vector3
{
    public float x, y, z;
}

public static class Time
{
    public static float deltaTime { get; internal set; }
}

public static class Application
{
    /// <summary>Assets under the working directory, as in the editor; settable by a host.</summary>
    public static string dataPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "Assets");
    public static string streamingAssetsPath => dataPath + "/StreamingAssets";
}

public static class Resources
{
    /// <summary>dataPath/Resources/path.json, or null.</summary>
    public static T Load<T>(string path) where T : Object
    {
        string file = Path.Combine(Application.dataPath, "Resources", path + ".json");
        return File.Exists(file) ? JsonUtility.FromJson<T>(File.ReadAllText(file)) : null;
    }
}

public static class JsonUtility
{
    static readonly JsonSerializerOptions Fields = new() { IncludeFields = true };

    public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Fields);
}

/// <summary>A bundle is a UTF-8 text listing the scene paths it holds, one a line.</summary>
public sealed class AssetBundle : Object
{
    internal static readonly List<AssetBundle> loaded = new();
    internal string[] scenePaths;

    public static AssetBundle LoadFromMemory(byte[] binary)
    {
        var bundle = new AssetBundle { scenePaths = Encoding.UTF8.GetString(binary).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) };
        loaded.Add(bundle);
        return bundle;
    }

    public string[] GetAllScenePaths() => scenePaths;
    /// <summary>
    /// The argument is ignored and only the bundle is dropped; in Unity, true also destroys the
    /// objects loaded from the bundle.
    /// </summary>
    public void Unload(bool unloadAllLoadedObjects) => loaded.Remove(this);
}

/// <summary>Finishes at the end of the frame in which it was started.</summary>
public class AsyncOperation
{
    readonly Action complete;

    internal AsyncOperation(Action complete)
    {
        this.complete = complete;
        Player.operations.Add(this);
    }

    public bool isDone => progress == 1;
    public float progress { get; private set; }

    internal void Tick()
    {
        Player.operations.Remove(this);
        complete();
        progress = 1;
    }
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
}

public enum RuntimeInitializeLoadType { SubsystemRegistration }

public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
{
    public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
}

public sealed class TooltipAttribute : Attribute
{
    public TooltipAttribute(string tooltip) { }
}
