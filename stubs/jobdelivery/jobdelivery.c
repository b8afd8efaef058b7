/*
 * Stand-in for the native job-delivery library (hpbippjobdelivery.dll) that NativeDeliveryEndPoint
 * drives. It speaks raw TCP to host[:port] (default 9100): it sends the job, closes its side at the
 * end of the job, and keeps what the peer answered (a pull-print server's status XML) until released.
 */
#include <stdint.h>
#include <stdlib.h>
#include "../common/net.h"
#include "../common/utf16.h"

typedef int32_t BOOL;

typedef struct {
    char host[256];
    int port;
    int fd;
    char answer[20480];
} endpoint_t;

endpoint_t *CreateDllEndPoint(const uint16_t *address, int32_t connectionState)
{
    char text[512];
    endpoint_t *ep = calloc(1, sizeof(endpoint_t));
    utf16_to_utf8(address, text, sizeof text);
    parse_address(text, ep->host, sizeof ep->host, &ep->port, 9100);
    ep->fd = -1;
    (void)connectionState;
    return ep;
}

BOOL ConnectEndPoint(endpoint_t *ep)
{
    ep->fd = tcp_connect(ep->host, ep->port, 0);
    return ep->fd >= 0;
}

BOOL WriteEndPoint(endpoint_t *ep, const uint8_t *data, uint32_t count)
{
    while (count > 0) {
        ssize_t sent = send(ep->fd, data, count, MSG_NOSIGNAL);
        if (sent <= 0)
            return 0;
        data += sent;
        count -= (uint32_t)sent;
    }
    return 1;
}

/* Ends the job: closes the sending side and reads the peer's answer until it closes (or 5 s). */
BOOL WriteEndPointDone(endpoint_t *ep)
{
    size_t length = 0;
    ssize_t got;
    struct timeval timeout = { .tv_sec = 5 };
    if (ep->fd < 0 || shutdown(ep->fd, SHUT_WR) != 0)
        return 0;
    setsockopt(ep->fd, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof timeout);
    while (length + 1 < sizeof ep->answer && (got = recv(ep->fd, ep->answer + length, sizeof ep->answer - 1 - length, 0)) > 0)
        length += (size_t)got;
    ep->answer[length] = 0;
    return 1;
}

BOOL GetEndPointStatusXML(endpoint_t *ep, uint16_t *xml, uint32_t bufferSize)
{
    if (ep->answer[0] == 0)
        return 0;
    ascii_to_utf16(ep->answer, xml, bufferSize);
    return 1;
}

void DisconnectEndPoint(endpoint_t *ep)
{
    if (ep->fd >= 0)
        close(ep->fd);
    ep->fd = -1;
}

void ReleaseDllEndPoint(endpoint_t *ep)
{
    DisconnectEndPoint(ep);
    free(ep);
}
