/* Stand-in for the QuadraMAX instrument (the unit behind winusb.dll, see winusb_sim.c): how a
 * simulated unit answers QuadDraw's vendor requests, DFU requests and bulk IN stream, with the
 * layouts QuadDraw's classes parse (QuadraMAX.cs ReceiveEP1BulkData, QuadraMAX.Model.cs,
 * QMPort.Model.cs). Each port holds what the instrument file plugs into it: a PD source (the
 * unit under test, with its PDOs and faults), a Type-C-only source, a cable, a sink, or nothing.
 * All multi-byte fields are little-endian. Called with the library lock held. */
#include <stdlib.h>
#include <string.h>
#include "sim.h"

enum { OK = 0, FAIL = -1, NEEDSCALIBRATION = -2, INVALIDPORT = -3, INVALIDVALUE = -8,
       ACCESSDENIED = -16, NOPDCONTRACT = -22, OVERCURRENT = -7 };
enum { EV_NONE = 0, EV_CONTRACT = 1, EV_PS_RDY = 2, EV_GOTOMIN = 3, EV_ACCEPT = 4, EV_REJECT = 5, EV_WAIT = 6, EV_HARD_RESET = 8,
       EV_CONNECT = 9, EV_DISCONNECT = 10, EV_SOURCE_CAPS = 18, EV_PR_SWAP = 20 };
enum { DFU_APP_IDLE = 0, DFU_IDLE = 2, DFU_DNLOAD_SYNC = 3, DFU_DNLOAD_IDLE = 5, DFU_MANIFEST_SYNC = 6,
       DFU_MANIFEST = 7, DFU_UPLOAD_IDLE = 9, DFU_ERROR = 10 };

#define POINT_US 100         /* watch data: 100 us a point */
#define POST_POINTS 1500     /* watch data: points after the trigger (SPT.7 averages the last 1000) */
#define RAMP_POINTS 200      /* watch data: a change takes 20 ms */
#define ADC_POINT_MS 10      /* ADC data: 10 ms a point */
#define OFF_POINT_US 1000    /* watch data while a port's VBUS goes off and back: 1 ms a point */
#define OFF_POST_POINTS 1500 /* ... for 1.5 s after the trigger */
#define OFF_US 800000        /* VBUS stays off this long after a hard reset or a protection trip */
#define FALL_US 20000        /* VBUS falls to vSafe0V (rises back to vSafe5V) in 20 ms */

static void put16(uint8_t *b, uint32_t v) { b[0] = (uint8_t)v; b[1] = (uint8_t)(v >> 8); }
static void put32(uint8_t *b, uint32_t v) { put16(b, v); put16(b + 2, v >> 16); }
static uint32_t get16(const uint8_t *b) { return b[0] | (uint32_t)b[1] << 8; }
static uint32_t get32(const uint8_t *b) { return get16(b) | get16(b + 2) << 16; }

static uint64_t unit_time(struct device *d) { return now_us() - d->t0; }

/* TimeStamp: [0..1] 0, [2..9] microseconds since the unit's clock start */
static void put_time(uint8_t *b, uint64_t t)
{
    b[0] = b[1] = 0;
    put32(b + 2, (uint32_t)t);
    put32(b + 6, (uint32_t)(t >> 32));
}

/* firmware record: major, minor, ext, 2nd initial, 1st initial, boot major, minor, initials, patch */
static void fw_record(uint8_t *r, const int *ver, const char *initials)
{
    const uint8_t rec[10] = { (uint8_t)ver[0], (uint8_t)ver[1], 0, (uint8_t)initials[1], (uint8_t)initials[0],
                              1, 0, 'L', 'B', 0 };
    memcpy(r, rec, 10);
}

/* ---- PDOs ---- */

static int pdo_kind(uint32_t pdo) { return pdo >> 30 != 3 ? 0 : (pdo >> 28 & 3) == 0 ? 1 : 2; } /* fixed, PPS, AVS */

static int pdo_max_ma(uint32_t pdo, int mv)
{
    switch (pdo_kind(pdo)) {
    case 0: return (int)(pdo & 0x3FF) * 10;
    case 1: return (int)(pdo & 0x7F) * 50;
    default: return (int)(mv <= 15000 ? pdo >> 10 & 0x3FF : pdo & 0x3FF) * 10;
    }
}

static int pdo_min_mv(uint32_t pdo)
{
    switch (pdo_kind(pdo)) {
    case 0: return (int)(pdo >> 10 & 0x3FF) * 50;
    case 1: return (int)(pdo >> 8 & 0xFF) * 100;
    default: return 9000;
    }
}

static int pdo_max_mv(uint32_t pdo)
{
    switch (pdo_kind(pdo)) {
    case 0: return (int)(pdo >> 10 & 0x3FF) * 50;
    case 1: return (int)(pdo >> 17 & 0xFF) * 100;
    default: return 20000;
    }
}

/* ---- ports ---- */

static void event(struct device *d, int i, uint8_t code)
{
    struct port_state *ps = &d->p[i];
    if (ps->nev == MAX_EVENTS) {
        memmove(ps->ev, ps->ev + 1, sizeof ps->ev[0] * (MAX_EVENTS - 1));
        ps->nev--;
    }
    ps->ev[ps->nev].code = code;
    ps->ev[ps->nev].t = unit_time(d);
    ps->nev++;
}

/* the port's state changed without a PD event: an empty event makes the host read its status */
static void notice(struct device *d, int i)
{
    if (!d->p[i].nev) event(d, i, EV_NONE);
}

static int pd_source(struct device *d, int i)
{
    return d->cfg.port[i].kind == K_SOURCE && d->cfg.port[i].npdo > 0 && d->p[i].attached && !d->p[i].typec_only;
}

static int pool_peer(struct device *d, int i, int k);

/* the power the loads of a shared pool's ports draw (mW) */
static int pool_draw_mw(struct device *d, int i)
{
    int mw = 0;
    for (int k = 0; k < 4; k++) {
        struct port_state *ps = &d->p[k];
        if ((k == i || pool_peer(d, i, k)) && ps->connected && ps->attached && !ps->off_until && ps->load_on)
            mw += (ps->vbus_mv + (ps->contract ? d->cfg.port[k].vfault_mv : 0)) * ps->load_ma / 1000;
    }
    return mw;
}

/* What the port measures: VBUS (mV) and the current its load draws (mA). A source with a current
 * limit gives no more than it; the load then pulls VBUS down. The ports of a shared pool whose
 * loads draw more than its watts together get VBUS pulled down in proportion. */
