/*
 * Tests LaunchApp and LaunchSceneInput. A single Fake acts as both the launch view and the
 * resources, so each test can count loads and restart marks and call the retry callback it was
 * given. One further test runs Program.Main end to end against the project's Assets folder, with
 * the real settings and hot patch files.
 */
using System;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

public class LaunchTests
{
    sealed class Fake : ILaunchView, ILaunchResources
    {
        /// <summary>
        /// Retry keeps the last callback passed to ShowError; OnLoad runs inside every LoadAsync,
        /// so a test can act in the middle of a load.
        /// </summary>
        public Action Retry, OnLoad = () => { };
        public int Loads, Marks;
        public bool Fail, Assembly;
        public bool IsAvailable => true;
        public void ResetProgress() { }
        public void ReportProgress(string stage, float progress) { }
        public void ShowError(string message, Action retry) => Retry = retry;
        public string GameSceneName => "Game";
        /// <summary>
        /// These tests load no AssetBundle, so the stub's LoadSceneAsync finds no bundle holding
        /// this path.
        /// </summary>
        public string LoadedScenePath => "Assets/Game.unity";
        public string LoadedVersion => "1";
        public bool HasLoadedAssembly => Assembly;
        public bool RequiresRestart => false;
        public void MarkEntryFailed() => Marks++;

        /// <summary>
        /// With no await, a throw still ends up in the returned UniTask instead of escaping the
        /// call.
        /// </summary>
        public async UniTask LoadAsync(Action<string, float> progress, CancellationToken cancellationToken)
        {
            Loads++;
            OnLoad();
            if (Fail) throw new IOException("offline");
        }
    }

    [Fact]
    public void StartComponentOpensTheGameScene()
    {
        // Four directories above the test output, so the project's own settings and
        // StreamingAssets are used.
        Application.dataPath = AppContext.BaseDirectory + "../../../../Assets";
        UnityEngine.Object.Destroy(AppSettings.Instance);
        // Main returns 0 only if the game scene ended up active.
        string output = Host.Capture(() => Assert.Equal(0, Program.Main()));
        // The launch scene must have been unloaded after the hand-off.
        Assert.False(SceneManager.GetSceneByName("Launch").IsValid());
        Assert.Contains("Game hot patch initialized", output);
        Assert.Contains("scene_input_ready source=launch scene=Game", output);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void FailuresOfferARetryThatLoadsAgain(bool hasAssembly)
    {
        Player.Play();
        // The test expects each failed or unopenable load to call MarkEntryFailed only when an
        // assembly was loaded.
        var fake = new Fake { Fail = true, Assembly = hasAssembly };
        var app = new LaunchApp(SceneManager.CreateScene("Launch"), fake, fake, CancellationToken.None);
        Host.Run(app.RunAsync());
        // The retry loads; no bundle holds the scene, so it can't open, and the next retry loads again.
        fake.Fail = false;
        // This load succeeds, but opening the scene fails, so a new retry is expected.
        fake.Retry();
        Assert.False(app.IsResourcesReady);
        fake.Retry();
        // One initial load plus two retries.
        Assert.Equal(3, fake.Loads);
        Assert.Equal(hasAssembly ? 3 : 0, fake.Marks);
    }

    [Fact]
    public void CancelledLaunchEndsQuietly()
    {
        Player.Play();
        var cancel = new CancellationTokenSource();
        // Cancels from inside the first load, before it returns.
        var fake = new Fake { Assembly = true, OnLoad = cancel.Cancel };
        var app = new LaunchApp(default, fake, fake, cancel.Token);
        // The callback throws, so the test fails if a cancelled launch reaches it.
        Host.Run(app.RunAsync(() => throw new InvalidOperationException("handed back")));
        Assert.Null(fake.Retry);
        Assert.Equal(0, fake.Marks);
        Assert.False(app.IsResourcesReady);
    }

    [Fact]
    public void UpdateFirstHandsBackBeforeTheSceneOpens()
    {
        Player.Play();
        var fake = new Fake();
        var app = new LaunchApp(SceneManager.CreateScene("Launch"), fake, fake, CancellationToken.None);
        // Opening the scene before resources are ready is expected to throw.
        Assert.Throws<InvalidOperationException>(() => app.OpenSceneAsync().GetAwaiter().GetResult());
        bool sceneOpen = true;
        // Records whether the Game scene exists at the moment of hand-back.
        Host.Run(app.RunAsync(() => sceneOpen = SceneManager.GetSceneByName("Game").IsValid()));
        Assert.False(sceneOpen || app.IsCompleted);
    }

    [Fact]
    public void InputMovesToOneEventSystemInItsOrderOfChoice()
    {
        Player.Play();
        // Launch was created first, so the stub makes it the active scene.
        Scene launch = SceneManager.CreateScene("Launch"), game = SceneManager.CreateScene("Game");
        EventSystem Create(Scene scene)
        {
            var system = new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            SceneManager.MoveGameObjectToScene(system, scene);
            return system.GetComponent<EventSystem>();
        }
        BaseInputModule Module(EventSystem system) => system.GetComponents<BaseInputModule>()[0];
        // One system per scene; the shared one lives in a scene of its own.
        EventSystem launchSystem = Create(launch), shared = Create(SceneManager.CreateScene("Shared")), gameSystem = Create(game);
        launchSystem.SetSelectedGameObject(new GameObject("Button"));
        EventSystem.current = shared;
        // The game scene's own system is preferred over EventSystem.current, and the launch system
        // and its module end up disabled.
        Assert.Same(gameSystem, LaunchSceneInput.Transfer(launch, game));
        Assert.False(launchSystem.enabled || Module(launchSystem).enabled);
        // A game system with no enabled module is passed over.
        Module(gameSystem).enabled = false;
        launchSystem.enabled = Module(launchSystem).enabled = true;
        EventSystem.current = shared;
        Assert.Same(shared, LaunchSceneInput.Transfer(launch, game));
        // Once destroyed, shared compares equal to null, which leaves the launch system as the
        // only candidate.
        UnityEngine.Object.Destroy(shared.gameObject);
        launchSystem.enabled = Module(launchSystem).enabled = true;
        Assert.Same(launchSystem, LaunchSceneInput.Transfer(launch, game));
        // The launch system was moved into the game scene, and its selection was cleared.
        Assert.True(launchSystem.gameObject.scene == game);
        Assert.Null(launchSystem.currentSelectedGameObject);
        UnityEngine.Object.Destroy(launchSystem.gameObject);
        // With no launch system left, Transfer is still expected to return a system in the game
        // scene.
        Assert.True(LaunchSceneInput.Transfer(launch, game).gameObject.scene == game);
    }
}
