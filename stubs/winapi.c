/* Stand-in for the parts of Windows' kernel32.dll, pdh.dll and shell32.dll that Speed Meter
   calls, so that it runs under Mono on Linux. Each answer is worked out from this machine:
   /proc for CPU, memory and processes, the X display for full-screen windows. Mono is pointed
   here by the dllmap in SpeedMeter.exe.config. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>

#define PDH_MORE_DATA 0x800007D2u
#define PDH_CSTATUS_NO_OBJECT 0xC0000BB8u
#define PDH_INVALID_ARGUMENT 0xC0000BBDu
#define PDH_FMT_DOUBLE 0x200u

/* GetSystemTimes: FILETIMEs in 100 ns units; kernel time includes idle time, as on Windows. */
int GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long us, ni, sy, id, io, irq, sirq;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq);
    fclose(f);
    if (n != 7) return 0;
    int64_t tick = 10000000 / sysconf(_SC_CLK_TCK);
    *idle = (int64_t)(id + io) * tick;
    *kernel = (int64_t)(sy + irq + sirq + id + io) * tick;
    *user = (int64_t)(us + ni) * tick;
    return 1;
}

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char line[256];
    unsigned long long v, total = 0, avail = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, "MemTotal: %llu kB", &v) == 1) total = v * 1024;
        else if (sscanf(line, "MemAvailable: %llu kB", &v) == 1) avail = v * 1024;
    }
    fclose(f);
    if (total == 0) return 0;
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    return 1;
}

/* PDH: only the process counters. A query keeps one snapshot of /proc, taken at each collect,
   so that all of its counters read the same instances. */
typedef struct { char name[64]; int64_t pid, ws; } Instance;
typedef struct { Instance *items; int n; } Query;
typedef struct { Query *q; int id; } Counter;   /* id: 1 = ID Process, 0 = Working Set - Private */

static void narrow(const uint16_t *w, char *s, int size)
{
    int i = 0;
    for (; w && w[i] && i < size - 1; i++) s[i] = w[i] < 128 ? (char)w[i] : '?';
    s[i] = 0;
}

uint32_t PdhOpenQuery(const uint16_t *source, void *user, Query **query)
{
    *query = calloc(1, sizeof(Query));
    return 0;
}

uint32_t PdhAddEnglishCounter(Query *q, const uint16_t *path, void *user, Counter **counter)
{
    char p[256];
    narrow(path, p, sizeof p);
    int id = strcmp(p, "\\Process(*)\\ID Process") == 0;
    if (!id && strcmp(p, "\\Process(*)\\Working Set - Private") != 0) return PDH_CSTATUS_NO_OBJECT;
    *counter = malloc(sizeof(Counter));
    (*counter)->q = q;
    (*counter)->id = id;
    return 0;
}

uint32_t PdhCollectQueryData(Query *q)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    char path[300], line[256];
    if (!d) return PDH_INVALID_ARGUMENT;
    q->n = 0;
    while ((e = readdir(d)))
    {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        snprintf(path, sizeof path, "/proc/%s/status", e->d_name);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        Instance in = { "", atoll(e->d_name), 0 };
        long long kb;
        while (fgets(line, sizeof line, f))
        {
            if (strncmp(line, "Name:\t", 6) == 0) sscanf(line + 6, "%63[^\n]", in.name);
            else if (sscanf(line, "RssAnon: %lld kB", &kb) == 1) in.ws = kb * 1024;
        }
        fclose(f);
        /* As on Windows, the array gives each process of one program the same name. */
        q->items = realloc(q->items, (q->n + 1) * sizeof(Instance));
        q->items[q->n++] = in;
    }
    closedir(d);
    return 0;
}

/* PDH_FMT_COUNTERVALUE_ITEM_W: name pointer, status, value; the names follow the items. */
typedef struct { uint16_t *name; uint32_t status; union { int64_t large; double dbl; } v; } Item;

uint32_t PdhGetFormattedCounterArray(Counter *c, uint32_t format, uint32_t *size, uint32_t *count, void *buf)
{
    Query *q = c->q;
    uint32_t need = q->n * sizeof(Item);
    for (int i = 0; i < q->n; i++) need += (strlen(q->items[i].name) + 1) * 2;
    *count = q->n;
    if (!buf || *size < need) { *size = need; return PDH_MORE_DATA; }
    Item *it = buf;
    uint16_t *w = (uint16_t *)(it + q->n);
    for (int i = 0; i < q->n; i++)
    {
        int64_t v = c->id ? q->items[i].pid : q->items[i].ws;
        it[i].name = w;
        it[i].status = 0;
        if (format & PDH_FMT_DOUBLE) it[i].v.dbl = (double)v; else it[i].v.large = v;
        for (const char *s = q->items[i].name; ; s++) { *w++ = (unsigned char)*s; if (!*s) break; }
    }
    return 0;
}

uint32_t PdhCloseQuery(Query *q)
{
    free(q->items);
    free(q);
    return 0;
}

/* A window may be gone before it is looked at; that error only means it covers nothing. */
static int ignore(Display *d, XErrorEvent *e) { return 0; }

/* SHQueryUserNotificationState: QUNS_BUSY (2) while a mapped top-level window covers the
   whole screen, else QUNS_ACCEPTS_NOTIFICATIONS (5). */
int SHQueryUserNotificationState(int *state)
{
    static Display *dpy;
    Window root, parent, *kids;
    unsigned int n;
    XWindowAttributes a;
    *state = 5;
    if (!dpy && !(dpy = XOpenDisplay(NULL))) return 0;
    int sw = DisplayWidth(dpy, DefaultScreen(dpy)), sh = DisplayHeight(dpy, DefaultScreen(dpy));
    if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n)) return 0;
    XErrorHandler old = XSetErrorHandler(ignore);
    for (unsigned int i = 0; i < n; i++)
        if (XGetWindowAttributes(dpy, kids[i], &a) && a.map_state == IsViewable &&
            a.x <= 0 && a.y <= 0 && a.x + a.width >= sw && a.y + a.height >= sh) *state = 2;
    XSync(dpy, False);
    XSetErrorHandler(old);
    if (kids) XFree(kids);
    return 0;
}
