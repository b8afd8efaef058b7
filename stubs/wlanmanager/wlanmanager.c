/*
 * Stand-in for the WLAN manager library (hpwlanmanager.dll) that NativeWlanManager loads. It keeps
 * the inventory of added wireless networks (one for the process, as a system's list of networks is);
 * a network can be activated when it is in the inventory and its SSID is a valid one (1 to 32 bytes).
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "../common/utf16.h"

typedef int32_t BOOL;

#define MAX_NETWORKS 64
static char inventory[MAX_NETWORKS][256];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int managers;

/* Index of the SSID in the inventory, or -1 (call with the lock held). */
static int find(const char *ssid)
{
    for (int i = 0; i < MAX_NETWORKS; i++)
        if (inventory[i][0] && strcmp(inventory[i], ssid) == 0)
            return i;
    return -1;
}

void *CreateWlanManager(void)
{
    pthread_mutex_lock(&lock);
    int token = ++managers;
    pthread_mutex_unlock(&lock);
    return (void *)(intptr_t)token;
}

void ReleaseWlanManager(void *token)
{
    (void)token;
}

BOOL DllAddWlan(void *token, const uint16_t *wlanSSID)
{
    char ssid[256];
    int added = 0;
    (void)token;
    utf16_to_utf8(wlanSSID, ssid, sizeof ssid);
    pthread_mutex_lock(&lock);
    for (int i = 0; find(ssid) < 0 && i < MAX_NETWORKS; i++) {
        if (!inventory[i][0]) {
            strcpy(inventory[i], ssid);
            break;
        }
    }
    added = find(ssid) >= 0;
    pthread_mutex_unlock(&lock);
    return added;
}

BOOL DllRemoveWlan(void *token, const uint16_t *wlanSSID)
{
    char ssid[256];
    (void)token;
    utf16_to_utf8(wlanSSID, ssid, sizeof ssid);
    pthread_mutex_lock(&lock);
    int i = find(ssid);
    if (i >= 0)
        inventory[i][0] = 0;
    pthread_mutex_unlock(&lock);
    return i >= 0;
}

BOOL DllCanActivateWlan(void *token, const uint16_t *wlanSSID, BOOL activate)
{
    char ssid[256];
    (void)token;
    (void)activate;
    utf16_to_utf8(wlanSSID, ssid, sizeof ssid);
    pthread_mutex_lock(&lock);
    int known = find(ssid) >= 0;
    pthread_mutex_unlock(&lock);
    return known && strlen(ssid) <= 32;
}
