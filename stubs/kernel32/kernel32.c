/*
 * Stand-in for the Windows system library kernel32.dll: the imports of NATIVE that DynamicLoad
 * (LoadLibrary, GetProcAddress, FreeLibrary) and SlDvcs (LocalAlloc, LocalFree) call, done with the
 * platform's loader and allocator. Built by kernel32.targets into libkernel32.so beside the
 * ClientCore assembly; CYSAVEX.RALMEDEX.ClientCore.dll.config maps "kernel32.dll" to it for Mono,
 * whose own config sends kernel32.dll to its runtime ("__Internal") otherwise.
 */
#include <dlfcn.h>
#include <stdlib.h>

#define LMEM_ZEROINIT 0x40

/* HMODULE LoadLibraryA(LPCSTR): the name as UTF-8 (Mono's ANSI); NULL when it does not load. */
void *LoadLibrary(const char *fileName)
{
    return fileName ? dlopen(fileName, RTLD_NOW) : NULL;
}

/* FARPROC GetProcAddress(HMODULE, LPCSTR) */
void *GetProcAddress(void *module, const char *procName)
{
    return module && procName ? dlsym(module, procName) : NULL;
}

/* BOOL FreeLibrary(HMODULE) */
int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

/* HLOCAL LocalAlloc(UINT, SIZE_T): fixed memory, zeroed with LMEM_ZEROINIT; NULL when none is left. */
void *LocalAlloc(unsigned int flags, size_t bytes)
{
    if (bytes == 0) bytes = 1;
    return (flags & LMEM_ZEROINIT) ? calloc(1, bytes) : malloc(bytes);
}

/* HLOCAL LocalFree(HLOCAL): NULL on success. */
void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
