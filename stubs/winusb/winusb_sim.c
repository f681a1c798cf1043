/* Stand-in for winusb.dll and for the CreateFile that QuadDraw's FileIo imports from kernel32:
 * a shared library (libwinusb_sim.so, mapped in by dllmap entries in QuadDraw's app.config) with
 * the same exports and argument layouts as the declarations in WinUsbCommunications.cs. Behind
 * them it simulates the QuadraMAX instruments listed in the plain-text file named by the
 * environment variable QUADRAMAX_SIM (format: instruments.txt beside this file). This file holds
 * the WinUSB side: device paths, handles, pipes and the bulk IN queue; instrument.c answers the
 * requests. The file is read again when it changes (checked at most every 250 ms): an instrument
 * that leaves it is unplugged, one that joins it is plugged in with its power-up state. */
#define _GNU_SOURCE
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include "sim.h"

#define EXPORT __attribute__((visibility("default")))
#define ADC_PERIOD_US 50000

/* Win32 error codes handed back through errno (SetLastError = true) */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_SEM_TIMEOUT 121
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_DEVICE_NOT_CONNECTED 1167

struct device devices[MAX_DEV];

/* Handles are numbers far above any file descriptor: Mono closes a SafeFileHandle with its own
 * close, which must not hit a real descriptor. */
#define FILE_BASE 0x5A000000u
#define WINUSB_BASE 0x5B000000u
#define MAX_HANDLES 64

static struct { int dev, gen; } files[MAX_HANDLES];
static unsigned next_file;
static struct { int used, dev, gen; uint32_t timeout_ms; } sessions[MAX_HANDLES];

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed;

__attribute__((constructor)) static void sim_init(void)
{
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&changed, &a);
}

uint64_t now_us(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000000u + (uint64_t)t.tv_nsec / 1000u;
}

void queue_packet(struct device *d, const uint8_t *data, uint32_t len, uint64_t due)
{
    struct packet *p = malloc(sizeof *p + len);
    if (!p) return;
    p->next = NULL;
    p->due = due;
    p->len = len;
    memcpy(p->data, data, len);
    if (d->qtail) d->qtail->next = p;
    else d->q = p;
    d->qtail = p;
}

static void drop_queue(struct device *d)
{
    while (d->q) {
        struct packet *p = d->q;
        d->q = p->next;
        free(p);
    }
    d->qtail = NULL;
}

/* ---- the instrument file ---- */

static uint32_t fixed_pdo(double v, double a)
{
    return (uint32_t)lround(v * 20) << 10 | (uint32_t)lround(a * 100);
}

/* <V>V/<A>A, pps:<min>-<max>V/<A>A or avs:<A>A/<A>A, as a USB PD PDO */
static int parse_pdo(const char *w, uint32_t *pdo)
{
    double a, b, c;
    if (sscanf(w, "pps:%lf-%lfV/%lfA", &a, &b, &c) == 3)
        *pdo = 0xC0000000u | (uint32_t)lround(b * 10) << 17 | (uint32_t)lround(a * 10) << 8 | (uint32_t)lround(c * 20);
    else if (sscanf(w, "avs:%lfA/%lfA", &a, &b) == 2)
        *pdo = 0xE0000000u | (uint32_t)lround(a * 100) << 10 | (uint32_t)lround(b * 100);
    else if (sscanf(w, "%lfV/%lfA", &a, &b) == 2)
        *pdo = fixed_pdo(a, b);
    else
        return 0;
    return 1;
}

