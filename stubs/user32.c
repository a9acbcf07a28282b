/* Stand-in for Windows' user32 (window manager and display device) under Mono, built into
 * libuser32.so beside the exe so that DllImport("user32.dll") finds it. It exports only the
 * functions the project imports. Window properties are kept for this process's windows only;
 * the monitor is the X screen the program runs on (read through libX11), at 60 Hz. Calls that
 * would change a window are accepted and print one line to standard error. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t size; RECT monitor, work; uint32_t flags; } MONITORINFO;
typedef BOOL (*WNDENUMPROC)(void *window, intptr_t parameter);

#define MAX_PROPS 64
static struct { void *window; WCHAR name[256]; void *data; } props[MAX_PROPS];
static int prop_count;

static int same_name(const WCHAR *a, const WCHAR *b)
{
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

/* The same name gives the same number in every process: a hash into 0xC000..0xFFFF. */
unsigned RegisterWindowMessageW(const WCHAR *name)
{
    uint32_t hash = 2166136261u;
    for (; *name; name++) hash = (hash ^ *name) * 16777619u;
    return 0xC000 + hash % 0x4000;
}

BOOL SetPropW(void *window, const WCHAR *name, void *data)
{
    int i = 0, n = 0;
    while (i < prop_count && !(props[i].window == window && same_name(props[i].name, name))) i++;
    if (i == prop_count) {
        if (prop_count == MAX_PROPS) return 0;
        prop_count++;
    }
    props[i].window = window;
    for (; n < 255 && name[n]; n++) props[i].name[n] = name[n];
    props[i].name[n] = 0;
    props[i].data = data;
    return 1;
}

void *GetPropW(void *window, const WCHAR *name)
{
    for (int i = 0; i < prop_count; i++)
        if (props[i].window == window && same_name(props[i].name, name)) return props[i].data;
    return NULL;
}

BOOL EnumWindows(WNDENUMPROC callback, intptr_t parameter)
{
    for (int i = 0; i < prop_count; i++) {
        int seen = 0;
        for (int j = 0; j < i; j++) seen |= props[j].window == props[i].window;
        if (!seen && !callback(props[i].window, parameter)) break;
    }
    return 1;
}

void *MonitorFromWindow(void *window, uint32_t flags)
{
    return (void *)1;
}

BOOL GetMonitorInfoW(void *monitor, MONITORINFO *info)
{
    void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
    void *(*open_display)(const char *) = x11 ? (void *(*)(const char *))dlsym(x11, "XOpenDisplay") : NULL;
    void *display = open_display ? open_display(getenv("DISPLAY")) : NULL;
    if (!display || info->size < sizeof(MONITORINFO)) return 0;
    int (*default_screen)(void *) = (int (*)(void *))dlsym(x11, "XDefaultScreen");
    int (*width)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayWidth");
    int (*height)(void *, int) = (int (*)(void *, int))dlsym(x11, "XDisplayHeight");
    int (*close_display)(void *) = (int (*)(void *))dlsym(x11, "XCloseDisplay");
    int screen = default_screen(display);
    RECT bounds = { 0, 0, width(display, screen), height(display, screen) };
    close_display(display);
    info->monitor = info->work = bounds;
    info->flags = 1; /* MONITORINFOF_PRIMARY */
    return 1;
}

/* DEVMODEW: dmSize sits at byte 68 and dmDisplayFrequency at byte 184. */
BOOL EnumDisplaySettingsW(const WCHAR *device, uint32_t mode, uint8_t *devmode)
{
    if (mode != 0xFFFFFFFFu && mode != 0) return 0;
    uint32_t hz = 60;
    for (int i = 0; i < 4; i++) devmode[184 + i] = (uint8_t)(hz >> (8 * i));
    return 1;
}

BOOL ReleaseCapture(void)
{
    fprintf(stderr, "user32: ReleaseCapture\n");
    return 1;
}

intptr_t SendMessageW(void *window, uint32_t message, intptr_t wparam, intptr_t lparam)
{
    fprintf(stderr, "user32: SendMessage %p 0x%04x %d %d\n", window, message, (int)wparam, (int)lparam);
    return 0;
}

BOOL PostMessageW(void *window, uint32_t message, intptr_t wparam, intptr_t lparam)
{
    fprintf(stderr, "user32: PostMessage %p 0x%04x\n", window, message);
    return 1;
}

BOOL SetWindowDisplayAffinity(void *window, uint32_t affinity)
{
    fprintf(stderr, "user32: SetWindowDisplayAffinity %p 0x%x\n", window, affinity);
    return window != NULL;
}
