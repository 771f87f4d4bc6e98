/* Stand-in for Windows' kernel32.dll: only the four calls LoadDllTool makes, over dlopen, dlsym and dlclose.
   A '\' in a path is read as a separator, as Windows does. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

static char *unix_path(const char *name)
{
    char *path = strdup(name);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    return path;
}

void *LoadLibrary(const char *name)
{
    char *path = unix_path(name);
    void *module = dlopen(path, RTLD_NOW);
    free(path);
    return module;
}

/* The handle of a library that is already loaded; loads nothing and keeps no reference. */
void *GetModuleHandle(const char *name)
{
    char *path = unix_path(name);
    void *module = dlopen(path, RTLD_NOW | RTLD_NOLOAD);
    free(path);
    if (module)
        dlclose(module);
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return 0 == dlclose(module);
}
