/*
 * Holds project-wide launch settings in a ScriptableObject asset named AppSettings, loaded from a
 * Resources folder. Instance loads the asset once and caches it. The Require methods load it again
 * on every call and throw an instruction when the asset, or the field they need, is missing or
 * blank.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

[MovedFrom(true, "", "AppRuntimes", "AppSettings")]
public sealed class AppSettings : ScriptableObject
{
    private static AppSettings instance;
    public bool UseLocalHotPatchResources;
    public static AppSettings Instance
    {
        get
        {
            // Unity's overloaded null check also treats a destroyed asset as missing, so it is
            // loaded again instead of returning a dead reference.
            if (!instance) instance = Resources.Load<AppSettings>("AppSettings");
            return instance;
        }
    }
    public static string RequireGameSceneName()
    {
        AppSettings settings = Resources.Load<AppSettings>("AppSettings");
        if (settings == null || string.IsNullOrWhiteSpace(settings.GameSceneName))
            throw new InvalidOperationException("Enter the game scene name in AppSettings and click Save.");
        // The scene name is trimmed before use, while the assembly name below is returned exactly
        // as saved.
        return settings.GameSceneName.Trim();
    }
    public static string RequireHotPatchAssemblyName()
    {
        AppSettings settings = Resources.Load<AppSettings>("AppSettings");
        if (settings == null || string.IsNullOrWhiteSpace(settings.HotPatchAssemblyName))
            throw new InvalidOperationException("Select the hot patch assembly in AppSettings and click Save.");
        return settings.HotPatchAssemblyName;
    }
    public string AppAddress = string.Empty;
    public string AppChannel = string.Empty;
    public string PrivacyUrl = string.Empty;
    [Tooltip("Absolute HTTP(S) URL of the hot patch resource directory or manifest.json")]
    public string DownloadUrl = string.Empty;
    [Tooltip("Hot patch assembly name, saved after selecting an asmdef in the AppSettings window")]
    public string HotPatchAssemblyName = string.Empty;
    [Tooltip("Game scene to open after loading the hot patch. Built as a separate scene AssetBundle and excluded from the Player scene list.")]
    public string GameSceneName = string.Empty;
}