static void parse_port(struct port_cfg *pc, char **w, int n)
{
    memset(pc, 0, sizeof *pc);
    if (n < 1) return;
    if (!strcmp(w[0], "source")) pc->kind = K_SOURCE;
    else if (!strcmp(w[0], "typec")) pc->kind = K_TYPEC;
    else if (!strcmp(w[0], "cable")) pc->kind = K_CABLE;
    else if (!strcmp(w[0], "sink")) pc->kind = K_SINK;
    pc->vid = pc->kind == K_CABLE ? 0x1234 : 0x2222;
    pc->pid = 0x0001;
    pc->portnum = 1;
    pc->vdrop_mv = 150;
    pc->gdrop_mv = 90;
    for (int i = 1; i < n; i++) {
        const char *v = strchr(w[i], '=');
        v = v ? v + 1 : "";
        if (pc->kind == K_TYPEC && i == 1) {
            double a = atof(w[i]);
            pc->typec_level = a >= 2.9 ? 2 : a >= 1.4 ? 1 : 0;
        }
        else if (!strncmp(w[i], "vfault=", 7)) pc->vfault_mv = (int)lround(atof(v) * 1000);
        else if (!strncmp(w[i], "ilimit=", 7)) pc->ilimit_ma = (int)lround(atof(v) * 1000);
        else if (!strncmp(w[i], "shared=", 7)) pc->shared_w = atoi(v);
        else if (!strncmp(w[i], "portnum=", 8)) pc->portnum = atoi(v);
        else if (!strncmp(w[i], "vid=", 4)) pc->vid = (int)strtol(v, NULL, 16);
        else if (!strncmp(w[i], "pid=", 4)) pc->pid = (int)strtol(v, NULL, 16);
        else if (!strncmp(w[i], "current=", 8)) pc->cable_5a = atof(v) >= 5;
        else if (!strncmp(w[i], "vdrop=", 6)) pc->vdrop_mv = atoi(v);
        else if (!strncmp(w[i], "gdrop=", 6)) pc->gdrop_mv = atoi(v);
        else if (!strcmp(w[i], "active")) pc->active = 1;
        else if (!strcmp(w[i], "noemarker")) pc->noemarker = 1;
        else if (!strcmp(w[i], "nosvid")) pc->nosvid = 1;
        else if (!strcmp(w[i], "noocp")) pc->noocp = 1;
        else if (!strcmp(w[i], "nodischarge")) pc->nodischarge = 1;
        else if (pc->npdo < MAX_PDO && parse_pdo(w[i], &pc->pdo[pc->npdo])) pc->npdo++;
    }
}

static void parse_version(const char *v, int *ver)
{
    ver[0] = ver[1] = 0;
    sscanf(v, "%d.%d", &ver[0], &ver[1]);
}

static int parse_file(FILE *f, struct inst_cfg *cfg, int max)
{
    char line[512];
    int n = 0;
    while (fgets(line, sizeof line, f)) {
        char *hash = strchr(line, '#'), *w[24], *save;
        int nw = 0;
        if (hash) *hash = 0;
        line[strcspn(line, "\r\n")] = 0;
        char copy[200];
        snprintf(copy, sizeof copy, "%.199s", line);
        for (char *t = strtok_r(line, " \t", &save); t && nw < 24; t = strtok_r(NULL, " \t", &save))
            w[nw++] = t;
        if (nw >= 2 && !strcmp(w[0], "instrument") && n < max) {
            struct inst_cfg *c = &cfg[n++];
            memset(c, 0, sizeof *c);
            snprintf(c->serial, sizeof c->serial, "%.16s", w[1]);
            c->fw[0] = 2; c->fw[1] = 0;
            c->pdfw[0] = 1; c->pdfw[1] = 6;
            strcpy(c->hw, "B");
            for (int i = 2; i < nw; i++) {
                if (!strncmp(w[i], "fw=", 3)) parse_version(w[i] + 3, c->fw);
                else if (!strncmp(w[i], "pdfw=", 5)) parse_version(w[i] + 5, c->pdfw);
                else if (!strncmp(w[i], "hw=", 3)) snprintf(c->hw, sizeof c->hw, "%s", w[i] + 3);
                else if (!strcmp(w[i], "uncalibrated")) c->uncalibrated = 1;
            }
        }
        else if (nw >= 3 && !strcmp(w[0], "port") && n > 0) {
            int p = atoi(w[1]);
            if (p >= 1 && p <= 4) {
                parse_port(&cfg[n - 1].port[p - 1], w + 2, nw - 2);
                snprintf(cfg[n - 1].port[p - 1].line, sizeof cfg[n - 1].port[p - 1].line, "%s", copy);
            }
        }
    }
    return n;
}

