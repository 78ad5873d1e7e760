/*
 * Declares the iOS native call that sets Facebook credentials at runtime.
 */
using System.Runtime.InteropServices;

public static class FacebookNativeBridge
{
    [DllImport("__Internal")]
    public static extern void IOS_FBSetDynamicCredentials(string appId, string clientToken);
}
