/* Stand-in for the Windows API functions (KERNEL32.dll) that a run of the bridge reaches on this machine.
   Built by the build as libKERNEL32.dll.so, so the .NET loader finds the DllImports. */
#include <stdint.h>
#include <unistd.h>

static uintptr_t cookie;

static uintptr_t pointer_cookie(void)
{
    if (cookie == 0)
        cookie = ((uintptr_t)&cookie * 2654435761u) | 1;
    return cookie;
}

void *EncodePointer(void *ptr) { return (void *)((uintptr_t)ptr ^ pointer_cookie()); }

void *DecodePointer(void *ptr) { return (void *)((uintptr_t)ptr ^ pointer_cookie()); }

/* The running program's path; only the program's own module (NULL) is asked for. */
uint32_t GetModuleFileNameA(void *module, char *name, uint32_t size)
{
    ssize_t length = readlink("/proc/self/exe", name, size - 1);
    name[length < 0 ? 0 : length] = 0;
    return length < 0 ? 0 : (uint32_t)length;
}
