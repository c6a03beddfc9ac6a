/* Stand-in for the Windows system functions that the agent's start path calls through DllImport
 * (kernel32, shell32, ...). Built into libwinapi.so by the build and mapped by the <dllmap> entries
 * of each assembly's .dll.config. Each function does on this machine what its caller needs. */
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef uint16_t WCHAR;

static char dll_directory[4096];

/* kernel32: native libraries are found through dllmap here; the folder is only remembered. */
BOOL SetDllDirectory(const char *path)
{
    strncpy(dll_directory, path ? path : "", sizeof(dll_directory) - 1);
    return 1;
}

/* shell32: there is no shell to tell that file associations or icons changed. */
void SHChangeNotify(int32_t eventId, uint32_t flags, const void *item1, const void *item2)
{
}
