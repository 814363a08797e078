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
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <pwd.h>
#include <grp.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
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

/* ---- The data layer (FKTargets, FKPurge, FKTokens, FKShortcut). ---- */

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NO_NETWORK 1222
#define ERROR_NONE_MAPPED 1332
#define ERROR_NOT_CONNECTED 2250

static uint32_t last_error;

/* kernel32 GetLastError: the last error one of these functions set. */
uint32_t GetLastError(void)
{
  return last_error;
}

/* UTF-16 (Windows wide string) to UTF-8, for the Linux calls; a short buffer is enough for paths here. */
static void to_utf8(const uint16_t *w, char *s, size_t n)
{
  size_t i = 0;
  for (; w && *w && i + 4 < n; w++) {
    uint32_t c = *w;
    if (c < 0x80) s[i++] = c;
    else if (c < 0x800) { s[i++] = 0xC0 | c >> 6; s[i++] = 0x80 | (c & 0x3F); }
    else { s[i++] = 0xE0 | c >> 12; s[i++] = 0x80 | (c >> 6 & 0x3F); s[i++] = 0x80 | (c & 0x3F); }
  }
  s[i] = 0;
}

/* ASCII text into a UTF-16 buffer of n characters; 0 when it does not fit. */
static int to_utf16(const char *s, uint16_t *w, uint32_t n)
{
  size_t len = strlen(s);
  if (!w || len + 1 > n) return 0;
  for (size_t i = 0; i <= len; i++) w[i] = (unsigned char)s[i];
  return 1;
}

/* kernel32 GetPrivateProfileSection: the "key=value" lines of section [lpAppName] (case ignored) of
 * the ini file lpFileName (UTF-16 with its byte order mark, or UTF-8), each ended by a null character,
 * the last by two, into the UTF-16 buffer of nSize characters; gives the characters written less the
 * final null, 0 when there is no such section. Comment lines (';') are left out. */
uint32_t GetPrivateProfileSection(const char *lpAppName, uint16_t *lpReturnedString, uint32_t nSize,
                                  const char *lpFileName)
{
  FILE *f = fopen(lpFileName, "rb");
  uint16_t *text;
  long len, n = 0, i = 0;
  uint32_t out = 0;
  int in_section = 0;

  if (nSize < 2) return 0;
  lpReturnedString[0] = lpReturnedString[1] = 0;
  if (!f) return 0;
  fseek(f, 0, SEEK_END);
  len = ftell(f);
  rewind(f);
  text = malloc((len + 1) * sizeof(uint16_t));
  if (len >= 2) {
    unsigned char *raw = malloc(len);
    len = fread(raw, 1, len, f);
    if (raw[0] == 0xFF && raw[1] == 0xFE)
      for (i = 2; i + 1 < len; i += 2) text[n++] = raw[i] | raw[i + 1] << 8;
    else
      for (i = 0; i < len; i++) text[n++] = raw[i];
    free(raw);
  }
  fclose(f);
  for (i = 0; i < n; ) {
    long start = i, end, a, b;
    while (i < n && text[i] != '\n') i++;
    end = i++;
    for (a = start; a < end && (text[a] == ' ' || text[a] == '\t'); a++);
    for (b = end; b > a && (text[b - 1] == ' ' || text[b - 1] == '\t' || text[b - 1] == '\r'); b--);
    if (a < b && text[a] == '[') {
      char name[512];
      long k = 0;
      for (a++; a < b && text[a] != ']' && k < 511; a++) name[k++] = text[a] < 0x80 ? text[a] : '?';
      name[k] = 0;
      in_section = strcasecmp(name, lpAppName) == 0;
    } else if (in_section && a < b && text[a] != ';' && out + (b - a) + 2 < nSize) {
      while (a < b) lpReturnedString[out++] = text[a++];
      lpReturnedString[out++] = 0;
    }
  }
  lpReturnedString[out] = 0;
  free(text);
  return out;
}

/* mpr: Linux has no Windows network connections, so none can be made, found or cancelled. */
uint32_t WNetAddConnection2(void *res, const uint16_t *pw, const uint16_t *user, uint32_t flags) { return ERROR_NO_NETWORK; }
uint32_t WNetAddConnection3(void *hwnd, void *res, const uint16_t *pw, const uint16_t *user, uint32_t flags) { return ERROR_NO_NETWORK; }
uint32_t WNetCancelConnection2(const uint16_t *name, uint32_t flags, int force) { return ERROR_NOT_CONNECTED; }
uint32_t WNetGetLastErrorW(int32_t *err, void *text, int32_t n, void *provider, int32_t np) { return ERROR_NO_NETWORK; }
uint32_t WNetGetUser(const uint16_t *name, uint16_t *user, int32_t *len) { return ERROR_NOT_CONNECTED; }
uint32_t WNetOpenEnum(uint32_t scope, uint32_t type, uint32_t usage, void *res, void **h) { return ERROR_NO_NETWORK; }
uint32_t WNetEnumResource(void *h, int32_t *count, void *buf, int32_t *size) { return ERROR_NO_MORE_ITEMS; }
uint32_t WNetCloseEnum(void *h) { return 0; }

