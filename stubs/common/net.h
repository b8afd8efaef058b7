/* Addresses and TCP connections for the native stand-ins. */
#ifndef NET_H
#define NET_H
#include <netdb.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

/* Splits "host", "host:port" or "scheme://host[:port]/path" into host and port. */
static inline void parse_address(const char *address, char *host, size_t size, int *port, int defaultPort)
{
    const char *start = strstr(address, "://");
    start = start ? start + 3 : address;
    size_t n = strcspn(start, "/");
    snprintf(host, size, "%.*s", (int)n, start);
    char *colon = strrchr(host, ':');
    *port = defaultPort;
    if (colon) {
        *colon = 0;
        *port = atoi(colon + 1);
    }
}

/* Connects to host:port; the socket reads and writes with the timeout (seconds, 0 for none), or -1. */
static inline int tcp_connect(const char *host, int port, int timeoutSeconds)
{
    struct addrinfo hints = { .ai_family = AF_UNSPEC, .ai_socktype = SOCK_STREAM }, *found, *a;
    char service[16];
    int fd = -1;
    snprintf(service, sizeof service, "%d", port);
    if (getaddrinfo(host, service, &hints, &found) != 0)
        return -1;
    for (a = found; a && fd < 0; a = a->ai_next) {
        fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (fd >= 0 && connect(fd, a->ai_addr, a->ai_addrlen) != 0) {
            close(fd);
            fd = -1;
        }
    }
    freeaddrinfo(found);
    if (fd >= 0 && timeoutSeconds > 0) {
        struct timeval timeout = { .tv_sec = timeoutSeconds };
        setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof timeout);
    }
    return fd;
}
#endif
