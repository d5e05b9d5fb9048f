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

/* ---- The engine's (011) and the System Update add-in's (003) calls ---- */
#include <ifaddrs.h>
#include <net/if.h>
#include <string.h>
#include <sys/socket.h>

#define ERROR_INVALID_PARAMETER 87
#define INTERNET_CONNECTION_LAN 0x02

/* wininet InternetGetConnectedState: connected through the LAN when a non-loopback interface is up and running with an
   address. */
BOOL InternetGetConnectedState(DWORD *flags, DWORD reserved)
{
    struct ifaddrs *list, *entry;
    BOOL connected = 0;
    if (getifaddrs(&list) == 0)
    {
        for (entry = list; entry; entry = entry->ifa_next)
            if (entry->ifa_addr && (entry->ifa_addr->sa_family == AF_INET || entry->ifa_addr->sa_family == AF_INET6)
                && (entry->ifa_flags & (IFF_UP | IFF_RUNNING | IFF_LOOPBACK)) == (IFF_UP | IFF_RUNNING))
                connected = 1;
        freeifaddrs(list);
    }
    *flags = connected ? INTERNET_CONNECTION_LAN : 0;
    return connected;
}

/* kernel32 GetShortPathName (ANSI: Mono passes UTF-8): Linux keeps no 8.3 names, so an existing path (each '\' a
   separator, as Windows reads it) comes back as given: its length, or the size needed when the buffer is too small. */
DWORD GetShortPathName(const char *path, char *shortPath, DWORD size)
{
    DWORD length = strlen(path);
    char name[length + 1];
    struct stat info;
    for (DWORD i = 0; i <= length; i++)
        name[i] = path[i] == '\\' ? '/' : path[i];
    if (stat(name, &info) != 0)
    {
        errno = win32_error(errno);
        return 0;
    }
    if (length >= size)
        return length + 1;
    memcpy(shortPath, path, length + 1);
    return length;
}

/* advapi32 EventRegister / EventWrite / EventUnregister: no trace session listens here, so a provider gets a handle of
   its own and its events are accepted. */
DWORD EventRegister(const void *providerId, void *callback, void *context, unsigned long long *handle)
{
    static unsigned long long last;
    if (!providerId || !handle)
        return ERROR_INVALID_PARAMETER;
    *handle = __atomic_add_fetch(&last, 1, __ATOMIC_SEQ_CST);
    return 0;
}

DWORD EventWrite(unsigned long long handle, const void *descriptor, DWORD count, const void *data)
{
    return descriptor && (data || !count) ? 0 : ERROR_INVALID_PARAMETER;
}

