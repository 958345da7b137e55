/* Stand-in for the CMTP server and for the devices that answer UdpService:
 * `cmtp_server PORT` listens on TCP 127.0.0.1:PORT, takes connections one after another and
 * sends each message it receives back unchanged until the client closes; it also binds UDP
 * 127.0.0.1:PORT and sends every datagram back to its sender unchanged. */
#include "cmtp.h"

#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <unistd.h>

static int bound(int type, int port)
{
    struct sockaddr_in sa = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port),
                              .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    int one = 1, fd = socket(AF_INET, type, 0);
    if (fd < 0 || setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one) != 0
        || bind(fd, (struct sockaddr *)&sa, sizeof sa) != 0) {
        perror("cmtp_server");
        exit(1);
    }
    return fd;
}

int main(int argc, char **argv)
{
    if (argc != 2) {
        fprintf(stderr, "usage: cmtp_server PORT\n");
        return 2;
    }
    int port = atoi(argv[1]);
    int tcp = bound(SOCK_STREAM, port), udp = bound(SOCK_DGRAM, port), client = -1;
    listen(tcp, 8);
    printf("cmtp_server: listening on 127.0.0.1:%d (TCP and UDP)\n", port);
    fflush(stdout);

    static cmtp_msg msg;
    static char datagram[65536];
    for (;;) {
        struct pollfd fds[2] = { { udp, POLLIN, 0 }, { client < 0 ? tcp : client, POLLIN, 0 } };
        if (poll(fds, 2, -1) < 0)
            continue;
        if (fds[0].revents & POLLIN) {
            struct sockaddr_in from;
            socklen_t fromlen = sizeof from;
            ssize_t n = recvfrom(udp, datagram, sizeof datagram, 0, (struct sockaddr *)&from, &fromlen);
            if (n >= 0)
                sendto(udp, datagram, (size_t)n, 0, (struct sockaddr *)&from, fromlen);
        }
        if (fds[1].revents == 0)
            continue;
        if (client < 0)
            client = accept(tcp, NULL, NULL);
        else if (cmtp_recv(client, &msg) != 0 || cmtp_send(client, &msg) != 0) {
            close(client);
            client = -1;
        }
    }
}
