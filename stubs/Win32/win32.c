/*
 * Stand-in for the Windows API functions (kernel32, wininet, advapi32, ntdll, dxgi) that the product's jobs call and
 * that Mono lacks: each does the plain Linux equivalent under the Windows contract (BOOL/HRESULT return, structures
 * laid out as Windows lays them out, the last error in errno, which Mono reads for SetLastError imports, and in what
 * GetLastError answers).
 * The build compiles it into libwin32.so; the .dll.config files beside it map just these functions to it (Mono dllmap).
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <ifaddrs.h>
#include <limits.h>
#include <mntent.h>
#include <net/if.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/sysmacros.h>
#include <sys/utsname.h>
#include <unistd.h>

typedef int BOOL;
typedef unsigned int DWORD;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_ALREADY_EXISTS 183
#define MOVEFILE_REPLACE_EXISTING 0x1

/* The first line of file (in folder dir), "" when there is none; and the number it starts with (decimal or 0x hex), 0 when
   there is none. */
static char *sys_text(const char *dir, const char *file, char *text, int size)
{
    char path[PATH_MAX];
    FILE *stream;
    snprintf(path, sizeof path, "%s/%s", dir, file);
    text[0] = 0;
    if ((stream = fopen(path, "r")))
    {
        if (!fgets(text, size, stream))
            text[0] = 0;
        fclose(stream);
    }
    text[strcspn(text, "\n")] = 0;
    return text;
}

static long long sys_number(const char *dir, const char *file)
{
    char text[64];
    return strtoll(sys_text(dir, file, text, sizeof text), NULL, 0);
}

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

/* The thread's last error, which Vanara reads through kernel32 GetLastError (and Mono through errno). */
static __thread DWORD last_error;

/* Sets the last error; 0 (FALSE), for the caller's failure. */
static int fail(DWORD error)
{
    errno = last_error = error;
    return 0;
}

/* kernel32 MoveFileEx (ANSI: Mono passes UTF-8): a rename, over an existing target only with MOVEFILE_REPLACE_EXISTING. */
BOOL MoveFileEx(const char *existing, const char *target, DWORD flags)
{
    struct stat info;
    if (!(flags & MOVEFILE_REPLACE_EXISTING) && stat(target, &info) == 0)
        return fail(ERROR_ALREADY_EXISTS);
    if (rename(existing, target) != 0)
        return fail(win32_error(errno));
    return 1;
}

/* ---- The engine's (011) and the System Update add-in's (003) calls ---- */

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
        return fail(win32_error(errno));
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

#define STATUS_SUCCESS 0x00000000u
#define STATUS_INVALID_INFO_CLASS 0xC0000003u
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004u
#define STATUS_BUFFER_TOO_SMALL 0xC0000023u
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define SystemProcessorPerformanceDistribution 100
#define ProcessorInformation 11
#define MAX_CPUS 1024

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
    snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/cpufreq", cpu);
    long long high = sys_number(path, "cpuinfo_max_freq");
    long long now = sys_number(path, "scaling_cur_freq");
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
        snprintf(path, sizeof path, "/sys/class/drm/card%d/device", card);
        long long vendor = sys_number(path, "vendor");
        long long device = sys_number(path, "device");
        if (vendor <= 0 || device <= 0)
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

/* ---- The Core add-in (010) and its install hook (007): Vanara.PInvoke.Kernel32's functions, kernel32's firmware and
 * OOBE calls. A drive is a file system mounted from a block device: C: the first in /proc/mounts, D: the next device,
 * ...; disk N (\\.\PhysicalDriveN) the N-th device of /sys/block by name; a handle is a file descriptor. ---- */

typedef intptr_t HANDLE;
typedef unsigned char BYTE;

#define ERROR_INVALID_FUNCTION 1
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ENVVAR_NOT_FOUND 203
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000
#ifndef O_PATH
#define O_PATH 010000000 /* Linux's, which <fcntl.h> names with _GNU_SOURCE only */
#endif
#define IOCTL_DISK_GET_DRIVE_GEOMETRY 0x00070000
#define IOCTL_DISK_GET_DRIVE_GEOMETRY_EX 0x000700a0
#define IOCTL_STORAGE_QUERY_PROPERTY 0x002d1400
#define IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS 0x00560000

