/*
 * Stand-in for the Ingenico terminal's self-registering COM library ECRcommX.dll, built as a shared
 * object under that name. Registering records the library in a file beside it (ECRcommX.dll.reg),
 * as Windows would in its registry; unregistering removes that record and fails with
 * SELFREG_E_CLASS when there is none.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>

#define S_OK 0u
#define E_FAIL 0x80004005u
#define SELFREG_E_CLASS 0x80040201u

static int RegistrationPath(char *path, size_t size)
{
    Dl_info info;
    if (!dladdr((void *)RegistrationPath, &info) || !info.dli_fname)
        return 0;
    return snprintf(path, size, "%s.reg", info.dli_fname) < (int)size;
}

unsigned int DllRegisterServer(void)
{
    char path[4096];
    FILE *record;
    if (!RegistrationPath(path, sizeof path) || !(record = fopen(path, "w")))
        return E_FAIL;
    fclose(record);
    return S_OK;
}

unsigned int DllUnregisterServer(void)
{
    char path[4096];
    if (!RegistrationPath(path, sizeof path))
        return E_FAIL;
    return remove(path) == 0 ? S_OK : SELFREG_E_CLASS;
}
