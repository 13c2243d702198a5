/*
 * Stands in for the Windows API calls the project makes through wtsapi32, kernel32, advapi32,
 * userenv and user32 (declared in MngnTimeCommon/Constants/Win32Api.cs), so that it
 * runs on Linux under Mono. The same source is built into libwtsapi32.so, libkernel32.so,
 * libadvapi32.so, libuserenv.so and libuser32.so (win32stub.targets).
 *
 * - Sessions come from the file named by WIN32STUB_SESSIONS, read anew on each call: lines
 *   "<id> <user>" (the user may be missing), the first line is the active console session.
 *   No file or no lines: no sessions.
 * - CreateProcessAsUser runs lpCommandLine with /bin/sh -c, in the environment block it is
 *   given (UTF-16 with CREATE_UNICODE_ENVIRONMENT, else ANSI) or else in this process's; the
 *   child's pid is the process handle that WaitForSingleObject waits for.
 * - WTSQueryUserToken's token (and DuplicateTokenEx's copy of it) names its session;
 *   CreateEnvironmentBlock gives for it this process's environment (with bInherit) and
 *   USERNAME set to the session's user, as UTF-16, one unit a byte.
 * - WTSSendMessage and ExitWindowsEx only write what they were asked to stderr.
 * - The other token and privilege calls succeed and give dummy values.
 *
 * Mono passes CharSet.Auto strings as UTF-8 char*, a bool as a 4-byte int, and reads errno
 * as the last Win32 error, so failures set errno.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

typedef int BOOL;
#define TRUE 1
#define FALSE 0

#define STUB_TOKEN ((void *)0x70C0)
#define USER_TOKEN_BASE ((intptr_t)0x70C000000LL) /* a session's token is this plus its id */
#define CREATE_UNICODE_ENVIRONMENT 0x400
#define WAIT_OBJECT_0 0u
#define WAIT_FAILED 0xFFFFFFFFu
#define WTS_USER_NAME 5

/* Win32Api.WTS_SESSION_INFO */
typedef struct {
    int SessionID;
    const char *pWinStationName;
    int State;
} WTS_SESSION_INFO;

/* Win32Api.PROCESS_INFORMATION */
typedef struct {
    void *hProcess;
    void *hThread;
    int dwProcessId;
    int dwThreadId;
} PROCESS_INFORMATION;

typedef struct {
    int id;
    char *user;
} SESSION;

/* Reads the sessions file; returns the count (0 when there is no file) and the sessions. */
static int read_sessions(SESSION **out)
{
    const char *path = getenv("WIN32STUB_SESSIONS");
    FILE *fp = path && *path ? fopen(path, "r") : NULL;
    SESSION *list = NULL;
    int count = 0;
    char *line = NULL;
    size_t size = 0;

    *out = NULL;
    if (!fp)
        return 0;
    while (getline(&line, &size, fp) != -1) {
        char *p = line, *end;
        long id = strtol(p, &end, 10);
        if (end == p)
            continue; /* blank or no id */
        p = end;
        while (*p == ' ' || *p == '\t')
            p++;
        end = p + strlen(p);
        while (end > p && (end[-1] == '\n' || end[-1] == '\r' || end[-1] == ' ' || end[-1] == '\t'))
            *--end = '\0';
        SESSION *grown = realloc(list, (count + 1) * sizeof(SESSION));
        if (!grown)
            break;
        list = grown;
        list[count].id = (int)id;
        list[count].user = strdup(p);
        count++;
    }
    free(line);
    fclose(fp);
    *out = list;
    return count;
}

static void free_sessions(SESSION *list, int count)
{
    for (int i = 0; i < count; i++)
        free(list[i].user);
    free(list);
}

/* Copies the user of session id into a new string; NULL with errno set when it is not there. */
static char *session_user(int id)
{
    SESSION *list;
    int count = read_sessions(&list);
    char *user = NULL;

    for (int i = 0; i < count && !user; i++)
        if (list[i].id == id)
            user = strdup(list[i].user);
    free_sessions(list, count);
    if (!user)
        errno = ENOENT;
    return user;
}

/* ---- wtsapi32 ---- */

BOOL WTSRegisterSessionNotification(void *hWnd, int dwFlags)
{
    (void)hWnd; (void)dwFlags;
    return TRUE;
}

BOOL WTSUnRegisterSessionNotification(void *hWnd)
{
    (void)hWnd;
    return TRUE;
}

BOOL WTSQueryUserToken(uint32_t sessionId, void **phToken)
{
    char *user = session_user((int)sessionId);
    *phToken = NULL;
    if (!user)
        return FALSE;
    free(user);
    *phToken = (void *)(USER_TOKEN_BASE + sessionId);
    return TRUE;
}