typedef struct { BYTE ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag; DWORD BatteryLifeTime, BatteryFullLifeTime; } SYSTEM_POWER_STATUS;
typedef struct { DWORD DiskNumber; long long StartingOffset, ExtentLength; } DISK_EXTENT;
typedef struct { DWORD NumberOfDiskExtents; DISK_EXTENT Extents[1]; } VOLUME_DISK_EXTENTS;
typedef struct { long long Cylinders; int MediaType; DWORD TracksPerCylinder, SectorsPerTrack, BytesPerSector; } DISK_GEOMETRY;
typedef struct { DISK_GEOMETRY Geometry; long long DiskSize; BYTE Data[1]; } DISK_GEOMETRY_EX;
typedef struct { int PropertyId, QueryType; BYTE AdditionalParameters[1]; } STORAGE_PROPERTY_QUERY;
typedef struct { DWORD Version, Size; BYTE DeviceType, DeviceTypeModifier, RemovableMedia, CommandQueueing;
                 DWORD VendorIdOffset, ProductIdOffset, ProductRevisionOffset, SerialNumberOffset; int BusType;
                 DWORD RawPropertiesLength; BYTE RawDeviceProperties[1]; } STORAGE_DEVICE_DESCRIPTOR;
typedef struct { DWORD Version, Size; BYTE IncursSeekPenalty; } DEVICE_SEEK_PENALTY_DESCRIPTOR;

/* kernel32 GetLastError. */
DWORD GetLastError(void)
{
    return last_error;
}

/* Drive 'C' + index: copies its mount point into dir, answers whether there is one. */
static int drive(int index, char *dir)
{
    FILE *mounts = setmntent("/proc/mounts", "r");
    struct mntent *entry;
    struct stat info;
    dev_t devices[24];
    int count = 0, i;
    while (mounts && count <= index && count < 24 && (entry = getmntent(mounts)))
    {
        if (strncmp(entry->mnt_fsname, "/dev/", 5) != 0 || stat(entry->mnt_dir, &info) != 0)
            continue;
        for (i = 0; i < count && devices[i] != info.st_dev; i++)
            ;
        if (i < count)
            continue;
        if (count == index)
            strcpy(dir, entry->mnt_dir);
        devices[count++] = info.st_dev;
    }
    if (mounts)
        endmntent(mounts);
    return index >= 0 && count > index;
}

static int named(const struct dirent *entry)
{
    return entry->d_name[0] != '.';
}

/* Disk number (number >= 0): copies its name into name; else the number of the disk name. -1 when there is none. */
static int disk(char *name, int number)
{
    struct dirent **disks = NULL;
    int count = scandir("/sys/block", &disks, named, alphasort), i, found = -1;
    for (i = 0; i < count; free(disks[i++]))
        if (number < 0 ? strcmp(disks[i]->d_name, name) == 0 : i == number)
            found = i, strcpy(name, disks[i]->d_name);
    free(disks);
    return found;
}

/* A Windows name as a Linux path: drive X: (X:\, the volume \\.\X:) is its mount point, \\.\PhysicalDriveN the
 * /sys/block folder of disk N, any other name the path itself. */
static char *linux_path(const char *name, char *path)
{
    if (strncmp(name, "\\\\.\\PhysicalDrive", 17) == 0)
        return disk(strcpy(path, "/sys/block/") + 11, atoi(name + 17)) >= 0 ? path : NULL;
    if (strncmp(name, "\\\\.\\", 4) == 0)
        name += 4;
    if (isalpha(name[0]) && name[1] == ':' && (!name[2] || strcmp(name + 2, "\\") == 0))
        return drive(toupper(name[0]) - 'C', path) ? path : NULL;
    return strcpy(path, name);
}

/* Vanara kernel32 GetSystemWow64Directory: a 64-bit system's folder of 32-bit libraries (Debian's lib32); a 32-bit
 * system has none. */
DWORD GetSystemWow64Directory(char *buffer, DWORD size)
{
    static const char folder[] = "/usr/lib32";
    struct utsname system;
    if (uname(&system) != 0 || !strstr(system.machine, "64"))
        return fail(ERROR_CALL_NOT_IMPLEMENTED);
    if (size < sizeof folder)
        return sizeof folder;
    strcpy(buffer, folder);
    return sizeof folder - 1;
}

/* Vanara kernel32 GetSystemPowerStatus, from /sys/class/power_supply: on AC unless a battery discharges and no supply
 * is online (a machine without battery, 128, runs on AC). Linux has no battery saver (SystemStatusFlag 0). */
BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    DIR *supplies = opendir("/sys/class/power_supply");
    struct dirent *entry;
    char dir[PATH_MAX], text[32];
    int online = 0, discharging = 0, charging = 0;
    long long capacity = -1, now = 0, full = 0, rate = 0;
    while (supplies && (entry = readdir(supplies)))
    {
        if (!named(entry))
            continue;
        snprintf(dir, sizeof dir, "/sys/class/power_supply/%s", entry->d_name);
        if (strcmp(sys_text(dir, "type", text, sizeof text), "Battery") != 0)
            online |= sys_number(dir, "online") > 0;
        else if (sys_number(dir, "present") && strcmp(sys_text(dir, "scope", text, sizeof text), "Device") != 0)
        {
            capacity = sys_number(dir, "capacity");
            discharging = strcmp(sys_text(dir, "status", text, sizeof text), "Discharging") == 0;
            charging = strcmp(text, "Charging") == 0;
            now = sys_number(dir, "energy_now") + sys_number(dir, "charge_now");
            full = sys_number(dir, "energy_full") + sys_number(dir, "charge_full");
            rate = sys_number(dir, "power_now") + sys_number(dir, "current_now");
        }
    }
    if (supplies)
        closedir(supplies);
    status->ACLineStatus = online || !discharging;
    status->BatteryFlag = capacity < 0 ? 128 : (capacity > 66) | (capacity < 33) << 1 | (capacity < 5) << 2 | charging << 3;
    status->BatteryLifePercent = capacity < 0 ? 255 : capacity;
    status->SystemStatusFlag = 0;
    status->BatteryLifeTime = discharging && rate > 0 ? now * 3600 / rate : (DWORD)-1;
    status->BatteryFullLifeTime = discharging && rate > 0 ? full * 3600 / rate : (DWORD)-1;
    return 1;
}

/* Vanara kernel32 CreateSymbolicLink (ANSI, UTF-8): symlink. */
BOOL CreateSymbolicLink(const char *link, const char *target, DWORD flags)
{
    if (symlink(target, link) != 0)
        return fail(win32_error(errno));
    errno = last_error = 0;
    return 1;
}

/* Vanara kernel32 CreateFile: open (Linux has no share modes); a directory opens for reading, as a volume does. */
HANDLE CreateFile(const char *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, HANDLE template)
{
    static const int creation[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    int reads = (access & 0x90000001) != 0, writes = (access & 0x50000006) != 0; /* GENERIC_READ/ALL, FILE_READ_DATA ... */
    int mode = (writes ? reads ? O_RDWR : O_WRONLY : O_RDONLY) | (flags & FILE_FLAG_OPEN_REPARSE_POINT ? O_PATH | O_NOFOLLOW : 0);
    char path[PATH_MAX];
    int file;
    if (disposition < 1 || disposition > 5)
        return fail(ERROR_INVALID_PARAMETER) - 1; /* INVALID_HANDLE_VALUE */
    if (!linux_path(name, path))
        return fail(ERROR_FILE_NOT_FOUND) - 1;
    if ((file = open(path, mode | creation[disposition], 0666)) < 0 && errno == EISDIR)
        file = open(path, O_RDONLY);
    if (file < 0)
        return fail(win32_error(errno)) - 1;
    errno = last_error = 0;
    return file;
}

/* Vanara kernel32 CloseHandle. */
BOOL CloseHandle(HANDLE handle)
{
    return close(handle) == 0 ? 1 : fail(ERROR_INVALID_HANDLE);
}

/* Vanara kernel32 GetFinalPathNameByHandle: the path of an open file (a Linux path has no volume to name). */
DWORD GetFinalPathNameByHandle(HANDLE file, char *path, DWORD size, DWORD flags)
{
    char link[64], target[PATH_MAX];
    ssize_t length;
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)file);
    if ((length = readlink(link, target, sizeof target - 1)) < 0)
        return fail(ERROR_INVALID_HANDLE);
    if ((DWORD)length >= size)
        return length + 1;
    memcpy(path, target, length);
    path[length] = 0;
    return length;
}

/* Vanara kernel32 GetLogicalDriveStrings: "C:\", "D:\", ... each ended by a null, then a null. */
DWORD GetLogicalDriveStrings(DWORD size, char *buffer)
{
    char dir[PATH_MAX];
    DWORD count = 0, i;
    while (drive(count, dir))
        count++;
    if (size < 4 * count + 1)
        return 4 * count + 1;
    for (i = 0; i < count; i++)
        memcpy(buffer + 4 * i, (char[]){ 'C' + i, ':', '\\', 0 }, 4);
    buffer[4 * count] = 0;
    return 4 * count;
}

