/*
 * Drives the stub player from the test thread. Tests run frames until a condition holds or until a
 * UniTask ends, which rethrows its exception, and collect Console output. Before a load, a test
 * writes an AppSettings.json under a chosen dataPath. Parallel runs are disabled because the
 * player's state is static.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Xunit;

// The player is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public static void RunUntil(Func<bool> done)
    {
        // At most 1000 frames with a 5 ms sleep each, so at least five seconds pass before the
        // assert fails the test.
        for (int frame = 0; frame < 1000 && !done(); frame++)
        {
            Player.Frame();
            Thread.Sleep(5);
        }
        Assert.True(done());
    }

    public static void Run(UniTask task)
    {
        TaskAwaiter awaiter = task.GetAwaiter();
        RunUntil(() => awaiter.IsCompleted);
        // Rethrows the task's exception, so Assert.Throws can catch a failed load.
        awaiter.GetResult();
    }

    public static string Capture(Action action)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // Debug.Log writes to Console.Out and is captured; Debug.LogException writes to the error
        // stream and is not. The finally block restores the console even when the action throws.
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    public static void UseSettings(string dataPath, string fields)
    {
        Directory.CreateDirectory(dataPath + "/Resources");
        File.WriteAllText(dataPath + "/Resources/AppSettings.json", "{" + fields + "}");
        Application.dataPath = dataPath;
        // In the stub, Destroy does nothing for a null or already destroyed instance.
        UnityEngine.Object.Destroy(AppSettings.Instance);
    }
}