static void measure(struct device *d, int i, int *mv, int *ma, int *limited)
{
    struct port_state *ps = &d->p[i];
    struct port_cfg *pc = &d->cfg.port[i];
    *mv = *ma = *limited = 0;
    if (!ps->connected || !ps->attached) return;
    if (ps->off_until) {                                 /* VBUS off: discharged (or held at 5 V) */
        *mv = pc->nodischarge ? 5000 : 0;
        return;
    }
    if (pc->kind == K_SOURCE) *mv = ps->vbus_mv + (ps->contract ? pc->vfault_mv : 0);
    else if (pc->kind == K_TYPEC || pc->kind == K_SINK) *mv = 5000;
    if (*mv < 0) *mv = 0;
    if (ps->load_on && (pc->kind == K_SOURCE || pc->kind == K_TYPEC)) *ma = ps->load_ma;
    int draw = pc->kind == K_SOURCE && pc->shared_w ? pool_draw_mw(d, i) : 0;
    if (draw > pc->shared_w * 1000) *mv = (int)((long)*mv * pc->shared_w * 1000 / draw);
    int limit = pc->ilimit_ma;
    if (pc->kind == K_SOURCE && ps->contract && pdo_kind(pc->pdo[ps->objpos - 1]) == 1 &&
        (!limit || (int)(ps->rdo & 0x7F) * 50 < limit))
        limit = (int)(ps->rdo & 0x7F) * 50;              /* PPS: current limit at the requested current */
    if (limit && *ma > limit) {
        *mv = (int)((long)*mv * limit / *ma);
        *ma = limit;
        *limited = 1;
    }
}

/* VBUS goes off (hard reset, protection): the contract ends, VBUS falls to vSafe0V in FALL_US and
 * comes back at vSafe5V OFF_US later (tick), with the capabilities and a new contract. */
static void power_off(struct device *d, int i)
{
    struct port_state *ps = &d->p[i];
    ps->off_from = unit_time(d);
    ps->off_until = ps->off_from + OFF_US;
    ps->contract = ps->objpos = ps->reserve_mw = 0;
    ps->rdo = 0;
}

/* Protection of a PD source: a fixed contract trips (hard reset, VBUS off) when more than 110 % of
 * its current is drawn; a PPS contract keeps limiting the current while VBUS falls under the APDO's
 * minimum voltage and trips when it falls under 90 % of it (SPT.7 fails a source still limiting
 * 15 % under it). */
static void protect(struct device *d, int i)
{
    struct port_state *ps = &d->p[i];
    struct port_cfg *pc = &d->cfg.port[i];
    int mv, ma, limited;
    if (pc->kind != K_SOURCE || pc->noocp || !ps->contract || ps->off_until) return;
    uint32_t pdo = pc->pdo[ps->objpos - 1];
    measure(d, i, &mv, &ma, &limited);
    if (pdo_kind(pdo) == 1 ? limited && mv * 10 < pdo_min_mv(pdo) * 9 : ma * 10 > pdo_max_ma(pdo, ps->vbus_mv) * 11) {
        event(d, i, EV_HARD_RESET);
        power_off(d, i);
    }
}

/* The port's sink asks for object objpos at the current of its first sink capability (at most what
 * the object offers, at its lowest voltage for an APDO); the source accepts. Object 0: the sink
 * chooses the highest fixed object one of its sink capabilities takes, at that one's current. */
static void negotiate(struct device *d, int i, int objpos)
{
    struct port_state *ps = &d->p[i];
    int cap = 0;
    for (int k = d->cfg.port[i].npdo; k >= 1 && !objpos; k--)
        for (int c = 0; c < MAX_PDO && !objpos; c++)
            if (ps->sinkcap[c] && pdo_kind(d->cfg.port[i].pdo[k - 1]) == 0 &&
                (ps->sinkcap[c] >> 10 & 0x3FF) * 50 == (uint32_t)pdo_min_mv(d->cfg.port[i].pdo[k - 1]))
                objpos = k, cap = c;
    if (!objpos) objpos = 1;
    uint32_t pdo = d->cfg.port[i].pdo[objpos - 1];
    int mv = pdo_min_mv(pdo), ma = (int)(ps->sinkcap[cap] & 0x3FF) * 10;
    if (ma > pdo_max_ma(pdo, mv)) ma = pdo_max_ma(pdo, mv);
    if (pdo_kind(pdo) == 0) ps->rdo = (uint32_t)objpos << 28 | (uint32_t)(ma / 10) << 10 | (uint32_t)(ma / 10);
    else ps->rdo = (uint32_t)objpos << 28 | (uint32_t)(mv / 20) << 9 | (uint32_t)(ma / 50);
    ps->contract = 1;
    ps->objpos = objpos;
    ps->vbus_mv = mv;
    ps->reserve_mw = ps->min_mw = mv * ma / 1000;
    event(d, i, EV_ACCEPT);
    event(d, i, EV_PS_RDY);
    event(d, i, EV_CONTRACT);
}

/* Something plugged in is seen (connect: with a connect event; else after a hard reset): a PD
 * source sends its capabilities and a contract follows, a sink takes 5 V from the port. A cable
 * alone attaches nothing. */
static void attach(struct device *d, int i, int objpos, int connect)
{
    struct port_state *ps = &d->p[i];
    struct port_cfg *pc = &d->cfg.port[i];
    ps->attached = pc->kind != K_NONE && pc->kind != K_CABLE;
    ps->contract = ps->objpos = 0;
    ps->rdo = 0;
    ps->vbus_mv = ps->attached ? 5000 : 0;
    ps->off_until = 0;
    if (!ps->attached) return;
    if (connect) event(d, i, EV_CONNECT);
    if (pd_source(d, i)) {
        event(d, i, EV_SOURCE_CAPS);
        negotiate(d, i, objpos >= 1 && objpos <= pc->npdo ? objpos : 0);
    }
    else if (pc->kind == K_SINK) {
        ps->contract = ps->objpos = 1;
        ps->rdo = 1u << 28;
        event(d, i, EV_PS_RDY);
        event(d, i, EV_CONTRACT);
    }
}

static void detach(struct device *d, int i)
{
    struct port_state *ps = &d->p[i];
    if (ps->attached) event(d, i, EV_DISCONNECT);
    ps->attached = ps->contract = ps->objpos = ps->reserve_mw = 0;
    ps->rdo = 0;
    ps->vbus_mv = 0;
    ps->off_until = 0;
}

/* power-up state: port enabled, sink capability 5 V / 0 A, no load, what is plugged in already
 * attached (no events: the host reads the status after Initialize) */
