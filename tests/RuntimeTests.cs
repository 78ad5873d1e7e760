/*
 * xUnit tests that drive the runtime layer: path checks under StreamingAssets, event handlers and
 * Play, a spinner advanced by Player.Frame, log formatting, settings loading, a native dialog
 * answered on a later frame, and P/Invoke bindings. Several tests set process-wide state such as
 * Application.dataPath or call Player.Play first, so each test sets what it relies on itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using HotPatch;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class RuntimeTests
{
    /// <summary>
    /// setenv changes variables seen by native code, and flockfile/funlockfile hold the C stdin
    /// lock so a read from stdin blocks until it is released.
    /// </summary>
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")]
    static extern void flockfile(IntPtr file);
    [DllImport("libc")]
    static extern void funlockfile(IntPtr file);

    [Fact]
    public void StreamingAssetsPathsRefuseEscapes()
    {
        Application.dataPath = "/app/Assets";
        // A backslash separator is accepted and becomes a forward slash under
        // dataPath/StreamingAssets.
        Assert.Equal("/app/Assets/StreamingAssets/Videos/intro.mp4", AppRuntimesStreamingAssets.GetPath("Videos\\intro.mp4"));
        // Blank, rooted, drive-letter, dot-segment and empty-segment paths must each throw.
        foreach (string path in new[] { " ", "/etc/hosts", "C:/x", "a/../b", "./a", "a//b" })
            Assert.Throws<ArgumentException>(() => AppRuntimesStreamingAssets.GetPath(path));
    }

    [Fact]
    public void PlayDropsPlatformOpenHandlers()
    {
        int calls = 0;
        AppRuntimesEvents.OnPlatformOpen += () => calls += 100;
        // Play drops the +100 handler added before it, so only the later handler runs and calls
        // ends at 1.
        Player.Play();
        AppRuntimesEvents.OnPlatformOpen += () => calls++;
        AppRuntimesEvents.RaisePlatformOpen();
        Assert.Equal(1, calls);
    }

    [Fact]
    public void SpinnerTurnsBySpeedTimesDeltaTimeWhileShown()
    {
        Player.Play();
        SceneManager.CreateScene("Launch");
        var spinner = new GameObject("Spinner", typeof(WebLoading)).GetComponent<WebLoading>();
        spinner.speed = 90;
        Player.Frame();
        float turned = spinner.transform.localEulerAngles.z;
        Assert.True(turned > 0);
        // With speed 90 the angle is 90 times this frame's deltaTime, compared to four decimal
        // places.
        Assert.Equal(90 * Time.deltaTime, turned, 4);
        // A hidden spinner must not turn on the next frame.
        spinner.SetActive(false);
        Player.Frame();
        Assert.Equal(turned, spinner.transform.localEulerAngles.z);
    }

    [Fact]
    public void LogsCarryThePrefixAndUrlsLoseTheirSecrets()
    {
        // User info and query are stripped, leaving scheme, host and path.
        Assert.Equal("https://cdn.example.com/patch", HotPatchLog.SafeUrl(new Uri("https://user:pw@cdn.example.com/patch?token=secret")));
        Assert.Contains("[HotPatch] b=2", Host.Capture(() => HotPatchLog.Warning("b=2")));
    }

    [Fact]
    public void SettingsRequireBothNamesAndTrimTheSceneName()
    {
        Application.dataPath = Directory.CreateTempSubdirectory().FullName;
        // The new empty directory holds no settings, so the call throws.
        Assert.Throws<InvalidOperationException>(() => AppSettings.RequireGameSceneName());
        // " Game " is trimmed, while a whitespace-only assembly name counts as missing.
        Host.UseSettings(Application.dataPath, "\"GameSceneName\":\" Game \",\"HotPatchAssemblyName\":\" \"");
        Assert.Equal("Game", AppSettings.RequireGameSceneName());
        Assert.Throws<InvalidOperationException>(() => AppSettings.RequireHotPatchAssemblyName());
    }

    // Standard input is closed, so the dialog reads no as soon as this thread unlocks the stream.
    [Fact]
    public void DialogAnswersOnceOnTheMainThreadInALaterFrame()
    {
        Player.Play();
        var answers = new List<(bool, int)>();
        // Reads libc's exported stdin FILE pointer.
        IntPtr stdin = Marshal.ReadIntPtr(NativeLibrary.GetExport(NativeLibrary.Load("libc.so.6"), "stdin"));
        flockfile(stdin);
        NativeDialog.ShowDialog("Continue?", result => answers.Add((result, Environment.CurrentManagedThreadId)));
        // A second dialog while one is pending throws.
        Assert.Throws<InvalidOperationException>(() => NativeDialog.ShowDialog("Again?", _ => { }));
        funlockfile(stdin);
        // Even after the read can finish, the callback must not run before a frame is pumped.
        Thread.Sleep(50);
        Assert.Empty(answers);
        Host.RunUntil(() => answers.Count > 0);
        Player.Frame();
        // Exactly one answer, false, delivered on this test's thread.
        Assert.Equal(new[] { (false, Environment.CurrentManagedThreadId) }, answers);
    }

    [Fact]
    public void NativeBindingsAnswerFromTheBinary()
    {
        setenv("APPRUNTIMES_TEST_USER_ID", "tester-7", 1);
        setenv("TZ", "Asia/Tokyo", 1);
        // Both strings come from native memory and are released with their matching free calls
        // below.
        IntPtr user = NativeApi.AppInfo.AppRuntimes_GetTestUserID(), zone = NativeApi.TimeZone.IOS_GetLocalTimeZoneId();
        Assert.Equal(("tester-7", "Asia/Tokyo"), (Marshal.PtrToStringUTF8(user), Marshal.PtrToStringUTF8(zone)));
        NativeApi.AppInfo.AppRuntimes_FreeString(user);
        NativeApi.TimeZone.IOS_FreeCString(zone);
        Assert.Equal(0, NativeApi.AppInfo.AppRuntimes_GetEnableUnityLog());
        // Passes as long as the call does not throw.
        FacebookNativeBridge.IOS_FBSetDynamicCredentials("app-1", "client-token");
    }
}