/* kernel32 GetVolumeInformation: from statvfs; the serial number is the file system id, ACLs are
 * kept (Unix permissions), read-only as mounted. No volume or file system name is given. */
int GetVolumeInformation(const uint16_t *root, uint16_t *name, int32_t nname, uint32_t *serial,
                         uint32_t *maxlen, uint32_t *flags, uint16_t *fsname, int32_t nfsname)
{
  char path[4096];
  struct statvfs st;
  to_utf8(root, path, sizeof path);
  if (statvfs(path, &st) != 0) { last_error = ERROR_PATH_NOT_FOUND; return 0; }
  if (serial) *serial = (uint32_t)st.f_fsid;
  if (maxlen) *maxlen = st.f_namemax;
  if (flags) *flags = 0x8 | ((st.f_flag & ST_RDONLY) ? 0x80000 : 0);
  if (name && nname > 0) name[0] = 0;
  if (fsname && nfsname > 0) fsname[0] = 0;
  return 1;
}

/* kernel32 GetDriveType: a folder where a file system is mounted (the root "/" among them) is a fixed
 * drive; any other path is no drive root (DRIVE_NO_ROOT_DIR), as on Windows. */
uint32_t GetDriveType(const char *root)
{
  struct stat st, up;
  char parent[4096];
  if (!root || stat(root, &st) != 0 || !S_ISDIR(st.st_mode)) return 1;
  snprintf(parent, sizeof parent, "%s/..", root);
  if (strcmp(root, "/") == 0 || stat(parent, &up) != 0 || up.st_dev != st.st_dev) return 3;
  return 1;
}

/* user32 SetForegroundWindow: there is no window manager to ask, so the window is not brought forward
 * (FALSE). */
int SetForegroundWindow(void *hWnd)
{
  return 0;
}

/* kernel32 GetSystemWindowsDirectory: there is no Windows folder (0 = failed). */
uint32_t GetSystemWindowsDirectory(uint16_t *buf, uint32_t size)
{
  last_error = ERROR_PATH_NOT_FOUND;
  return 0;
}

/* kernel32 GetCompressedFileSize: the space the file takes on disk. */
uint32_t GetCompressedFileSize(const char *path, uint32_t *high)
{
  struct stat st;
  if (stat(path, &st) != 0) { last_error = ERROR_FILE_NOT_FOUND; return 0xFFFFFFFF; }
  uint64_t size = (uint64_t)st.st_blocks * 512;
  if (high) *high = size >> 32;
  return (uint32_t)size;
}

/* kernel32 GetDiskFreeSpace (ANSI: the callers' CharSet.Auto is UTF-8 under Mono): from statvfs of the
 * path, a cluster being the file system's fragment size in 512-byte sectors; the cluster counts are
 * capped at 2^31 - 1, as the callers read them into 32-bit integers. */
int GetDiskFreeSpace(const char *root, uint32_t *spc, uint32_t *bps, uint32_t *freec, uint32_t *totalc)
{
  struct statvfs st;
  if (!root || statvfs(root, &st) != 0) { last_error = ERROR_PATH_NOT_FOUND; return 0; }
  *bps = 512;
  *spc = st.f_frsize >= 512 ? st.f_frsize / 512 : 1;
  *freec = st.f_bavail > 0x7FFFFFFF ? 0x7FFFFFFF : st.f_bavail;
  *totalc = st.f_blocks > 0x7FFFFFFF ? 0x7FFFFFFF : st.f_blocks;
  return 1;
}

/* advapi32 ConvertStringSidToSid: "S-1-<authority>-<sub>..." to a binary SID, freed by LocalFree. */
int ConvertStringSidToSid(const uint16_t *text, void **sid)
{
  char s[256], *p;
  uint32_t sub[15];
  unsigned long long auth;
  int n = 0;
  to_utf8(text, s, sizeof s);
  if (strncmp(s, "S-1-", 4) != 0) { last_error = ERROR_INVALID_PARAMETER; return 0; }
  auth = strtoull(s + 4, &p, 10);
  while (*p == '-' && n < 15) sub[n++] = strtoul(p + 1, &p, 10);
  if (*p) { last_error = ERROR_INVALID_PARAMETER; return 0; }
  unsigned char *b = malloc(8 + 4 * n);
  b[0] = 1; b[1] = n;
  for (int i = 0; i < 6; i++) b[2 + i] = auth >> (8 * (5 - i));
  memcpy(b + 8, sub, 4 * n);
  *sid = b;
  return 1;
}

