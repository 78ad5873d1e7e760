using System;
using Cysharp.Threading.Tasks;
using HotPatch;
using UnityEngine;

/// <summary>
/// The launch scene's component: runs LaunchApp on Start, and is its view through the spinner
/// under it.
/// </summary>
public sealed class LaunchEntry : MonoBehaviour, ILaunchView
{
    private ILoading loading;

    private void Start()
    {
        loading = GetComponentInChildren<ILoading>(true);
        new LaunchApp(gameObject.scene, this, new HotPatchResources(), destroyCancellationToken).RunAsync().Forget(Debug.LogException);
    }

    public bool IsAvailable => this != null;

    public void ResetProgress()
    {
        loading.SetActive(true);
        loading.UpdateProgress(0f);
    }

    public void ReportProgress(string stage, float progress) => loading.UpdateProgress(progress);

    public void ShowError(string message, Action retry)
    {
        loading.SetActive(false);
        NativeDialog.ShowRetryDialog(retry);
    }
}
