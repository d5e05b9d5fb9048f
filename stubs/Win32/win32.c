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