/* Vanara kernel32 GetDiskFreeSpaceEx: statvfs of the folder (a drive: its mount point). */
BOOL GetDiskFreeSpaceEx(const char *name, unsigned long long *available, unsigned long long *total, unsigned long long *free)
{
    char path[PATH_MAX];
    struct statvfs fs;
    if (!linux_path(name ? name : ".", path))
        return fail(ERROR_PATH_NOT_FOUND);
    if (statvfs(path, &fs) != 0)
        return fail(errno == EACCES ? ERROR_ACCESS_DENIED : ERROR_PATH_NOT_FOUND);
    if (available)
        *available = (unsigned long long)fs.f_bavail * fs.f_frsize;
    if (total)
        *total = (unsigned long long)fs.f_blocks * fs.f_frsize;
    if (free)
        *free = (unsigned long long)fs.f_bfree * fs.f_frsize;
    return 1;
}

/* The bus of a disk, from its /sys/devices path. */
static int bus_type(const char *disk)
{
    static const struct { const char *part; int type; } buses[] = {
        { "/usb", 7 }, { "/nvme", 17 }, { "/ata", 11 }, { "/mmc", 13 }, { "/virtual/", 14 }, { "/host", 1 } };
    unsigned i;
    for (i = 0; i < sizeof buses / sizeof buses[0]; i++)
        if (strstr(disk, buses[i].part))
            return buses[i].type;
    return 0;
}

/* Vanara kernel32 DeviceIoControl, for the IOCTLs of a volume's or disk's handle that DiskInfoHelper sends: from
 * /sys/block (the device behind the handle: a disk's folder there, a device itself, else the one a file is on);
 * a disk's geometry is what Windows reports when the disk gives none (255 heads, 63 sectors a track). */
