/*
 * Stand-in for the two Windows kernel32 calls that Dalrotia.SavapiNET makes, LoadLibrary and
 * FreeLibrary, over dlopen and dlclose; built as libkernel32.so (stubs/NativeStubs.targets).
 */
#include <dlfcn.h>

void *LoadLibrary(const char *file_name)
{
    return dlopen(file_name, RTLD_NOW);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
