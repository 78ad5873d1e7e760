/*
 * Shows one native dialog at a time and returns its yes/no result to managed code. The pending
 * callback sits in a static field. The native side calls the static OnIOSResult, and Complete
 * takes the callback atomically and posts it to the player loop with UniTask.Post.
 */
using System;
using System.Threading;
using AOT;
using Cysharp.Threading.Tasks;
using UnityEngine;

public static class NativeDialog
{
    public const string NetworkErrorMessage = "There is a problem with the network. Please try again later.";
    private static Action<bool> pendingCallback;

    /// <summary>
    /// The attribute lets IL2CPP expose this static method to native code as a function pointer.
    /// </summary>
    [MonoPInvokeCallback(typeof(NativeApi.DialogCallback))]
    private static void OnIOSResult(int result) => Complete(result != 0);

    public static void ShowRetryDialog(Action retry)
    {
        if (retry == null) throw new ArgumentNullException(nameof(retry));
        // Uses the variant without a cancel option; retry runs only when the result is true.
        ShowDialog(NetworkErrorMessage, result =>
        {
            if (result) retry();
        }, false);
    }

    public static void ShowDialog(string message, Action<bool> callback) => ShowDialog(message, callback, true);

    private static void ShowDialog(string message, Action<bool> callback, bool allowCancel)
    {
        if (callback == null) throw new ArgumentNullException(nameof(callback));
        if (pendingCallback != null) throw new InvalidOperationException("A native dialog is already open.");
        pendingCallback = callback;
        try
        {
            if (allowCancel) NativeApi.Dialog.AppRuntimes_ShowDialog(message, Callback);
            else NativeApi.Dialog.AppRuntimes_ShowRetryDialog(message, Callback);
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
            // A failing native call completes with false, which clears the pending callback so
            // later dialogs can still open.
            Complete(false);
        }
    }

    /// <summary>
    /// Held in a static field, so the delegate handed to native code stays reachable.
    /// </summary>
    private static readonly NativeApi.DialogCallback Callback = OnIOSResult;

    private static void Complete(bool result)
    {
        // Taking and clearing the callback in one step turns a duplicate or late native result
        // into a no-op.
        Action<bool> callback = Interlocked.Exchange(ref pendingCallback, null);
        if (callback != null) UniTask.Post(() => callback(result));
    }
}
