/* Stand-in for the loader calls of kernel32.dll that NlpwinAmrAnalyzer makes (LoadLibrary, GetProcAddress,
 * FreeLibrary), over the system's loader (dlopen, dlsym, dlclose). As Windows looks for a library first in
 * the program's folder and then in the current one, a name without a '/' is looked for beside this library,
 * then in the current directory, then where dlopen looks.
 * Build: cc -shared -fPIC -o libkernel32.so kernel32.c -ldl. Mono sends every kernel32.dll call to itself
 * (/etc/mono/config), so the assembly that imports these names a dllmap to libkernel32.so in its .config. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void *open_in(const char *folder, size_t folder_len, const char *name)
{
    char *path = malloc(folder_len + strlen(name) + 2);
    void *module;
    sprintf(path, "%.*s/%s", (int)folder_len, folder, name);
    module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    return module;
}

void *LoadLibrary(const char *name)
{
    Dl_info self;
    void *module = NULL;
    const char *slash;
    if (!name || !*name)
        return NULL;
    if (strchr(name, '/'))
        return dlopen(name, RTLD_NOW | RTLD_LOCAL);
    if (dladdr((void *)LoadLibrary, &self) && self.dli_fname && (slash = strrchr(self.dli_fname, '/')))
        module = open_in(self.dli_fname, (size_t)(slash - self.dli_fname), name);
    if (!module)
        module = open_in(".", 1, name);
    if (!module)
        module = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return module && name ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}
