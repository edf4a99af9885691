/* Stand-in for the library loader of kernel32.dll (LoadLibrary, GetProcAddress, FreeLibrary) on
 * Linux: a Windows path has its backslashes read as slashes and the library is opened with dlopen,
 * so a stand-in library is an ELF shared object under the Windows file name. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *path)
{
    char *unix_path = strdup(path);
    char *c;
    void *module;

    for (c = unix_path; *c; c++)
        if (*c == '\\')
            *c = '/';
    module = dlopen(unix_path, RTLD_NOW | RTLD_LOCAL);
    free(unix_path);
    return module;
}

/* A null module finds nothing (dlsym would read it as "every loaded library"). */
void *GetProcAddress(void *module, const char *name)
{
    return module ? dlsym(module, name) : NULL;
}

/* A Win32 BOOL: nonzero when the library was closed. */
int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}
