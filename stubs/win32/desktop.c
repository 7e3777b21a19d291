/* Stand-in for the Windows API (not Windows): the interactive desktop (user32). See win32.h. */
#include "win32.h"
#include <string.h>
#include <time.h>

/* Locking the computer is recorded, not done. */
BOOL LockWorkStation(void) { stub_record("LockWorkStation"); return 1; }

/* One desktop, "Default": its handle is 1. */
intptr_t OpenInputDesktop(DWORD flags, BOOL inherit, DWORD access) { return 1; }
BOOL SetThreadDesktop(intptr_t h) { return h == 1; }
BOOL CloseDesktop(intptr_t h) { return 1; }

static BOOL object_name(intptr_t h, int index, WCHAR *buf, DWORD len, DWORD *needed) {
    const char *name = "Default";
    if (needed) *needed = (DWORD)(strlen(name) + 1) * 2;
    if (index != 2 || len < (strlen(name) + 1) * 2) return 0;
    stub_utf16(buf, (int)(len / 2), name);
    return 1;
}
BOOL GetUserObjectInformationW(intptr_t h, int index, WCHAR *buf, DWORD len, DWORD *needed) { return object_name(h, index, buf, len, needed); }
BOOL GetUserObjectInformation(intptr_t h, int index, WCHAR *buf, DWORD len, DWORD *needed) { return object_name(h, index, buf, len, needed); }

/* The last input is when this library last played some (SendInput), else when it was loaded. */
DWORD stub_last_input;
static DWORD ticks(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (DWORD)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}
void stub_touch_input(void) { stub_last_input = ticks(); }
__attribute__((constructor)) static void loaded(void) { stub_touch_input(); }

typedef struct { DWORD cbSize; DWORD dwTime; } LASTINPUTINFO;
BOOL GetLastInputInfo(LASTINPUTINFO *p) { p->dwTime = stub_last_input; return 1; }

/* Input is recorded, not played: one line per INPUT, and it counts as the user's last input. */
typedef struct { int32_t dx, dy; DWORD mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; DWORD dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { DWORD type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

DWORD SendInput(DWORD n, INPUT *in, int size) {
    if (size != (int)sizeof(INPUT)) return 0;
    for (DWORD i = 0; i < n; i++) {
        if (in[i].type == 0)
            stub_record("SendInput mouse x=%d y=%d data=%d flags=%04x", in[i].u.mi.dx, in[i].u.mi.dy,
                (int32_t)in[i].u.mi.mouseData, in[i].u.mi.dwFlags);
        else if (in[i].type == 1)
            stub_record("SendInput key vk=%u flags=%x", in[i].u.ki.wVk, in[i].u.ki.dwFlags);
    }
    stub_touch_input();
    return n;
}