static void port_reset(struct device *d, int i)
{
    struct port_state *ps = &d->p[i];
    memset(ps, 0, sizeof *ps);
    ps->connected = 1;
    ps->sinkcap[0] = 100u << 10;
    ps->calibrated = d->cal[16 * i + 14] & 1;
    ps->power_role = d->cfg.port[i].kind == K_SINK;
    attach(d, i, 1, 1);
    ps->nev = 0;
}

/* the unit (re)starts: clock, tokens, queue and ports start over; calibration and firmware stay */
static void unit_reset(struct device *d)
{
    d->t0 = now_us();
    d->last_adc = 0;
    d->token = 0;
    d->maint = 0;
    d->dfu_state = DFU_APP_IDLE;
    for (int i = 0; i < 4; i++) port_reset(d, i);
}

void inst_plug(struct device *d)
{
    for (int i = 0; i < 4; i++) {
        uint8_t *c = d->cal + 16 * i;
        put16(c, 10000);
        put16(c + 4, 10000);
        put16(c + 8, 10000);
        c[14] = !d->cfg.uncalibrated;
    }
    fw_record(d->sys_fw, d->cfg.fw, "ST");
    fw_record(d->pd_fw, d->cfg.pdfw, "PD");
    unit_reset(d);
}

/* the file plugged something else into the port */
void inst_port_changed(struct device *d, int i)
{
    detach(d, i);
    d->p[i].power_role = d->cfg.port[i].kind == K_SINK;
    if (d->p[i].connected) attach(d, i, 1, 1);
    notice(d, i);
}

/* VBUS comes back after its time off; protection looks at every port */
static void tick(struct device *d)
{
    for (int i = 0; i < 4; i++) {
        struct port_state *ps = &d->p[i];
        if (ps->off_until && unit_time(d) >= ps->off_until) {
            ps->off_until = 0;
            if (ps->attached) attach(d, i, 0, 0);
        }
        protect(d, i);
    }
}

/* ---- bulk packets ---- */

/* GET_ADC_DATA: [1] ports with pending events, [2..3] temperature x 0.125 C, [4..5] points,
 * [6..7] ms a point, [8..11] bytes of points; points of 8 UInt16: port 1-4 mV, port 1-4 mA.
 * The points cover the time since the last packet. */
uint32_t inst_adc(struct device *d, uint8_t *buf, uint32_t len)
{
    uint64_t now = now_us();
    uint32_t n = d->last_adc ? (uint32_t)((now - d->last_adc) / (ADC_POINT_MS * 1000)) : 5;
    if (n < 1) n = 1;
    if (n > 50) n = 50;
    if (12 + 16 * n > len) return 0;
    d->last_adc = now;
    tick(d);
    uint8_t mask = 0;
    for (int i = 0; i < 4; i++)
        if (d->p[i].nev) mask |= (uint8_t)(1 << i);
    buf[0] = PKT_ADC;
    buf[1] = mask;
    put16(buf + 2, 35 * 8);
    put16(buf + 4, n);
    put16(buf + 6, ADC_POINT_MS);
    put32(buf + 8, 16 * n);
    int mv[4], ma[4], limited;
    for (int i = 0; i < 4; i++) measure(d, i, &mv[i], &ma[i], &limited);
    for (uint32_t k = 0; k < n; k++)
        for (int i = 0; i < 4; i++) {
            put16(buf + 12 + 16 * k + 2 * i, (uint32_t)mv[i]);
            put16(buf + 12 + 16 * k + 8 + 2 * i, (uint32_t)ma[i]);
        }
    return 12 + 16 * n;
}

/* CONTROL_TRANSFER reply: [1] bRequest, [2] port, [3] piece 1 of 1, [4..13] time, [14..17] status,
 * [18..21] token, [22..25] N, [26..] N data bytes */
static void reply(struct device *d, SETUP s, uint32_t token, int status, const uint8_t *data, uint32_t n)
{
    uint8_t pkt[26 + 64];
    if (n > 64) n = 64;
    memset(pkt, 0, sizeof pkt);
    pkt[0] = PKT_CT;
    pkt[1] = s.Request;
    pkt[2] = s.Request == 0x3D ? 0 : (uint8_t)s.Index;
    pkt[3] = 0x11;
    put_time(pkt + 4, unit_time(d));
    put32(pkt + 14, (uint32_t)status);
    put32(pkt + 18, token);
    put32(pkt + 22, n);
    if (n) memcpy(pkt + 26, data, n);
    queue_packet(d, pkt, 26 + n, 0);
}

struct reading { int mv[4], ma[4]; };

static void read_all(struct device *d, struct reading *r)
{
    int limited;
    for (int i = 0; i < 4; i++) measure(d, i, &r->mv[i], &r->ma[i], &limited);
}

/* VBUS (mV) at unit time t of a port that went off at off_from, from from_mv */
static int off_wave(struct device *d, int i, int from_mv, uint64_t t)
{
    struct port_state *ps = &d->p[i];
    int low = d->cfg.port[i].nodischarge ? 5000 : 0;
    if (t < ps->off_from) return from_mv;
    if (t < ps->off_from + FALL_US) return from_mv + (int)((low - from_mv) * (long)(t - ps->off_from) / FALL_US);
    if (t < ps->off_until) return low;
    if (t < ps->off_until + FALL_US) return low + (int)((5000 - low) * (long)(t - ps->off_until) / FALL_US);
    return 5000;
}

/* GET_WATCH_DATA: [1] request, [2] port, [3] piece 1 of 1, [4..5] dataNum, [6] from trigger,
 * [7..16] time of the first point, [17..20] status, [21..24] token, [25] flags, [26..27] points,
 * [28..29] us a point, [30..31] points before the trigger, [32..33] circular start 0, [34..37]
 * bytes of points, then points as in ADC data. */
