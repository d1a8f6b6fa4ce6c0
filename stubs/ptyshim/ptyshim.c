/*
 * ptyshim: an LD_PRELOAD shim for running the pinpad demo against the pinpad stand-in (not part of
 * the product). Mono's SerialPort sets and reads the modem lines (DTR, RTS) with the ioctls
 * TIOCMBIS, TIOCMBIC, TIOCMGET and TIOCMSET, which a pseudo-terminal refuses with ENOTTY
 * ("Inappropriate ioctl for device"). On a terminal that refuses them, this shim lets them succeed;
 * TIOCMGET then reports DTR, RTS, CTS, DSR and CD on. Every other ioctl goes through unchanged.
 * Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 */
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
    if (!real)
    {
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    int result = real(fd, request, arg);
    if (result < 0 && errno == ENOTTY && isatty(fd)
        && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        }
        return 0;
    }
    return result;
}
