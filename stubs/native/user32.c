/* Stand-in for user32.dll off Windows: GetSystemMetrics(SM_REMOTESESSION) is non-zero when
   SESSIONNAME names a Remote Desktop session (RDP-Tcp#N), as Windows sets it. */
#include <stdlib.h>
#include <string.h>

#define SM_REMOTESESSION 0x1000

int GetSystemMetrics(int index)
{
    const char *session = getenv("SESSIONNAME");
    return index == SM_REMOTESESSION && session && strncmp(session, "RDP-Tcp#", 8) == 0;
}