static void capture(struct device *d, SETUP s, uint32_t token, int triggered, const uint8_t *wb,
                    const struct reading *before, const struct reading *after)
{
    uint32_t pre = get16(wb + 2), us = POINT_US, post = POST_POINTS;
    if (pre > 4000) pre = 4000;
    for (int k = 0; k < MAX_DEV; k++)  /* the units share the trigger, so all take one spacing: */
        for (int i = 0; i < 4; i++)    /* long enough to see VBUS back when any port goes off */
            if (devices[k].present && devices[k].p[i].off_until) us = OFF_POINT_US, post = OFF_POST_POINTS;
    uint32_t n = pre + post, len = 38 + 16 * n;
    uint8_t *pkt = calloc(1, len);
    if (!pkt) return;
    uint64_t t = unit_time(d);
    pkt[0] = PKT_WATCH;
    pkt[1] = s.Request;
    pkt[2] = (uint8_t)s.Index;
    pkt[3] = 0x11;
    put16(pkt + 4, get16(wb));
    pkt[6] = (uint8_t)triggered;
    put_time(pkt + 7, t > pre * us ? t - pre * us : 0);
    put32(pkt + 21, token);
    pkt[25] = 0x1F;
    put16(pkt + 26, n);
    put16(pkt + 28, us);
    put16(pkt + 30, pre);
    put32(pkt + 34, 16 * n);
    /* after the trigger the values ramp from before to after in RAMP_POINTS points */
    for (uint32_t k = 0; k < n; k++) {
        long step = k < pre ? 0 : k - pre >= RAMP_POINTS ? RAMP_POINTS : (long)(k - pre);
        for (int i = 0; i < 4; i++) {
            int mv = before->mv[i] + (after->mv[i] - before->mv[i]) * step / RAMP_POINTS;
            int ma = before->ma[i] + (after->ma[i] - before->ma[i]) * step / RAMP_POINTS;
            if (k >= pre && d->p[i].off_until) {          /* VBUS off: falls, stays off, comes back */
                mv = off_wave(d, i, before->mv[i], t + (k - pre) * (uint64_t)us);
                ma = t + (k - pre) * (uint64_t)us < d->p[i].off_from ? before->ma[i] : 0;
            }
            put16(pkt + 38 + 16 * k + 2 * i, (uint32_t)mv);
            put16(pkt + 38 + 16 * k + 8 + 2 * i, (uint32_t)ma);
        }
    }
    queue_packet(d, pkt, len, now_us() + post * us);
    free(pkt);
}

/* A request whose watch bytes ([0..1] dataNum, [2..3] points before the trigger, [4] flags) ask
 * for a capture: the unit captures its ports before and after the request. The units share the
 * trigger, so every other unit present captures its ports under the same dataNum (port 0,
 * token 0, from the trigger). */
static void watch(struct device *d, SETUP s, uint32_t token, const uint8_t *wb, const struct reading *before)
{
    for (int k = 0; k < MAX_DEV; k++) {
        struct device *o = &devices[k];
        struct reading now;
        SETUP other = s;
        if (!o->present) continue;
        read_all(o, &now);
        other.Index = 0;
        if (o == d) capture(o, s, token, 0, wb, before, &now);
        else capture(o, other, 0, 1, wb, &now, &now);
    }
}

/* Discover Identity block (28 bytes) as the cable and sink test results carry it: VDM header
 * (SVID FF00, ACK), ID header (VID, product type in bits 29-27 as USB PD numbers it: 2 peripheral,
 * 3 passive cable, 4 active cable), cert stat, bcdDevice and PID, then the cable VDO. */
static void test_identity(uint8_t *b, const struct port_cfg *pc)
{
    const uint8_t vdm[4] = { 0x41, 0xA0, 0x00, 0xFF };
    memcpy(b, vdm, 4);
    put16(b + 4, (uint32_t)pc->vid);
    if (pc->kind == K_CABLE) {
        b[7] = pc->active ? 4 << 3 : 3 << 3;
        b[16] = (uint8_t)((pc->cable_5a ? 2 : 1) << 5 | 2);
        b[17] = 0x20;
        b[18] = 0x08;
        b[19] = 0x11;
    }
    else b[7] = 0x40 | 2 << 3;
    put16(b + 12, 0x0100);
    put16(b + 14, (uint32_t)pc->pid);
}

static int find_kind(struct device *d, int kind)
{
    for (int i = 0; i < 4; i++)
        if (d->cfg.port[i].kind == kind) return i;
    return -1;
}

/* CABLE_TEST_RESULTS / SINK_TEST_RESULTS: [1..] result: [0] test, [1..10] time, [11..14] status,
 * [15..42] Discover Identity, [43] failures, [44..47] L, [48..] 5-byte failures then the test's
 * own part: SVIDs (test 1: none), IR drop (cable test 2: VBUS mV, ground mV at the test load, 3 A
 * unless general message 31 set one; VBUS and ground resistance in micro-ohms) or the sink's
 * capabilities (sink test 2). */
static void test_result(struct device *d, int type, int test)
{
    int port = find_kind(d, type == PKT_CABLE ? K_CABLE : K_SINK);
    const struct port_cfg *pc = port >= 0 ? &d->cfg.port[port] : NULL;
    uint8_t pkt[1 + 48 + 64];
    uint8_t *r = pkt + 1;
    memset(pkt, 0, sizeof pkt);
    pkt[0] = (uint8_t)type;
    r[0] = (uint8_t)test;
    put_time(r + 1, unit_time(d));
    int status = OK, fails = 0;
    uint32_t l = 0;
    if (pc && !pc->noemarker) test_identity(r + 15, pc);
    if (test == 2 && !pc) status = NOPDCONTRACT;
    else if (test != 2 && (!pc || pc->noemarker)) {
        status = FAIL;                                   /* no Discover Identity answer: */
        r[48] = test == 1 ? 3 : 4;                       /* step 3.a (VDMs) or 4 (stress) */
        r[49] = test == 1;
        fails = 1;
    }
    else if (test == 1 && pc->nosvid) {
        status = FAIL;                                   /* no Discover SVIDs answer */
        r[48] = 6;
        r[49] = 1;
        fails = 1;
    }
    uint32_t ma = d->epc_load_ma ? (uint32_t)d->epc_load_ma : 3000;
    uint32_t vdrop = pc ? (uint32_t)pc->vdrop_mv * ma / 3000 : 0, gdrop = pc ? (uint32_t)pc->gdrop_mv * ma / 3000 : 0;
    if (test == 2 && type == PKT_CABLE && gdrop > 250) { /* step 5.a: ground drop over 250 mV */
        r[48 + 5 * fails] = 5;
        r[49 + 5 * fails++] = 1;
    }
    if (test == 2 && type == PKT_CABLE && vdrop > 250) { /* 5.b.i: VBUS over 250 mV, 5.b: over 500 */
        r[48 + 5 * fails] = 5;
        r[49 + 5 * fails] = 2;
        r[50 + 5 * fails++] = vdrop <= 500;
    }
    if (fails) status = FAIL;
    l = 5 * (uint32_t)fails;
    if (test == 1) l += 1;                               /* SVID count 0 */
    else if (test == 2 && type == PKT_CABLE) {
        if (pc) {
            put32(r + 48 + l, vdrop);
            put32(r + 52 + l, gdrop);
            put32(r + 56 + l, (uint32_t)pc->vdrop_mv * 1000 / 3);
            put32(r + 60 + l, (uint32_t)pc->gdrop_mv * 1000 / 3);
        }
        l += 16;
    }
    else if (test == 2 && pc) {
        for (int k = 0; k < pc->npdo; k++) put32(r + 48 + l + 4 * k, pc->pdo[k]);
        l += 4 * (uint32_t)pc->npdo;
    }
    put32(r + 11, (uint32_t)status);
    r[43] = (uint8_t)fails;
    put32(r + 44, l);
    queue_packet(d, pkt, 1 + 48 + l, now_us() + 200000);
}