BOOL WTSEnumerateSessions(void *hServer, int reserved, int version, void **ppSessionInfo, int *pCount)
{
    SESSION *list;
    int count = read_sessions(&list);
    WTS_SESSION_INFO *info = NULL;

    (void)hServer; (void)reserved; (void)version;
    *ppSessionInfo = NULL;
    *pCount = 0;
    if (count > 0) {
        info = calloc(count, sizeof(WTS_SESSION_INFO));
        if (!info) {
            free_sessions(list, count);
            errno = ENOMEM;
            return FALSE;
        }
        for (int i = 0; i < count; i++) {
            info[i].SessionID = list[i].id;
            info[i].pWinStationName = i == 0 ? "Console" : "";
            info[i].State = 0; /* WTSActive */
        }
    }
    free_sessions(list, count);
    *ppSessionInfo = info;
    *pCount = count;
    return TRUE;
}

BOOL WTSQuerySessionInformation(void *hServer, int sessionId, int wtsInfoClass, void **ppBuffer, int *pBytesReturned)
{
    char *user;

    (void)hServer;
    *ppBuffer = NULL;
    *pBytesReturned = 0;
    if (wtsInfoClass != WTS_USER_NAME) {
        errno = EINVAL;
        return FALSE;
    }
    user = session_user(sessionId);
    if (!user)
        return FALSE;
    *ppBuffer = user;
    *pBytesReturned = (int)strlen(user) + 1;
    return TRUE;
}

void WTSFreeMemory(void *pMemory)
{
    free(pMemory);
}

BOOL WTSSendMessage(void *hServer, int sessionId, const char *pTitle, int titleLength, const char *pMessage,
                    int messageLength, int style, int timeout, int *pResponse, BOOL bWait)
{
    (void)hServer; (void)titleLength; (void)messageLength; (void)style; (void)timeout;
    fprintf(stderr, "WTSSendMessage(session %d): %s: %s\n", sessionId, pTitle ? pTitle : "", pMessage ? pMessage : "");
    fflush(stderr);
    *pResponse = bWait ? 1 /* IDOK */ : 32001 /* IDASYNC */;
    return TRUE;
}

/* ---- kernel32 ---- */

uint32_t WTSGetActiveConsoleSessionId(void)
{
    SESSION *list;
    int count = read_sessions(&list);
    uint32_t id = count > 0 ? (uint32_t)list[0].id : 0xFFFFFFFFu;

    free_sessions(list, count);
    return id;
}

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1; /* the pseudo handle, as on Windows */
}

/* Waits for the child that CreateProcessAsUser started, whatever the timeout (only INFINITE is asked). */
uint32_t WaitForSingleObject(void *hHandle, uint32_t dwMilliseconds)
{
    pid_t pid = (pid_t)(intptr_t)hHandle, done;

    (void)dwMilliseconds;
    while ((done = waitpid(pid, NULL, 0)) == -1 && errno == EINTR)
        ;
    return done == pid || errno == ECHILD ? WAIT_OBJECT_0 : WAIT_FAILED;
}

BOOL CloseHandle(void *hObject)
{
    (void)hObject;
    return TRUE;
}

/* ---- advapi32 ---- */

BOOL OpenProcessToken(void *processHandle, uint32_t desiredAccess, void **tokenHandle)
{
    (void)processHandle; (void)desiredAccess;
    *tokenHandle = STUB_TOKEN;
    return TRUE;
}

BOOL DuplicateTokenEx(void *hExistingToken, uint32_t dwDesiredAccess, void *lpTokenAttributes,
                      int impersonationLevel, int tokenType, void **phNewToken)
{
    (void)dwDesiredAccess; (void)lpTokenAttributes; (void)impersonationLevel; (void)tokenType;
    *phNewToken = hExistingToken;
    return TRUE;
}

/* Both C# overloads (ref ulong, out long) come here; the LUID is a hash of the name. */
BOOL LookupPrivilegeValue(const char *lpSystemName, const char *lpName, uint64_t *lpLuid)
{
    uint64_t luid = 5381;

    (void)lpSystemName;
    if (!lpName) {
        errno = EINVAL;
        return FALSE;
    }
    for (const char *p = lpName; *p; p++)
        luid = luid * 33 + (unsigned char)*p;
    *lpLuid = luid;
    return TRUE;
}