/* advapi32 LookupAccountSid: the Unix users and groups Samba names S-1-22-1-<uid> and S-1-22-2-<gid>;
 * no other SID has an account here. */
int LookupAccountSid(const uint16_t *system, const unsigned char *sid, uint16_t *name, uint32_t *nname,
                     uint16_t *domain, uint32_t *ndomain, int32_t *use)
{
  const char *found = NULL, *dom;
  uint32_t id;
  if (sid[1] != 2 || sid[7] != 22) { last_error = ERROR_NONE_MAPPED; return 0; }
  memcpy(&id, sid + 12, 4);
  if (sid[8] == 1) {
    struct passwd *pw = getpwuid(id);
    found = pw ? pw->pw_name : NULL; dom = "Unix User"; *use = 1;
  } else {
    struct group *gr = getgrgid(id);
    found = gr ? gr->gr_name : NULL; dom = "Unix Group"; *use = 4;
  }
  if (!found) { last_error = ERROR_NONE_MAPPED; return 0; }
  if (!to_utf16(found, name, *nname) || !to_utf16(dom, domain, *ndomain)) {
    *nname = strlen(found) + 1; *ndomain = strlen(dom) + 1;
    last_error = ERROR_INSUFFICIENT_BUFFER;
    return 0;
  }
  *nname = strlen(found); *ndomain = strlen(dom);
  return 1;
}

/* advapi32 RegLoadKey / RegUnLoadKey: there are no Windows user hives to load. */
uint32_t RegLoadKey(uint32_t key, const char *sub, const char *file) { return ERROR_FILE_NOT_FOUND; }
uint32_t RegUnLoadKey(uint32_t key, const char *sub) { return ERROR_FILE_NOT_FOUND; }

/* shell32 SHGetFolderPath: the Linux folders that match the Windows ones (XDG locations);
 * E_FAIL for a folder Linux does not have. */
int32_t SHGetFolderPath(void *hwnd, int32_t csidl, void *token, uint32_t flags, char *path)
{
  const char *home = getenv("HOME") ? getenv("HOME") : "/root";
  const char *config = getenv("XDG_CONFIG_HOME"), *data = getenv("XDG_DATA_HOME");
  switch (csidl & 0xFF) {
    case 0x00: case 0x10: snprintf(path, 260, "%s/Desktop", home); break;
    case 0x05: snprintf(path, 260, "%s/Documents", home); break;
    case 0x07: config ? snprintf(path, 260, "%s/autostart", config) : snprintf(path, 260, "%s/.config/autostart", home); break;
    case 0x18: snprintf(path, 260, "/etc/xdg/autostart"); break;
    case 0x1a: config ? snprintf(path, 260, "%s", config) : snprintf(path, 260, "%s/.config", home); break;
    case 0x1c: data ? snprintf(path, 260, "%s", data) : snprintf(path, 260, "%s/.local/share", home); break;
    case 0x23: snprintf(path, 260, "/usr/share"); break;
    case 0x28: snprintf(path, 260, "%s", home); break;
    default: path[0] = 0; return (int32_t)0x80004005;
  }
  return 0;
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

/* shell32 SHGetFileInfo: Linux keeps no shell display names or icons of files; 0 (no information), as
 * Windows answers for a path it cannot describe. */
void *SHGetFileInfo(const char *path, uint32_t attributes, void *info, uint32_t size, uint32_t flags)
{
  return 0;
}

/* shlwapi PathMatchSpec: fnmatch does the same wildcard match ('*', '?', '\' a plain character) on the
 * lower-cased strings; the spec may hold several patterns separated by ';'. Strings arrive as UTF-8. */
#include <ctype.h>
#include <fnmatch.h>

int PathMatchSpecA(const char *pszFile, const char *pszSpec)
{
  char spec[4096], file[4096];
  size_t i;
  for (i = 0; pszSpec[i] && i < sizeof spec - 1; i++)
    spec[i] = tolower((unsigned char)pszSpec[i]);
  spec[i] = 0;
  for (i = 0; pszFile[i] && i < sizeof file - 1; i++)
    file[i] = tolower((unsigned char)pszFile[i]);
  file[i] = 0;
  for (char *save, *one = strtok_r(spec, ";", &save); one; one = strtok_r(NULL, ";", &save))
  {
    while (*one == ' ')
      one++;
    if (fnmatch(one, file, FNM_NOESCAPE) == 0)
      return 1;
  }
  return 0;
}

/* ---- Open-file protection (CopyOFPFile). ---- */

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
