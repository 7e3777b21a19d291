/* Stand-in for the Windows API (not Windows): the few Win32 functions the program calls, for Mono on
 * Linux. Mapped in by the dllmap lines of src/App.config; built into libdalnelio-win32.so by the build.
 * What Linux can answer is answered from it; the rest answers as one signed-in console session
 * would. Calls worth checking are recorded, one line each, in $DALNELIO_WIN32_LOG. */
#pragma once
#include <stdint.h>
#include <stddef.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

/* one line to $DALNELIO_WIN32_LOG (default /tmp/dalnelio-win32.log) */
void stub_record(const char *fmt, ...);
/* UTF-8 into a UTF-16 buffer of n characters; returns the length written, without the NUL */
int stub_utf16(WCHAR *dst, int n, const char *src);
/* UTF-16 to a malloc'd UTF-8 string */
char *stub_utf8(const WCHAR *src);
