// Stand-in for Windows' kernel32 GlobalMemoryStatusEx: built by Stubs.csproj as kernel32.dll beside
// the plug-in, so its unchanged DllImport finds it. Fills the one field the plug-in reads,
// ullTotalPhys, from this machine's memory (sysinfo); like the real call it needs dwLength set to the
// struct's size first.
#include <stdint.h>
#include <sys/sysinfo.h>

typedef struct
{
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int32_t GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo s;
    if (m->dwLength != sizeof *m || sysinfo(&s) != 0) return 0;
    m->ullTotalPhys = (uint64_t)s.totalram * s.mem_unit;
    return 1;
}
