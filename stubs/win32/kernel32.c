/* A stand-in for Windows' kernel32.dll, built as libkernel32.so beside ModernPlayer.exe on every OS
 * but Windows, where Mono finds it for [DllImport("kernel32.dll")]. It holds only LocalFree, for what
 * the crypt32 stand-in hands out, and SetThreadExecutionState, which keeps the flags it is given and
 * returns the ones before; nothing here keeps the machine awake. */
#include <stdint.h>
#include <stdlib.h>

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

static _Thread_local uint32_t state = 0x80000000u;   /* ES_CONTINUOUS */

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t before = state;
    state = flags;
    return before;
}
