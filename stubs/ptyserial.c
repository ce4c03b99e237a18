/*
 * Stand-in for the modem-control lines of a serial port, preloaded with LD_PRELOAD.
 * Mono's SerialPort.Open() sets DTR/RTS with TIOCMGET/TIOCMSET; a Linux pseudo-terminal
 * refuses those with ENOTTY. On a pseudo-terminal this answers them as a line with no
 * signals raised (TIOCMGET gives 0; TIOCMSET, TIOCMBIS, TIOCMBIC succeed); every other
 * call, and every call that did not fail with ENOTTY, is the real ioctl's.
 * Build: gcc -shared -fPIC -o ptyserial.so ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <unistd.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...) {
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int rc;
    char *name;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && (name = ttyname(fd)) != NULL && strncmp(name, "/dev/pts/", 9) == 0) {
        if (request == TIOCMGET) *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return rc;
}