/* ---- vendor requests ---- */

/* GetDiscoverID (28 bytes): [0..3] VDM header, [4..7] ID header (product type in bits 29-27 as
 * QuadDraw's DIResponse numbers it: 1 UFP, 4 passive cable, 5 active cable; DFP type in bits
 * 25-23), [8..11] cert stat, [12..13] bcdDevice, [14..15] PID, [16..23] VDOs, [24..27] DFP VDO. */
static int discover_id(struct device *d, int i, int sop_prime, uint8_t *b)
{
    const struct port_cfg *pc = &d->cfg.port[i];
    const uint8_t vdm[4] = { 0x41, 0xA0, 0x00, 0xFF };
    if (sop_prime ? pc->kind != K_CABLE || pc->noemarker : !(pd_source(d, i) || (pc->kind == K_SINK && d->p[i].attached)))
        return sop_prime ? FAIL : NOPDCONTRACT;
    memcpy(b, vdm, 4);
    put16(b + 4, (uint32_t)pc->vid);
    put16(b + 12, 0x0100);
    put16(b + 14, (uint32_t)pc->pid);
    if (pc->kind == K_CABLE) {
        b[7] = pc->active ? 5 << 3 : 4 << 3;
        b[16] = (uint8_t)((pc->cable_5a ? 2 : 1) << 5 | 2);
        b[17] = 0x20;
        b[18] = 0x08;
        b[19] = 0x11;
        if (pc->active) { b[20] = 0x30; b[22] = 70; b[23] = 85; }
    }
    else if (pc->kind == K_SINK) {
        b[7] = 0x40 | 1 << 3;                            /* UFP, USB device */
        b[16] = 1;                                       /* USB 2.0 */
        b[18] = 0x80;                                    /* receptacle */
        b[19] = 0x21;                                    /* USB 2.0 capable, VDO version 1 */
    }
    else {
        b[7] = 0x80 | 1;                                 /* DFP type 2 (host), USB host */
        b[16] = (uint8_t)(pc->portnum & 0x1F);           /* its port number on the charger */
        b[18] = 0x80;                                    /* receptacle */
        b[19] = 0x21;                                    /* USB 2.0 capable, VDO version 1 */
    }
    return OK;
}

/* the power of a source's largest object (mW) */
static int largest_mw(const struct port_cfg *pc)
{
    int largest = 0;
    for (int k = 0; k < pc->npdo; k++) {
        int mw = pdo_max_mv(pc->pdo[k]) * pdo_max_ma(pc->pdo[k], pdo_max_mv(pc->pdo[k])) / 1000;
        if (mw > largest) largest = mw;
    }
    return largest;
}

/* Port status (40 bytes): [0..9] time, [10..11] status, [12..13] VBUS mV, [14..15] mA, [16..17]
 * load x 10 mA, [18..19] load resistance x 10 mOhm, [20] load mode, [21] attach state, [22] Type-C
 * current, [23] flags (connected, load on, contract, e-cable, source role, CC2, calibrated, PD
 * controller up), [24] flags (bit 4 needs calibration), [26..27] PDP W. */
static void port_status(struct device *d, int i, uint8_t *b)
{
    struct port_state *ps = &d->p[i];
    struct port_cfg *pc = &d->cfg.port[i];
    int mv, ma, limited, pdp = 0;
    measure(d, i, &mv, &ma, &limited);
    put_time(b, unit_time(d));
    put16(b + 10, (uint32_t)(limited ? OVERCURRENT : OK));
    put16(b + 12, (uint32_t)mv);
    put16(b + 14, (uint32_t)ma);
    put16(b + 16, (uint32_t)ps->load_ma / 10);
    put16(b + 18, ma ? (uint32_t)(mv * 100 / ma) : 0xFFFF);
    b[20] = (uint8_t)ps->load_mode;
    b[21] = !ps->attached ? 0 : pc->kind == K_SINK ? 1 : 2;
    if (ps->attached && pc->kind == K_TYPEC) b[22] = (uint8_t)pc->typec_level;
    else if (ps->attached && pc->kind == K_SOURCE && pc->npdo) b[22] = (pc->pdo[0] & 0x3FF) >= 300 ? 2 : (pc->pdo[0] & 0x3FF) >= 150 ? 1 : 0;
    b[23] = (uint8_t)((ps->connected && ps->attached) | ps->load_on << 1 | ps->contract << 2 |
                      (pc->kind == K_CABLE && !pc->noemarker) << 3 | (ps->power_role != 0) << 4 |
                      ps->calibrated << 6 | 1 << 7);
    b[24] = (uint8_t)(!ps->calibrated << 4);
    if (ps->contract && pc->kind == K_SOURCE) pdp = largest_mw(pc) / 1000;
    put16(b + 26, (uint32_t)pdp);
}

/* Shared capacity: the source ports of a unit whose lines give the same shared=<W> draw on one pool
 * of W watts. A contract reserves its voltage times its maximum operating current; a port told to
 * go to its minimum (GotoMin) keeps only its operating current's share. */
static int pool_peer(struct device *d, int i, int k)
{
    return k != i && d->cfg.port[k].kind == K_SOURCE && d->cfg.port[k].shared_w == d->cfg.port[i].shared_w;
}

static int pool_free_mw(struct device *d, int i)
{
    int free_mw = d->cfg.port[i].shared_w * 1000;
    for (int k = 0; k < 4; k++)
        if (pool_peer(d, i, k)) free_mw -= d->p[k].reserve_mw;
    return free_mw;
}

/* A request the pool cannot cover even at its operating current waits (Wait) while the source
 * takes the power back from the pool's other ports (GotoMin, PS_RDY); the waiting port is then
 * sent the capabilities again. */
static void pool_reclaim(struct device *d, int i, int need_mw)
{
    for (int k = 0; k < 4; k++)
        if (pool_peer(d, i, k) && d->p[k].contract && d->p[k].reserve_mw > d->p[k].min_mw) {
            d->p[k].reserve_mw = d->p[k].min_mw;
            d->p[k].gave_back = 1;
            event(d, k, EV_GOTOMIN);
            event(d, k, EV_PS_RDY);
        }
    if (pool_free_mw(d, i) >= need_mw) event(d, i, EV_SOURCE_CAPS);
}

/* Once a request leaves room for a port's largest object, a port that gave its power back is sent
 * the capabilities again. */
