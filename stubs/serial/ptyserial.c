/* Stand-in for the modem lines of a serial port on a pseudo-terminal, so that a socat pty pair can
   stand in for a serial printer: Linux answers TIOCMGET and TIOCMSET on a pty with ENOTTY, which
   makes Mono's SerialPort.Open fail. Here a pty reads as having no lines raised and takes any
   setting without effect. Built by stubs/setup.sh, loaded with LD_PRELOAD by the start and test
   commands. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    if (r == -1 && errno == ENOTTY && isatty(fd)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET) *(int *)arg = 0;
        return 0;
    }
    return r;
}
