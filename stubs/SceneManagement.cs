// Stand-in for Unity's scene management: only the members that this project calls. A loaded
// scene is empty: scene files are not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement;

/// <summary>
/// Unity also has Single, which closes the other scenes; this stub has only Additive, and
/// LoadSceneAsync never reads its mode.
/// </summary>
public enum LoadSceneMode { Additive }

internal sealed class SceneData
{
    public string name, path;
    public bool loaded;
}

public struct Scene
{
    internal readonly SceneData data;
    internal Scene(SceneData data) => this.data = data;

    public string name => data?.name;
    public bool isLoaded => data?.loaded == true;
    public bool IsValid() => data != null && SceneManager.scenes.Contains(data);
    public GameObject[] GetRootGameObjects()
    {
        SceneData scene = data;
        return GameObject.all.Where(root => root.root == scene && root.transform.parent is null).ToArray();
    }
    public static bool operator ==(Scene a, Scene b) => a.data == b.data;
    public static bool operator !=(Scene a, Scene b) => a.data != b.data;
}

public static class SceneManager
{
    internal static readonly List<SceneData> scenes = new();
    internal static SceneData active;

    /// <summary>The first scene becomes the active one.</summary>
    public static Scene CreateScene(string sceneName)
    {
        var scene = new SceneData { name = sceneName, path = "", loaded = true };
        scenes.Add(scene);
        active ??= scene;
        return new Scene(scene);
    }

    public static Scene GetActiveScene() => new(active);
    public static Scene GetSceneByName(string name) => new(scenes.FirstOrDefault(scene => scene.name == name));
    public static Scene GetSceneByPath(string scenePath) => new(scenes.FirstOrDefault(scene => scene.path == scenePath));

    /// <summary>Null when no loaded AssetBundle holds the path.</summary>
    public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
    {
        if (!AssetBundle.loaded.Any(bundle => bundle.scenePaths.Contains(sceneName))) return null;
        var scene = new SceneData { name = Path.GetFileNameWithoutExtension(sceneName), path = sceneName };
        scenes.Add(scene);
        return new AsyncOperation(() => scene.loaded = true);
    }

    public static bool SetActiveScene(Scene scene)
    {
        if (!scene.isLoaded) return false;
        active = scene.data;
        return true;
    }

    /// <summary>
    /// This stub unloads even the last loaded scene, leaving none active; Unity refuses to unload
    /// the last loaded scene.
    /// </summary>
    public static AsyncOperation UnloadSceneAsync(Scene scene) => new(() =>
    {
        foreach (GameObject root in scene.GetRootGameObjects()) Object.Destroy(root);
        scene.data.loaded = false;
        scenes.Remove(scene.data);
        if (active == scene.data) active = scenes.FirstOrDefault(other => other.loaded);
    });

    public static void MoveGameObjectToScene(GameObject go, Scene scene)
    {
        if (go.transform.parent is not null) throw new ArgumentException("Only root GameObjects can be moved to another scene.");
        go.root = scene.data;
    }
}
