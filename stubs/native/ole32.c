/* Stand-in for Windows' ole32.dll, which can't be had here: CLSIDFromProgID. No COM class is
   registered on this machine (there is no PowerPoint), so every name is answered with
   CO_E_CLASSSTRING, as Windows answers for a name that no program registered. */
#include <stdint.h>
#include <string.h>

int32_t CLSIDFromProgID(const uint16_t *progId, unsigned char clsid[16])
{
    (void)progId;
    memset(clsid, 0, 16);
    return (int32_t)0x800401F3u;
}