static void pool_give_back(struct device *d, int i)
{
    for (int k = 0; k < 4; k++)
        if (pool_peer(d, i, k) && d->p[k].gave_back && pool_free_mw(d, k) >= largest_mw(&d->cfg.port[k])) {
            d->p[k].gave_back = 0;
            event(d, k, EV_SOURCE_CAPS);
        }
}

/* RequestPower: [6..9] the RDO. Accepted when the object exists and offers the voltage and current
 * asked for (a fixed object's operating current may be above its maximum only with the mismatch
 * bit); else the source rejects it and the contract stays. On a shared pool a request whose maximum
 * current the pool cannot cover is accepted at its operating current and the port sent GotoMin. */
static void request_power(struct device *d, int i, const uint8_t *b)
{
    struct port_state *ps = &d->p[i];
    struct port_cfg *pc = &d->cfg.port[i];
    uint32_t rdo = get32(b + 6);
    int objpos = (int)(rdo >> 28 & 7), ok = objpos >= 1 && objpos <= pc->npdo, mv = 0, op_ma = 0, max_ma = 0;
    if (ok) {
        uint32_t pdo = pc->pdo[objpos - 1];
        if (pdo_kind(pdo) == 0) {
            mv = pdo_min_mv(pdo);
            op_ma = (int)(rdo >> 10 & 0x3FF) * 10;
            max_ma = (int)(rdo & 0x3FF) * 10;
            ok = op_ma <= pdo_max_ma(pdo, mv) || (rdo >> 26 & 1);
        }
        else {
            mv = (int)(rdo >> 9 & 0x7FF) * 20;
            op_ma = max_ma = (int)(rdo & 0x7F) * 50;
            ok = mv >= pdo_min_mv(pdo) && mv <= pdo_max_mv(pdo) && op_ma <= pdo_max_ma(pdo, mv);
        }
    }
    if (!ok) {
        event(d, i, EV_REJECT);
        return;
    }
    int free_mw = pc->shared_w ? pool_free_mw(d, i) : 1 << 30, min_mw = mv * op_ma / 1000, max_mw = mv * max_ma / 1000;
    if (min_mw > free_mw) {
        event(d, i, EV_WAIT);
        pool_reclaim(d, i, max_mw);
        return;
    }
    ps->rdo = rdo;
    ps->objpos = objpos;
    ps->contract = 1;
    ps->vbus_mv = mv;
    ps->min_mw = min_mw;
    ps->reserve_mw = max_mw <= free_mw ? max_mw : min_mw;
    event(d, i, EV_ACCEPT);
    event(d, i, EV_PS_RDY);
    event(d, i, EV_CONTRACT);
    if (max_mw > free_mw) event(d, i, EV_GOTOMIN);
    if (pc->shared_w) pool_give_back(d, i);
}

/* UpdatePDControllerFW, key 0xA: state 0 starts (rows forgotten), 1 prepares, 2 takes up to five
 * 128-byte rows ([0] count, [1..10] row numbers, [11..] rows; row 0x00FF starts with the firmware
 * record), 3 verifies and makes the written image the PD controllers' firmware. */
static int ccg_update(struct device *d, SETUP s, const uint8_t *b, uint32_t len)
{
    int state = s.Value >> 4;
    if ((s.Value & 0xF) != 0xA) return ACCESSDENIED;
    switch (state) {
    case 0:
        d->ccg_rows = d->ccg_rec_valid = 0;
        return OK;
    case 1:
        return OK;
    case 2:
        if (len < 11 || b[0] < 1 || b[0] > 5 || len < 11 + 128u * b[0]) return INVALIDVALUE;
        for (int k = 0; k < b[0]; k++)
            if (get16(b + 1 + 2 * k) == 0xFF) {
                memcpy(d->ccg_rec, b + 11 + 128 * k, 10);
                d->ccg_rec_valid = 1;
            }
        d->ccg_rows += b[0];
        return OK;
    case 3:
        if (!d->ccg_rows) return FAIL;
        if (d->ccg_rec_valid) memcpy(d->pd_fw, d->ccg_rec, 10);
        return OK;
    }
    return INVALIDVALUE;
}

static int port_of(SETUP s) { int p = s.Index & 0xFF; return p >= 1 && p <= 4 ? p - 1 : -1; }

