/* Stand-in for Windows' process snapshot API of kernel32 (Toolhelp32): built with gcc into a library
 * that LD_PRELOAD hands to Mono, whose /etc/mono/config maps kernel32.dll onto the process itself.
 * The five functions that WelviFen's NativeMethods declares, with the same struct layouts (8-bit strings,
 * as Mono marshals CharSet.Auto here). Processes come from /proc; a process's main module path is the
 * first argument of its command line that ends in .exe, made absolute against its working folder (so
 * `mono /x/Server.exe` gives /x/Server.exe), else its executable. Handles are small positive numbers. */
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define TH32CS_SNAPPROCESS 0x2
#define TH32CS_SNAPMODULE 0x8
#define INVALID_HANDLE_VALUE ((void *)-1)
#define MAX_SNAPSHOTS 64
#define MAX_PROCESSES 8192

typedef struct
{
    uint32_t dwSize;
    uint32_t cntUsage;
    uint32_t th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID;
    uint32_t cntThreads;
    uint32_t th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    char szExeFile[260];
} PROCESSENTRY32;

typedef struct
{
    uint32_t dwSize;
    uint32_t th32ModuleID;
    uint32_t th32ProcessID;
    uint32_t GlblcntUsage;
    uint32_t ProccntUsage;
    uint8_t *modBaseAddr;
    uint32_t modBaseSize;
    void *hModule;
    char szModule[256];
    char szExePath[260];
} MODULEENTRY32;

typedef struct
{
    int used;
    uint32_t pid;
    int count;
    int next;
    uint32_t pids[MAX_PROCESSES];
    char path[260];
} Snapshot;

static Snapshot snapshots[MAX_SNAPSHOTS];

static Snapshot *find(void *handle)
{
    intptr_t index = (intptr_t)handle - 1;
    if (index < 0 || index >= MAX_SNAPSHOTS || !snapshots[index].used)
        return NULL;
    return &snapshots[index];
}

static int main_module(uint32_t pid, char *path, size_t size)
{
    char file[64], cmdline[8192], target[PATH_MAX];
    snprintf(file, sizeof file, "/proc/%u/cmdline", pid);
    FILE *f = fopen(file, "rb");
    if (!f)
        return 0;
    size_t n = fread(cmdline, 1, sizeof cmdline - 1, f);
    fclose(f);
    cmdline[n] = 0;

    for (char *arg = cmdline; arg < cmdline + n; arg += strlen(arg) + 1)
    {
        size_t len = strlen(arg);
        if (len > 4 && strcasecmp(arg + len - 4, ".exe") == 0)
        {
            if (arg[0] == '/')
                return snprintf(path, size, "%s", arg) > 0;
            snprintf(file, sizeof file, "/proc/%u/cwd", pid);
            ssize_t m = readlink(file, target, sizeof target - 1);
            if (m < 0)
                return 0;
            target[m] = 0;
            return snprintf(path, size, "%s/%s", target, arg) > 0;
        }
    }

    snprintf(file, sizeof file, "/proc/%u/exe", pid);
    ssize_t m = readlink(file, path, size - 1);
    if (m < 0)
        return 0;
    path[m] = 0;
    return 1;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    int index = 0;
    while (index < MAX_SNAPSHOTS && snapshots[index].used)
        index++;
    if (index == MAX_SNAPSHOTS)
        return INVALID_HANDLE_VALUE;

    Snapshot *s = &snapshots[index];
    memset(s, 0, sizeof *s);
    s->pid = pid ? pid : (uint32_t)getpid();

    if (flags & TH32CS_SNAPPROCESS)
    {
        DIR *proc = opendir("/proc");
        if (!proc)
            return INVALID_HANDLE_VALUE;
        struct dirent *entry;
        while ((entry = readdir(proc)) && s->count < MAX_PROCESSES)
        {
            char *end;
            unsigned long id = strtoul(entry->d_name, &end, 10);
            if (*end == 0 && id > 0)
                s->pids[s->count++] = (uint32_t)id;
        }
        closedir(proc);
    }
    if ((flags & TH32CS_SNAPMODULE) && !main_module(s->pid, s->path, sizeof s->path))
        return INVALID_HANDLE_VALUE;

    s->used = 1;
    return (void *)(intptr_t)(index + 1);
}

int Process32Next(void *handle, PROCESSENTRY32 *entry)
{
    Snapshot *s = find(handle);
    if (!s || s->next >= s->count)
        return 0;
    entry->th32ProcessID = s->pids[s->next++];
    return 1;
}

int Process32First(void *handle, PROCESSENTRY32 *entry)
{
    Snapshot *s = find(handle);
    if (!s)
        return 0;
    s->next = 0;
    return Process32Next(handle, entry);
}

int Module32First(void *handle, MODULEENTRY32 *entry)
{
    Snapshot *s = find(handle);
    if (!s || !s->path[0])
        return 0;
    const char *name = strrchr(s->path, '/');
    entry->th32ProcessID = s->pid;
    snprintf(entry->szModule, sizeof entry->szModule, "%s", name ? name + 1 : s->path);
    snprintf(entry->szExePath, sizeof entry->szExePath, "%s", s->path);
    return 1;
}

int CloseHandle(void *handle)
{
    Snapshot *s = find(handle);
    if (!s)
        return 0;
    s->used = 0;
    return 1;
}
