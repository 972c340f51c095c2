/* Stands in for Windows' kernel32.dll under Mono on Linux: global memory blocks are heap blocks
   and no Windows process can be opened. */
#include <stdint.h>
#include <stdlib.h>

typedef void *HANDLE;

HANDLE OpenProcess(unsigned rights, int inherit, unsigned id) { return 0; }
int CloseHandle(HANDLE handle) { return 1; }
HANDLE GetModuleHandleW(const uint16_t *name) { return (HANDLE)1; }
/* Blocks never move, so the handle is the address; GlobalFree returns null on success. */
HANDLE GlobalAlloc(unsigned flags, size_t size) { return calloc(1, size ? size : 1); }
void *GlobalLock(HANDLE memory) { return memory; }
int GlobalUnlock(HANDLE memory) { return 0; }
HANDLE GlobalFree(HANDLE memory) { free(memory); return 0; }