BOOL AdjustTokenPrivileges(void *tokenHandle, BOOL disableAllPrivileges, void *newState, int bufferLength,
                           void *previousState, void *returnLength)
{
    (void)tokenHandle; (void)disableAllPrivileges; (void)newState; (void)bufferLength;
    (void)previousState; (void)returnLength;
    errno = 0; /* ERROR_SUCCESS, as Windows sets it */
    return TRUE;
}

/* The variables of an environment block (UTF-16 one unit a byte, or ANSI) as a new NULL-ended list. */
static char **block_vars(const void *block, BOOL unicode)
{
    const uint16_t *wide = block;
    const char *ansi = block;
    size_t count = 0, at = 0, len;
    char **vars;

#define UNIT(i) (unicode ? (char)wide[i] : ansi[i])
    for (size_t i = 0; UNIT(i); i++, count++)
        while (UNIT(i))
            i++;
    vars = calloc(count + 1, sizeof(char *));
    for (size_t n = 0; vars && n < count; n++, at += len + 1) {
        for (len = 0; UNIT(at + len); len++)
            ;
        if (!(vars[n] = malloc(len + 1)))
            break;
        for (size_t k = 0; k <= len; k++)
            vars[n][k] = UNIT(at + k);
    }
#undef UNIT
    return vars;
}

BOOL CreateProcessAsUser(void *hToken, const char *lpApplicationName, const char *lpCommandLine,
                         void *lpProcessAttributes, void *lpThreadAttributes, BOOL bInheritHandles,
                         int dwCreationFlags, void *lpEnvironment, const char *lpCurrentDirectory,
                         void *lpStartupInfo, PROCESS_INFORMATION *lpProcessInformation)
{
    const char *command = lpCommandLine ? lpCommandLine : lpApplicationName;
    char **vars;
    pid_t pid;

    (void)hToken; (void)lpProcessAttributes; (void)lpThreadAttributes; (void)bInheritHandles;
    (void)lpStartupInfo;
    memset(lpProcessInformation, 0, sizeof(*lpProcessInformation));
    if (!command) {
        errno = EINVAL;
        return FALSE;
    }
    vars = lpEnvironment ? block_vars(lpEnvironment, (dwCreationFlags & CREATE_UNICODE_ENVIRONMENT) != 0) : NULL;
    pid = fork();
    if (pid == 0) {
        if (lpCurrentDirectory && chdir(lpCurrentDirectory) != 0)
            _exit(127);
        execle("/bin/sh", "sh", "-c", command, (char *)NULL, vars ? vars : environ);
        _exit(127);
    }
    for (char **var = vars; var && *var; var++)
        free(*var);
    free(vars);
    if (pid == -1)
        return FALSE;
    lpProcessInformation->hProcess = (void *)(intptr_t)pid;
    lpProcessInformation->dwProcessId = pid;
    return TRUE;
}

/* ---- userenv ---- */

/* Puts var into a UTF-16 block at at, one unit a byte, with its NUL; returns where the next goes. */
static uint16_t *block_add(uint16_t *at, const char *var)
{
    while (*var)
        *at++ = (unsigned char)*var++;
    *at++ = 0;
    return at;
}

BOOL CreateEnvironmentBlock(void **lpEnvironment, void *hToken, BOOL bInherit)
{
    intptr_t token = (intptr_t)hToken;
    char *user = token >= USER_TOKEN_BASE ? session_user((int)(token - USER_TOKEN_BASE)) : NULL;
    char *username = NULL;
    size_t units = 2; /* the block ends with two NULs */
    uint16_t *at;

    if (user && asprintf(&username, "USERNAME=%s", user) == -1)
        username = NULL;
    free(user);
    if (username)
        units += strlen(username) + 1;
    for (char **var = environ; bInherit && *var; var++)
        units += strlen(*var) + 1;
    *lpEnvironment = at = calloc(units, sizeof(uint16_t));
    if (!at) {
        free(username);
        errno = ENOMEM;
        return FALSE;
    }
    for (char **var = environ; bInherit && *var; var++)
        if (!username || strncmp(*var, "USERNAME=", 9) != 0)
            at = block_add(at, *var);
    if (username)
        block_add(at, username);
    free(username);
    return TRUE;
}

BOOL DestroyEnvironmentBlock(void *lpEnvironment)
{
    free(lpEnvironment);
    return TRUE;
}

/* ---- user32 ---- */

BOOL ExitWindowsEx(uint32_t uFlags, uint32_t dwReason)
{
    fprintf(stderr, "ExitWindowsEx(flags 0x%x, reason 0x%x): asked to end the session; nothing is powered off\n",
            uFlags, dwReason);
    fflush(stderr);
    return TRUE;
}
