/* Stand-in for the QuadraMAX instrument behind winusb.dll (see winusb_sim.c): the state of the
 * simulated instruments, shared by the WinUSB side (winusb_sim.c) and the instrument side
 * (instrument.c). */
#ifndef SIM_H
#define SIM_H

#include <stdint.h>

#define MAX_DEV 16
#define MAX_PDO 7
#define MAX_EVENTS 32

/* packet types on bulk IN 0x81 */
enum { PKT_ADC = 1, PKT_WATCH = 2, PKT_CT = 3, PKT_CABLE = 4, PKT_SINK = 5 };

/* what is plugged into a port */
enum { K_NONE, K_SOURCE, K_TYPEC, K_CABLE, K_SINK };

typedef struct __attribute__((packed)) {
    uint8_t RequestType, Request;
    uint16_t Value, Index, Length;
} SETUP;

struct port_cfg {
    int kind;
    uint32_t pdo[MAX_PDO];   /* source PDOs or sink capabilities, USB PD layout */
    int npdo;
    int vfault_mv;           /* source: VBUS off the negotiated voltage by this much */
    int ilimit_ma;           /* source: most current it can give, 0 = no limit */
    int shared_w;            /* source: its power comes from the unit's pool of this many watts, 0 = its own */
    int portnum;             /* source: its port number on the charger (Discover Identity's DFP VDO) */
    int noocp, nodischarge;  /* source faults: no over-current protection; VBUS not to vSafe0V when off */
    int typec_level;         /* Type-C current: 0 default, 1 1.5 A, 2 3 A */
    int vid, pid;
    int cable_5a, active, noemarker, nosvid;
    int vdrop_mv, gdrop_mv;  /* cable: VBUS and ground drop at 3 A */
    char line[200];          /* the line as read, to see a change */
};

struct inst_cfg {
    char serial[32];
    int fw[2], pdfw[2];
    char hw[9];
    int uncalibrated;
    struct port_cfg port[4];
};

struct event { uint8_t code; uint64_t t; };

struct port_state {
    int connected;           /* port enabled by SetPortConnect */
    int attached;            /* partner attached */
    int contract, objpos;
    uint32_t rdo;
    int vbus_mv;             /* voltage of the contract (5 V before one) */
    int reserve_mw, min_mw;  /* shared pool: power the contract holds, and at its operating current */
    int gave_back;           /* shared pool: sent GotoMin, the capabilities follow when power is back */
    int load_on, load_ma, load_mode;
    uint32_t sinkcap[MAX_PDO];
    int typec_config, power_role, calibrated;
    int typec_only;          /* general message 36: the port's PD is off, Type-C only */
    struct event ev[MAX_EVENTS];
    int nev;
    uint64_t off_from, off_until; /* source: VBUS off (hard reset, protection) until this unit time */
};

struct packet {
    struct packet *next;
    uint64_t due;            /* not sent before this time (us, monotonic) */
    uint32_t len;
    uint8_t data[];
};

struct device {
    int used, present, gen;
    struct inst_cfg cfg;
    uint64_t t0;             /* unit clock start */
    uint64_t last_adc;
    uint32_t token;
    struct packet *q, *qtail;
    int maint;               /* maintenance mode: 0 normal, 1 maintenance, 2 DFU */
    uint8_t cal[64];
    int droop, epc_load_ma;
    struct port_state p[4];
    /* firmware records (GetInfo layout): system (ST) and PD controller (CCG1) */
    uint8_t sys_fw[10], pd_fw[10];
    /* PD controller update: rows written since state 0, the version row when one came */
    int ccg_rows, ccg_rec_valid;
    uint8_t ccg_rec[10];
    /* DFU: state, the DNLOAD waiting for GETSTATUS, address pointer, version bytes written */
    int dfu_state, dfu_block, dfu_len, dfu_rec_valid;
    uint32_t dfu_address;
    uint8_t dfu_data[2048], dfu_rec[10];
};

extern struct device devices[MAX_DEV];

uint64_t now_us(void);
void queue_packet(struct device *d, const uint8_t *data, uint32_t len, uint64_t due);

/* instrument.c */
void inst_plug(struct device *d);
void inst_port_changed(struct device *d, int port);
int inst_request(struct device *d, SETUP s, uint8_t *buf, uint32_t len, uint32_t *transferred);
int inst_dfu(struct device *d, SETUP s, uint8_t *buf, uint32_t len, uint32_t *transferred);
uint32_t inst_adc(struct device *d, uint8_t *buf, uint32_t len);

#endif
