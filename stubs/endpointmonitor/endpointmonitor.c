/*
 * Stand-in for the native device monitor (HPEndPointMonitor.dll) that NativeEndPointMonitor drives.
 * Once started it polls the device at host[:port] (or a URL) every interval, unless paused: it
 * connects and reads the device's status word (one line, e.g. "MediaJam"), maps it by name to the
 * state codes of PhysicalEndPointState (an unreachable device is Offline; a Ready device is Busy while
 * an endpoint is connected) and calls back when the state changes. The status XML holds the device's
 * name (its host) and its status word as the control panel text.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <strings.h>
#include "../common/net.h"
#include "../common/utf16.h"

typedef int32_t BOOL;
typedef void (*status_callback)(void *token, int32_t status);

/* PhysicalEndPointState, in code order. */
static const char *STATES[] = { "Unknown", "Ready", "Busy", "Offline", "LidOpen", "OutputBinFull", "MediaJam", "ActionRequired" };
enum { UNKNOWN, READY, BUSY, OFFLINE };

typedef struct {
    status_callback callback;
    void *token;
    char host[256];
    int port;
    volatile uint32_t interval;
    volatile int running, paused, connected;
    int state;
    char word[64];
    pthread_t thread;
    pthread_mutex_t lock;
} monitor_t;

static void poll_device(monitor_t *m)
{
    char word[64] = "";
    int state = OFFLINE;
    int fd = tcp_connect(m->host, m->port, 2);
    if (fd >= 0) {
        ssize_t got = recv(fd, word, sizeof word - 1, 0);
        close(fd);
        word[got > 0 ? got : 0] = 0;
        word[strcspn(word, "\r\n")] = 0;
        state = UNKNOWN;
        for (int i = 0; i < (int)(sizeof STATES / sizeof *STATES); i++)
            if (strcasecmp(word, STATES[i]) == 0)
                state = i;
        if (state == READY && m->connected > 0)
            state = BUSY;
    }
    pthread_mutex_lock(&m->lock);
    snprintf(m->word, sizeof m->word, "%s", word);
    int changed = state != m->state;
    m->state = state;
    pthread_mutex_unlock(&m->lock);
    if (changed)
        m->callback(m->token, state);
}

static void *run(void *arg)
{
    monitor_t *m = arg;
    while (m->running) {
        if (!m->paused)
            poll_device(m);
        for (uint32_t waited = 0; m->running && waited < m->interval * 10; waited++)
            usleep(100000);
    }
    return NULL;
}

monitor_t *CreateDllEndPointMonitor(const uint16_t *monitorDll, void *callback, void *callbackToken)
{
    monitor_t *m = calloc(1, sizeof(monitor_t));
    (void)monitorDll;
    m->callback = (status_callback)callback;
    m->token = callbackToken;
    m->state = -1;
    pthread_mutex_init(&m->lock, NULL);
    return m;
}

BOOL StartEndPointMonitor(monitor_t *m, const uint16_t *address, uint32_t updateInterval)
{
    char text[512];
    utf16_to_utf8(address, text, sizeof text);
    if (m->running || text[0] == 0)
        return 0;
    parse_address(text, m->host, sizeof m->host, &m->port, 9100);
    m->interval = updateInterval ? updateInterval : 1;
    m->state = -1;
    m->running = 1;
    return pthread_create(&m->thread, NULL, run, m) == 0;
}

void StopEndPointMonitor(monitor_t *m)
{
    if (m->running) {
        m->running = 0;
        pthread_join(m->thread, NULL);
    }
}

uint32_t SetMonitorUpdateInterval(monitor_t *m, uint32_t updateInterval)
{
    if (updateInterval)
        m->interval = updateInterval;
    return m->interval;
}

BOOL GetEndPointMonitorStatusXML(monitor_t *m, uint16_t *xml, uint32_t bufferSize)
{
    char text[1024];
    pthread_mutex_lock(&m->lock);
    snprintf(text, sizeof text, "<DeviceStatus><DeviceName>%s</DeviceName><ControlPanelText>%s</ControlPanelText></DeviceStatus>",
             m->host, m->word);
    int known = m->state >= 0;
    pthread_mutex_unlock(&m->lock);
    if (known)
        ascii_to_utf16(text, xml, bufferSize);
    return known;
}

void PauseEndPointMonitor(monitor_t *m, BOOL pause)
{
    m->paused = pause;
}

void EndPointMonitorConnectionChange(monitor_t *m, void *endPoint, BOOL connected)
{
    (void)endPoint;
    __sync_fetch_and_add(&m->connected, connected ? 1 : -1);
}

void ReleaseDllEndPointMonitor(monitor_t *m)
{
    StopEndPointMonitor(m);
    pthread_mutex_destroy(&m->lock);
    free(m);
}
