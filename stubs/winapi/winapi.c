/*
 * Stand-in for the Windows DLLs ELRITRA calls (advapi32, kernel32, ntdll, userenv, user32) when
 * it runs under Mono on Linux; ELRITRA.exe.config maps them here on non-Windows systems only.
 * A process token stands for the current Unix user; processes are those of /proc.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;

BOOL OpenProcessToken(void *process, uint32_t access, void **token)
{
    *token = (void *)(uintptr_t)(getuid() + 1);
    return 1;
}

BOOL DuplicateTokenEx(void *token, uint32_t access, void *sa, int level, int type, void **newToken)
{
    *newToken = token;
    return token != NULL;
}

BOOL CloseHandle(void *handle)
{
    return 1;
}

/* TOKEN_USER: the SID pointer points at the uid stored behind the struct in the same buffer. */
BOOL GetTokenInformation(void *token, int cls, void *info, int length, int *required)
{
    struct { void *sid; uint32_t attributes; } *user = info;
    *required = (int)(sizeof(*user) + sizeof(uint32_t));
    if (token == NULL || cls != 1 || length < *required)
        return 0;
    uint32_t *uid = (uint32_t *)((char *)info + sizeof(*user));
    *uid = (uint32_t)((uintptr_t)token - 1);
    user->sid = uid;
    user->attributes = 0;
    return 1;
}

BOOL ConvertSidToStringSid(void *sid, char **text)
{
    if (sid == NULL)
        return 0;
    char buffer[64];
    snprintf(buffer, sizeof buffer, "S-1-22-1-%u", *(uint32_t *)sid);
    *text = strdup(buffer);
    return 1;
}

/* The handle Mono passes is no pid, so the caller takes its own snapshot fallback. */
int NtQueryInformationProcess(void *process, int cls, void *info, int length, int *returned)
{
    return (int)0xC0000001;
}

typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    void *th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    char szExeFile[260];
} PROCESSENTRY32;

typedef struct { int count, next; PROCESSENTRY32 *entries; } Snapshot;

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    Snapshot *snap = calloc(1, sizeof *snap);
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    int capacity = 0;
    while (proc && (entry = readdir(proc)) != NULL) {
        int id = atoi(entry->d_name);
        char path[64], line[512];
        if (id <= 0)
            continue;
        snprintf(path, sizeof path, "/proc/%d/stat", id);
        FILE *f = fopen(path, "r");
        if (!f)
            continue;
        char *ok = fgets(line, sizeof line, f);
        fclose(f);
        char *open = ok ? strchr(line, '(') : NULL, *close = ok ? strrchr(line, ')') : NULL;
        int ppid = 0;
        if (!open || !close || sscanf(close + 2, "%*c %d", &ppid) != 1)
            continue;
        if (snap->count == capacity) {
            capacity = capacity ? capacity * 2 : 256;
            snap->entries = realloc(snap->entries, capacity * sizeof(PROCESSENTRY32));
        }
        PROCESSENTRY32 *e = &snap->entries[snap->count++];
        memset(e, 0, sizeof *e);
        e->th32ProcessID = (uint32_t)id;
        e->th32ParentProcessID = (uint32_t)ppid;
        snprintf(e->szExeFile, sizeof e->szExeFile, "%.*s", (int)(close - open - 1), open + 1);
    }
    if (proc)
        closedir(proc);
    return snap;
}

static BOOL NextEntry(Snapshot *snap, PROCESSENTRY32 *entry)
{
    if (snap == NULL || snap->next >= snap->count)
        return 0;
    uint32_t size = entry->dwSize;
    *entry = snap->entries[snap->next++];
    entry->dwSize = size;
    return 1;
}

BOOL Process32First(void *snapshot, PROCESSENTRY32 *entry)
{
    ((Snapshot *)snapshot)->next = 0;
    return NextEntry(snapshot, entry);
}

BOOL Process32Next(void *snapshot, PROCESSENTRY32 *entry)
{
    return NextEntry(snapshot, entry);
}

BOOL CreateEnvironmentBlock(void **environment, void *token, BOOL inherit)
{
    *environment = NULL;
    return 1;
}

BOOL DestroyEnvironmentBlock(void *environment)
{
    return 1;
}

typedef struct { void *hProcess, *hThread; uint32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

/* Starts the command line detached, a .exe through mono, and fills in the new pid. */
BOOL CreateProcessAsUser(void *token, const char *application, const char *commandLine, void *pSec,
                         void *tSec, BOOL inherit, uint32_t flags, void *environment,
                         const char *directory, void *startup, PROCESS_INFORMATION *info)
{
    if (commandLine == NULL)
        return 0;
    const char *prefix = strstr(commandLine, ".exe") ? "exec mono " : "exec ";
    char *command = malloc(strlen(prefix) + strlen(commandLine) + 1);
    strcpy(command, prefix);
    strcat(command, commandLine);
    int fds[2];
    if (pipe(fds) != 0)
        return 0;
    pid_t child = fork();
    if (child == 0) {
        setsid();
        pid_t grandchild = fork();
        if (grandchild == 0) {
            close(fds[0]);
            close(fds[1]);
            execl("/bin/sh", "sh", "-c", command, (char *)NULL);
            _exit(127);
        }
        if (write(fds[1], &grandchild, sizeof grandchild) < 0)
            _exit(1);
        _exit(0);
    }
    free(command);
    close(fds[1]);
    pid_t started = -1;
    ssize_t got = read(fds[0], &started, sizeof started);
    close(fds[0]);
    waitpid(child, NULL, 0);
    if (got != sizeof started || started <= 0)
        return 0;
    memset(info, 0, sizeof *info);
    info->dwProcessId = (uint32_t)started;
    return 1;
}

void *GetForegroundWindow(void)
{
    return NULL;
}

BOOL SetForegroundWindow(void *window)
{
    return 1;
}

void keybd_event(unsigned char key, unsigned char scan, uint32_t flags, int extra)
{
}