/* Reads the file again when its name, time or size changed; takes in new instruments, unplugs
 * those that left and hands changed port lines to the instrument. Looks at most every 250 ms
 * unless forced (opening a device path). Called with the lock held. */
static void refresh(int force)
{
    static uint64_t last_check;
    static char last_key[600];
    static struct inst_cfg cfg[MAX_DEV];
    uint64_t now = now_us();
    if (!force && last_check && now - last_check < 250000) return;
    last_check = now;

    const char *path = getenv("QUADRAMAX_SIM");
    struct stat st;
    char key[600];
    if (!path || stat(path, &st) != 0) snprintf(key, sizeof key, "none");
    else snprintf(key, sizeof key, "%s|%ld.%ld|%lld|%lu", path, (long)st.st_mtim.tv_sec, st.st_mtim.tv_nsec,
                  (long long)st.st_size, (unsigned long)st.st_ino);
    if (!strcmp(key, last_key)) return;

    int n = 0;
    if (strcmp(key, "none")) {
        FILE *f = fopen(path, "r");
        if (!f) return;
        n = parse_file(f, cfg, MAX_DEV);
        fclose(f);
    }
    snprintf(last_key, sizeof last_key, "%s", key);

    for (int i = 0; i < MAX_DEV; i++) {
        struct device *d = &devices[i];
        int keep = 0;
        for (int j = 0; j < n && d->present; j++)
            if (!strcasecmp(d->cfg.serial, cfg[j].serial)) keep = 1;
        if (d->present && !keep) {
            d->present = 0;
            drop_queue(d);
        }
    }
    for (int j = 0; j < n; j++) {
        struct device *d = NULL, *free_slot = NULL;
        for (int i = 0; i < MAX_DEV; i++) {
            if (devices[i].used && !strcasecmp(devices[i].cfg.serial, cfg[j].serial)) d = &devices[i];
            else if (!free_slot && (!devices[i].used || !devices[i].present)) free_slot = &devices[i];
        }
        if (d && d->present) {
            struct port_cfg old[4];
            memcpy(old, d->cfg.port, sizeof old);
            d->cfg = cfg[j];
            for (int p = 0; p < 4; p++)
                if (strcmp(old[p].line, cfg[j].port[p].line)) inst_port_changed(d, p);
            continue;
        }
        if (!d) d = free_slot;
        if (!d) continue;
        int gen = d->gen + 1;
        drop_queue(d);
        memset(d, 0, sizeof *d);
        d->used = d->present = 1;
        d->gen = gen;
        d->cfg = cfg[j];
        inst_plug(d);
    }
    pthread_cond_broadcast(&changed);
}

/* ---- handles ---- */

static struct device *file_device(void *h)
{
    uintptr_t v = (uintptr_t)h - FILE_BASE;
    if (v >= MAX_HANDLES) return NULL;
    struct device *d = &devices[files[v].dev];
    return d->present && d->gen == files[v].gen ? d : NULL;
}

static int session_of(void *h)
{
    uintptr_t v = (uintptr_t)h - WINUSB_BASE;
    return v < MAX_HANDLES && sessions[v].used ? (int)v : -1;
}

static struct device *session_device(int s)
{
    struct device *d = &devices[sessions[s].dev];
    return d->present && d->gen == sessions[s].gen ? d : NULL;
}

/* Path to a device interface, "\\?\usb#vid_2887&pid_0061#<serial>#{guid}" (also taken in the
 * PnP form "USB\VID_2887&PID_0061\<serial>"), narrow or UTF-16 (a UTF-16 path has 0 as its
 * second byte). */