DWORD EventUnregister(unsigned long long handle)
{
    return 0;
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

/* ---- dxgi: CreateDXGIFactory1, a factory of the machine's display adapters (/sys/class/drm cardN, by their PCI vendor
 * and device ids) and, as Windows always has, the software adapter. Of its COM methods those that SharpDX.DXGI calls
 * to list them are done (IUnknown, IDXGIFactory1::EnumAdapters1, IDXGIAdapter1::GetDesc1); the others answer
 * E_NOTIMPL. An adapter's LUID is its card number + 1 (the software adapter's: high part 1, low part 0), as the PDH
 * stand-in names them. ---- */
typedef int HRESULT;
typedef HRESULT (*com_method)(void);
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define DXGI_ERROR_NOT_FOUND ((HRESULT)0x887A0002)
#define DXGI_ADAPTER_FLAG_SOFTWARE 2
#define MAX_ADAPTERS 16

typedef struct
{
    uint16_t Description[128];
    uint32_t VendorId, DeviceId, SubSysId, Revision;
    size_t DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
    uint32_t AdapterLuidLowPart;
    int32_t AdapterLuidHighPart;
    uint32_t Flags;
} DXGI_ADAPTER_DESC1;

/* A factory (the adapters it lists) or an adapter (its own description). */
typedef struct
{
    com_method *vtable;
    int references;
    const GUID *iids; /* the object's IDXGIFactory/IDXGIFactory1 or IDXGIAdapter/IDXGIAdapter1 */
    unsigned int count;
    DXGI_ADAPTER_DESC1 adapters[MAX_ADAPTERS];
} dxgi_object;

static const GUID iid_unknown = { 0x00000000, 0x0000, 0x0000, { 0xc0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID iid_object = { 0xaec22fb8, 0x76f3, 0x4639, { 0x9b, 0xe0, 0x28, 0xeb, 0x43, 0xa6, 0x7a, 0x2e } };
static const GUID iid_factory[2] = { { 0x7b7166ec, 0x21c7, 0x44ae, { 0xb2, 0x1a, 0xc9, 0xae, 0x32, 0x1a, 0xe3, 0x69 } },
                                     { 0x770aae78, 0xf26f, 0x4dba, { 0xa8, 0x29, 0x25, 0x3c, 0x83, 0xd1, 0xb3, 0x87 } } };
static const GUID iid_adapter[2] = { { 0x2411e7e1, 0x12ac, 0x4ccf, { 0xbd, 0x14, 0x97, 0x98, 0xe8, 0x53, 0x4d, 0xc0 } },
                                     { 0x29038f61, 0x3839, 0x4626, { 0x91, 0xfd, 0x08, 0x68, 0x79, 0x01, 0x1a, 0x05 } } };

static HRESULT dxgi_not_implemented(void)
{
    return E_NOTIMPL;
}

static unsigned int dxgi_add_ref(dxgi_object *self)
{
    return __sync_add_and_fetch(&self->references, 1);
}

static unsigned int dxgi_release(dxgi_object *self)
{
    int references = __sync_sub_and_fetch(&self->references, 1);
    if (references == 0)
        free(self);
    return references;
}

static HRESULT dxgi_query_interface(dxgi_object *self, const GUID *iid, void **out)
{
    if (!memcmp(iid, &iid_unknown, sizeof *iid) || !memcmp(iid, &iid_object, sizeof *iid) ||
        !memcmp(iid, &self->iids[0], sizeof *iid) || !memcmp(iid, &self->iids[1], sizeof *iid))
    {
        dxgi_add_ref(self);
        *out = self;
        return S_OK;
    }
    *out = NULL;
    return E_NOINTERFACE;
}

static HRESULT dxgi_get_desc1(dxgi_object *self, DXGI_ADAPTER_DESC1 *desc)
{
    if (!desc)
        return E_INVALIDARG;
    *desc = self->adapters[0];
    return S_OK;
}

/* IUnknown 0-2, IDXGIObject 3-6, IDXGIAdapter 7-9 (EnumOutputs, GetDesc, CheckInterfaceSupport), IDXGIAdapter1 10 */
static com_method adapter_vtable[11] = { [0 ... 10] = dxgi_not_implemented, [0] = (com_method)dxgi_query_interface,
                                         [1] = (com_method)dxgi_add_ref, [2] = (com_method)dxgi_release,
                                         [10] = (com_method)dxgi_get_desc1 };

static dxgi_object *dxgi_new(com_method *vtable, const GUID *iids)
{
    dxgi_object *object = calloc(1, sizeof *object);
    if (object)
    {
        object->vtable = vtable;
        object->references = 1;
        object->iids = iids;
    }
    return object;
}

static HRESULT dxgi_enum_adapters1(dxgi_object *self, unsigned int index, dxgi_object **adapter)
{
    if (!adapter)
        return E_INVALIDARG;
    *adapter = index < self->count ? dxgi_new(adapter_vtable, iid_adapter) : NULL;
    if (!*adapter)
        return index < self->count ? E_OUTOFMEMORY : DXGI_ERROR_NOT_FOUND;
    (*adapter)->count = 1;
    (*adapter)->adapters[0] = self->adapters[index];
    return S_OK;
}

/* IUnknown 0-2, IDXGIObject 3-6, IDXGIFactory 7-11 (EnumAdapters, ..., CreateSoftwareAdapter), IDXGIFactory1 12-13 */
static com_method factory_vtable[14] = { [0 ... 13] = dxgi_not_implemented, [0] = (com_method)dxgi_query_interface,
                                         [1] = (com_method)dxgi_add_ref, [2] = (com_method)dxgi_release,
                                         [7] = (com_method)dxgi_enum_adapters1, [12] = (com_method)dxgi_enum_adapters1 };

static void dxgi_describe(DXGI_ADAPTER_DESC1 *desc, const char *name, uint32_t vendor, uint32_t device, uint32_t luid_low,
                          int32_t luid_high)
{
    for (int i = 0; name[i] && i < 127; i++)
        desc->Description[i] = (unsigned char)name[i];
    desc->VendorId = vendor;
    desc->DeviceId = device;
    desc->AdapterLuidLowPart = luid_low;
    desc->AdapterLuidHighPart = luid_high;
}

/* dxgi CreateDXGIFactory1 */
HRESULT CreateDXGIFactory1(const GUID *iid, void **factory)
{
    char path[128], name[128];
    dxgi_object *self;
    *factory = NULL;
    if (memcmp(iid, &iid_factory[0], sizeof *iid) && memcmp(iid, &iid_factory[1], sizeof *iid))
        return E_NOINTERFACE;
    if (!(self = dxgi_new(factory_vtable, iid_factory)))
        return E_OUTOFMEMORY;
    for (int card = 0; card < 64 && self->count < MAX_ADAPTERS - 1; card++)
    {
        snprintf(path, sizeof path, "/sys/class/drm/card%d/device/vendor", card);
        long long vendor = read_number(path);
        snprintf(path, sizeof path, "/sys/class/drm/card%d/device/device", card);
        long long device = read_number(path);
        if (vendor < 0 || device < 0)
            continue;
        snprintf(name, sizeof name, "%sPCI\\VEN_%04llX&DEV_%04llX", vendor == 0x10de ? "NVIDIA " : vendor == 0x1002 ?
                 "AMD " : vendor == 0x8086 ? "Intel " : "", vendor, device);
        dxgi_describe(&self->adapters[self->count++], name, vendor, device, card + 1, 0);
    }
    dxgi_describe(&self->adapters[self->count], "Microsoft Basic Render Driver", 0x1414, 0x8c, 0x0, 0x1);
    self->adapters[self->count++].Flags = DXGI_ADAPTER_FLAG_SOFTWARE;
    *factory = self;
    return S_OK;
}
