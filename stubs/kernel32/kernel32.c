/* Stand-in for the one kernel32.dll call RecorderCheck makes, for Mono off Windows, where Mono's
   own kernel32 mapping lacks it. SetDefaultDllDirectories accepts the LOAD_LIBRARY_SEARCH_* flags
   (0x100 to 0x1000) and refuses any other bit with errno set, which SetLastError reports. */
#include <errno.h>

int SetDefaultDllDirectories(unsigned int flags)
{
    if (flags & ~0x1F00u)
    {
        errno = EINVAL;
        return 0;
    }
    return 1;
}
