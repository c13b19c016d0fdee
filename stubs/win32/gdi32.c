/* Stand-in for Windows gdi32.dll on Linux (libgdi32.so): regions are ignored. */
#include <stdint.h>

intptr_t CreatePolygonRgn(const void *pts, int count, int mode) { return 1; }
