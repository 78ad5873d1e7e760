/*
 * Declares the native functions, linked into the player through "__Internal", that the runtime
 * calls for app info, dialogs and the local time zone.
 */
using System;
using System.Runtime.InteropServices;

public static class NativeApi
{
    /// <summary>
    /// Each function that returns a string pointer has a matching free function declared beside it.
    /// </summary>
    public static class AppInfo
    {
        [DllImport("__Internal")]
        public static extern IntPtr AppRuntimes_GetTestUserID();
        [DllImport("__Internal")]
        public static extern int AppRuntimes_GetEnableUnityLog();
        [DllImport("__Internal")]
        public static extern void AppRuntimes_FreeString(IntPtr value);
    }

    public static class Dialog
    {
        [DllImport("__Internal")]
        public static extern void AppRuntimes_ShowDialog(string message, DialogCallback callback);

        [DllImport("__Internal")]
        public static extern void AppRuntimes_ShowRetryDialog(string message, DialogCallback callback);
    }

    /// <summary>
    /// The dialog result comes back as an int; NativeDialog treats any nonzero value as confirmed.
    /// </summary>
    public delegate void DialogCallback(int result);

    public static class TimeZone
    {
        [DllImport("__Internal")]
        public static extern IntPtr IOS_GetLocalTimeZoneId();
        [DllImport("__Internal")]
        public static extern void IOS_FreeCString(IntPtr pointer);
    }
}
