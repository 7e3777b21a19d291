/* Stand-in for the Windows API (not Windows): the service control manager's side of a service
 * (advapi32), the service's own token and the agent it starts in the console session (advapi32,
 * userenv, kernel32). See win32.h.
 * StartServiceCtrlDispatcherW plays the SCM for a process started as `--service`: it runs ServiceMain
 * on a thread of its own, turns a SIGTERM into SERVICE_CONTROL_STOP sent to the handler from the
 * dispatcher's thread, and returns once the service reports SERVICE_STOPPED. A process handle is its
 * pid; a process started under a token is this user's, with the caller's environment. */
#define _GNU_SOURCE
#include "win32.h"
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

extern char **environ;

typedef void (*ServiceMainFn)(DWORD argc, WCHAR **argv);
typedef DWORD (*HandlerFn)(DWORD control, DWORD type, void *data, void *ctx);
typedef struct { WCHAR *name; ServiceMainFn main; } SERVICE_TABLE_ENTRYW;
typedef struct { DWORD type, state, accepted, exitCode, specificExitCode, checkPoint, waitHint; } SERVICE_STATUS;

#define SERVICE_STOPPED 1
#define SERVICE_CONTROL_STOP 1

static int wake[2] = { -1, -1 };          /* 'T' on SIGTERM, 'S' once the service reports STOPPED */
static HandlerFn handler;
static void *handler_ctx;

static void on_term(int sig) { char c = 'T'; if (write(wake[1], &c, 1) < 0) {} }

static void *run_main(void *table) {
    SERVICE_TABLE_ENTRYW *t = table;
    WCHAR *argv[2] = { t->name, NULL };
    t->main(1, argv);
    return NULL;
}

BOOL StartServiceCtrlDispatcherW(SERVICE_TABLE_ENTRYW *table) {
    char *name = stub_utf8(table->name);
    stub_record("StartServiceCtrlDispatcherW %s", name);
    free(name);
    if (pipe2(wake, O_CLOEXEC) != 0) return 0;
    struct sigaction sa = { 0 };
    sa.sa_handler = on_term;
    sigaction(SIGTERM, &sa, NULL);
    pthread_t t;
    if (pthread_create(&t, NULL, run_main, table) != 0) return 0;
    pthread_detach(t);
    char c;
    for (;;) {
        ssize_t n = read(wake[0], &c, 1);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0 || c == 'S') break;
        stub_record("service control STOP");
        if (handler) handler(SERVICE_CONTROL_STOP, 0, NULL, handler_ctx);
    }
    return 1;
}

intptr_t RegisterServiceCtrlHandlerExW(const WCHAR *name, HandlerFn fn, void *ctx) {
    handler = fn;
    handler_ctx = ctx;
    return 1;
}

BOOL SetServiceStatus(intptr_t h, SERVICE_STATUS *s) {
    stub_record("SetServiceStatus %u", s->state);
    if (s->state == SERVICE_STOPPED && wake[1] >= 0) { char c = 'S'; if (write(wake[1], &c, 1) < 0) return 0; }
    return 1;
}

/* ---- the service's token, moved into the console session ---- */

intptr_t GetCurrentProcess(void) { return -1; }

BOOL OpenProcessToken(intptr_t process, DWORD access, intptr_t *token) {
    *token = (intptr_t)getuid() + 1;
    return 1;
}

BOOL DuplicateTokenEx(intptr_t token, DWORD access, void *attrs, int level, int type, intptr_t *out) {
    *out = token;
    return 1;
}

BOOL SetTokenInformation(intptr_t token, int cls, void *info, DWORD len) {
    if (cls == 12) stub_record("SetTokenInformation TokenSessionId %u", *(DWORD *)info);
    return 1;
}

/* The environment a process under the token gets: this process's own, as UTF-16 strings ended by an
 * empty one. */
BOOL CreateEnvironmentBlock(WCHAR **block, intptr_t token, BOOL inherit) {
    size_t n = 1;
    for (char **e = environ; *e; e++) n += strlen(*e) + 1;
    WCHAR *b = malloc(n * sizeof(WCHAR)), *p = b;
    for (char **e = environ; *e; e++) p += stub_utf16(p, (int)(b + n - p), *e) + 1;
    *p = 0;
    *block = b;
    return 1;
}

