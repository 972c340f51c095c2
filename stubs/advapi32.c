/* Stands in for Windows' advapi32.dll under Mono on Linux: no Windows process has a token, so
   token queries fail the way they do for a process that cannot be opened. */
#include <stdint.h>

typedef void *HANDLE;
static unsigned char count;
static uint32_t authority;

int OpenProcessToken(HANDLE process, unsigned rights, HANDLE *token) { *token = 0; return 0; }
int GetTokenInformation(HANDLE token, int info, void *data, int size, int *needed) { *needed = 0; return 0; }
/* Both point at zero: a SID without sub-authorities. */
unsigned char *GetSidSubAuthorityCount(void *sid) { return &count; }
uint32_t *GetSidSubAuthority(void *sid, unsigned index) { return &authority; }
