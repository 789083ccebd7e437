/*
 * Part of the stand-in serial line (see null_modem.sh): a preload library that lets Mono open a
 * pty as a serial port. Mono takes only EINVAL from ioctl(TIOCMGET) as "no modem lines", and newer
 * kernels answer ENOTTY for a pty; here TIOCMGET and TIOCMSET that fail so succeed, with no lines set.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int aFd, unsigned long aRequest, ...)
{
    static int (*pRealIoctl)(int, unsigned long, void *);
    va_list pArgs;
    void *pArg;
    int iResult;

    va_start(pArgs, aRequest);
    pArg = va_arg(pArgs, void *);
    va_end(pArgs);

    if (NULL == pRealIoctl)
        pRealIoctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    iResult = pRealIoctl(aFd, aRequest, pArg);
    if (-1 == iResult && ENOTTY == errno && (TIOCMGET == aRequest || TIOCMSET == aRequest))
    {
        if (TIOCMGET == aRequest)
            *(int *)pArg = 0;
        iResult = 0;
    }

    return iResult;
}
