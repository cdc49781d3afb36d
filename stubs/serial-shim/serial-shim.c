/* Stand-in for a serial port's modem-control lines on a pseudo-terminal (LD_PRELOAD library).
 * A pty has no DTR/RTS lines and refuses TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, so Mono's SerialPort,
 * which sets DTR/RTS when it opens a port, cannot open one. This ioctl() keeps the modem bits of
 * each pty itself when the kernel refuses them; every other call goes to the real ioctl(). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int modem_bits[1024];

static int is_pty_slave(int fd)
{
    struct stat st;
    /* Unix98 pty slaves have majors 136..143 */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int rc = real_ioctl(fd, request, arg);
    if (rc == 0 || (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC))
        return rc;
    int err = errno;
    if ((err != ENOTTY && err != EINVAL) || fd < 0 || fd >= 1024 || !is_pty_slave(fd)) {
        errno = err;
        return rc;
    }
    int *bits = arg;
    if (request == TIOCMGET)
        *bits = modem_bits[fd];
    else if (request == TIOCMSET)
        modem_bits[fd] = *bits;
    else if (request == TIOCMBIS)
        modem_bits[fd] |= *bits;
    else
        modem_bits[fd] &= ~*bits;
    return 0;
}