BOOL DeviceIoControl(HANDLE device, DWORD code, void *in, DWORD in_size, void *out, DWORD out_size, DWORD *returned, void *overlapped)
{
    union { VOLUME_DISK_EXTENTS extents; DISK_GEOMETRY_EX geometry; STORAGE_DEVICE_DESCRIPTOR descriptor;
            DEVICE_SEEK_PENALTY_DESCRIPTOR penalty; char bytes[2048]; } answer = { 0 };
    static const char *strings[][2] = { { "device/vendor" }, { "device/model" }, { "device/rev", "device/firmware_rev" }, { "device/serial", "serial" } };
    const STORAGE_PROPERTY_QUERY *query = in;
    char link[64], sys[PATH_MAX], disk_dir[PATH_MAX], text[256];
    struct stat info;
    DWORD size, least, i;
    dev_t id;
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)device);
    if (fstat(device, &info) != 0 || !realpath(link, sys))
        return fail(ERROR_INVALID_HANDLE);
    id = S_ISBLK(info.st_mode) ? info.st_rdev : info.st_dev;
    snprintf(link, sizeof link, "/sys/dev/block/%u:%u", major(id), minor(id));
    if (strncmp(sys, "/sys/devices/", 13) != 0 && !realpath(link, sys))
        return fail(ERROR_INVALID_FUNCTION);
    strcpy(disk_dir, sys);
    if (sys_number(sys, "partition"))
        *strrchr(disk_dir, '/') = 0;
    switch (code)
    {
    case IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS:
        answer.extents.NumberOfDiskExtents = 1;
        answer.extents.Extents[0].DiskNumber = disk(strrchr(disk_dir, '/') + 1, -1);
        answer.extents.Extents[0].StartingOffset = sys_number(sys, "partition") ? sys_number(sys, "start") * 512 : 0;
        answer.extents.Extents[0].ExtentLength = sys_number(sys, "size") * 512;
        size = least = sizeof(VOLUME_DISK_EXTENTS);
        break;
    case IOCTL_DISK_GET_DRIVE_GEOMETRY:
    case IOCTL_DISK_GET_DRIVE_GEOMETRY_EX:
        answer.geometry.Geometry.MediaType = sys_number(disk_dir, "removable") ? 11 : 12; /* RemovableMedia : FixedMedia */
        answer.geometry.Geometry.TracksPerCylinder = 255;
        answer.geometry.Geometry.SectorsPerTrack = 63;
        answer.geometry.Geometry.BytesPerSector = sys_number(disk_dir, "queue/logical_block_size");
        answer.geometry.DiskSize = sys_number(disk_dir, "size") * 512;
        answer.geometry.Geometry.Cylinders = answer.geometry.DiskSize / (255 * 63 * answer.geometry.Geometry.BytesPerSector);
        size = least = code == IOCTL_DISK_GET_DRIVE_GEOMETRY ? sizeof(DISK_GEOMETRY) : offsetof(DISK_GEOMETRY_EX, Data);
        break;
    case IOCTL_STORAGE_QUERY_PROPERTY:
        if (!query || in_size < offsetof(STORAGE_PROPERTY_QUERY, AdditionalParameters))
            return fail(ERROR_INVALID_PARAMETER);
        if (query->PropertyId == 7) /* StorageDeviceSeekPenaltyProperty */
        {
            answer.penalty.Version = answer.penalty.Size = size = least = sizeof(DEVICE_SEEK_PENALTY_DESCRIPTOR);
            answer.penalty.IncursSeekPenalty = sys_number(disk_dir, "queue/rotational") != 0;
            break;
        }
        if (query->PropertyId != 0) /* StorageDeviceProperty */
            return fail(ERROR_NOT_SUPPORTED);
        answer.descriptor.Version = size = sizeof(STORAGE_DEVICE_DESCRIPTOR);
        answer.descriptor.DeviceType = sys_number(disk_dir, "device/type"); /* SCSI peripheral type: 0 a disk */
        answer.descriptor.RemovableMedia = sys_number(disk_dir, "removable") != 0;
        answer.descriptor.CommandQueueing = sys_number(disk_dir, "device/queue_depth") > 1;
        answer.descriptor.BusType = bus_type(disk_dir);
        for (i = 0; i < 4; i++)
            if (*sys_text(disk_dir, strings[i][0], text, sizeof text) || (strings[i][1] && *sys_text(disk_dir, strings[i][1], text, sizeof text)))
            {
                (&answer.descriptor.VendorIdOffset)[i] = size; /* the four offsets, one after the other */
                size += strlen(strcpy(answer.bytes + size, text)) + 1;
            }
        answer.descriptor.Size = size;
        least = 2 * sizeof(DWORD); /* STORAGE_DESCRIPTOR_HEADER: a smaller buffer gets the start */
        break;
    default:
        return fail(ERROR_INVALID_FUNCTION);
    }
    if (out_size < least)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(out, answer.bytes, *returned = size < out_size ? size : out_size);
    return 1;
}

/* kernel32 GetFirmwareType: FirmwareTypeUefi (2) when the kernel was booted by UEFI, else FirmwareTypeBios (1). */
BOOL GetFirmwareType(int *type)
{
    *type = access("/sys/firmware/efi", F_OK) == 0 ? 2 : 1;
    return 1;
}

/* kernel32 GetFirmwareEnvironmentVariableExW: the UEFI variable's file in efivarfs (name-guid; its first 4 bytes are the
 * attributes). */
DWORD GetFirmwareEnvironmentVariableExW(const unsigned short *name, const unsigned short *guid, void *buffer, DWORD size, DWORD *attributes)
{
    char path[PATH_MAX] = "/sys/firmware/efi/efivars/", *end = path + strlen(path);
    FILE *file;
    DWORD attribute, length;
    int more;
    if (access("/sys/firmware/efi", F_OK) != 0)
        return fail(ERROR_INVALID_FUNCTION);
    for (; *name && end < path + 200; name++)
        *end++ = *name;
    for (*end++ = '-'; *guid && end < path + 300; guid++)
        if (*guid != '{' && *guid != '}')
            *end++ = tolower(*guid);
    *end = 0;
    if (!(file = fopen(path, "rb")))
        return fail(errno == ENOENT ? ERROR_ENVVAR_NOT_FOUND : win32_error(errno));
    length = fread(&attribute, 1, 4, file) == 4 ? fread(buffer, 1, size, file) : 0;
    more = fgetc(file) != EOF;
    fclose(file);
    if (more)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    if (attributes)
        *attributes = attribute;
    return length;
}

/* kernel32 OOBEComplete: set-up is complete once the machine has its identity (systemd's first boot writes
 * /etc/machine-id). */
BOOL OOBEComplete(BOOL *complete)
{
    char id[64];
    *complete = strlen(sys_text("/etc", "machine-id", id, sizeof id)) == 32;
    return 1;
}
