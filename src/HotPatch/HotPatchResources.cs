/*
 * Fetches the manifest first, because it names the scene bundle, then fetches the bundle, then the
 * assembly, and runs the assembly's initializer methods. A local Fetch function reads each file
 * either from StreamingAssets/HotPatch or relative to a base URI built from DownloadUrl, and
 * counts files to report progress. The bundle and assembly fields live across calls. A repeated
 * LoadAsync therefore replaces the bundle and reuses an assembly that is already loaded, while the
 * static Initialized set, shared by every instance, stops initializers from running twice.
 * MarkEntryFailed only raises RequiresRestart and logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace HotPatch
{
    /// <summary>
    /// Loads manifest.json, the scene bundle and the hot patch assembly from StreamingAssets/HotPatch
    /// or from AppSettings.DownloadUrl, then calls the assembly's [HotPatchInitializer] methods.
    /// </summary>
    public sealed class HotPatchResources : ILaunchResources
    {
        /// <summary>
        /// Shared by every instance and call, so repeated loads reuse one client rather than
        /// opening a new one each time.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();
        /// <summary>A loaded assembly can't be unloaded, so its initializers run once in the process.</summary>
        static readonly HashSet<Assembly> Initialized = new HashSet<Assembly>();

        /// <summary>
        /// JsonUtility fills these fields by name; a field absent from the JSON keeps its
        /// empty-string default rather than becoming null.
        /// </summary>
        [Serializable]
        sealed class Manifest
        {
            public string version = string.Empty;
            public string sceneBundle = string.Empty;
        }

        /// <summary>
        /// Kept so that the next LoadAsync can unload this bundle before loading its replacement.
        /// </summary>
        AssetBundle bundle;
        /// <summary>
        /// Assigned only at the assembly step. It stays null until a load gets that far, and a
        /// later load that fails earlier keeps the previous assembly.
        /// </summary>
        Assembly assembly;

        /// <summary>
        /// Read from AppSettings on every access, so a settings change between loads is seen.
        /// </summary>
        public string GameSceneName => AppSettings.RequireGameSceneName();
        public string LoadedScenePath { get; private set; }
        public string LoadedVersion { get; private set; }
        public bool HasLoadedAssembly => assembly != null;
        /// <summary>
        /// Set only by MarkEntryFailed and never cleared in this class.
        /// </summary>
        public bool RequiresRestart { get; private set; }

        public async UniTask LoadAsync(Action<string, float> progress, CancellationToken cancellationToken)
        {
            // Read once, so the bundle's scene search below compares against a single value.
            string sceneName = GameSceneName;
            Uri source = null;
            if (!AppSettings.Instance.UseLocalHotPatchResources)
            {
                // With UseLocalHotPatchResources set, source stays null and every Fetch reads from
                // StreamingAssets; otherwise a relative or unparsable DownloadUrl throws before
                // any file is read.
                if (!Uri.TryCreate(AppSettings.Instance.DownloadUrl, UriKind.Absolute, out source))
                    throw new InvalidOperationException("Enter an absolute HTTP(S) DownloadUrl in AppSettings and click Save.");
                // A directory URL gets a trailing slash, so that the files resolve inside it.
                if (!source.AbsolutePath.EndsWith("/manifest.json", StringComparison.Ordinal))
                    source = new Uri(source.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
            }
            // Captured by Fetch, which adds 0.3 per file: 0.3 after the manifest, 0.6 after the
            // bundle and 0.9 if the assembly is also fetched.
            int fetched = 0;
            progress?.Invoke("Downloading resources", 0f);

            // Files beside manifest.json.
            async Task<byte[]> Fetch(string file)
            {
                byte[] bytes;
                if (source == null)
                {
                    string path = AppRuntimesStreamingAssets.GetPath("HotPatch/" + file);
                    HotPatchLog.Info($"fetch file={path}");
                    // The local read honours the cancellation token.
                    bytes = await File.ReadAllBytesAsync(path, cancellationToken);
                }
                else
                {
                    var uri = new Uri(source, file);
                    HotPatchLog.Info($"fetch url={HotPatchLog.SafeUrl(uri)}");
                    using HttpResponseMessage response = await Http.GetAsync(uri, cancellationToken);
                    // A 404 or any other non-success status throws HttpRequestException here,
                    // before the body is read.
                    bytes = await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
                }
                progress?.Invoke("Downloading resources", 0.3f * ++fetched);
                return bytes;
            }

            Manifest manifest = JsonUtility.FromJson<Manifest>(Encoding.UTF8.GetString(await Fetch("manifest.json")));
            // Set before the bundle and assembly steps, so if they fail, MarkEntryFailed logs the
            // new version.
            LoadedVersion = manifest.version;
            byte[] bundleBytes = await Fetch(manifest.sceneBundle);
            // Unity refuses to load a second bundle with the same content while the first is still
            // loaded, so the old one goes first, together with its objects.
            if (bundle != null) bundle.Unload(true);
            bundle = AssetBundle.LoadFromMemory(bundleBytes);
            // The first path whose file name without extension equals the scene name wins. For
            // "Game", "Assets/Scenes/Game.unity" matches and "Assets/Other.unity" does not. If
            // nothing matches, the call throws, but the new bundle stays loaded in the field.
            LoadedScenePath = bundle.GetAllScenePaths().FirstOrDefault(path => Path.GetFileNameWithoutExtension(path) == sceneName)
                ?? throw new InvalidOperationException($"{manifest.sceneBundle} does not hold the scene {sceneName}.");

            string assemblyName = AppSettings.RequireHotPatchAssemblyName();
            // One already loaded (in the editor, or by an earlier try) is used, not loaded twice.
            assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => loaded.GetName().Name == assemblyName)
                ?? Assembly.Load(await Fetch(assemblyName + ".dll"));
            // The assembly is added before its initializers run, so one that throws is not run
            // again on a retry.
            if (Initialized.Add(assembly))
            {
                // Only public static parameterless methods count; an attributed method with
                // parameters is skipped. OrderBy is stable, so equal Order values keep
                // reflection's order.
                var initializers = assembly.GetTypes().SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    .Select(method => (method, attribute: method.GetCustomAttribute<HotPatchInitializerAttribute>()))
                    .Where(entry => entry.attribute != null && entry.method.GetParameters().Length == 0)
                    .OrderBy(entry => entry.attribute.Order);
                // An initializer's exception arrives wrapped in TargetInvocationException and ends
                // LoadAsync.
                foreach (var entry in initializers) entry.method.Invoke(null, null);
            }
            HotPatchLog.Info($"hotpatch_loaded version={LoadedVersion} assembly={assemblyName}");
            // Set explicitly because only two files are fetched when the assembly was already
            // loaded, which leaves the counter at 0.6.
            progress?.Invoke("Downloading resources", 0.9f);
        }

        public void MarkEntryFailed()
        {
            RequiresRestart = true;
            HotPatchLog.Warning($"entry_failed version={LoadedVersion}");
        }
    }
}
