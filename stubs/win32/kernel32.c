/* Stand-in for Windows kernel32.dll on Linux (libkernel32.so): only GetModuleHandle. */
#include <stdint.h>

intptr_t GetModuleHandleW(const uint16_t *name) { return 1; }
