/* Stand-in for a COM port's modem lines (DTR, RTS, ...), preloaded (LD_PRELOAD) by stubs/run for
 * the programs that talk to the MCU stand-in's pseudo terminal: a pseudo terminal has no modem
 * lines and answers their ioctls with ENOTTY, which fails Mono's SerialPort.Open; here they are
 * kept as one set of bits of this process instead. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    static int lines;
    va_list ap;
    va_start(ap, request);
    int *arg = va_arg(ap, int *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int rc = real(fd, request, arg);
    if (rc == -1 && errno == ENOTTY) {
        if (request == TIOCMGET)
            *arg = lines;
        else if (request == TIOCMSET)
            lines = *arg;
        else if (request == TIOCMBIS)
            lines |= *arg;
        else if (request == TIOCMBIC)
            lines &= ~*arg;
        else
            return rc;
        return 0;
    }
    return rc;
}
