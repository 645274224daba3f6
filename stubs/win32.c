/*
 * Stand-in for the Windows API that LanveTix calls (kernel32.dll, user32.dll), for running it
 * under Mono on Linux. A Mono config maps both DLL names onto this library (see start.sh).
 * Real work over /proc and signals: a process handle is the pid itself. EnumWindows reports no
 * windows; there is no window system to ask.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HANDLE;
#define WAIT_OBJECT_0 0u
#define WAIT_TIMEOUT 258u
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu

static int pid_of(HANDLE handle) { return (int)(intptr_t)handle; }

/* The state letter from /proc/PID/stat, or 0 when the process is gone. */
static char process_state(int pid) {
    char path[64], buffer[4096];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    size_t n = fread(buffer, 1, sizeof buffer - 1, file);
    fclose(file);
    buffer[n] = 0;
    char *rest = strrchr(buffer, ')');
    if (!rest) return 0;
    return rest[2];
}

static int alive(int pid) { char s = process_state(pid); return s != 0 && s != 'Z' && s != 'X'; }

HANDLE OpenProcess(uint32_t access, BOOL inherit, int pid) {
    (void)access; (void)inherit;
    if (pid <= 0 || !process_state(pid)) { errno = 87; return NULL; }
    return (HANDLE)(intptr_t)pid;
}

BOOL CloseHandle(HANDLE handle) { (void)handle; return 1; }

/*
 * The creation time is the one that Mono's own Process.StartTime reports, asked through Mono's
 * embedding API: Mono takes it from /proc for other processes, but from the moment of the fork
 * for its own children, and the helper compares the two.
 */
