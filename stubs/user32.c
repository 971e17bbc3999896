/*
 * Stand-in for the Windows calls that Native imports (user32, shcore, shell32), so that the tray
 * helper runs under Mono on Linux. It is not Windows: stubs/start builds it into the output folder
 * as libuser32.so, libshcore.so and libshell32.so, which Mono loads for DllImport("<name>.dll").
 * Every running process counts as one visible, titled top-level window whose handle is its process
 * id; the DPI is 96; the cursor is the X pointer; popup menus are kept here and shown by the
 * managed helper stubs/TrayMenu.cs, called through Mono's embedding API.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*WNDENUMPROC)(intptr_t window, intptr_t arg);
typedef struct { uint32_t flags; int32_t id; uint16_t *text; int32_t length; } Item;
typedef struct { int count; Item items[64]; } Menu;

static intptr_t dpiContext = -1, foreground;

BOOL SetProcessDpiAwarenessContext(intptr_t value) { dpiContext = value; return 1; }
BOOL SetProcessDPIAware(void) { return 1; }
intptr_t SetThreadDpiAwarenessContext(intptr_t value) { intptr_t previous = dpiContext; dpiContext = value; return previous; }
intptr_t MonitorFromPoint(POINT point, uint32_t flags) { return 1; }
int32_t GetDpiForMonitor(intptr_t monitor, int type, uint32_t *x, uint32_t *y) { *x = *y = 96; return 0; }
BOOL PostMessageW(intptr_t window, uint32_t message, intptr_t w, intptr_t l) { return 1; }
BOOL SetForegroundWindow(intptr_t window) { foreground = window; return 1; }
intptr_t GetForegroundWindow(void) { return foreground; }
int32_t GetWindowLongW(intptr_t window, int index) { return 0; }
uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *pid) { if (pid) *pid = (uint32_t)window; return (uint32_t)window; }
int32_t Shell_NotifyIconGetRect(void *identifier, RECT *rect) { return 0x80004005; /* E_FAIL: no icon rectangle */ }

BOOL EnumWindows(WNDENUMPROC callback, intptr_t arg)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    if (!proc) return 0;
    while ((entry = readdir(proc)))
    {
        char *end;
        long pid = strtol(entry->d_name, &end, 10);
        if (*end == 0 && pid > 0 && !callback(pid, arg)) break;
    }
    closedir(proc);
    return 1;
}

BOOL IsWindowVisible(intptr_t window)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%ld", (long)window);
    return access(path, F_OK) == 0;
}

/* The length of the process's name, as /proc/<pid>/comm gives it. */
int32_t GetWindowTextLengthW(intptr_t window)
{
    char path[64], name[64] = "";
    snprintf(path, sizeof path, "/proc/%ld/comm", (long)window);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    if (!fgets(name, sizeof name, file)) name[0] = 0;
    fclose(file);
    return (int32_t)strcspn(name, "\n");
}

/* The pointer's position on the X display, through libX11 (which Mono's WinForms loads too). */
typedef unsigned long XID;
extern void *XOpenDisplay(const char *name);
extern XID XDefaultRootWindow(void *display);
extern int XQueryPointer(void *display, XID window, XID *root, XID *child, int *rootX, int *rootY, int *x, int *y, unsigned *mask);
BOOL GetPhysicalCursorPos(POINT *point)
{
    static void *display;
    XID root, child;
    int x, y;
    unsigned mask;
    if (!display) display = XOpenDisplay(NULL);
    if (!display || !XQueryPointer(display, XDefaultRootWindow(display), &root, &child, &point->x, &point->y, &x, &y, &mask)) return 0;
    return 1;
}

/* Calls a static method of the managed helper TrayMenu.dll, which stands beside this library. */
static void *domain;
static void *Call(const char *name, int count, void **args)
{
    static void *type;
    void *exception = NULL;
    if (!type)
    {
        Dl_info self;
        char path[4096];
        dladdr((void *)Call, &self);
        snprintf(path, sizeof path, "%s", self.dli_fname);
        strcpy(strrchr(path, '/') + 1, "TrayMenu.dll");
        domain = ((void *(*)(void))dlsym(RTLD_DEFAULT, "mono_domain_get"))();
        void *assembly = ((void *(*)(void *, const char *))dlsym(RTLD_DEFAULT, "mono_domain_assembly_open"))(domain, path);
        void *image = ((void *(*)(void *))dlsym(RTLD_DEFAULT, "mono_assembly_get_image"))(assembly);
        type = ((void *(*)(void *, const char *, const char *))dlsym(RTLD_DEFAULT, "mono_class_from_name"))(image, "", "TrayMenu");
    }
    void *method = ((void *(*)(void *, const char *, int))dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name"))(type, name, count);
    void *result = ((void *(*)(void *, void *, void **, void **))dlsym(RTLD_DEFAULT, "mono_runtime_invoke"))(method, NULL, args, &exception);
    return exception ? NULL : result;
}
static int32_t Unbox(void *boxed) { return boxed ? *(int32_t *)((void *(*)(void *))dlsym(RTLD_DEFAULT, "mono_object_unbox"))(boxed) : 0; }

void *CreatePopupMenu(void) { return calloc(1, sizeof(Menu)); }

BOOL AppendMenuW(Menu *menu, uint32_t flags, uintptr_t id, const uint16_t *text)
{
    if (!menu || menu->count == 64) return 0;
    Item *item = &menu->items[menu->count++];
    item->flags = flags;
    item->id = (int32_t)id;
    item->length = 0;
    while (text && text[item->length]) item->length++;
    item->text = malloc((item->length + 1) * sizeof(uint16_t));
    if (text) memcpy(item->text, text, item->length * sizeof(uint16_t));
    return 1;
}

BOOL DestroyMenu(Menu *menu)
{
    if (!menu) return 0;
    for (int i = 0; i < menu->count; i++) free(menu->items[i].text);
    free(menu);
    return 1;
}

/* Shows the menu at the point and returns the chosen item's id, 0 for none. */
uint32_t TrackPopupMenuEx(Menu *menu, uint32_t flags, int32_t x, int32_t y, intptr_t window, void *parameters)
{
    Call("Begin", 0, NULL);
    void *(*text)(void *, const uint16_t *, int32_t) = dlsym(RTLD_DEFAULT, "mono_string_new_utf16");
    for (int i = 0; i < menu->count; i++)
    {
        Item *item = &menu->items[i];
        void *args[] = { &item->id, &item->flags, text(domain, item->text, item->length) };
        Call("Add", 3, args);
    }
    void *args[] = { &x, &y, &flags };
    return (uint32_t)Unbox(Call("Show", 3, args));
}

BOOL GetMenuItemRect(intptr_t window, Menu *menu, uint32_t item, RECT *rect)
{
    int32_t index = (int32_t)item;
    void *args[] = { &index, &rect->left, &rect->top, &rect->right, &rect->bottom };
    return Unbox(Call("ItemRect", 5, args));
}

BOOL EndMenu(void) { Call("Close", 0, NULL); return 1; }