static void *create_file(const void *name)
{
    const unsigned char *b = name;
    char path[300], serial[40];
    size_t n = 0;
    if (!b) return (void *)(intptr_t)-1;
    if (b[0] && !b[1])
        for (; n + 1 < sizeof path && (b[2 * n] || b[2 * n + 1]); n++) path[n] = (char)b[2 * n];
    else
        for (; n + 1 < sizeof path && b[n]; n++) path[n] = (char)b[n];
    path[n] = 0;

    const char *at = strcasestr(path, "vid_2887&pid_0061");
    if (!at || !at[17]) return (void *)(intptr_t)-1;
    at += 18;
    n = strcspn(at, "#\\");
    snprintf(serial, sizeof serial, "%.*s", (int)(n < 39 ? n : 39), at);

    pthread_mutex_lock(&lock);
    refresh(1);
    for (int i = 0; i < MAX_DEV; i++) {
        if (devices[i].present && !strcasecmp(devices[i].cfg.serial, serial)) {
            unsigned f = next_file++ % MAX_HANDLES;
            files[f].dev = i;
            files[f].gen = devices[i].gen;
            pthread_mutex_unlock(&lock);
            return (void *)(uintptr_t)(FILE_BASE + f);
        }
    }
    pthread_mutex_unlock(&lock);
    errno = ERROR_FILE_NOT_FOUND;
    return (void *)(intptr_t)-1;
}

EXPORT void *CreateFile(const void *name, uint32_t access, uint32_t share, void *security,
                        uint32_t disposition, uint32_t flags, void *template_file)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    return create_file(name);
}

EXPORT void *CreateFileA(const void *name, uint32_t access, uint32_t share, void *security,
                         uint32_t disposition, uint32_t flags, void *template_file)
{
    return CreateFile(name, access, share, security, disposition, flags, template_file);
}

EXPORT void *CreateFileW(const void *name, uint32_t access, uint32_t share, void *security,
                         uint32_t disposition, uint32_t flags, void *template_file)
{
    return CreateFile(name, access, share, security, disposition, flags, template_file);
}

/* ends a call: unlocks and leaves the Win32 error for GetLastWin32Error */
static int done(int ok, int error)
{
    pthread_mutex_unlock(&lock);
    if (!ok) errno = error;
    return ok;
}

/* A new session is a new host object for the unit, which counts its tokens from 0: the unit's count
 * and its queued packets start over too. */
EXPORT int WinUsb_Initialize(void *device_handle, void **interface_handle)
{
    pthread_mutex_lock(&lock);
    refresh(0);
    struct device *d = file_device(device_handle);
    if (!d || !interface_handle) return done(0, ERROR_INVALID_HANDLE);
    for (int s = 0; s < MAX_HANDLES; s++) {
        if (!sessions[s].used) {
            sessions[s].used = 1;
            sessions[s].dev = (int)(d - devices);
            sessions[s].gen = d->gen;
            sessions[s].timeout_ms = 0;
            d->token = 0;
            drop_queue(d);
            *interface_handle = (void *)(uintptr_t)(WINUSB_BASE + s);
            return done(1, 0);
        }
    }
    return done(0, ERROR_NOT_ENOUGH_MEMORY);
}

EXPORT int WinUsb_Free(void *interface_handle)
{
    pthread_mutex_lock(&lock);
    int s = session_of(interface_handle);
    if (s < 0) return done(0, ERROR_INVALID_HANDLE);
    sessions[s].used = 0;
    pthread_cond_broadcast(&changed);
    return done(1, 0);
}

/* InformationType 1 (DEVICE_SPEED): one byte, 3 = high speed */
EXPORT int WinUsb_QueryDeviceInformation(void *h, uint32_t type, uint32_t *len, uint8_t *buf)
{
    pthread_mutex_lock(&lock);
    int s = session_of(h);
    if (s < 0) return done(0, ERROR_INVALID_HANDLE);
    if (type != 1 || !len || *len < 1 || !buf) return done(0, ERROR_INVALID_PARAMETER);
    buf[0] = 3;
    *len = 1;
    return done(1, 0);
}

