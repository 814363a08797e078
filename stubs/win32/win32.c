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

/* advapi32 privileges of the process token. Linux has no such privileges: root holds all of them, any other
 * user none, as a Windows token without them. The token is this process; it keeps which ones are enabled. */
#include <errno.h>
#include <unistd.h>

#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define SE_PRIVILEGE_ENABLED 2

typedef struct { uint32_t count; uint32_t luid_low; int32_t luid_high; uint32_t attributes; } token_privileges;

static const struct { const char *name; uint32_t luid; } privileges[] = {
  { "SeSecurityPrivilege", 8 }, { "SeTakeOwnershipPrivilege", 9 }, { "SeBackupPrivilege", 17 },
  { "SeRestorePrivilege", 18 }
};
static uint32_t enabled_privileges;

int OpenProcessToken(void *hProcess, uint32_t dwDesiredAccess, void **phToken)
{
  *phToken = (void *)(intptr_t)getpid();
  errno = 0;
  return 1;
}

/* The name arrives as UTF-16. */
int LookupPrivilegeValueW(const uint16_t *lpSystemName, const uint16_t *lpName, int64_t *lpLuid)
{
  for (unsigned i = 0; i < sizeof privileges / sizeof privileges[0]; i++)
  {
    const char *p = privileges[i].name;
    const uint16_t *q = lpName;
    while (*p && *q == (uint16_t)*p)
      p++, q++;
    if (!*p && !*q)
    {
      *lpLuid = privileges[i].luid;
      errno = 0;
      return 1;
    }
  }
  errno = ERROR_NO_SUCH_PRIVILEGE;
  return 0;
}

/* One privilege per call, as the callers pass. PreviousState lists it only if its state changes. */
int AdjustTokenPrivileges(void *hToken, int bDisableAll, const token_privileges *pNewState, uint32_t dwBufferLength,
                          token_privileges *pPreviousState, uint32_t *pdwReturnLength)
{
  uint32_t bit = 1u << pNewState->luid_low;
  int was = (enabled_privileges & bit) != 0, now = (pNewState->attributes & SE_PRIVILEGE_ENABLED) != 0;
  if (pPreviousState)
  {
    pPreviousState->count = was != now;
    pPreviousState->luid_low = pNewState->luid_low;
    pPreviousState->luid_high = 0;
    pPreviousState->attributes = was ? SE_PRIVILEGE_ENABLED : 0;
  }
  if (pdwReturnLength)
    *pdwReturnLength = sizeof(token_privileges);
  if (geteuid() != 0)
  {
    errno = ERROR_NOT_ALL_ASSIGNED;
    return 1;
  }
  enabled_privileges = now ? enabled_privileges | bit : enabled_privileges & ~bit;
  errno = 0;
  return 1;
}

/* shlwapi PathMatchSpec: fnmatch does the same wildcard match ('*', '?', no case, '\' a plain character);
 * the spec may hold several patterns separated by ';'. Strings arrive as UTF-8. */
#define _GNU_SOURCE
#include <fnmatch.h>
#include <string.h>

int PathMatchSpecA(const char *pszFile, const char *pszSpec)
{
  char spec[4096];
  strncpy(spec, pszSpec, sizeof spec - 1);
  spec[sizeof spec - 1] = 0;
  for (char *save, *one = strtok_r(spec, ";", &save); one; one = strtok_r(NULL, ";", &save))
  {
    while (*one == ' ')
      one++;
    if (fnmatch(one, pszFile, FNM_NOESCAPE | FNM_CASEFOLD) == 0)
      return 1;
  }
  return 0;
}
