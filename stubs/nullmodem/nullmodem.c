/*
 * Stand-in for a serial cable, for the tests: Mono's SerialPort opens a port by its name as a
 * path, so a pseudo-terminal that socat links as COM<n> serves as a port, but a pseudo-terminal
 * has no modem lines and answers their ioctls with ENOTTY, which makes SerialPort.Open fail.
 * Loaded with LD_PRELOAD, this library answers TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC with
 * success (and no lines set) where the real call fails so, and passes every other call through.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
