using System;
using UnityEngine;

/// <summary>
/// Access to files that Unity packages in the application's StreamingAssets directory.
/// </summary>
public static class AppRuntimesStreamingAssets
{
    /// <summary>
    /// Returns the full path of a file in the built package.
    /// The relative path uses forward slashes, for example “Videos/intro.mp4”.
    /// </summary>
    public static string GetPath(string relativePath)
    {
        // Returns a plain string path. It is not checked for whether the file exists.
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new ArgumentException("A package-relative file path is required.", nameof(relativePath));

        relativePath = relativePath.Replace('\\', '/');
        // Rules out absolute paths, drive or scheme colons, ".", "..", and empty segments such as
        // "a//b".
        if (relativePath.StartsWith("/", StringComparison.Ordinal) ||
            relativePath.Contains(":") ||
            Array.Exists(relativePath.Split('/'), part => part == ".." || part == "." || part.Length == 0))
        {
            throw new ArgumentException("Use a relative file path without parent directory segments.", nameof(relativePath));
        }

        return Application.streamingAssetsPath.TrimEnd('/') + "/" + relativePath;
    }
}
