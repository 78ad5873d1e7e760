/* Stand-in for the iOS binary: what NativeApi and FacebookNativeBridge declare through
   DllImport("__Internal"), built into lib__Internal.so. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*DialogCallback)(int result);

/* Reads the answer on a thread of its own and calls back from it, as iOS may. */
static void *answer(void *callback)
{
    char line[256];
    int confirmed = fgets(line, sizeof line, stdin) != NULL && line[0] == 'y';
    (*(DialogCallback *)callback)(confirmed);
    free(callback);
    return NULL;
}

static void show(const char *message, const char *choices, DialogCallback callback)
{
    DialogCallback *argument = malloc(sizeof callback);
    pthread_t thread;
    *argument = callback;
    printf("%s\n%s ", message, choices);
    fflush(stdout);
    pthread_create(&thread, NULL, answer, argument);
    pthread_detach(thread);
}

void AppRuntimes_ShowDialog(const char *message, DialogCallback callback)
{
    show(message, "[y] OK / [n] Cancel:", callback);
}

void AppRuntimes_ShowRetryDialog(const char *message, DialogCallback callback)
{
    show(message, "[y] Retry:", callback);
}

char *AppRuntimes_GetTestUserID(void)
{
    const char *value = getenv("APPRUNTIMES_TEST_USER_ID");
    return value == NULL ? NULL : strdup(value);
}

int AppRuntimes_GetEnableUnityLog(void)
{
    const char *value = getenv("APPRUNTIMES_ENABLE_UNITY_LOG");
    return value == NULL ? 0 : atoi(value);
}

void AppRuntimes_FreeString(char *value)
{
    free(value);
}

void IOS_FreeCString(char *pointer)
{
    free(pointer);
}

/* TZ, else the zone that /etc/localtime links to. */
char *IOS_GetLocalTimeZoneId(void)
{
    const char *zone = getenv("TZ");
    char link[512] = "UTC";
    if (zone != NULL && *zone != '\0') return strdup(zone[0] == ':' ? zone + 1 : zone);
    ssize_t length = readlink("/etc/localtime", link, sizeof link - 1);
    if (length >= 0) link[length] = '\0';
    zone = strstr(link, "zoneinfo/");
    return strdup(zone != NULL ? zone + strlen("zoneinfo/") : link);
}

/* Stands in for the sign-in SDK: never prints the client token. */
static char facebookAppId[256];

void IOS_FBSetDynamicCredentials(const char *appId, const char *clientToken)
{
    snprintf(facebookAppId, sizeof facebookAppId, "%s", appId);
    printf("Facebook credentials set: app id %s\n", facebookAppId);
    fflush(stdout);
}
