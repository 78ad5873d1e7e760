using System;
using UnityEngine;

/// <summary>
/// Dispatch-only events shared across AppRuntimes entry assemblies.
/// </summary>
public static class AppRuntimesEvents
{
    /// <summary>
    /// Raised only through RaisePlatformOpen; handlers added before the SubsystemRegistration reset
    /// of a Play session are dropped.
    /// </summary>
    public static event Action OnPlatformOpen;

    public static void RaisePlatformOpen() => OnPlatformOpen?.Invoke();

    // Fresh subscribers per Play session, also when domain reload is disabled.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetEvents() => OnPlatformOpen = null;
}
