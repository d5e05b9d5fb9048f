/*
 * Stand-in for the Windows API functions (kernel32, wininet, advapi32, ntdll, dxgi) that the product's jobs call and
 * that Mono lacks: each does the plain Linux equivalent under the Windows contract (BOOL/HRESULT return, structures
 * laid out as Windows lays them out, the last error in errno, which Mono reads for SetLastError imports).
 * The build compiles it into libwin32.so; the .dll.config files beside it map just these functions to it (Mono dllmap).
 */
#include <errno.h>
#include <stdio.h>
#include <sys/stat.h>

typedef int BOOL;
typedef unsigned int DWORD;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_ALREADY_EXISTS 183
#define MOVEFILE_REPLACE_EXISTING 0x1

/* The Windows error of an errno. */
static int win32_error(int error)
{
    switch (error)
    {
    case ENOENT: case ENOTDIR: return ERROR_FILE_NOT_FOUND;
    case EEXIST: return ERROR_ALREADY_EXISTS;
    default: return ERROR_ACCESS_DENIED;
    }
}

/* kernel32 MoveFileEx (ANSI: Mono passes UTF-8): a rename, over an existing target only with MOVEFILE_REPLACE_EXISTING. */
BOOL MoveFileEx(const char *existing, const char *target, DWORD flags)
{
    struct stat info;
    if (!(flags & MOVEFILE_REPLACE_EXISTING) && stat(target, &info) == 0)
    {
        errno = ERROR_ALREADY_EXISTS;
        return 0;
    }
    if (rename(existing, target) != 0)
    {
        errno = win32_error(errno);
        return 0;
    }
    return 1;
}

/* ---- ntdll: the processor performance distribution and power information, from /proc/stat and the cpufreq files
 * (or /proc/cpuinfo's MHz) ---- */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define STATUS_SUCCESS 0x00000000u
#define STATUS_INVALID_INFO_CLASS 0xC0000003u
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004u
#define STATUS_BUFFER_TOO_SMALL 0xC0000023u
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define SystemProcessorPerformanceDistribution 100
#define ProcessorInformation 11
#define MAX_CPUS 1024

/* A number file of sysfs (decimal or 0x hex), -1 when it is missing. */
static long long read_number(const char *path)
{
    char text[64];
    FILE *file = fopen(path, "r");
    long long value = file && fgets(text, sizeof text, file) ? strtoll(text, NULL, 0) : -1;
    if (file)
        fclose(file);
    return value;
}

/* The online processors of /proc/stat: their numbers and their clock ticks so far (busy and idle); the count. */
static int cpu_ticks(int *numbers, unsigned long long *ticks)
{
    char line[512];
    int count = 0;
    FILE *file = fopen("/proc/stat", "r");
    while (file && count < MAX_CPUS && fgets(line, sizeof line, file))
    {
        unsigned long long t[8] = { 0 };
        if (line[3] < '0' || line[3] > '9' || sscanf(line, "cpu%d %llu %llu %llu %llu %llu %llu %llu %llu", &numbers[count],
                                                     &t[0], &t[1], &t[2], &t[3], &t[4], &t[5], &t[6], &t[7]) < 5)
            continue;
        ticks[count] = t[0] + t[1] + t[2] + t[3] + t[4] + t[5] + t[6] + t[7];
        count++;
    }
    if (file)
        fclose(file);
    return count;
}

/* A processor's current and highest MHz: cpufreq, else /proc/cpuinfo's "cpu MHz" for both, else 0. */
static void cpu_mhz(int cpu, DWORD *current, DWORD *max)
{
    char path[128], line[256];
    int processor = -1;
    double mhz;
    FILE *file;
    snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/cpufreq/cpuinfo_max_freq", cpu);
    long long high = read_number(path);
    snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/cpufreq/scaling_cur_freq", cpu);
    long long now = read_number(path);
    *current = *max = 0;
    if (high > 0 && now > 0)
    {
        *current = (DWORD)(now / 1000);
        *max = (DWORD)(high / 1000);
        return;
    }
    file = fopen("/proc/cpuinfo", "r");
    while (file && fgets(line, sizeof line, file))
        if (sscanf(line, "processor : %d", &processor) != 1 && processor == cpu &&
            sscanf(line, "cpu MHz : %lf", &mhz) == 1)
            *current = *max = (DWORD)mhz;
    if (file)
        fclose(file);
}

/* ntdll NtQuerySystemInformation, SystemProcessorPerformanceDistribution only: per processor one performance state,
 * its share of the highest frequency now, hit by the processor's clock ticks so far. */
unsigned int NtQuerySystemInformation(int information_class, void *buffer, int length, int *return_length)
{
    int numbers[MAX_CPUS];
    unsigned long long ticks[MAX_CPUS];
    if (information_class != SystemProcessorPerformanceDistribution)
        return STATUS_INVALID_INFO_CLASS;
    int count = cpu_ticks(numbers, ticks);
    /* ProcessorCount, Offsets[], then the processors' states from the next 8-byte boundary */
    int header = (4 + 4 * count + 7) & ~7, size = header + 24 * count;
    if (return_length)
        *return_length = size;
    if (!buffer || length < size)
        return STATUS_INFO_LENGTH_MISMATCH;
    memset(buffer, 0, size);
    *(uint32_t *)buffer = count;
    for (int i = 0; i < count; i++)
    {
        DWORD current, max;
        /* ProcessorNumber, StateCount, States[1] { ULONG64 Hits; UCHAR PercentFrequency; } */
        char *state = (char *)buffer + header + 24 * i;
        cpu_mhz(numbers[i], &current, &max);
        ((uint32_t *)buffer)[1 + i] = header + 24 * i;
        ((uint32_t *)state)[0] = numbers[i];
        ((uint32_t *)state)[1] = 1;
        *(uint64_t *)(state + 8) = ticks[i];
        state[16] = (char)(max ? (current * 100 / max > 255 ? 255 : current * 100 / max) : 0);
    }
    return STATUS_SUCCESS;
}

/* ntdll NtPowerInformation, ProcessorInformation only: a PROCESSOR_POWER_INFORMATION for each processor. */
unsigned int NtPowerInformation(int level, void *input, int input_length, DWORD *output, int output_length)
{
    int numbers[MAX_CPUS];
    unsigned long long ticks[MAX_CPUS];
    if (level != ProcessorInformation)
        return STATUS_INVALID_PARAMETER;
    int count = cpu_ticks(numbers, ticks);
    if (!output || output_length < 24 * count)
        return STATUS_BUFFER_TOO_SMALL;
    for (int i = 0; i < count; i++, output += 6) /* Number, MaxMhz, CurrentMhz, MhzLimit, MaxIdleState, CurrentIdleState */
    {
        output[0] = numbers[i];
        cpu_mhz(numbers[i], &output[2], &output[1]);
        output[3] = output[1];
        output[4] = output[5] = 0;
    }
    return STATUS_SUCCESS;
}
