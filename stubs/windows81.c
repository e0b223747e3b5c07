/* Stand-in for a Windows 8.1 host: preloaded under Mono, uname() reports release 6.3.9600,
   the version Windows 8.1 gives, so Environment.OSVersion reads as on Windows 8.1. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *buf) {
    int (*real)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    int rc = real(buf);
    if (rc == 0)
        strcpy(buf->release, "6.3.9600");
    return rc;
}
