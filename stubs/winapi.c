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

/* As on Windows, the font becomes known to the process by its family name:
 * its bytes go to a temporary file that fontconfig adds to the current configuration. */
void *AddFontMemResourceEx(const void *data, uint32_t length, void *reserved, uint32_t *fonts)
{
    static void *fc;
    AppFontAddFile add;
    char path[] = "/tmp/bravator-font-XXXXXX";
    int fd;
    (void)reserved;
    *fonts = 0;
    if (!fc && !(fc = dlopen("libfontconfig.so.1", RTLD_NOW | RTLD_GLOBAL))) return NULL;
    add = (AppFontAddFile)dlsym(fc, "FcConfigAppFontAddFile");
    if (!add || (fd = mkstemp(path)) < 0) return NULL;
    if (write(fd, data, length) != (ssize_t)length) { close(fd); unlink(path); return NULL; }
    close(fd);
    if (!add(NULL, (const unsigned char *)path)) { unlink(path); return NULL; }
    *fonts = 1;
    return strdup(path);
}

/* No native cursors here: Theme.Hand falls back to Cursors.Hand. */
void *CreateIconIndirect(void *info) { (void)info; return NULL; }

int DeleteObject(void *handle) { (void)handle; return 1; }
