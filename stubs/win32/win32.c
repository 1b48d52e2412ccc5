/*
 * A stand-in for the few functions of Windows' own DLLs that the program calls by P/Invoke, which
 * don't exist on Linux: crypt32 (CryptProtectData, CryptUnprotectData), kernel32 (LocalFree) and
 * user32 (FlashWindow). It is not Windows and not DPAPI: "protect" and "unprotect" only copy the
 * bytes (NO encryption at all), and FlashWindow does nothing. The build compiles this file into
 * libcrypt32.so, libkernel32.so and libuser32.so beside the program, where Mono looks for
 * crypt32.dll, kernel32.dll and user32.dll.
 */
#include <stdlib.h>
#include <string.h>

/* DATA_BLOB: a byte count and a pointer, as GeminiKey's Blob struct lays them out. */
typedef struct { int size; unsigned char *data; } Blob;

/* The output buffer is the caller's to free with LocalFree, as with DPAPI. */
static int copy(const Blob *in, Blob *out)
{
    out->size = in->size;
    out->data = malloc(in->size > 0 ? (size_t)in->size : 1);
    if (out->data == NULL) return 0;
    memcpy(out->data, in->data, (size_t)in->size);
    return 1;
}

int CryptProtectData(const Blob *in, const void *description, void *entropy, void *reserved,
                     void *prompt, int flags, Blob *out)
{
    return copy(in, out);
}

int CryptUnprotectData(const Blob *in, void *description, void *entropy, void *reserved,
                       void *prompt, int flags, Blob *out)
{
    return copy(in, out);
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

int FlashWindow(void *window, int invert)
{
    return 0;
}
