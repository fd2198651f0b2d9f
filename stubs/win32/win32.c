/*
 * STAND-IN for the Windows API (kernel32, ntdll, psapi, advapi32, user32, shcore, powrprof).
 * Not part of Quarinix: a small Linux library that Mono's dllmap (Quarinix.Core.dll.config)
 * points the project's DllImports at, so its own Win32 calls run on this machine.
 * Only the entry points the project declares, with their Windows signatures. Memory, CPU
 * times and clocks are read from /proc and /sys; process calls act on real pids
 * (suspend/resume are SIGSTOP/SIGCONT); privileges, working-set trimming, the memory-list
 * command and the timer request answer as Windows does for an administrator. The display is
 * one stand-in monitor whose mode is kept in a small state file between runs.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef intptr_t HANDLE;

#define OK(v) do { errno = 0; return (v); } while (0)

/* ---- /proc helpers ------------------------------------------------------ */

static uint64_t meminfo_kb(const char *key)
{
    FILE *f = fopen("/proc/meminfo", "r");
    char line[256];
    uint64_t v = 0;
    size_t n = strlen(key);
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (strncmp(line, key, n) == 0 && line[n] == ':') { v = strtoull(line + n + 1, NULL, 10); break; }
    fclose(f);
    return v;
}

static long read_long_file(const char *path)
{
    FILE *f = fopen(path, "r");
    long v = -1;
    if (!f) return -1;
    if (fscanf(f, "%ld", &v) != 1) v = -1;
    fclose(f);
    return v;
}

/* "cpu MHz" of processor n from /proc/cpuinfo, or 0. */
static double cpuinfo_mhz(int n)
{
    FILE *f = fopen("/proc/cpuinfo", "r");
    char line[256];
    int cur = -1;
    double mhz = 0;
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
    {
        if (strncmp(line, "processor", 9) == 0) cur = atoi(strchr(line, ':') + 1);
        else if (strncmp(line, "cpu MHz", 7) == 0 && (cur == n || mhz == 0))
        {
            mhz = atof(strchr(line, ':') + 1);
            if (cur == n) break;
        }
    }
    fclose(f);
    return mhz;
}

/* ---- kernel32 ------------------------------------------------------------ */

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    uint64_t total = meminfo_kb("MemTotal") * 1024, avail = meminfo_kb("MemAvailable") * 1024;
    uint64_t swap = meminfo_kb("SwapTotal") * 1024, swapFree = meminfo_kb("SwapFree") * 1024;
    if (total == 0) { errno = EIO; return 0; }
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = (uint32_t)(100 - avail * 100 / total);
    m->ullTotalPageFile = total + swap;
    m->ullAvailPageFile = avail + swapFree;
    m->ullTotalVirtual = m->ullAvailVirtual = 128ULL << 40;   /* x64 user address space */
    m->ullAvailExtendedVirtual = 0;
    OK(1);
}

typedef struct { uint32_t Low, High; } FILETIME;

static void to_filetime(uint64_t ticks, FILETIME *ft)
{
    uint64_t v = ticks * (10000000ULL / (uint64_t)sysconf(_SC_CLK_TCK));   /* 100 ns units */
    ft->Low = (uint32_t)v;
    ft->High = (uint32_t)(v >> 32);
}

/* Windows counts idle time inside kernel time. */
BOOL GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long u = 0, n = 0, s = 0, i = 0, w = 0, irq = 0, sirq = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) { errno = EIO; return 0; }
    int got = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &irq, &sirq);
    fclose(f);
    if (got < 4) { errno = EIO; return 0; }
    if (idle) to_filetime(i + w, idle);
    if (kernel) to_filetime(s + irq + sirq + i + w, kernel);
    if (user) to_filetime(u + n, user);
    OK(1);
}

/* A process handle is the pid itself; it opens only while the process exists. */
HANDLE OpenProcess(uint32_t access, BOOL inherit, int32_t pid)
{
    (void)access; (void)inherit;
    if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM)) { errno = 87; return 0; }   /* ERROR_INVALID_PARAMETER */
    OK((HANDLE)pid);
}

BOOL CloseHandle(HANDLE h) { (void)h; OK(1); }