int inst_request(struct device *d, SETUP s, uint8_t *buf, uint32_t len, uint32_t *transferred)
{
    uint8_t data[64];
    uint32_t n = 0;
    int status = OK, i = port_of(s), in = s.RequestType & 0x80;
    int per_port = s.Request == 0x37 || s.Request == 0x38 || s.Request == 0x3B || s.Request == 0x3F ||
                   s.Request == 0x41 || s.Request == 0x42 || s.Request == 0x43 || (s.Request == 0x44 && s.Value) ||
                   (s.Request >= 0x45 && s.Request <= 0x48) || s.Request == 0x4C || s.Request == 0x4D || s.Request == 0x4E;
    const uint8_t *wb = NULL;
    const SETUP reply_to = s;
    struct reading before;
    tick(d);
    read_all(d, &before);
    memset(data, 0, sizeof data);
    if ((s.Request == 0x3A && s.Value >> 4 == 0) || s.Request == 0x4A) d->token = 0;
    uint32_t token = d->token++;
    if (in && buf) memset(buf, 0, len);
    *transferred = in ? 0 : len;

    if (per_port && i < 0) status = INVALIDPORT;
    else switch (s.Request) {
    case 0x37: /* GetCurrentPDO */
    case 0x38: /* GetCurrentRDO */
        if (d->p[i].contract && len >= 4) {
            put32(buf, s.Request == 0x38 ? d->p[i].rdo : d->cfg.port[i].kind == K_SINK ? 100u << 10 | 300
                                                         : d->cfg.port[i].pdo[d->p[i].objpos - 1]);
            *transferred = 4;
        }
        else status = NOPDCONTRACT;
        break;
    case 0x39: /* GetInfo */
        if (len >= 44) {
            memcpy(buf, d->cfg.serial, strlen(d->cfg.serial) < 16 ? strlen(d->cfg.serial) : 16);
            memcpy(buf + 16, d->cfg.hw, strlen(d->cfg.hw));
            memcpy(buf + 24, d->sys_fw, 10);
            memcpy(buf + 34, d->pd_fw, 10);
            *transferred = 44;
        }
        else status = INVALIDVALUE;
        break;
    case 0x3A: /* MaintenanceMode: mode<<4 | key 5 */
        if ((s.Value & 0xF) != 5) status = ACCESSDENIED;
        else {
            d->maint = s.Value >> 4;
            d->dfu_state = DFU_APP_IDLE;
        }
        break;
    case 0x3B: /* SetRawLoad: load<<4 | key, 1 mA a step */
        d->p[i].load_ma = s.Value >> 4;
        d->p[i].load_on = d->p[i].load_ma > 0;
        notice(d, i);
        break;
    case 0x3C: d->droop = s.Value; break;
    case 0x3D: /* TestCable */
        if (s.Value != 1 && s.Value != 2 && s.Value != 4) status = INVALIDVALUE;
        break;
    case 0x3E: break; /* IdentifyUnit: the unit blinks */
    case 0x3F: /* GetDiscoverID */
        if (len < 28) status = INVALIDVALUE;
        else if ((status = discover_id(d, i, s.Value == 1, buf)) == OK) *transferred = 28;
        break;
    case 0x40: status = ccg_update(d, s, buf, len); break;
    case 0x41: /* SetPortConnect: enable | objects mask << 8 (lowest set bit = object asked for; 0: the sink chooses) */
        wb = buf;
        if (s.Value & 0xFF) {
            int mask = s.Value >> 8, objpos = mask ? 1 : 0;
            while (mask && !(mask & 1)) { mask >>= 1; objpos++; }
            d->p[i].connected = 1;
            attach(d, i, objpos, 1);
        }
        else {
            detach(d, i);
            d->p[i].connected = 0;
        }
        notice(d, i);
        break;
    case 0x42: /* GetSourceCap: [0..1] status, [2] count, [4..] PDOs */
        if (len < 4) { status = INVALIDVALUE; break; }
        if (pd_source(d, i)) {
            int np = d->cfg.port[i].npdo;
            if (4 + 4u * np > len) np = (int)(len - 4) / 4;
            buf[2] = (uint8_t)np;
            for (int k = 0; k < np; k++) put32(buf + 4 + 4 * k, d->cfg.port[i].pdo[k]);
            *transferred = 4 + 4 * (uint32_t)np;
        }
        else {
            put16(buf, (uint16_t)NOPDCONTRACT);
            *transferred = 4;
        }
        break;
    case 0x43: /* SendHardReset: VBUS off and back, capabilities again, contract at object 1 */
        wb = buf;
        if (!pd_source(d, i)) { status = NOPDCONTRACT; break; }
        event(d, i, EV_HARD_RESET);
        d->p[i].load_on = 0;
        power_off(d, i);
        break;
    case 0x44: /* GetStatus: 0 system, 1 port (+ the port's oldest event), 2 PPS */
        if (s.Value == 0 && len >= 7) {
            put16(buf, 35 * 8);
            buf[2] = 40;
            buf[4] = 1;
            buf[6] = 0;
            *transferred = 7;
        }
        else if (s.Value == 1 && len >= 40) {
            port_status(d, i, buf);
            *transferred = 40;
            struct port_state *ps = &d->p[i];
            if (ps->nev) {
                data[0] = ps->ev[0].code;
                put_time(data + 1, ps->ev[0].t);
                memmove(ps->ev, ps->ev + 1, sizeof ps->ev[0] * (size_t)--ps->nev);
            }
            else put_time(data + 1, unit_time(d));
            n = 11;
        }
        else if (s.Value == 2 && len >= 4) {
            int mv, ma, limited, pps = d->p[i].contract && d->cfg.port[i].kind == K_SOURCE &&
                                         pdo_kind(d->cfg.port[i].pdo[d->p[i].objpos - 1]) == 1;
            measure(d, i, &mv, &ma, &limited);
            put16(buf, pps ? (uint32_t)mv / 20 : 0xFFFF);
            buf[2] = pps ? (uint8_t)(ma / 50) : 0xFF;
            buf[3] = (uint8_t)(pps && limited ? 1 << 3 : 0);
            *transferred = 4;
        }
        else status = INVALIDVALUE;
        break;
    case 0x45: /* RequestPower */
        wb = buf;
        if (len < 10) status = INVALIDVALUE;
        else if (!pd_source(d, i) || d->p[i].off_until) status = NOPDCONTRACT;
        else request_power(d, i, buf);
        break;
    case 0x46: /* EnableLoad */
    case 0x47: /* DisableLoad */
        wb = buf;
        d->p[i].load_on = s.Request == 0x46;
        notice(d, i);
        break;
    case 0x48: /* SetLoad: mode; [6] amps bits 0-7, [7] bits 0-1 amps bits 8-9, x 10 mA */
        wb = buf;
        if (len < 8) { status = INVALIDVALUE; break; }
        if (s.Value == 3 || s.Value == 4) {              /* CR adjust: the current steps up or down */
            d->p[i].load_ma += (s.Value == 3 ? 10 : -10) * (int)(buf[6] | (buf[7] & 3) << 8);
            if (d->p[i].load_ma < 0) d->p[i].load_ma = 0;
        }
        else {
            d->p[i].load_mode = s.Value;
            d->p[i].load_ma = (int)(buf[6] | (buf[7] & 3) << 8) * 10;
        }
        d->p[i].load_on = d->p[i].load_ma > 0;           /* a load setting turns the load on, 0 off */
        notice(d, i);
        break;
    case 0x49: { /* Calibrate: type<<4 | key; port | 0x8000 for the default values */
        int p = (s.Index & 0x7F) - 1;
        if (p < 0 || p > 3) { status = INVALIDPORT; break; }
        uint8_t *c = d->cal + 16 * p;
        if (s.Index & 0x8000) {
            memset(c, 0, 16);
            put16(c, 10000);
            put16(c + 4, 10000);
            put16(c + 8, 10000);
        }
        else if (len >= 2) memcpy(c + 12, buf, 2);
        c[14] |= 1;
        d->p[p].calibrated = 1;
        break;
    }
    case 0x4A: /* Initialize: calibration values; loads off, pending events dropped */
        if (len < 64) { status = INVALIDVALUE; break; }
        memcpy(buf, d->cal, 64);
        *transferred = 64;
        for (int p = 0; p < 4; p++) {
            if (!(d->cal[16 * p + 14] & 1)) status = NEEDSCALIBRATION;
            d->p[p].load_on = d->p[p].nev = 0;
        }
        break;
    case 0x4B: /* SetCalValues */
        if (len < 64) { status = INVALIDVALUE; break; }
        memcpy(d->cal, buf, 64);
        for (int p = 0; p < 4; p++) d->p[p].calibrated = d->cal[16 * p + 14] & 1;
        break;
    case 0x4C: break; /* MirrorPortCaps: port 4 offers port 1's (or the largest) capabilities */
    case 0x4D: /* SetSinkCap */
        if (s.Value < 1 || s.Value > MAX_PDO || len < 4) { status = INVALIDVALUE; break; }
        d->p[i].sinkcap[s.Value - 1] = get32(buf);
        notice(d, i);
        break;
    case 0x4E: /* SetTypeCConfig: a new configuration starts the port over (0 on port 4: source) */
        if (d->p[i].typec_config != s.Value && d->p[i].connected && d->p[i].attached) attach(d, i, 0, 1);
        d->p[i].typec_config = s.Value;
        d->p[i].power_role = d->cfg.port[i].kind == K_SINK || (i == 3 && s.Value == 0);
        notice(d, i);
        break;
    case 0x4F: /* SendGeneralMessage: wIndex function, wValue parameter */
        if (s.Index == 37) {                             /* TriggerPortConnect: ports in wValue, watched */
            wb = buf;
            for (int p = 3; p >= 0; p--)
                if (s.Value >> p & 1) {
                    d->p[p].connected = 1;
                    attach(d, p, 0, 1);
                    s.Index = (uint16_t)(p + 1);         /* the watch packet names the lowest port */
                }
        }
        else if (s.Index == 24 || s.Index == 29) {       /* SendPRSwap, SetPowerRole: power role swap */
            for (int p = 0; p < 4; p++)
                if (d->p[p].typec_config == 1 && pd_source(d, p)) {
                    event(d, p, EV_PR_SWAP);
                    event(d, p, EV_PS_RDY);
                    event(d, p, EV_CONTRACT);
                }
        }
        else if (s.Index == 36) d->p[s.Value & 3].typec_only = s.Value >> 2 & 1;   /* TogglePDSupported */
        else if (s.Index == 31) d->epc_load_ma = s.Value * 10;   /* PDCmdEPCLoadCal: cable test load */
        else if (s.Index == 32 && s.Value != 1 && s.Value != 2) status = INVALIDVALUE;
        break;
    }

    if (i >= 0) protect(d, i);
    reply(d, reply_to, token, status, data, n);
    if (status < 0) return 1;
    if (wb && len >= 6 && wb[4]) watch(d, s, token, wb, &before);
    if (s.Request == 0x3D) test_result(d, PKT_CABLE, s.Value);
    if (s.Request == 0x4F && s.Index == 32) test_result(d, PKT_SINK, s.Value);
    if (s.Request == 0x4F && s.Index == 12) unit_reset(d);   /* ResetSTFirmware: the unit restarts */
    return 1;
}

