/* Stand-in for Windows shcore.dll on Linux (libshcore.so): every monitor is 96 dpi. */
#include <stdint.h>

int GetDpiForMonitor(intptr_t monitor, int type, uint32_t *x, uint32_t *y) { *x = *y = 96; return 0; }