BOOL GetProcessTimes(HANDLE handle, int64_t *creation, int64_t *exited, int64_t *kernel, int64_t *user) {
    void *(*load)(const char *, int *) = dlsym(RTLD_DEFAULT, "mono_assembly_load_with_partial_name");
    void *(*image)(void *) = dlsym(RTLD_DEFAULT, "mono_assembly_get_image");
    void *(*corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*type)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *(*unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    int pid = pid_of(handle), status = 0;
    void *error = NULL, *args[1] = { &pid };
    if (!load || !image || !corlib || !type || !method || !invoke || !unbox || !process_state(pid)) { errno = 6; return 0; }
    void *processes = type(image(load("System", &status)), "System.Diagnostics", "Process");
    void *process = invoke(method(processes, "GetProcessById", 1), NULL, args, &error);
    void *started = error ? NULL : invoke(method(processes, "get_StartTime", 0), process, NULL, &error);
    void *filetime = error ? NULL : invoke(method(type(corlib(), "System", "DateTime"), "ToFileTimeUtc", 0), unbox(started), NULL, &error);
    if (error || !filetime) { errno = 6; return 0; }
    *creation = *(int64_t *)unbox(filetime);
    *exited = *kernel = *user = 0;
    return 1;
}

/* The program a process runs: for Mono, the .exe it was given; otherwise /proc/PID/exe. */
static int image_path(int pid, char *out, size_t size) {
    char path[64], args[8192];
    snprintf(path, sizeof path, "/proc/%d/cmdline", pid);
    FILE *file = fopen(path, "r");
    size_t n = 0;
    if (file) { n = fread(args, 1, sizeof args - 1, file); fclose(file); }
    args[n] = 0;
    const char *program = strrchr(args, '/') ? strrchr(args, '/') + 1 : args;
    if (n > 0 && strncmp(program, "mono", 4) == 0) {
        for (size_t i = strlen(args) + 1; i < n; i += strlen(args + i) + 1) {
            const char *arg = args + i;
            size_t length = strlen(arg);
            if (arg[0] == '-' || length < 4 || strcasecmp(arg + length - 4, ".exe") != 0) continue;
            if (arg[0] == '/') { snprintf(out, size, "%s", arg); return 1; }
            char cwd[4096];
            snprintf(path, sizeof path, "/proc/%d/cwd", pid);
            ssize_t c = readlink(path, cwd, sizeof cwd - 1);
            if (c < 0) return 0;
            cwd[c] = 0;
            snprintf(out, size, "%s/%s", cwd, arg);
            return 1;
        }
    }
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t c = readlink(path, out, size - 1);
    if (c < 0) return 0;
    out[c] = 0;
    return 1;
}

/* Writes UTF-8 text into a UTF-16 buffer of capacity characters; returns the length or -1. */
static int to_utf16(const char *text, uint16_t *buffer, int capacity) {
    int length = 0;
    const unsigned char *p = (const unsigned char *)text;
    while (*p) {
        uint32_t c;
        if (*p < 0x80) c = *p++;
        else if ((*p & 0xE0) == 0xC0) { c = (*p++ & 0x1F) << 6; c |= *p++ & 0x3F; }
        else if ((*p & 0xF0) == 0xE0) { c = (*p++ & 0x0F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        else { c = (*p++ & 0x07) << 18; c |= (*p++ & 0x3F) << 12; c |= (*p++ & 0x3F) << 6; c |= *p++ & 0x3F; }
        if (c >= 0x10000) {
            if (length + 2 >= capacity) return -1;
            c -= 0x10000; buffer[length++] = 0xD800 | (c >> 10); buffer[length++] = 0xDC00 | (c & 0x3FF);
        } else {
            if (length + 1 >= capacity) return -1;
            buffer[length++] = (uint16_t)c;
        }
    }
    buffer[length] = 0;
    return length;
}

BOOL QueryFullProcessImageNameW(HANDLE handle, int flags, uint16_t *buffer, int *size) {
    (void)flags;
    char path[4096];
    if (!image_path(pid_of(handle), path, sizeof path)) { errno = 5; return 0; }
    int length = to_utf16(path, buffer, *size);
    if (length < 0) { errno = 122; return 0; }
    *size = length;
    return 1;
}
BOOL QueryFullProcessImageName(HANDLE handle, int flags, uint16_t *buffer, int *size) { return QueryFullProcessImageNameW(handle, flags, buffer, size); }

uint32_t WaitForSingleObject(HANDLE handle, uint32_t milliseconds) {
    int pid = pid_of(handle);
    struct timespec step = { 0, 10 * 1000000L };
    for (uint64_t waited = 0;; waited += 10) {
        if (!alive(pid)) return WAIT_OBJECT_0;
        if (milliseconds != INFINITE && waited >= milliseconds) return WAIT_TIMEOUT;
        nanosleep(&step, NULL);
    }
}

BOOL TerminateProcess(HANDLE handle, uint32_t code) {
    (void)code;
    return kill(pid_of(handle), SIGKILL) == 0;
}

/* The ANSI code page that the locale's charset stands for. */
uint32_t GetACP(void) {
    const char *names[] = { "LC_ALL", "LC_CTYPE", "LANG" };
    const char *locale = NULL;
    for (int i = 0; i < 3 && !locale; i++) { const char *v = getenv(names[i]); if (v && *v) locale = v; }
    const char *dot = locale ? strchr(locale, '.') : NULL;
    if (!dot) return 1252;
    char charset[32];
    size_t n = 0;
    for (const char *p = dot + 1; *p && *p != '@' && n < sizeof charset - 1; p++) if (*p != '-' && *p != '_') charset[n++] = (char)toupper((unsigned char)*p);
    charset[n] = 0;
    static const struct { const char *charset; uint32_t page; } pages[] = {
        { "BIG5", 950 }, { "BIG5HKSCS", 950 }, { "UTF8", 65001 }, { "GBK", 936 }, { "GB2312", 936 }, { "GB18030", 936 },
        { "EUCCN", 936 }, { "SJIS", 932 }, { "SHIFTJIS", 932 }, { "EUCJP", 932 }, { "EUCKR", 949 }, { "TIS620", 874 },
        { "ISO88591", 1252 }, { "ISO885915", 1252 }, { "CP1252", 1252 }, { "CP1258", 1258 },
    };
    for (size_t i = 0; i < sizeof pages / sizeof pages[0]; i++) if (strcmp(charset, pages[i].charset) == 0) return pages[i].page;
    return 1252;
}

typedef BOOL (*EnumWindowsProc)(HANDLE window, intptr_t parameter);
BOOL EnumWindows(EnumWindowsProc callback, intptr_t parameter) { (void)callback; (void)parameter; return 1; }
uint32_t GetWindowThreadProcessId(HANDLE window, uint32_t *pid) { (void)window; if (pid) *pid = 0; return 0; }
BOOL IsWindowVisible(HANDLE window) { (void)window; return 0; }
HANDLE GetWindow(HANDLE window, uint32_t command) { (void)window; (void)command; return NULL; }
int GetWindowTextW(HANDLE window, uint16_t *text, int maximum) { (void)window; if (maximum > 0) text[0] = 0; return 0; }
int GetWindowText(HANDLE window, uint16_t *text, int maximum) { return GetWindowTextW(window, text, maximum); }
