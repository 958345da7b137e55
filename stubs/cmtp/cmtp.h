/* Stand-in for the native libcmtp that src/cmtp.cs imports as libcmtp.dll: the message
 * structs laid out as .NET marshals Cmtp.cmtp_header (32 bytes) and Cmtp.cmtp_msg (4128). */
#ifndef CMTP_H
#define CMTP_H

#include <stdint.h>

#define CMTP_DATA_LENGTH 4096

typedef struct {
    uint32_t classId;
    uint32_t msgId;
    uint32_t type;
    uint32_t content_length;
    char is_length_fixed;
    uint32_t ver;
    unsigned char reserved[8];
} cmtp_header;

typedef struct {
    cmtp_header head;
    unsigned char data[CMTP_DATA_LENGTH];
} cmtp_msg;

void cmtp_init(void);
void cmtp_quit(void);
int cmtp_connect(const char *addr, short port);
void cmtp_disconnect(int fd);
int cmtp_send(int fd, cmtp_msg *msg);
int cmtp_recv(int fd, cmtp_msg *msg);

#endif
