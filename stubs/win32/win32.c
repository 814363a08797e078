/*
 * Stand-in for the Windows system DLLs (kernel32, advapi32, mpr, shell32, shlwapi, user32) that the
 * project calls through DllImport. Mono maps those DLL names to this library by <dllmap> in each
 * assembly's .config file. Only the functions the code calls are here: each does the real thing with
 * Linux calls where Linux has it, else gives the plain answer Windows gives when the feature is absent.
 */
#include <stdint.h>
#include <stdlib.h>

/* kernel32 FormatMessage: Linux has no system message table, so no text is found (0 characters);
 * the callers then fall back to their own texts. */
uint32_t FormatMessage(uint32_t dwFlags, void *lpSource, uint32_t dwMessageId, uint32_t dwLanguageId,
                       void **lpBuffer, uint32_t nSize, void *pArguments)
{
  if (lpBuffer)
    *lpBuffer = NULL;
  return 0;
}

/* kernel32 LocalFree: frees a block this library allocated; returns NULL on success. */
void *LocalFree(void *hMem)
{
  free(hMem);
  return NULL;
}
