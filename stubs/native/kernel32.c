/*
 * Stand-in for the Windows kernel32.dll functions the project calls by P/Invoke on a job's path
 * with no fallback: memory status, system and process times, process image names, processor
 * counts and numbers, and the default DLL search directories. Built by the build with this
 * machine's gcc as libkernel32.dll.so, the name .NET probes for "kernel32.dll", and answering
 * from /proc and sysconf. Win32 errors are left in errno, where .NET reads the last P/Invoke error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <limits.h>
#include <sched.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

/* 100-ns intervals between 1601-01-01 and 1970-01-01. */
#define EPOCH_DIFF_100NS 116444736000000000ULL
/* The user-mode address space a 64-bit process has (128 TiB less 64 KiB). */
#define USER_ADDRESS_SPACE 0x7FFFFFFEFFFFULL

typedef struct {
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

typedef struct {
    uint16_t Group;
    uint8_t Number;
    uint8_t Reserved;
} PROCESSOR_NUMBER;

/* A process handle: the pid it was opened for, tagged so CloseHandle knows its own. */
#define PROCESS_HANDLE_MAGIC 0x50524F43u
typedef struct {
    uint32_t magic;
    int pid;
} process_handle;

/* A value in kB from a "Name:  value kB" line of a /proc status-style file, or -1. */
static long long proc_kb(const char *path, const char *name)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return -1;
    char line[256];
    size_t len = strlen(name);
    long long value = -1;
    while (fgets(line, sizeof line, f)) {
        if (strncmp(line, name, len) == 0 && line[len] == ':') {
            value = strtoll(line + len + 1, NULL, 10);
            break;
        }
    }
    fclose(f);
    return value;
}

static uint64_t ticks_to_100ns(unsigned long long ticks)
{
    long hz = sysconf(_SC_CLK_TCK);
    return (uint64_t)ticks * (10000000ULL / (uint64_t)(hz > 0 ? hz : 100));
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    if (!status || status->dwLength != sizeof(MEMORYSTATUSEX)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    long long total = proc_kb("/proc/meminfo", "MemTotal");
    long long avail = proc_kb("/proc/meminfo", "MemAvailable");
    long long swap_total = proc_kb("/proc/meminfo", "SwapTotal");
    long long swap_free = proc_kb("/proc/meminfo", "SwapFree");
    long long vm_size = proc_kb("/proc/self/status", "VmSize");
    if (total <= 0 || avail < 0) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    if (swap_total < 0) swap_total = 0;
    if (swap_free < 0) swap_free = 0;
    if (vm_size < 0) vm_size = 0;
    status->ullTotalPhys = (uint64_t)total * 1024;
    status->ullAvailPhys = (uint64_t)avail * 1024;
    status->dwMemoryLoad = (uint32_t)(((total - avail) * 100 + total / 2) / total);
    status->ullTotalPageFile = (uint64_t)(total + swap_total) * 1024;
    status->ullAvailPageFile = (uint64_t)(avail + swap_free) * 1024;
    status->ullTotalVirtual = USER_ADDRESS_SPACE;
    status->ullAvailVirtual = USER_ADDRESS_SPACE - (uint64_t)vm_size * 1024;
    status->ullAvailExtendedVirtual = 0;
    return 1;
}

/* Idle, kernel (which on Windows includes idle) and user time of all processors, from /proc/stat. */
BOOL GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user)
{
    FILE *f = fopen("/proc/stat", "r");
    if (!f) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    unsigned long long u = 0, n = 0, s = 0, i = 0, w = 0, irq = 0, sirq = 0, steal = 0;
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &sirq, &steal);
    fclose(f);
    if (got < 4) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    uint64_t idle_t = ticks_to_100ns(i + w);
    if (idle) *idle = idle_t;
    if (kernel) *kernel = ticks_to_100ns(s + irq + sirq + steal) + idle_t;
    if (user) *user = ticks_to_100ns(u + n);
    return 1;
}