/* one interface, alternate setting 0, vendor class, one endpoint */
EXPORT int WinUsb_QueryInterfaceSettings(void *h, uint8_t alt, uint8_t *desc)
{
    pthread_mutex_lock(&lock);
    int s = session_of(h);
    if (s < 0) return done(0, ERROR_INVALID_HANDLE);
    if (alt != 0) return done(0, ERROR_NO_MORE_ITEMS);
    const uint8_t d[9] = { 9, 4, 0, 0, 1, 0xFF, 0, 0, 0 };
    memcpy(desc, d, 9);
    return done(1, 0);
}

/* WINUSB_PIPE_INFORMATION: int PipeType @0, u8 PipeId @4, u16 MaximumPacketSize @6, u8 Interval @8 */
struct pipe_info { int32_t type; uint8_t id; uint16_t max_packet; uint8_t interval; };

EXPORT int WinUsb_QueryPipe(void *h, uint8_t alt, uint8_t index, struct pipe_info *info)
{
    pthread_mutex_lock(&lock);
    int s = session_of(h);
    if (s < 0) return done(0, ERROR_INVALID_HANDLE);
    if (alt != 0 || index != 0) return done(0, ERROR_NO_MORE_ITEMS);
    info->type = 2;
    info->id = 0x81;
    info->max_packet = 512;
    info->interval = 0;
    return done(1, 0);
}

/* PIPE_TRANSFER_TIMEOUT (3, 4 bytes, ms) is kept; the other policies are taken as they come */
EXPORT int WinUsb_SetPipePolicy(void *h, uint8_t pipe, uint32_t policy, uint32_t len, void *value)
{
    pthread_mutex_lock(&lock);
    int s = session_of(h);
    if (s < 0) return done(0, ERROR_INVALID_HANDLE);
    if (pipe != 0x81 || !value || policy < 1 || policy > 7 || len != (policy == 3 ? 4u : 1u))
        return done(0, ERROR_INVALID_PARAMETER);
    if (policy == 3) memcpy(&sessions[s].timeout_ms, value, 4);
    return done(1, 0);
}

/* The only pipe is bulk IN 0x81. */
EXPORT int WinUsb_WritePipe(void *h, uint8_t pipe, uint8_t *buf, uint32_t len, uint32_t *written, void *ovl)
{
    (void)pipe; (void)buf; (void)len; (void)ovl;
    pthread_mutex_lock(&lock);
    if (written) *written = 0;
    return done(0, session_of(h) < 0 ? ERROR_INVALID_HANDLE : ERROR_INVALID_PARAMETER);
}

/* One packet per read: the oldest queued packet that is due, else an ADC packet every 50 ms;
 * with neither, waits up to the pipe timeout. */
EXPORT int WinUsb_ReadPipe(void *h, uint8_t pipe, uint8_t *buf, uint32_t len, uint32_t *read, void *ovl)
{
    (void)ovl;
    pthread_mutex_lock(&lock);
    int s = session_of(h);
    if (s < 0) return done(0, ERROR_INVALID_HANDLE);
    if (pipe != 0x81 || !buf || !read) return done(0, ERROR_INVALID_PARAMETER);
    *read = 0;
    uint64_t start = now_us();
    uint64_t deadline = sessions[s].timeout_ms ? start + sessions[s].timeout_ms * 1000ull : UINT64_MAX;
    for (;;) {
        refresh(0);
        if (session_of(h) < 0) return done(0, ERROR_INVALID_HANDLE);
        struct device *d = session_device(s);
        if (!d) return done(0, ERROR_DEVICE_NOT_CONNECTED);
        uint64_t now = now_us();
        struct packet *p = d->q;
        if (p && p->due <= now) {
            d->q = p->next;
            if (!d->q) d->qtail = NULL;
            *read = p->len < len ? p->len : len;
            memcpy(buf, p->data, *read);
            free(p);
            return done(1, 0);
        }
        if (now >= d->last_adc + ADC_PERIOD_US) {
            *read = inst_adc(d, buf, len);
            return done(1, 0);
        }
        if (now >= deadline) return done(0, ERROR_SEM_TIMEOUT);
        uint64_t wake = d->last_adc + ADC_PERIOD_US;
        if (p && p->due < wake) wake = p->due;
        if (deadline < wake) wake = deadline;
        if (now + 250000 < wake) wake = now + 250000;
        struct timespec ts = { (time_t)(wake / 1000000u), (long)(wake % 1000000u) * 1000 };
        pthread_cond_timedwait(&changed, &lock, &ts);
    }
}

