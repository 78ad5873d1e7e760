// Does Unity's part for the launch scene and no more: a Play session, the launch scene built in
// code, and frames.
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

public static class Program
{
    /// <summary>0 only when the game scene is the active scene.</summary>
    public static int Main()
    {
        Player.Play();
        Scene launchScene = SceneManager.CreateScene("Launch");
        var launch = new GameObject("Launch", typeof(LaunchEntry));
        var spinner = new GameObject("Spinner", typeof(WebLoading));
        spinner.GetComponent<WebLoading>().speed = 360;
        spinner.transform.SetParent(launch.transform, false);
        new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));

        FieldInfo openDialog = typeof(NativeDialog).GetField("pendingCallback", BindingFlags.NonPublic | BindingFlags.Static);
        bool idle = false;
        // About a minute at most.
        for (int frame = 0; launchScene.isLoaded && frame < 4000; frame++)
        {
            Player.Frame();
            // Spinner hidden and no dialog open two frames running: the retry dialog was answered no.
            bool wasIdle = idle;
            idle = !spinner.activeSelf && openDialog.GetValue(null) == null;
            if (wasIdle && idle) break;
            Thread.Sleep(15);
        }
        return SceneManager.GetActiveScene().name == AppSettings.Instance?.GameSceneName.Trim() ? 0 : 1;
    }
}
