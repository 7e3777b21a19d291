/* Stand-in for the Windows API (not Windows): sessions, processes, the pipe's client, power. See win32.h. */
#define _GNU_SOURCE
#include "win32.h"
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <pwd.h>
#include <pthread.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <limits.h>

static pthread_mutex_t record_lock = PTHREAD_MUTEX_INITIALIZER;

void stub_record(const char *fmt, ...) {
    const char *path = getenv("DALNELIO_WIN32_LOG");
    pthread_mutex_lock(&record_lock);
    FILE *f = fopen(path && *path ? path : "/tmp/dalnelio-win32.log", "a");
    if (f) {
        va_list ap; va_start(ap, fmt); vfprintf(f, fmt, ap); va_end(ap);
        fputc('\n', f); fclose(f);
    }
    pthread_mutex_unlock(&record_lock);
}

int stub_utf16(WCHAR *dst, int n, const char *s) {
    int i = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && i < n - 1) {
        uint32_t c = *p++;
        if (c >= 0xC0) {
            int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> extra;
            while (extra-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000) {
            if (i >= n - 2) break;
            c -= 0x10000;
            dst[i++] = 0xD800 | (c >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        dst[i++] = (WCHAR)c;
    }
    if (n > 0) dst[i] = 0;
    return i;
}

char *stub_utf8(const WCHAR *s) {
    size_t len = 0;
    while (s[len]) len++;
    char *out = malloc(len * 3 + 1), *o = out;
    for (size_t i = 0; i < len; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* ---- power and the process ---- */

BOOL SetProcessDPIAware(void) { return 1; }

DWORD SetThreadExecutionState(DWORD flags) {
    stub_record("SetThreadExecutionState %08x", flags);
    return 0x80000000u;
}

/* ---- the console session: this machine's one signed-in user ---- */

#define CONSOLE_SESSION 1

DWORD WTSGetActiveConsoleSessionId(void) { return CONSOLE_SESSION; }

/* The token is the user's uid + 1 (never 0, which means failure). */
BOOL WTSQueryUserToken(DWORD session, intptr_t *token) {
    if (session != CONSOLE_SESSION) { *token = 0; return 0; }
    *token = (intptr_t)getuid() + 1;
    return 1;
}

static BOOL session_string(DWORD session, int cls, WCHAR **buf, DWORD *bytes) {
    char text[256] = "";
    if (session != CONSOLE_SESSION) return 0;
    if (cls == 5) { struct passwd *pw = getpwuid(getuid()); snprintf(text, sizeof text, "%s", pw ? pw->pw_name : "user"); }
    else if (cls == 7) gethostname(text, sizeof text);
    WCHAR *w = calloc(strlen(text) + 1, sizeof(WCHAR));
    int n = stub_utf16(w, (int)strlen(text) + 1, text);
    *buf = w;
    if (bytes) *bytes = (n + 1) * sizeof(WCHAR);
    return 1;
}
BOOL WTSQuerySessionInformationW(intptr_t server, DWORD session, int cls, WCHAR **buf, DWORD *bytes) {
    return session_string(session, cls, buf, bytes);
}
BOOL WTSQuerySessionInformation(intptr_t server, DWORD session, int cls, WCHAR **buf, DWORD *bytes) {
    return session_string(session, cls, buf, bytes);
}
void WTSFreeMemory(void *p) { free(p); }

static BOOL profile_dir(intptr_t token, WCHAR *path, DWORD *size) {
    struct passwd *pw = getpwuid((uid_t)(token - 1));
    const char *home = pw ? pw->pw_dir : getenv("HOME");
    if (!home || strlen(home) + 1 > *size) { *size = home ? strlen(home) + 1 : 0; return 0; }
    *size = stub_utf16(path, (int)*size, home) + 1;
    return 1;
}
BOOL GetUserProfileDirectoryW(intptr_t token, WCHAR *path, DWORD *size) { return profile_dir(token, path, size); }
BOOL GetUserProfileDirectory(intptr_t token, WCHAR *path, DWORD *size) { return profile_dir(token, path, size); }

/* Handles from this library are plain numbers (a token, a process id): nothing to close. */
BOOL CloseHandle(intptr_t h) { return 1; }

/* ---- the pipe's client: the peer of the pipe's socket ---- */

BOOL GetNamedPipeClientProcessId(intptr_t fd, DWORD *pid) {
    struct ucred cred; socklen_t len = sizeof cred;
    if (getsockopt((int)fd, SOL_SOCKET, SO_PEERCRED, &cred, &len) != 0) return 0;
    *pid = (DWORD)cred.pid;
    return 1;
}

BOOL GetNamedPipeClientSessionId(intptr_t fd, DWORD *session) {
    DWORD pid;
    if (!GetNamedPipeClientProcessId(fd, &pid)) return 0;
    *session = CONSOLE_SESSION;
    return 1;
}

/* A process handle is its pid. */
intptr_t OpenProcess(DWORD rights, BOOL inherit, DWORD pid) {
    char p[64];
    snprintf(p, sizeof p, "/proc/%u", pid);
    return access(p, F_OK) == 0 ? (intptr_t)pid : 0;
}

/* The program a process runs: under Mono, the .exe on its command line, else its own image. */
static BOOL image_name(intptr_t h, WCHAR *name, DWORD *size) {
    char path[256], args[8192], found[PATH_MAX] = "", full[PATH_MAX];
    snprintf(path, sizeof path, "/proc/%ld/cmdline", (long)h);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(args, 1, sizeof args - 1, f);
    fclose(f);
    args[n] = 0;
    for (size_t i = 0; i < n; i += strlen(args + i) + 1) {
        size_t l = strlen(args + i);
        if (l > 4 && strcasecmp(args + i + l - 4, ".exe") == 0) { snprintf(found, sizeof found, "%s", args + i); break; }
    }
    if (found[0] && found[0] != '/') {
        char cwd[PATH_MAX], link[64];
        snprintf(link, sizeof link, "/proc/%ld/cwd", (long)h);
        ssize_t c = readlink(link, cwd, sizeof cwd - 1);
        if (c < 0) return 0;
        cwd[c] = 0;
        snprintf(full, sizeof full, "%s/%s", cwd, found);
        snprintf(found, sizeof found, "%s", full);
    }
    if (!found[0]) {
        snprintf(path, sizeof path, "/proc/%ld/exe", (long)h);
        ssize_t c = readlink(path, found, sizeof found - 1);
        if (c < 0) return 0;
        found[c] = 0;
    } else if (realpath(found, full)) snprintf(found, sizeof found, "%s", full);
    if (strlen(found) + 1 > *size) return 0;
    *size = stub_utf16(name, (int)*size, found);
    return 1;
}
BOOL QueryFullProcessImageNameW(intptr_t h, int flags, WCHAR *name, DWORD *size) { return image_name(h, name, size); }
BOOL QueryFullProcessImageName(intptr_t h, int flags, WCHAR *name, DWORD *size) { return image_name(h, name, size); }
