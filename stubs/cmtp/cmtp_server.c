/* Stand-in for the CMTP server: `cmtp_server PORT` listens on TCP 127.0.0.1:PORT, takes
 * connections one after another and sends each message it receives back unchanged until the
 * client closes. */
#include "cmtp.h"

#include <arpa/inet.h>
#include <netinet/in.h>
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
    int tcp = bound(SOCK_STREAM, port);
    listen(tcp, 8);
    printf("cmtp_server: listening on 127.0.0.1:%d\n", port);
    fflush(stdout);

    static cmtp_msg msg;
    for (;;) {
        int client = accept(tcp, NULL, NULL);
        if (client < 0)
            continue;
        while (cmtp_recv(client, &msg) == 0 && cmtp_send(client, &msg) == 0)
            ;
        close(client);
    }
}
