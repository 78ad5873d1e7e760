/*
 * Drives the launch from a launch scene into a hot-patched game scene. RunAsync asks
 * ILaunchResources to load the patch and reports progress through ILaunchView. It then either
 * invokes the caller's callback or opens the game scene. OpenSceneAsync loads that scene
 * additively, activates it, hands input over with LaunchSceneInput.Transfer and unloads the launch
 * scene. IsRunning rejects overlapping calls, IsResourcesReady lets a later open skip loading, and
 * IsCompleted stops every further call. Failures other than cancellation clear readiness and show
 * a retry dialog that restarts at RunAsync.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using HotPatch;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

public interface ILoading
{
    void SetActive(bool active);
    void UpdateProgress(float progress);
}

public interface ILaunchResources
{
    string GameSceneName { get; }
    string LoadedScenePath { get; }
    string LoadedVersion { get; }
    bool HasLoadedAssembly { get; }
    bool RequiresRestart { get; }
    UniTask LoadAsync(Action<string, float> progress, CancellationToken cancellationToken);
    /// <summary>
    /// LaunchApp calls this only when HasLoadedAssembly is true at the time of a failure.
    /// </summary>
    void MarkEntryFailed();
}

public interface ILaunchView
{
    bool IsAvailable { get; }
    void ResetProgress();
    void ReportProgress(string stage, float progress);
    void ShowError(string message, Action retry);
}

public sealed class LaunchApp
{
    private readonly Scene launchScene;
    private readonly ILaunchView view;
    private readonly ILaunchResources resources;
    private readonly CancellationToken cancellationToken;

    public bool IsRunning { get; private set; }
    public bool IsResourcesReady { get; private set; }
    public bool IsCompleted { get; private set; }

    public LaunchApp(Scene launchScene, ILaunchView view, ILaunchResources resources, CancellationToken cancellationToken)
    {
        this.launchScene = launchScene;
        this.view = view ?? throw new ArgumentNullException(nameof(view));
        this.resources = resources ?? throw new ArgumentNullException(nameof(resources));
        this.cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Every entry point and every progress report checks this, so a cancelled token or an
    /// unavailable view quietly stops the flow without an error dialog.
    /// </summary>
    bool CanRun => !cancellationToken.IsCancellationRequested && view.IsAvailable;
    public async UniTask RunAsync(Action onUpdated = null)
    {
        // Returns without effect while a run or scene open is in progress, after the game scene
        // has opened, or once the flow can no longer run.
        if (IsRunning || IsCompleted || !CanRun) return;
        IsRunning = true;
        bool showRetryDialog = false;

        try
        {
            HotPatchLog.Info($"launch_start scene={resources.GameSceneName}");
            // Resources load at most once per success, so a later RunAsync only reports completion
            // or opens the scene; HandleFailure clears the flag so the next run loads again.
            if (!IsResourcesReady)
            {
                view.ResetProgress();
                Report("Checking version", 0.0f);
                await resources.LoadAsync(Report, cancellationToken);
                // Checked again after the await so that a cancellation the loader did not throw
                // still stops before resources are marked ready.
                cancellationToken.ThrowIfCancellationRequested();
                IsResourcesReady = true;
            }
            // With a callback the bar ends at 1.0 here; without one, OpenSceneAsync continues the
            // bar from 0.95.
            if (onUpdated != null) Report("Update complete", 1.0f);
        }
        catch (Exception exception)
        {
            showRetryDialog = HandleFailure(exception);
            // A cancellation leaves here with no dialog; the finally block still clears IsRunning.
            if (!showRetryDialog) return;
        }
        finally
        {
            IsRunning = false;
        }

        // The dialog opens only after IsRunning is cleared, because the retry re-enters RunAsync
        // and would otherwise be rejected by its guard.
        if (showRetryDialog)
        {
            ShowRetryDialog(() => RunAsync(onUpdated).Forget(Debug.LogException));
            return;
        }
        if (!CanRun) return;
        if (onUpdated != null) onUpdated.Invoke();
        else await OpenSceneAsync();
    }

    public async UniTask OpenSceneAsync()
    {
        if (IsRunning || IsCompleted || !CanRun) return;
        if (!IsResourcesReady) throw new InvalidOperationException("Resources are not ready. Wait for RunAsync to finish updating before opening the game scene.");
        IsRunning = true;
        bool showRetryDialog = false;
        Scene gameScene = default;

        try
        {
            string gameSceneName = resources.GameSceneName;
            // An already loaded game scene is treated as a failure, so it takes the logged retry
            // path instead of loading the scene additively a second time.
            if (SceneManager.GetSceneByName(gameSceneName).isLoaded)
                throw new InvalidOperationException($"{gameSceneName} is already open. Restart the app.");
            HotPatchLog.Info($"scene_load_start scene={gameSceneName} version={resources.LoadedVersion}");
            Report("Loading resources", 0.95f);

            string gameScenePath = resources.LoadedScenePath;
            AsyncOperation load = SceneManager.LoadSceneAsync(gameScenePath, LoadSceneMode.Additive);
            if (load == null) throw new InvalidOperationException($"Unable to open game scene: {gameSceneName}");
            // Load progress 0..1 maps to 0.95..0.99, for example 0.5 gives 0.95 + 0.04 × 0.5 =
            // 0.97. The await is not cancellable, so the load always finishes and cancellation is
            // checked right after.
            await load.ToUniTask(Progress.Create<float>(value => Report("Loading resources", 0.95f + 0.04f * value)),
                PlayerLoopTiming.Update, CancellationToken.None);
            // Looked up by path because the scene was loaded by the path from resources, not by
            // its name.
            gameScene = SceneManager.GetSceneByPath(gameScenePath);
            cancellationToken.ThrowIfCancellationRequested();
            if (!gameScene.isLoaded || !SceneManager.SetActiveScene(gameScene))
                throw new InvalidOperationException($"Failed to activate game scene: {gameSceneName}");
            HotPatchLog.Info($"scene_load_complete scene={gameSceneName} version={resources.LoadedVersion}");
            Report("Loading resources", 1.0f);
            await UniTask.Yield();
            cancellationToken.ThrowIfCancellationRequested();

            // Input moves before the launch scene unloads, so an event system chosen from the
            // launch scene can still be moved into the game scene.
            LaunchSceneInput.Transfer(launchScene, gameScene);
            await SceneManager.UnloadSceneAsync(launchScene);
            IsCompleted = true;
        }
        catch (Exception exception)
        {
            showRetryDialog = HandleFailure(exception);
            // A partly opened game scene is unloaded, so a retry does not hit the already-open
            // check.
            if (gameScene.IsValid() && gameScene.isLoaded)
                await SceneManager.UnloadSceneAsync(gameScene);
        }
        finally
        {
            IsRunning = false;
        }
        // The retry restarts at RunAsync because HandleFailure cleared IsResourcesReady, so
        // resources load again before the scene is reopened.
        if (showRetryDialog) ShowRetryDialog(() => RunAsync().Forget(Debug.LogException));
    }

    /// <summary>
    /// Returns whether to offer a retry: false for cancellation, otherwise true. Readiness is
    /// cleared first in every case, and a loaded hot patch assembly is marked as a failed entry
    /// before the exception is logged.
    /// </summary>
    bool HandleFailure(Exception exception)
    {
        IsResourcesReady = false;
        HotPatchLog.Warning($"launch_failed type={exception.GetType().Name} message={exception.Message}");
        if (cancellationToken.IsCancellationRequested || exception is OperationCanceledException) return false;
        if (resources.HasLoadedAssembly) resources.MarkEntryFailed();
        Debug.LogException(exception);
        return true;
    }

    void ShowRetryDialog(Action retry)
    {
        // Checked here and again when the user confirms, since the dialog can outlive the view or
        // the token.
        if (!CanRun) return;
        HotPatchLog.Info($"retry_dialog_open requiresRestart={resources.RequiresRestart}");
        view.ShowError(NativeDialog.NetworkErrorMessage, () =>
        {
            if (!CanRun) return;
            HotPatchLog.Info("retry_dialog_confirmed");
            retry();
        });
    }

    void Report(string stage, float progress)
    {
        if (CanRun) view.ReportProgress(stage, progress);
    }
}

/// <summary>
/// Uses Unity's single active EventSystem as its router.
/// Prefers a game scene input component; clears stale selection from the launch scene.
/// </summary>
public static class LaunchSceneInput
{
    /// <summary>
    /// Picks one router in this order: a usable system in the game scene, then the current system
    /// if it is outside the launch scene, then a usable one in the launch scene, and finally a new
    /// EventSystem with a StandaloneInputModule created in the game scene. Throws unless both
    /// scenes are distinct and loaded.
    /// </summary>
    public static EventSystem Transfer(Scene launchScene, Scene gameScene)
    {
        if (!launchScene.IsValid() || !launchScene.isLoaded || !gameScene.IsValid() || !gameScene.isLoaded || launchScene == gameScene)
            throw new ArgumentException("Input transfer requires two different loaded scenes.");

        var gameSystems = SystemsIn(gameScene);
        var launchSystems = SystemsIn(launchScene);
        var selected = gameSystems.FirstOrDefault(IsUsable);
        string source = "game";

        if (selected == null && IsUsable(EventSystem.current) &&
            EventSystem.current.gameObject.scene != launchScene)
        {
            selected = EventSystem.current;
            source = "shared";
        }
        if (selected == null)
        {
            selected = launchSystems.FirstOrDefault(IsUsable);
            source = "launch";
        }
        if (selected == null)
        {
            selected = new GameObject("EventSystem", typeof(EventSystem),
                typeof(StandaloneInputModule)).GetComponent<EventSystem>();
            SceneManager.MoveGameObjectToScene(selected.gameObject, gameScene);
            source = "created";
        }
        else if (selected.gameObject.scene == launchScene)
        {
            // MoveGameObjectToScene accepts only root objects, so the system is detached first
            // while keeping its world transform.
            selected.transform.SetParent(null, true);
            SceneManager.MoveGameObjectToScene(selected.gameObject, gameScene);
        }

        // Ensure exactly one router: disable launch's and any other game-scene candidates.
        foreach (var system in launchSystems.Concat(gameSystems).Where(system => system != selected))
        {
            foreach (var module in system.GetComponents<BaseInputModule>()) module.enabled = false;
            system.enabled = false;
        }

        EventSystem.current = selected;
        // Selections that point into the launch scene would be left dangling once it unloads, so
        // they are cleared.
        if (selected.currentSelectedGameObject != null && selected.currentSelectedGameObject.scene == launchScene)
            selected.SetSelectedGameObject(null);
        if (selected.firstSelectedGameObject != null && selected.firstSelectedGameObject.scene == launchScene)
            selected.firstSelectedGameObject = null;

        HotPatchLog.Info($"scene_input_ready source={source} scene={selected.gameObject.scene.name} modules={string.Join(",", selected.GetComponents<BaseInputModule>().Where(module => module.enabled).Select(module => module.GetType().Name))}");
        return selected;
    }

    /// <summary>
    /// Includes inactive objects, so disabled systems are still counted and disabled; IsUsable
    /// filters them out of the choice.
    /// </summary>
    static EventSystem[] SystemsIn(Scene scene) =>
        scene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<EventSystem>(true)).ToArray();

    /// <summary>
    /// A system counts as usable only when it is active and enabled and has at least one active and
    /// enabled input module.
    /// </summary>
    static bool IsUsable(EventSystem system) => system != null && system.isActiveAndEnabled &&
        system.GetComponents<BaseInputModule>().Any(module => module.isActiveAndEnabled);
}
