/* Stand-in for the native libcmtp (libcmtp.dll) that src/cmtp.cs imports, built as
 * libcmtp.dll.so: CMTP messages over TCP, the header's 32 bytes as they are, then
 * content_length bytes of data. */
#include "cmtp.h"

#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include <unistd.h>

/* The socket library's start and clean-up: nothing is needed on Linux. */
void cmtp_init(void) {}
void cmtp_quit(void) {}

int cmtp_connect(const char *addr, short port)
{
    struct sockaddr_in sa = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port) };
    if (addr == NULL || inet_pton(AF_INET, addr, &sa.sin_addr) != 1)
        return -1;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
        return -1;
    if (connect(fd, (struct sockaddr *)&sa, sizeof sa) != 0) {
        close(fd);
        return -1;
    }
    return fd;
}

/* Translation calls this with 0 when not connected; fd 0 is not ours to close. */
void cmtp_disconnect(int fd)
{
    if (fd > 0)
        close(fd);
}

int cmtp_send(int fd, cmtp_msg *msg)
{
    if (msg->head.content_length > CMTP_DATA_LENGTH)
        return -1;
    const char *p = (const char *)msg;
    size_t left = sizeof msg->head + msg->head.content_length;
    while (left > 0) {
        ssize_t n = send(fd, p, left, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return -1;
        p += n;
        left -= (size_t)n;
    }
    return 0;
}

/* Reads exactly len bytes: 0, -2 when the peer has closed, -1 on error. */
static int recv_all(int fd, void *buf, size_t len)
{
    char *p = buf;
    while (len > 0) {
        ssize_t n = recv(fd, p, len, 0);
        if (n < 0 && errno == EINTR)
            continue;
        if (n == 0)
            return -2;
        if (n < 0)
            return -1;
        p += n;
        len -= (size_t)n;
    }
    return 0;
}

int cmtp_recv(int fd, cmtp_msg *msg)
{
    int ret = recv_all(fd, &msg->head, sizeof msg->head);
    if (ret != 0)
        return ret;
    if (msg->head.content_length > CMTP_DATA_LENGTH)
        return -1;
    return recv_all(fd, msg->data, msg->head.content_length);
}
