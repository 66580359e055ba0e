/* Stand-in for the three Windows calls that Theme makes and Mono lacks
 * (gdi32: AddFontMemResourceEx, DeleteObject; user32: CreateIconIndirect).
 * Built beside the exe on non-Windows machines only; stubs/BravaTor.exe.config maps the DLLs here. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int (*AppFontAddFile)(void *config, const unsigned char *file);

/* As on Windows, the font becomes known to the process by its family name: its bytes go to a
 * file named after their checksum (written once, so starts leave no more files behind) that
 * fontconfig adds to the current configuration. */
void *AddFontMemResourceEx(const void *data, uint32_t length, void *reserved, uint32_t *fonts)
{
    static void *fc;
    AppFontAddFile add;
    char path[64], tmp[80];
    uint32_t sum = 2166136261u, i;
    FILE *f;
    (void)reserved;
    *fonts = 0;
    if (!fc && !(fc = dlopen("libfontconfig.so.1", RTLD_NOW | RTLD_GLOBAL))) return NULL;
    if (!(add = (AppFontAddFile)dlsym(fc, "FcConfigAppFontAddFile"))) return NULL;
    for (i = 0; i < length; i++) sum = (sum ^ ((const unsigned char *)data)[i]) * 16777619u;
    snprintf(path, sizeof path, "/tmp/bravator-font-%u-%08x.ttf", length, sum);
    if (access(path, R_OK) != 0)
    {
        snprintf(tmp, sizeof tmp, "%s.%d", path, (int)getpid());
        if (!(f = fopen(tmp, "wb"))) return NULL;
        if (fwrite(data, 1, length, f) != length) { fclose(f); unlink(tmp); return NULL; }
        fclose(f);
        if (rename(tmp, path) != 0) { unlink(tmp); return NULL; }
    }
    if (!add(NULL, (const unsigned char *)path)) return NULL;
    *fonts = 1;
    return strdup(path);
}

/* No native cursors here: Theme.Hand falls back to Cursors.Hand. */
void *CreateIconIndirect(void *info) { (void)info; return NULL; }

int DeleteObject(void *handle) { (void)handle; return 1; }
