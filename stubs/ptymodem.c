/*
 * ptymodem.c - stand-in for the modem lines of a real RS-232 port, for tests only.
 *
 * The RS-232 tests join two serial drivers with a socat pty pair instead of a cable. Mono's
 * SerialPort sets DTR and RTS when it opens a port, with the modem-line ioctls (TIOCMGET,
 * TIOCMSET, TIOCMBIS, TIOCMBIC), and a pty refuses them with ENOTTY ("Inappropriate ioctl for
 * device"). Loaded with LD_PRELOAD, this library answers those four requests on a terminal that
 * refuses them (a pty) as if DTR, RTS, CTS, DSR and CD were all up. Every other call, and every
 * call on a real serial port, goes to the C library's ioctl unchanged.
 *
 * Build: gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && isatty(fd) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}
