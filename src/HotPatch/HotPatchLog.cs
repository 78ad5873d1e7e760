using System;
using UnityEngine;

namespace HotPatch
{
    /// <summary>
    /// Single-line milestone logs for diagnosing hot patch boot and update behavior on device.
    /// Search the console for the lightweight key=value lines. Do not log credentials or tokens.
    /// </summary>
    public static class HotPatchLog
    {
        public const string Prefix = "[HotPatch]";

        public static void Info(string message) => Debug.Log($"{Prefix} {message}");

        public static void Warning(string message) => Debug.LogWarning($"{Prefix} {message}");

        /// <summary>Scheme, host, and path only — never query strings that may carry secrets.</summary>
        public static string SafeUrl(Uri uri) => uri == null ? "<none>" : uri.GetComponents(
            UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped);
    }
}
