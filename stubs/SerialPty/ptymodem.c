/*
 * Stand-in for a serial port's modem control lines (DTR, RTS, ...) on a pseudo-terminal, so that
 * Mono's SerialPort can open one end of a socat pty pair in place of a COM port (scale, pole display).
 * Linux ptys answer TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with ENOTTY, and Debian's Mono (6.8) then
 * fails SerialPort.Open; here such a call keeps the lines in a table per descriptor instead.
 * Real serial ports are untouched. Loaded with LD_PRELOAD when mono starts:
 *   LD_PRELOAD=/path/libptymodem.so mono DraveLio.exe
 * Build: gcc -O2 -shared -fPIC -o libptymodem.so ptymodem.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines[4096];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int r = real(fd, request, arg);
    if (r != -1 || errno != ENOTTY || fd < 0 || fd >= 4096 || !arg) return r;
    int *v = arg;
    switch (request) {
    case TIOCMGET: *v = lines[fd]; return 0;
    case TIOCMSET: lines[fd] = *v; return 0;
    case TIOCMBIS: lines[fd] |= *v; return 0;
    case TIOCMBIC: lines[fd] &= ~*v; return 0;
    }
    return r;
}
