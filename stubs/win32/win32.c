/*
 * Stand-in for the Windows system DLLs (kernel32, advapi32, mpr, shell32, shlwapi, user32) that the
 * project calls through DllImport. Mono maps those DLL names to this library by <dllmap> in each
 * assembly's .config file. Only the functions the code calls are here: each does the real thing with
 * Linux calls where Linux has it, else gives the plain answer Windows gives when the feature is absent.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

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

/* kernel32 GetCurrentProcessId, GetCurrentThreadId */
uint32_t GetCurrentProcessId(void)
{
  return (uint32_t)getpid();
}

uint32_t GetCurrentThreadId(void)
{
  return (uint32_t)syscall(SYS_gettid);
}

/* kernel32 GetSystemInfo, in the layout the code declares (32-bit SYSTEM_INFO): the page size, the
 * processors and the allocation granularity that views of files are mapped on (64 KiB, as on
 * Windows, a multiple of the page size). */
void GetSystemInfo(uint32_t *pInfo)
{
  memset(pInfo, 0, 36);
  pInfo[1] = (uint32_t)sysconf(_SC_PAGESIZE);
  pInfo[5] = (uint32_t)sysconf(_SC_NPROCESSORS_ONLN);
  pInfo[7] = 65536;
}

/* kernel32 CloseHandle: a handle here is a file descriptor. */
int CloseHandle(intptr_t hObject)
{
  return close((int)hObject) == 0;
}

/* kernel32 CreateFileMapping of a file handle: the mapping object is a descriptor of the same file
 * (the protection, size and name are not used: the views are read-only views of the file). */
intptr_t CreateFileMapping(intptr_t hFile, void *lpAttributes, uint32_t flProtect, uint32_t dwMaximumSizeHigh,
                           uint32_t dwMaximumSizeLow, const char *lpName)
{
  int fd = dup((int)hFile);
  return fd < 0 ? 0 : fd;
}

/* The views MapViewOfFile made, so that UnmapViewOfFile knows their length */
static struct {
  void *p;
  size_t n;
} gaViews[256];

/* kernel32 MapViewOfFile: maps n bytes (0: to the end of the file) from the offset, read-only. */
void *MapViewOfFile(intptr_t hMapping, uint32_t dwDesiredAccess, uint32_t dwFileOffsetHigh,
                    uint32_t dwFileOffsetLow, uint32_t dwNumberOfBytesToMap)
{
  off_t iOffset = (off_t)((uint64_t)dwFileOffsetHigh << 32 | dwFileOffsetLow);
  size_t n = dwNumberOfBytesToMap;
  struct stat xStat;
  void *p;
  int i;

  if (n == 0 && fstat((int)hMapping, &xStat) == 0 && xStat.st_size > iOffset)
    n = (size_t)(xStat.st_size - iOffset);
  for (i = 0; i < 256 && gaViews[i].p; i++)
    ;
  if (i == 256) {
    errno = ENOMEM;
    return NULL;
  }
  p = mmap(NULL, n, PROT_READ, MAP_SHARED, (int)hMapping, iOffset);
  if (p == MAP_FAILED)
    return NULL;
  gaViews[i].p = p;
  gaViews[i].n = n;
  return p;
}

/* kernel32 UnmapViewOfFile */
int UnmapViewOfFile(void *lpBaseAddress)
{
  int i;

  for (i = 0; i < 256; i++) {
    if (gaViews[i].p == lpBaseAddress && lpBaseAddress) {
      gaViews[i].p = NULL;
      return munmap(lpBaseAddress, gaViews[i].n) == 0;
    }
  }
  errno = EINVAL;
  return 0;
}

/* kernel32 ReadFile, without overlapped I/O */
int ReadFile(intptr_t hFile, void *lpBuffer, uint32_t nNumberOfBytesToRead, int32_t *lpNumberOfBytesRead,
             void *lpOverlapped)
{
  ssize_t n = read((int)hFile, lpBuffer, nNumberOfBytesToRead);

  *lpNumberOfBytesRead = n < 0 ? 0 : (int32_t)n;
  return n >= 0;
}
