/*
 * Stand-in for the three calls of Windows' Kernel32 that ComAssemblyManager makes, for Mono on
 * Linux: DeviceManager.dll.config maps Kernel32.dll to this library, which loads a library, finds
 * an export and frees the library through the dynamic loader.
 */
#include <dlfcn.h>

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