/* Times in 100 ns units from /proc/<pid>/stat: utime and stime are fields 14 and 15. */
BOOL GetProcessTimes(HANDLE h, uint64_t *creation, uint64_t *exit, uint64_t *kernel, uint64_t *user)
{
    char path[64], buf[1024];
    unsigned long long ut = 0, st = 0;
    FILE *f;
    snprintf(path, sizeof path, "/proc/%d/stat", (int)h);
    if (!(f = fopen(path, "r"))) { errno = 6; return 0; }   /* ERROR_INVALID_HANDLE */
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *p = strrchr(buf, ')');
    if (!p || sscanf(p + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu", &ut, &st) != 2) { errno = 6; return 0; }
    uint64_t scale = 10000000ULL / (uint64_t)sysconf(_SC_CLK_TCK);
    *creation = *exit = 0;
    *kernel = st * scale;
    *user = ut * scale;
    OK(1);
}

BOOL SetProcessInformation(HANDLE process, int32_t infoClass, void *info, uint32_t size)
{
    (void)process; (void)infoClass; (void)info; (void)size;
    OK(1);
}

/* ---- psapi --------------------------------------------------------------- */

typedef struct {
    uint32_t cb;
    uintptr_t CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable,
              SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
    uint32_t HandleCount, ProcessCount, ThreadCount;
} PERFORMANCE_INFORMATION;

BOOL GetPerformanceInfo(PERFORMANCE_INFORMATION *p, uint32_t size)
{
    uint64_t page = (uint64_t)sysconf(_SC_PAGESIZE), kb = page / 1024;
    DIR *d;
    struct dirent *e;
    FILE *f;
    unsigned running = 0, tasks = 0;
    if (size < sizeof *p) { errno = 24; return 0; }   /* ERROR_BAD_LENGTH */
    p->cb = sizeof *p;
    p->CommitTotal = meminfo_kb("Committed_AS") / kb;
    p->CommitLimit = (meminfo_kb("MemTotal") + meminfo_kb("SwapTotal")) / kb;
    p->CommitPeak = p->CommitTotal;
    p->PhysicalTotal = meminfo_kb("MemTotal") / kb;
    p->PhysicalAvailable = meminfo_kb("MemAvailable") / kb;
    p->SystemCache = meminfo_kb("Cached") / kb;
    p->KernelTotal = meminfo_kb("Slab") / kb;
    p->KernelPaged = meminfo_kb("SReclaimable") / kb;
    p->KernelNonpaged = meminfo_kb("SUnreclaim") / kb;
    p->PageSize = page;
    p->HandleCount = 0;
    p->ProcessCount = 0;
    if ((d = opendir("/proc")))
    {
        while ((e = readdir(d))) if (isdigit((unsigned char)e->d_name[0])) p->ProcessCount++;
        closedir(d);
    }
    if ((f = fopen("/proc/loadavg", "r")))
    {
        if (fscanf(f, "%*s %*s %*s %u/%u", &running, &tasks) != 2) tasks = 0;
        fclose(f);
    }
    p->ThreadCount = tasks;
    OK(1);
}

BOOL EmptyWorkingSet(HANDLE process) { (void)process; OK(1); }

/* ---- ntdll ---------------------------------------------------------------- */

#define STATUS_SUCCESS 0
#define STATUS_INVALID_HANDLE ((int32_t)0xC0000008)

int32_t NtSuspendProcess(HANDLE h) { return kill((pid_t)h, SIGSTOP) == 0 ? STATUS_SUCCESS : STATUS_INVALID_HANDLE; }
int32_t NtResumeProcess(HANDLE h) { return kill((pid_t)h, SIGCONT) == 0 ? STATUS_SUCCESS : STATUS_INVALID_HANDLE; }

int32_t NtSetSystemInformation(int32_t infoClass, int32_t *info, int32_t length)
{
    (void)infoClass; (void)info; (void)length;
    return STATUS_SUCCESS;
}

/* 100 ns units: the default 15.625 ms tick, 0.5 ms at finest. */
static uint32_t timer_current = 156250;

int32_t NtQueryTimerResolution(uint32_t *minimum, uint32_t *maximum, uint32_t *current)
{
    *minimum = 156250;
    *maximum = 5000;
    *current = timer_current;
    return STATUS_SUCCESS;
}

int32_t NtSetTimerResolution(uint32_t desired, BOOL set, uint32_t *current)
{
    if (set) timer_current = desired < 5000 ? 5000 : desired > 156250 ? 156250 : desired;
    *current = timer_current;
    return STATUS_SUCCESS;
}

/* ---- advapi32 ------------------------------------------------------------- */

typedef struct { uint32_t Low; int32_t High; } LUID;

BOOL OpenProcessToken(HANDLE process, uint32_t access, HANDLE *token)
{
    (void)process; (void)access;
    *token = 1;
    OK(1);
}

BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, LUID *luid)
{
    (void)system; (void)name;
    luid->Low = 1;
    luid->High = 0;
    OK(1);
}

BOOL LookupPrivilegeValue(const WCHAR *system, const WCHAR *name, LUID *luid) { return LookupPrivilegeValueW(system, name, luid); }

BOOL AdjustTokenPrivileges(HANDLE token, BOOL disableAll, void *newState, uint32_t len, void *prev, void *retLen)
{
    (void)token; (void)disableAll; (void)newState; (void)len; (void)prev; (void)retLen;
    OK(1);
}

/* ---- powrprof ------------------------------------------------------------- */

typedef struct { uint32_t Number, MaxMhz, CurrentMhz, MhzLimit, MaxIdleState, CurrentIdleState; } PROCESSOR_POWER_INFORMATION;

int32_t CallNtPowerInformation(int32_t level, void *in, uint32_t inSize, void *out, uint32_t outSize)
{
    char path[128];
    (void)in; (void)inSize;
    if (level != 11 || !out) return (int32_t)0xC0000002;   /* STATUS_NOT_IMPLEMENTED */
    PROCESSOR_POWER_INFORMATION *p = out;
    uint32_t count = outSize / sizeof *p;
    for (uint32_t i = 0; i < count; i++)
    {
        double fallback = cpuinfo_mhz((int)i);
        long max, cur, lim;
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%u/cpufreq/cpuinfo_max_freq", i);
        max = read_long_file(path);
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%u/cpufreq/scaling_cur_freq", i);
        cur = read_long_file(path);
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%u/cpufreq/scaling_max_freq", i);
        lim = read_long_file(path);
        p[i].Number = i;
        p[i].MaxMhz = max > 0 ? (uint32_t)(max / 1000) : (uint32_t)fallback;
        p[i].CurrentMhz = cur > 0 ? (uint32_t)(cur / 1000) : (uint32_t)fallback;
        p[i].MhzLimit = lim > 0 ? (uint32_t)(lim / 1000) : p[i].MaxMhz;
        p[i].MaxIdleState = p[i].CurrentIdleState = 0;
    }
    return STATUS_SUCCESS;
}

/* ---- user32 / shcore: one stand-in monitor ---------------------------------- */

typedef struct {
    uint32_t cb;
    WCHAR DeviceName[32], DeviceString[128];
    uint32_t StateFlags;
    WCHAR DeviceID[128], DeviceKey[128];
} DISPLAY_DEVICEW;

typedef struct {
    WCHAR dmDeviceName[32];
    int16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    int32_t dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    int16_t dmLogPixels;
    int32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    int32_t dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEW;

static const int Modes[][3] = {
    { 1280, 720, 60 }, { 1280, 720, 120 }, { 1280, 720, 144 },
    { 1920, 1080, 60 }, { 1920, 1080, 120 }, { 1920, 1080, 144 },
};
#define MODE_COUNT ((int)(sizeof Modes / sizeof Modes[0]))
static const char *Adapter = "\\\\.\\DISPLAY1";

static void put_w(WCHAR *dst, size_t cap, const char *src)
{
    size_t i = 0;
    for (; src[i] && i + 1 < cap; i++) dst[i] = (WCHAR)(unsigned char)src[i];
    dst[i] = 0;
}

static int same_w(const WCHAR *w, const char *s)
{
    for (; *s; w++, s++) if (*w != (WCHAR)(unsigned char)*s) return 0;
    return *w == 0;
}

/* The mode lives in $QUARINIX_DISPLAY_STATE, else ~/.quarinix-display: "width height hz". */
static void state_path(char *buf, size_t cap)
{
    const char *env = getenv("QUARINIX_DISPLAY_STATE"), *home = getenv("HOME");
    if (env && *env) snprintf(buf, cap, "%s", env);
    else snprintf(buf, cap, "%s/.quarinix-display", home && *home ? home : "/tmp");
}

static void current_mode(int *w, int *h, int *hz)
{
    char path[512];
    FILE *f;
    *w = 1920; *h = 1080; *hz = 60;
    state_path(path, sizeof path);
    if ((f = fopen(path, "r")))
    {
        if (fscanf(f, "%d %d %d", w, h, hz) != 3) { *w = 1920; *h = 1080; *hz = 60; }
        fclose(f);
    }
}

BOOL EnumDisplayDevicesW(const WCHAR *device, uint32_t index, DISPLAY_DEVICEW *dd, uint32_t flags)
{
    (void)flags;
    if (index != 0) OK(0);
    memset(dd->DeviceName, 0, sizeof dd->DeviceName + sizeof dd->DeviceString);
    if (!device)
    {
        put_w(dd->DeviceName, 32, Adapter);
        put_w(dd->DeviceString, 128, "Stand-in display adapter");
        dd->StateFlags = 0x1 | 0x4;   /* attached to the desktop, primary */
    }
    else if (same_w(device, Adapter))
    {
        put_w(dd->DeviceName, 32, "\\\\.\\DISPLAY1\\Monitor0");
        put_w(dd->DeviceString, 128, "Stand-in 144Hz monitor");
        dd->StateFlags = 0x1;
    }
    else OK(0);
    put_w(dd->DeviceID, 128, "");
    put_w(dd->DeviceKey, 128, "");
    OK(1);
}

static void fill_mode(DEVMODEW *dm, int w, int h, int hz)
{
    dm->dmFields = 0x40000 | 0x80000 | 0x100000 | 0x400000 | 0x20;   /* bits, width, height, frequency, position */
    dm->dmPositionX = dm->dmPositionY = 0;
    dm->dmBitsPerPel = 32;
    dm->dmPelsWidth = w;
    dm->dmPelsHeight = h;
    dm->dmDisplayFrequency = hz;
}

BOOL EnumDisplaySettingsW(const WCHAR *device, int32_t mode, DEVMODEW *dm)
{
    int w, h, hz;
    if (device && !same_w(device, Adapter)) OK(0);
    if (mode < 0) { current_mode(&w, &h, &hz); fill_mode(dm, w, h, hz); OK(1); }
    if (mode >= MODE_COUNT) OK(0);
    fill_mode(dm, Modes[mode][0], Modes[mode][1], Modes[mode][2]);
    OK(1);
}

#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_BADMODE (-2)
#define CDS_TEST 0x2

int32_t ChangeDisplaySettingsExW(const WCHAR *device, DEVMODEW *dm, HANDLE hwnd, uint32_t flags, void *lparam)
{
    int w, h, hz;
    char path[512];
    FILE *f;
    (void)hwnd; (void)lparam;
    if (device && !same_w(device, Adapter)) return DISP_CHANGE_BADMODE;
    current_mode(&w, &h, &hz);
    if (dm->dmFields & 0x80000) w = dm->dmPelsWidth;
    if (dm->dmFields & 0x100000) h = dm->dmPelsHeight;
    if (dm->dmFields & 0x400000) hz = dm->dmDisplayFrequency;
    int found = 0;
    for (int i = 0; i < MODE_COUNT; i++)
        if (Modes[i][0] == w && Modes[i][1] == h && Modes[i][2] == hz) found = 1;
    if (!found) return DISP_CHANGE_BADMODE;
    if (flags & CDS_TEST) return DISP_CHANGE_SUCCESSFUL;
    state_path(path, sizeof path);
    if (!(f = fopen(path, "w"))) return -1;   /* DISP_CHANGE_FAILED */
    fprintf(f, "%d %d %d\n", w, h, hz);
    fclose(f);
    return DISP_CHANGE_SUCCESSFUL;
}

typedef struct { int32_t x, y; } POINT;

HANDLE MonitorFromPoint(POINT pt, uint32_t flags) { (void)pt; (void)flags; return 1; }

int32_t GetScaleFactorForMonitor(HANDLE monitor, int32_t *scale) { (void)monitor; *scale = 100; return 0; }