/* Vendor requests 0x37-0x4F go to the instrument, which queues their CONTROL_TRANSFER replies;
 * class requests are the DFU ones. Anything else stalls. */
EXPORT int WinUsb_ControlTransfer(void *h, SETUP setup, uint8_t *buf, uint32_t len, uint32_t *transferred, void *ovl)
{
    (void)ovl;
    pthread_mutex_lock(&lock);
    refresh(0);
    int s = session_of(h);
    if (s < 0) return done(0, ERROR_INVALID_HANDLE);
    struct device *d = session_device(s);
    if (!d) return done(0, ERROR_DEVICE_NOT_CONNECTED);
    uint32_t n = setup.Length < len ? setup.Length : len, got = 0;
    if (n && !buf) return done(0, ERROR_INVALID_PARAMETER);
    int type = (setup.RequestType >> 5) & 3, ok = 0;
    if (type == 2 && setup.Request >= 0x37 && setup.Request <= 0x4F)
        ok = inst_request(d, setup, buf, n, &got);
    else if (type == 1)
        ok = inst_dfu(d, setup, buf, n, &got);
    if (transferred) *transferred = ok ? got : 0;
    pthread_cond_broadcast(&changed);
    return done(ok, ERROR_GEN_FAILURE);
}

/* Device (1), configuration (2) and string (3: 0 languages, 3 serial number) descriptors. */
EXPORT int WinUSB_GetDescriptor(void *h, uint8_t type, uint8_t index, uint16_t language, uint8_t **buffer,
                                uint32_t len, uint32_t *transferred)
{
    (void)language;
    pthread_mutex_lock(&lock);
    int s = session_of(h);
    if (s < 0) return done(0, ERROR_INVALID_HANDLE);
    struct device *d = session_device(s);
    if (!d) return done(0, ERROR_DEVICE_NOT_CONNECTED);
    uint8_t desc[64] = { 0 };
    uint32_t n = 0;
    if (type == 1) {
        const uint8_t dev[18] = { 18, 1, 0x00, 0x02, 0, 0, 0, 64, 0x87, 0x28, 0x61, 0x00,
                                  (uint8_t)d->cfg.fw[1], (uint8_t)d->cfg.fw[0], 1, 2, 3, 1 };
        memcpy(desc, dev, n = 18);
    }
    else if (type == 2) {
        const uint8_t conf[25] = { 9, 2, 25, 0, 1, 1, 0, 0x80, 50,
                                   9, 4, 0, 0, 1, 0xFF, 0, 0, 0,
                                   7, 5, 0x81, 2, 0x00, 0x02, 0 };
        memcpy(desc, conf, n = 25);
    }
    else if (type == 3 && index == 0) {
        const uint8_t lang[4] = { 4, 3, 0x09, 0x04 };
        memcpy(desc, lang, n = 4);
    }
    else if (type == 3 && index == 3) {
        size_t l = strlen(d->cfg.serial);
        n = (uint32_t)(2 + 2 * l);
        desc[0] = (uint8_t)n;
        desc[1] = 3;
        for (size_t i = 0; i < l; i++) desc[2 + 2 * i] = (uint8_t)d->cfg.serial[i];
    }
    else return done(0, ERROR_GEN_FAILURE);
    if (!buffer || !*buffer) return done(0, ERROR_INVALID_PARAMETER);
    if (n > len) n = len;
    memcpy(*buffer, desc, n);
    if (transferred) *transferred = n;
    return done(1, 0);
}
