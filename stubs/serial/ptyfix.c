/* Preload library that lets Mono's SerialPort open a pseudo-terminal standing in for a COM port.
 * A pty refuses the modem-line ioctls (DTR/RTS) with ENOTTY and drops the parity and stop-bit
 * flags, so tcsetattr reports EINVAL: those cases answer success, and tcgetattr reports the
 * c_cflag last set. Everything else goes to the C library unchanged.
 * Build: gcc -shared -fPIC -o libptyfix.so ptyfix.c -ldl; use: LD_PRELOAD=/path/libptyfix.so */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

#define MAX_FD 4096
static tcflag_t last_cflag[MAX_FD];
static char has_cflag[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    if (!real_ioctl)
        real_ioctl = dlsym(RTLD_NEXT, "ioctl");
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}

int tcsetattr(int fd, int actions, const struct termios *t)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    if (!real_tcsetattr)
        real_tcsetattr = dlsym(RTLD_NEXT, "tcsetattr");
    int result = real_tcsetattr(fd, actions, t);
    if (fd >= 0 && fd < MAX_FD && t)
    {
        last_cflag[fd] = t->c_cflag;
        has_cflag[fd] = 1;
    }
    if (result == -1 && errno == EINVAL)
        return 0;
    return result;
}

int tcgetattr(int fd, struct termios *t)
{
    static int (*real_tcgetattr)(int, struct termios *);
    if (!real_tcgetattr)
        real_tcgetattr = dlsym(RTLD_NEXT, "tcgetattr");
    int result = real_tcgetattr(fd, t);
    if (result == 0 && fd >= 0 && fd < MAX_FD && has_cflag[fd])
        t->c_cflag = last_cflag[fd];
    return result;
}
