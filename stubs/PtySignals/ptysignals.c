/*
 * Stand-in for what Mono 6.8 lacks on a pseudo-terminal: a pty has no modem lines, so Linux
 * answers the DTR/RTS ioctls with an error, and Mono's SerialPort.Open (which always sets DTR
 * and RTS) then fails. Preloaded (LD_PRELOAD), this library makes those ioctls a no-op on a
 * pty, with every line read as off, so a port from socat opens like a real one.
 * Build: gcc -shared -fPIC -o libptysignals.so ptysignals.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *argument = va_arg(args, void *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, argument);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)argument = 0;
        return 0;
    }
    return result;
}
