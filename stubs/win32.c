/* Stand-in for the parts of Windows' user32.dll and kernel32.dll that setup calls, built as
   libuser32.so: each call tells of itself on stderr and succeeds. Preloaded, it also gives
   Windows' rule that .exe and .scr files run by their extension: access() answers X_OK for
   them as it answers R_OK. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

int SystemParametersInfo(unsigned action, unsigned param, void *pv, unsigned winIni)
{
    fprintf(stderr, "user32: SystemParametersInfo(%u, %u, flags %u)\n", action, param, winIni);
    return 1;
}

int SetProcessDPIAware(void)
{
    fprintf(stderr, "user32: SetProcessDPIAware()\n");
    return 1;
}

/* Mono hands the strings over as UTF-16; anything outside ASCII prints as '?'. */
static void narrow(const uint16_t *w, char *out, size_t size)
{
    size_t i = 0;
    for (; w && w[i] && i + 1 < size; i++) out[i] = w[i] < 128 ? (char)w[i] : '?';
    out[i] = 0;
}

int MoveFileExW(const uint16_t *from, const uint16_t *to, int flags)
{
    char f[4096], t[4096];
    narrow(from, f, sizeof f); narrow(to, t, sizeof t);
    fprintf(stderr, "kernel32: MoveFileEx(%s, %s, flags %d)\n", f, to ? t : "NULL", flags);
    return 1;
}

int access(const char *path, int mode)
{
    static int (*real)(const char *, int);
    size_t n = strlen(path);
    if (!real) real = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    if ((mode & X_OK) && n > 4 && (!strcasecmp(path + n - 4, ".exe") || !strcasecmp(path + n - 4, ".scr")))
        mode = (mode & ~X_OK) | R_OK;
    return real(path, mode);
}
