/* Stand-in for the Windows kernel32 loader calls that Form1 imports (LoadLibrary, GetProcAddress,
   FreeLibrary), over dlopen, dlsym and dlclose. Mono maps kernel32.dll into the runtime itself,
   so this library is loaded with LD_PRELOAD. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *path)
{
    char *unix_path = strdup(path);
    for (char *c = unix_path; *c; c++)
        if (*c == '\\')
            *c = '/';
    void *handle = dlopen(unix_path, RTLD_NOW | RTLD_LOCAL);
    free(unix_path);
    return handle;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
