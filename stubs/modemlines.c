/*
 * Stand-in for a serial port's modem lines, preloaded into the program's process (LD_PRELOAD).
 * A pseudo-terminal has no DTR/RTS, so the modem-line ioctls fail on it with ENOTTY and Mono's
 * SerialPort.Open fails. Where the real ioctl fails so, this answers as a port with no lines set.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...) {
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...)) dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL)
            && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *) arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
