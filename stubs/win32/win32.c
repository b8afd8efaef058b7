/*
 * Stand-in for the Windows API (kernel32.dll, iphlpapi.dll) on Mono: the desktop assembly's dllmap
 * points those libraries here. It does the real work with the POSIX equivalents: dlopen/dlsym/dlclose
 * for the library calls, an INI reader/writer for the profile calls, getifaddrs and the kernel's route
 * choice for the adapter calls.
 */
#include <arpa/inet.h>
#include <ctype.h>
#include <dlfcn.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <unistd.h>

static __thread uint32_t last_error;

void *LoadLibrary(const char *fileName)
{
    void *module = fileName ? dlopen(fileName, RTLD_NOW | RTLD_LOCAL) : NULL;
    last_error = module ? 0 : 126; /* ERROR_MOD_NOT_FOUND */
    return module;
}

void *GetProcAddress(void *module, const char *procName)
{
    void *proc = module && procName ? dlsym(module, procName) : NULL;
    last_error = proc ? 0 : 127; /* ERROR_PROC_NOT_FOUND */
    return proc;
}

int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

uint32_t GetLastError(void)
{
    return last_error;
}

/* ---- profile (INI) files: sections and keys match case-insensitively ---- */

typedef struct { char **lines; int count; } ini_t;

static void ini_load(const char *fileName, ini_t *ini)
{
    char buf[4096];
    FILE *f = fopen(fileName, "r");
    ini->lines = NULL;
    ini->count = 0;
    if (!f)
        return;
    while (fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        ini->lines = realloc(ini->lines, sizeof(char *) * (ini->count + 1));
        ini->lines[ini->count++] = strdup(buf);
    }
    fclose(f);
}

static void ini_free(ini_t *ini)
{
    for (int i = 0; i < ini->count; i++)
        free(ini->lines[i]);
    free(ini->lines);
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

/* Whether the line is the header of the section. */
static int is_section(const char *line, const char *section)
{
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s", line);
    char *s = trim(tmp);
    size_t n = strlen(s);
    if (n < 2 || s[0] != '[' || s[n - 1] != ']')
        return 0;
    s[n - 1] = 0;
    return section == NULL || strcasecmp(trim(s + 1), section) == 0;
}

/* The value of the line when it holds the key, else NULL (copied into out). */
static const char *key_value(const char *line, const char *key, char *out, size_t size)
{
    snprintf(out, size, "%s", line);
    char *eq = strchr(out, '=');
    if (!eq)
        return NULL;
    *eq = 0;
    if (strcasecmp(trim(out), key) != 0)
        return NULL;
    return trim(eq + 1);
}

/* Index of the section's header, or -1; *end receives the index after its last line. */
static int find_section(const ini_t *ini, const char *section, int *end)
{
    for (int i = 0; i < ini->count; i++) {
        if (is_section(ini->lines[i], section)) {
            int j = i + 1;
            while (j < ini->count && !is_section(ini->lines[j], NULL))
                j++;
            *end = j;
            return i;
        }
    }
    return -1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue,
                            char *returned, int size, const char *fileName)
{
    ini_t ini;
    char tmp[4096];
    const char *value = defaultValue ? defaultValue : "";
    int end;
    if (size <= 0)
        return 0;
    ini_load(fileName, &ini);
    int start = section && key ? find_section(&ini, section, &end) : -1;
    for (int i = start + 1; start >= 0 && i < end; i++) {
        const char *found = key_value(ini.lines[i], key, tmp, sizeof tmp);
        if (found) {
            value = found;
            break;
        }
    }
    snprintf(returned, size, "%s", value);
    ini_free(&ini);
    return (int)strlen(returned);
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *fileName)
{
    ini_t ini;
    char tmp[4096];
    int end, i;
    if (!section)
        return 1; /* nothing is cached: a flush has nothing to do */
    ini_load(fileName, &ini);
    int start = find_section(&ini, section, &end);
    FILE *f = fopen(fileName, "w");
    if (!f) {
        ini_free(&ini);
        return 0;
    }
    int written = 0;
    for (i = 0; i < ini.count; i++) {
        if (start >= 0 && i > start && i < end && key && key_value(ini.lines[i], key, tmp, sizeof tmp)) {
            if (value)
                fprintf(f, "%s=%s\n", key, value);
            written = 1;
            continue;
        }
        if (start >= 0 && !key && i >= start && i < end)
            continue; /* a null key deletes the section */
        if (start >= 0 && i == end && key && value && !written) {
            fprintf(f, "%s=%s\n", key, value);
            written = 1;
        }
        fprintf(f, "%s\n", ini.lines[i]);
    }
    if (key && value && !written) {
        if (start < 0)
            fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, value);
    }
    fclose(f);
    ini_free(&ini);
    return 1;
}

/* ---- IP Helper: the adapters (one per interface with an IPv4 address) and the route's choice ---- */

