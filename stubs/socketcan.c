/* Stand-in for the kernel's SocketCAN, loaded as stubs/libc.so by DllImport("libc"). The k-th name
 * in STANDIN_CAN is an interface (ifindex 1000 + k) whose frames are UDP datagrams to port 29500 + k. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <linux/can.h>
#include <linux/can/raw.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define REAL(name) static __typeof__(name) *real; if (!real) real = dlsym(RTLD_NEXT, #name)
#define IS_CAN(fd) ((fd) >= 0 && (fd) < 1024 && is_can[fd])

static char is_can[1024];
static can_err_mask_t err_mask[1024];

/* k for the k-th name in STANDIN_CAN, else 0; for NULL, the count */
static int standin(const char *name)
{
    char list[1024], *save;
    int k = 0;
    snprintf(list, sizeof list, "%s", getenv("STANDIN_CAN") ? getenv("STANDIN_CAN") : "");
    for (char *tok = strtok_r(list, " ", &save); tok; tok = strtok_r(NULL, " ", &save))
        if (++k && name && strcmp(tok, name) == 0) return k;
    return name ? 0 : k;
}

unsigned int if_nametoindex(const char *name)
{
    REAL(if_nametoindex);
    int k = standin(name);
    return k ? 1000 + k : real(name);
}

int socket(int domain, int type, int protocol)
{
    REAL(socket);
    if (domain != AF_CAN) return real(domain, type, protocol);
    if (type != SOCK_RAW || protocol != CAN_RAW) { errno = EPROTONOSUPPORT; return -1; }
    int fd = real(AF_INET, SOCK_DGRAM, 0);
    if (fd >= 0 && fd < 1024) { is_can[fd] = 1; err_mask[fd] = 0; }
    return fd;
}

int bind(int fd, const struct sockaddr *addr, socklen_t len)
{
    REAL(bind);
    if (!IS_CAN(fd)) return real(fd, addr, len);
    int k = ((const struct sockaddr_can *)addr)->can_ifindex - 1000;
    if (k < 1 || k > standin(NULL)) { errno = ENODEV; return -1; }
    struct sockaddr_in in = { AF_INET, htons(29500 + k), { htonl(INADDR_LOOPBACK) } };
    return real(fd, (struct sockaddr *)&in, sizeof in);
}

int setsockopt(int fd, int level, int name, const void *value, socklen_t len)
{
    REAL(setsockopt);
    if (level != SOL_CAN_RAW || !IS_CAN(fd)) return real(fd, level, name, value, len);
    if (name == CAN_RAW_ERR_FILTER) err_mask[fd] = *(const can_err_mask_t *)value & CAN_ERR_MASK;
    return 0;
}

/* One datagram a frame; as in the kernel, error frames outside the filter are dropped. */
ssize_t read(int fd, void *buf, size_t count)
{
    REAL(read);
    if (!IS_CAN(fd)) return real(fd, buf, count);
    for (;;) {
        ssize_t n = recv(fd, buf, count, 0);
        canid_t id = *(canid_t *)buf;
        if (n < 4 || !(id & CAN_ERR_FLAG) || (id & err_mask[fd])) return n;
    }
}
