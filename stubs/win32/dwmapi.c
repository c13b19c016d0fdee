/* Stand-in for Windows dwmapi.dll on Linux (libdwmapi.so): there is no DWM, so callers fall back
   to GetWindowRect. */
#include <stdint.h>

int DwmGetWindowAttribute(intptr_t hwnd, int attr, void *value, int size) { return (int)0x80004001; /* E_NOTIMPL */ }