#define ERROR_BUFFER_OVERFLOW 111
#define ERROR_NO_DATA 232
#define ERROR_NOT_FOUND 1168

typedef struct ip_addr_string {
    struct ip_addr_string *Next;
    char IpAddress[16];
    char IpMask[16];
    int32_t Context;
} IP_ADDR_STRING;

/* The layout of the managed IP_ADAPTER_INFO (ANSI strings, 4-byte BOOL and lease times). */
typedef struct ip_adapter_info {
    struct ip_adapter_info *Next;
    int32_t ComboIndex;
    char AdapterName[260];
    char AdapterDescription[132];
    uint32_t AddressLength;
    uint8_t Address[8];
    int32_t Index;
    uint32_t Type;
    uint32_t DhcpEnabled;
    IP_ADDR_STRING *CurrentIpAddress;
    IP_ADDR_STRING IpAddressList;
    IP_ADDR_STRING GatewayList;
    IP_ADDR_STRING DhcpServer;
    int32_t HaveWins;
    IP_ADDR_STRING PrimaryWinsServer;
    IP_ADDR_STRING SecondaryWinsServer;
    int32_t LeaseObtained;
    int32_t LeaseExpires;
} IP_ADAPTER_INFO;

/* Whether a is the first IPv4 address of its adapter: each adapter is listed once, with that address. */
static int first_ipv4(struct ifaddrs *list, struct ifaddrs *a)
{
    if (!a->ifa_addr || a->ifa_addr->sa_family != AF_INET)
        return 0;
    for (; list != a; list = list->ifa_next)
        if (list->ifa_addr && list->ifa_addr->sa_family == AF_INET && strcmp(list->ifa_name, a->ifa_name) == 0)
            return 0;
    return 1;
}

uint32_t GetAdaptersInfo(IP_ADAPTER_INFO *adapters, int64_t *bufferLength)
{
    struct ifaddrs *list, *a;
    int count = 0;
    if (getifaddrs(&list) != 0)
        return ERROR_NO_DATA;
    for (a = list; a; a = a->ifa_next)
        if (first_ipv4(list, a))
            count++;
    int64_t needed = (int64_t)sizeof(IP_ADAPTER_INFO) * count;
    if (count == 0 || !adapters || *bufferLength < needed) {
        *bufferLength = needed;
        freeifaddrs(list);
        return count == 0 ? ERROR_NO_DATA : ERROR_BUFFER_OVERFLOW;
    }
    memset(adapters, 0, needed);
    int i = 0;
    for (a = list; a; a = a->ifa_next) {
        if (!first_ipv4(list, a))
            continue;
        IP_ADAPTER_INFO *info = &adapters[i];
        info->Next = ++i < count ? &adapters[i] : NULL;
        snprintf(info->AdapterName, sizeof info->AdapterName, "%s", a->ifa_name);
        snprintf(info->AdapterDescription, sizeof info->AdapterDescription, "%s", a->ifa_name);
        info->Index = (int32_t)if_nametoindex(a->ifa_name);
        info->ComboIndex = info->Index;
        info->Type = (a->ifa_flags & IFF_LOOPBACK) ? 24 : 6; /* MIB_IF_TYPE_LOOPBACK, MIB_IF_TYPE_ETHERNET */
        inet_ntop(AF_INET, &((struct sockaddr_in *)a->ifa_addr)->sin_addr, info->IpAddressList.IpAddress, 16);
        if (a->ifa_netmask)
            inet_ntop(AF_INET, &((struct sockaddr_in *)a->ifa_netmask)->sin_addr, info->IpAddressList.IpMask, 16);
        info->CurrentIpAddress = &info->IpAddressList;
    }
    freeifaddrs(list);
    return 0;
}

/* The interface whose address the kernel picks as the source for the destination (network byte order). */
int32_t GetBestInterface(uint32_t destAddr, uint32_t *bestIfIndex)
{
    struct sockaddr_in dest = { .sin_family = AF_INET, .sin_port = htons(9) }, local;
    socklen_t length = sizeof local;
    struct ifaddrs *list, *a;
    int32_t result = ERROR_NOT_FOUND;
    dest.sin_addr.s_addr = destAddr;
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0)
        return ERROR_NOT_FOUND;
    int routed = connect(s, (struct sockaddr *)&dest, sizeof dest) == 0 && getsockname(s, (struct sockaddr *)&local, &length) == 0;
    close(s);
    if (!routed || getifaddrs(&list) != 0)
        return ERROR_NOT_FOUND;
    for (a = list; a; a = a->ifa_next) {
        if (a->ifa_addr && a->ifa_addr->sa_family == AF_INET &&
            ((struct sockaddr_in *)a->ifa_addr)->sin_addr.s_addr == local.sin_addr.s_addr) {
            *bestIfIndex = if_nametoindex(a->ifa_name);
            result = 0;
            break;
        }
    }
    freeifaddrs(list);
    return result;
}
