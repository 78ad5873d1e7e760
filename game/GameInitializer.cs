using HotPatch;
using UnityEngine;

/// <summary>
/// Placeholder for the game's hot patch assembly, built into Assets/StreamingAssets/HotPatch.
/// </summary>
public static class GameInitializer
{
    [HotPatchInitializer]
    public static void Initialize() => Debug.Log("Game hot patch initialized");
}
