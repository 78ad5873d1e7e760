/*
 * Tests HotPatchResources against a loopback HTTP server and StreamingAssets that serve the same
 * temp directory. The test assembly itself stands as the hot patch assembly (HotPatchAssemblyName
 * "Tests"). It is already loaded, so LoadAsync never fetches a DLL, and the captured output of its
 * two initializers shows their order and that they run once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using HotPatch;
using UnityEngine;
using Xunit;

// This assembly is already loaded, as a hot patch is in the editor.
public static class Initializers
{
    /// <summary>
    /// Declared before First, so the output order the test checks comes from Order and not from
    /// declaration order.
    /// </summary>
    [HotPatchInitializer(2)]
    public static void Second() => Debug.Log("initializer order=2");

    [HotPatchInitializer(1)]
    public static void First() => Debug.Log("initializer order=1");
}

public class HotPatchResourcesTests
{
    /// <summary>Serves dataPath/StreamingAssets on a free loopback port.</summary>
    sealed class FileServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public FileServer(string dataPath)
        {
            // Port 0 lets the OS pick a free port. The probe releases it before HttpListener binds
            // the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    // The URL path maps under StreamingAssets: "/HotPatch/manifest.json" becomes
                    // dataPath/StreamingAssets/HotPatch/manifest.json. A missing file answers 404,
                    // which makes EnsureSuccessStatusCode throw.
                    string file = dataPath + "/StreamingAssets" + context.Request.Url.AbsolutePath;
                    if (File.Exists(file)) await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(file));
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// Writes settings naming scene "Game" and assembly "Tests" plus the given source field, runs
    /// LoadAsync to the end and returns the console output. Exceptions pass through Host.Run.
    /// </summary>
    static string Load(HotPatchResources resources, string dataPath, string source, Action<string, float> progress = null)
    {
        Host.UseSettings(dataPath, "\"GameSceneName\":\"Game\",\"HotPatchAssemblyName\":\"Tests\"," + source);
        return Host.Capture(() => Host.Run(resources.LoadAsync(progress, CancellationToken.None)));
    }

    [Fact]
    public void LoadsFromEachSourceAndInitializesOnceInOrder()
    {
        // Resets the stub player, including its list of loaded bundles.
        Player.Play();
        string dataPath = Directory.CreateTempSubdirectory().FullName, patch = dataPath + "/StreamingAssets/HotPatch/";
        Directory.CreateDirectory(patch);
        File.WriteAllText(patch + "manifest.json", "{\"version\":\"2.1\",\"sceneBundle\":\"patch.bundle\"}");
        // Only the second path has the file name "Game", so the scene search must skip the first.
        File.WriteAllText(patch + "patch.bundle", "Assets/Other.unity\nAssets/Scenes/Game.unity\n");
        using var server = new FileServer(dataPath);
        var resources = new HotPatchResources();
        float progress = -1;
        // A directory URL without a trailing slash checks that LoadAsync adds one.
        string output = Load(resources, dataPath, $"\"DownloadUrl\":\"{server.Url}HotPatch\"", (stage, value) => progress = value);
        Assert.Contains("order=1", output);
        Assert.True(output.IndexOf("order=1") < output.IndexOf("order=2"));
        // The last progress value is 0.9, set at the end of LoadAsync.
        Assert.Equal(("Assets/Scenes/Game.unity", "2.1", 0.9f), (resources.LoadedScenePath, resources.LoadedVersion, progress));
        // The manifest.json URL and StreamingAssets reach the same files; the initializers don't run again.
        foreach (string source in new[] { $"\"DownloadUrl\":\"{server.Url}HotPatch/manifest.json\"", "\"UseLocalHotPatchResources\":true" })
        {
            output = Load(resources, dataPath, source);
            // Fetch's log line names the bundle path, which shows the same file was reached.
            Assert.Contains("HotPatch/patch.bundle", output);
            // No initializer output, because the assembly is already in the static Initialized
            // set.
            Assert.DoesNotContain("order=", output);
        }
        // The missing directory makes the server answer 404 for the manifest.
        Assert.Throws<HttpRequestException>(() => Load(resources, dataPath, $"\"DownloadUrl\":\"{server.Url}missing/manifest.json\""));
        File.WriteAllText(patch + "patch.bundle", "Assets/Scenes/Other.unity");
        // The rewritten bundle lacks a scene named Game, so the scene search throws.
        Assert.Throws<InvalidOperationException>(() => Load(resources, dataPath, "\"UseLocalHotPatchResources\":true"));
    }
}