BOOL DestroyEnvironmentBlock(WCHAR *block) { free(block); return 1; }

/* ---- starting a process and waiting for it ---- */

typedef struct {
    DWORD cb; WCHAR *reserved, *desktop, *title;
    DWORD x, y, xSize, ySize, xChars, yChars, fill, flags;
    uint16_t show, reserved2; void *reserved3; intptr_t in, out, err;
} STARTUPINFOW;
typedef struct { intptr_t process, thread; DWORD pid, tid; } PROCESS_INFORMATION;

/* Splits a Windows command line: spaces separate, double quotes group, \" is a quote. */
static char **split(char *s) {
    char **argv = calloc(strlen(s) / 2 + 3, sizeof(char *));
    int argc = 0;
    char *o = s;
    while (*s) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        argv[argc++] = o;
        int quoted = 0;
        for (; *s && (quoted || (*s != ' ' && *s != '\t')); s++) {
            if (s[0] == '\\' && s[1] == '"') *o++ = *++s;
            else if (*s == '"') quoted = !quoted;
            else *o++ = *s;
        }
        if (*s) s++;
        *o++ = 0;
    }
    return argv;
}

/* An .exe is started under Mono (this process's own runtime), anything else as it is. */
BOOL CreateProcessAsUserW(intptr_t token, const WCHAR *app, WCHAR *cmdline, void *pattrs, void *tattrs,
                          BOOL inherit, DWORD flags, WCHAR *env, const WCHAR *cwd, STARTUPINFOW *si,
                          PROCESS_INFORMATION *pi) {
    char *line = stub_utf8(cmdline), *desk = si->desktop ? stub_utf8(si->desktop) : strdup("");
    stub_record("CreateProcessAsUserW [%s] %s", desk, line);
    free(desk);
    char **args = split(line), **argv = args;
    if (!args[0]) { free(args); free(line); return 0; }
    size_t l = strlen(args[0]);
    static char mono[4096];
    if (l > 4 && strcasecmp(args[0] + l - 4, ".exe") == 0) {
        ssize_t m = readlink("/proc/self/exe", mono, sizeof mono - 1);
        if (m < 0) { free(args); free(line); return 0; }
        mono[m] = 0;
        int n = 0;
        while (args[n]) n++;
        argv = calloc(n + 2, sizeof(char *));
        argv[0] = mono;
        memcpy(argv + 1, args, n * sizeof(char *));
    }
    char **envp = environ;
    if (env) {
        int n = 0;
        for (WCHAR *p = env; *p; n++) { while (*p) p++; p++; }
        envp = calloc(n + 1, sizeof(char *));
        int i = 0;
        for (WCHAR *p = env; *p; i++) { envp[i] = stub_utf8(p); while (*p) p++; p++; }
    }
    char *dir = cwd ? stub_utf8(cwd) : NULL;
    pid_t pid = fork();
    if (pid == 0) {
        for (int fd = 3; fd < 1024; fd++) close(fd);
        if (dir && chdir(dir) != 0) _exit(127);
        execve(argv[0], argv, envp);
        _exit(127);
    }
    if (envp != environ) { for (int i = 0; envp[i]; i++) free(envp[i]); free(envp); }
    if (argv != args) free(argv);
    free(args); free(line); free(dir);
    if (pid < 0) return 0;
    pi->process = pi->thread = pid;
    pi->pid = pi->tid = (DWORD)pid;
    return 1;
}

/* Waits for a process to end, reaping it if it is this process's child. */
DWORD WaitForSingleObject(intptr_t h, DWORD ms) {
    struct timespec start, now;
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;) {
        int status;
        pid_t r = waitpid((pid_t)h, &status, WNOHANG);
        if (r == (pid_t)h || (r < 0 && errno == ECHILD && kill((pid_t)h, 0) != 0)) return 0;
        clock_gettime(CLOCK_MONOTONIC, &now);
        long waited = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
        if (ms != 0xFFFFFFFFu && waited >= (long)ms) return 0x102;   /* WAIT_TIMEOUT */
        usleep(50000);
    }
}

BOOL TerminateProcess(intptr_t h, unsigned code) {
    stub_record("TerminateProcess %ld", (long)h);
    return kill((pid_t)h, SIGKILL) == 0;
}