void *OpenProcess(uint32_t access, BOOL inherit, int pid)
{
    (void)access;
    (void)inherit;
    char path[64];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid <= 0 || stat(path, &st) != 0) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    process_handle *h = malloc(sizeof *h);
    if (!h) {
        errno = ERROR_ACCESS_DENIED;
        return NULL;
    }
    h->magic = PROCESS_HANDLE_MAGIC;
    h->pid = pid;
    return h;
}

static process_handle *as_process(void *handle)
{
    process_handle *h = handle;
    if (!h || h->magic != PROCESS_HANDLE_MAGIC) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    return h;
}

BOOL CloseHandle(void *handle)
{
    process_handle *h = as_process(handle);
    if (!h)
        return 0;
    h->magic = 0;
    free(h);
    return 1;
}

/* The process's executable path as UTF-16; size is the buffer in characters, then the length written. */
BOOL QueryFullProcessImageName(void *process, uint32_t flags, WCHAR *name, int *size)
{
    (void)flags;
    process_handle *h = as_process(process);
    if (!h)
        return 0;
    char path[64], target[PATH_MAX];
    snprintf(path, sizeof path, "/proc/%d/exe", h->pid);
    ssize_t len = readlink(path, target, sizeof target - 1);
    if (len < 0) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    if (!size || !name || len + 1 > *size) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    /* Paths are taken byte by byte; non-ASCII bytes map to the code points of the same value. */
    for (ssize_t k = 0; k < len; k++)
        name[k] = (unsigned char)target[k];
    name[len] = 0;
    *size = (int)len;
    return 1;
}

/* Creation time (FILETIME), exit time (none while running) and kernel/user time from /proc/<pid>/stat. */
BOOL GetProcessTimes(void *process, uint64_t *creation, uint64_t *exit_time, uint64_t *kernel, uint64_t *user)
{
    process_handle *h = as_process(process);
    if (!h)
        return 0;
    char path[64], buf[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", h->pid);
    FILE *f = fopen(path, "r");
    if (!f) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    size_t got = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[got] = 0;
    /* Fields after the command name, which ends at the last ')'; utime and stime are fields 14
     * and 15, starttime field 22. */
    char *p = strrchr(buf, ')');
    if (!p) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    unsigned long long utime = 0, stime = 0, start = 0;
    if (sscanf(p + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %*d %*d %*d %*d %llu",
               &utime, &stime, &start) != 3) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    unsigned long long btime = 0;
    FILE *s = fopen("/proc/stat", "r");
    if (s) {
        char line[256];
        while (fgets(line, sizeof line, s))
            if (sscanf(line, "btime %llu", &btime) == 1)
                break;
        fclose(s);
    }
    if (creation) *creation = EPOCH_DIFF_100NS + btime * 10000000ULL + ticks_to_100ns(start);
    if (exit_time) *exit_time = 0;
    if (kernel) *kernel = ticks_to_100ns(stime);
    if (user) *user = ticks_to_100ns(utime);
    return 1;
}

/* This machine has one processor group. */
uint32_t GetActiveProcessorCount(uint16_t group)
{
    if (group != 0)
        return 0;
    long n = sysconf(_SC_NPROCESSORS_ONLN);
    return n > 0 ? (uint32_t)n : 0;
}

void GetCurrentProcessorNumberEx(PROCESSOR_NUMBER *number)
{
    int cpu = sched_getcpu();
    number->Group = 0;
    number->Number = (uint8_t)(cpu < 0 ? 0 : cpu);
    number->Reserved = 0;
}

/* LOAD_LIBRARY_SEARCH_* flags the call accepts; they are checked, and this machine's loader keeps its own order. */
#define LOAD_LIBRARY_SEARCH_ALL 0x00001F00u

BOOL SetDefaultDllDirectories(uint32_t flags)
{
    if (flags == 0 || (flags & ~LOAD_LIBRARY_SEARCH_ALL) != 0) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    return 1;
}
