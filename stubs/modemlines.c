/* Stand-in for a serial adapter's modem lines, loaded with LD_PRELOAD. A pseudo-terminal has no
   modem lines and refuses TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC with ENOTTY, so Mono's
   SerialPort.Open fails on it. Those four calls succeed here when the real call fails so (TIOCMGET
   reads 0); every other call goes on to the real ioctl unchanged.
   Build: gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    ret = real(fd, request, arg);
    if (ret == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return ret;
}