/* ---- DFU (class requests on interface 0, answered in maintenance mode 2) ----
 * DfuSe commands come as DNLOAD block 0 (0x21 set address, 0x41 erase); data blocks from 2 land at
 * the address pointer + (block - 2) * 2048. A DNLOAD is carried out on the GETSTATUS that follows.
 * Flash 0x08000020..29 holds the firmware record; an empty DNLOAD manifests the image and the unit
 * restarts with it. */
static void dfu_execute(struct device *d)
{
    const uint8_t *b = d->dfu_data;
    if (d->dfu_block == 0 && d->dfu_len == 5 && b[0] == 0x21) {
        d->dfu_address = get32(b + 1);
        d->dfu_state = DFU_DNLOAD_IDLE;
    }
    else if (d->dfu_block == 0 && (d->dfu_len == 1 || d->dfu_len == 5) && b[0] == 0x41) {
        if (d->dfu_len == 1) d->dfu_rec_valid = 0;
        d->dfu_state = DFU_DNLOAD_IDLE;
    }
    else if (d->dfu_block >= 2) {
        uint32_t at = d->dfu_address + (uint32_t)(d->dfu_block - 2) * 2048u;
        if (at <= 0x08000020u && at + (uint32_t)d->dfu_len >= 0x0800002Au) {
            memcpy(d->dfu_rec, b + (0x08000020u - at), 10);
            d->dfu_rec_valid = 1;
        }
        d->dfu_state = DFU_DNLOAD_IDLE;
    }
    else d->dfu_state = DFU_ERROR;
}

int inst_dfu(struct device *d, SETUP s, uint8_t *buf, uint32_t len, uint32_t *transferred)
{
    int in = s.RequestType & 0x80;
    *transferred = in ? 0 : len;
    if (d->maint != 2 || s.Index != 0) return 0;
    switch (s.Request) {
    case 0: /* DETACH */
        if (d->dfu_state != DFU_APP_IDLE) return 0;
        d->dfu_state = DFU_IDLE;
        return 1;
    case 1: /* DNLOAD */
        if (in || (d->dfu_state != DFU_IDLE && d->dfu_state != DFU_DNLOAD_IDLE) || len > sizeof d->dfu_data) return 0;
        if (!len) {
            if (d->dfu_state != DFU_DNLOAD_IDLE) return 0;
            d->dfu_state = DFU_MANIFEST_SYNC;
            return 1;
        }
        memcpy(d->dfu_data, buf, len);
        d->dfu_block = s.Value;
        d->dfu_len = (int)len;
        d->dfu_state = DFU_DNLOAD_SYNC;
        return 1;
    case 2: /* UPLOAD block 0: the DfuSe commands */
        if (!in || s.Value != 0 || len < 4 || (d->dfu_state != DFU_IDLE && d->dfu_state != DFU_UPLOAD_IDLE)) return 0;
        buf[0] = 0x00; buf[1] = 0x21; buf[2] = 0x41; buf[3] = 0x92;
        *transferred = 4;
        d->dfu_state = DFU_UPLOAD_IDLE;
        return 1;
    case 3: { /* GETSTATUS: [0] status, [1..3] poll ms, [4] state, [5] string */
        if (!in || len < 6) return 0;
        int manifest = d->dfu_state == DFU_MANIFEST_SYNC;
        if (d->dfu_state == DFU_DNLOAD_SYNC) dfu_execute(d);
        memset(buf, 0, 6);
        buf[0] = d->dfu_state == DFU_ERROR ? 0x0E : 0;
        buf[4] = (uint8_t)(manifest ? DFU_MANIFEST : d->dfu_state);
        *transferred = 6;
        if (manifest) {
            if (d->dfu_rec_valid) memcpy(d->sys_fw, d->dfu_rec, 10);
            unit_reset(d);
        }
        return 1;
    }
    case 4: /* CLRSTATUS */
        if (d->dfu_state == DFU_ERROR) d->dfu_state = DFU_IDLE;
        return 1;
    case 5: /* GETSTATE */
        if (!in || len < 1) return 0;
        buf[0] = (uint8_t)d->dfu_state;
        *transferred = 1;
        return 1;
    case 6: /* ABORT */
        if (d->dfu_state == DFU_APP_IDLE) return 0;
        d->dfu_state = DFU_IDLE;
        return 1;
    }
    return 0;
}
