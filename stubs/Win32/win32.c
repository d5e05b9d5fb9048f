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
