/*
 * Stand-in for the FK file-system filter driver (a Windows kernel device, not rebuilt here). It serves
 * the driver's command port \FKDriverPort as the Unix socket $FK_DRIVER_DIR/FKDriverPort, reached
 * through the fltlib stand-in (fltlib.c). A command is UTF-16 text; the reply is UTF-16 text whose
 * first line starts with '+' for done or '?' for an error. Only the commands the project sends are
 * answered, keeping what they set.
 *
 * Open-file protection (OFP): "Backup <file>" hands the caller a read handle to the file (passed with
 * the reply, see fltlib.c) and from then on the stand-in keeps the file's write records, as the real
 * driver does for a protected file. It keeps a copy of the file in $FK_DRIVER_DIR/ofp; whenever the
 * file changes (inotify) or write records are asked for, each run of bytes that differs from the copy
 * (and any growth) becomes a BINARY_WRITE_RECORD stamped with the file's last write time, appended to
 * WriteRecords in the file's repository folder, and the copy takes the new contents. A record of
 * length 0 at offset 0 is a timestamp: the time the records start from. Times are milliseconds since
 * 1601 UTC. With "OFP Notify Enable" each write is also sent as a message to the connection, which
 * reads them with FilterGetMessage on a second connection (FRAME_ATTACH). The stand-in has no OFP
 * policies: no writer is known (context flags 0) and no quiescent time (0 seconds).
 *
 * It also listens on the service port \FKDriverServicePort, which the service connects to when it starts.
 * Continuous protection: it watches the folders of $FK_WATCH and sends the service the file-change
 * requests of the files the file protection policies protect (see "Continuous file protection" below).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <poll.h>
#include <signal.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/inotify.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>
#include "io.h"

#define MAX_CLIENTS 64
#define FIRST_CLIENT 3 /* gaPoll: command port, inotify, service port, then the connections */
#define MAX_FILES   256
#define REPLY_MAX   65534

#define FRAME_ID     0x80000000u /* the connection asks its id; the reply holds 4 bytes */
#define FRAME_ATTACH 0x80000001u /* + 4-byte id: this connection carries the messages of that one */

/* 1601-01-01 to 1970-01-01 in milliseconds */
#define EPOCH_1601_MS 11644473600000LL

static char gsReply[REPLY_MAX];
static size_t giReply;
static unsigned giReloads;
static const char *gsDir;
static char gsRepository[PATH_MAX];
static int giNotify = -1;

/* A file under open-file protection */
struct ofp_file {
  char sPath[PATH_MAX];    /* the file */
  char sRecords[PATH_MAX]; /* its WriteRecords, in its repository folder */
  char sCopy[PATH_MAX];    /* the stand-in's copy of it, as its write records leave it */
  int iWatch;              /* its inotify watch */
};

/* A connection; a message connection (iOwner != 0) carries the messages of connection iOwner */
struct client {
  int fd;
  uint32_t iId, iOwner;
  struct ofp_file *pFile; /* the file its Backup opened */
  int bNotify;            /* OFP Notify Enable */
  int bService;           /* a connection of the service port */
  uint64_t iMessageId;
};

static struct ofp_file gaFiles[MAX_FILES];
static int giFiles, giNextFile; /* giNextFile: the number of the next file's copy */
static struct client gaClients[MAX_CLIENTS + FIRST_CLIENT];
static struct pollfd gaPoll[MAX_CLIENTS + FIRST_CLIENT];
static int giCount;
static struct client *gpClient; /* the connection whose command is being answered */
static int giPassFd = -1;       /* a descriptor the reply passes */

static void reply(const char *fmt, ...)
{
  va_list ap;
  int n;

  va_start(ap, fmt);
  n = vsnprintf(gsReply + giReply, sizeof gsReply - giReply, fmt, ap);
  va_end(ap);
  if (n > 0)
    giReply += (size_t)n < sizeof gsReply - giReply ? (size_t)n : sizeof gsReply - giReply - 1;
}

/* Milliseconds since 1601 UTC */
static int64_t ms1601(const struct timespec *pTime)
{
  return (int64_t)pTime->tv_sec * 1000 + pTime->tv_nsec / 1000000 + EPOCH_1601_MS;
}

/* "yyyy-MM-dd HH:mm:ss.fff" (UTC) of a time in milliseconds since 1601 */
static const char *time_text(int64_t iTime)
{
  static char sText[32];
  time_t iSeconds = (time_t)((iTime - EPOCH_1601_MS) / 1000);
  struct tm xTm;

  gmtime_r(&iSeconds, &xTm);
  snprintf(sText, sizeof sText, "%04d-%02d-%02d %02d:%02d:%02d.%03d", xTm.tm_year + 1900, xTm.tm_mon + 1,
           xTm.tm_mday, xTm.tm_hour, xTm.tm_min, xTm.tm_sec, (int)((iTime - EPOCH_1601_MS) % 1000));
  return sText;
}

/* One BINARY_WRITE_RECORD (16 bytes, packed): time and offset split into 32 and 16 bits */
static void put_record(unsigned char *p, int64_t iTime, int64_t iOffset, int32_t iLength)
{
  uint32_t a32[2] = { (uint32_t)iTime, (uint32_t)iOffset };
  uint16_t a16[2] = { (uint16_t)(iTime >> 32), (uint16_t)(iOffset >> 32) };

  memcpy(p, &a32[0], 4), memcpy(p + 4, &a16[0], 2);
  memcpy(p + 6, &a32[1], 4), memcpy(p + 10, &a16[1], 2);
  memcpy(p + 12, &iLength, 4);
}

static int64_t record_time(const unsigned char *p)
{
  uint32_t i32;
  uint16_t i16;

  memcpy(&i32, p, 4), memcpy(&i16, p + 4, 2);
  return (int64_t)i32 | (int64_t)i16 << 32;
}

/* Copies XML text up to pEnd into sOut (at most nOut bytes), its entities decoded. */
static void xml_text(const char *p, const char *pEnd, char *sOut, size_t nOut)
{
  const char *aEntities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
  size_t n = 0, k;

  for (; p < pEnd && n + 1 < nOut; n++) {
    for (k = 0; k < 5 && strncmp(p, aEntities[k][0], strlen(aEntities[k][0])); k++)
      ;
    sOut[n] = k < 5 ? aEntities[k][1][0] : *p;
    p += k < 5 ? strlen(aEntities[k][0]) : 1;
  }
  sOut[n] = 0;
}

typedef void (*value_handler)(const char *sName, const char *sValue, void *pData);

/* Hands each value of a key under the product's key HKLM\SOFTWARE\EvviRix\FK ("parameters",
 * "filetypes/policy", ...) to fn, as Mono keeps the registry (values.xml under $MONO_REGISTRY_PATH,
 * folder names in lower case). */
static void registry_values(const char *sKey, value_handler fn, void *pData)
{
  static char sText[262144];
  char sFile[PATH_MAX], sName[1024], sValue[PATH_MAX], *p, *pEnd;
  const char *sRoot = getenv("MONO_REGISTRY_PATH");
  FILE *f;

  snprintf(sFile, sizeof sFile, "%s/LocalMachine/software/evvirix/fk/%s/values.xml", sRoot ? sRoot : "", sKey);
  if (!sRoot || !(f = fopen(sFile, "r")))
    return;
  sText[fread(sText, 1, sizeof sText - 1, f)] = 0;
  fclose(f);
  for (p = sText; (p = strstr(p, "<value name=\"")) != NULL; p = pEnd) {
    p += 13;
    if (!(pEnd = strchr(p, '"')))
      return;
    xml_text(p, pEnd, sName, sizeof sName);
    if (!(p = strchr(pEnd, '>')))
      return;
    *sValue = 0;
    if (p[-1] != '/' && (pEnd = strstr(p, "</value>")))
      xml_text(p + 1, pEnd, sValue, sizeof sValue);
    pEnd = p;
    fn(sName, sValue, pData);
  }
}

struct named_value {
  const char *sName;
  char *sOut;
  size_t nOut;
};

static void match_value(const char *sName, const char *sValue, void *pData)
{
  struct named_value *pWanted = pData;

  if (strcasecmp(sName, pWanted->sName) == 0)
    snprintf(pWanted->sOut, pWanted->nOut, "%s", sValue);
}

/* A string value of the product's Parameters key; "" when there is none. */
static void registry_value(const char *sName, char *sOut, size_t nOut)
{
  struct named_value xWanted = { sName, sOut, nOut };

  *sOut = 0;
  registry_values("parameters", match_value, &xWanted);
}

/* The repository, as FKPurge.GetFKRepository finds it: RepositoryDisk and RepositoryDirectory (on Linux
 * no disk and an absolute directory, else the root), then the folder Branding.DirectoryName. */
static void read_settings(void)
{
  char sDisk[PATH_MAX], sDirectory[PATH_MAX], sName[256];

  registry_value("RepositoryDisk", sDisk, sizeof sDisk);
  registry_value("RepositoryDirectory", sDirectory, sizeof sDirectory);
  registry_value("DirectoryName", sName, sizeof sName);
  if (*sDisk || *sDirectory != '/')
    snprintf(sDirectory, sizeof sDirectory, "/");
  snprintf(gsRepository, sizeof gsRepository, "%s/%s", strcmp(sDirectory, "/") ? sDirectory : "", *sName ? sName : "{FK}");
}

/* UTF-8 to UTF-16 code units (at most n); their count */
static size_t to_utf16(const char *s, uint16_t *w, size_t n)
{
  const unsigned char *p = (const unsigned char *)s;
  size_t i = 0;
  uint32_t c;
  int k;

  while (*p && i + 2 <= n) {
    k = *p < 0x80 ? 0 : *p < 0xE0 ? 1 : *p < 0xF0 ? 2 : 3;
    c = k == 0 ? *p : *p & (0x3F >> k);
    for (p++; k > 0 && (*p & 0xC0) == 0x80; k--, p++)
      c = c << 6 | (*p & 0x3F);
    if (c > 0xFFFF)
      w[i++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10)), c = 0xDC00 + ((c - 0x10000) & 0x3FF);
    w[i++] = (uint16_t)c;
  }
  return i;
}

/* FKFilename.FKNameHash: sum * 131 + each UTF-16 code unit, ASCII lower case folded to upper */
static uint32_t name_hash(const char *s)
{
  static uint16_t w[PATH_MAX];
  size_t i, n = to_utf16(s, w, PATH_MAX);
  uint32_t iSum = 0;

  for (i = 0; i < n; i++)
    iSum = iSum * 131 + (w[i] >= 'a' && w[i] <= 'z' ? w[i] - ('a' - 'A') : w[i]);
  return iSum;
}

/* The directory of a Linux path as the repository names it: no leading '/', '\' between names */
static void hashed_dir(const char *sPath, char *sOut, size_t nOut)
{
  const char *pName = strrchr(sPath, '/');
  char *p;

  snprintf(sOut, nOut, "%.*s", pName > sPath ? (int)(pName - sPath - 1) : 0, sPath + 1);
  for (p = sOut; *p; p++)
    if (*p == '/')
      *p = '\\';
}

/* The repository folder of a file, as FKPurge.DiskPathToFKPath names it for a Linux path:
 * <repository>/@/XX/XXXXXX/<file name>, XXXXXXXX the hash of its folder's path ("srv\data"). The
 * repository's own files are not protected. */
static int repository_folder(const char *sPath, char *sOut, size_t nOut)
{
  const char *pName = strrchr(sPath, '/');
  char sDir[PATH_MAX], sHash[16];

  if (*sPath != '/' || strncmp(sPath, gsRepository, strlen(gsRepository)) == 0)
    return -1;
  hashed_dir(sPath, sDir, sizeof sDir);
  snprintf(sHash, sizeof sHash, "%08X", name_hash(sDir));
  snprintf(sOut, nOut, "%s/@/%.2s/%s/%s", gsRepository, sHash, sHash + 2, pName + 1);
  return 0;
}

/* Creates the folders of a path that are missing. */
static void make_dirs(const char *sPath)
{
  char s[PATH_MAX], *p;

  snprintf(s, sizeof s, "%s", sPath);
  for (p = s + 1; *p; p++)
    if (*p == '/')
      *p = 0, mkdir(s, 0755), *p = '/';
  mkdir(s, 0755);
}

/* Makes the repository folder of the file sPath (sInFolder: a file in it), and the desktop.ini of its
 * hashed folder, which names the folder it stands for (HashedDir=..., UTF-16), as
 * FKPurge.FKPathToDiskPath reads it. */
static void make_folder(const char *sInFolder, const char *sPath)
{
  static uint16_t w[PATH_MAX + 16];
  char sDir[PATH_MAX], sText[PATH_MAX + 16];
  size_t n;
  int fd;

  snprintf(sDir, sizeof sDir, "%s", sInFolder);
  *strrchr(sDir, '/') = 0;
  make_dirs(sDir);
  *strrchr(sDir, '/') = 0;
  strcat(sDir, "/desktop.ini");
  if ((fd = open(sDir, O_WRONLY | O_CREAT | O_EXCL, 0644)) < 0)
    return;
  strcpy(sText, "HashedDir=");
  hashed_dir(sPath, sText + 10, sizeof sText - 12);
  strcat(sText, "\r\n");
  w[0] = 0xFEFF;
  n = 1 + to_utf16(sText, w + 1, PATH_MAX + 15);
  if (write_all(fd, w, 2 * n))
    fprintf(stderr, "fkdriver: %s: %s\n", sDir, strerror(errno));
  close(fd);
}

/* Appends records to the file's WriteRecords; a new WriteRecords starts with a timestamp record of
 * iFrom, the time the copy was last up to date. */
static void append_records(struct ofp_file *pFile, const unsigned char *p, size_t n, int64_t iFrom)
{
  unsigned char aStamp[16];
  int fd = open(pFile->sRecords, O_WRONLY | O_APPEND);

  if (fd < 0) {
    make_folder(pFile->sRecords, pFile->sPath);
    fd = open(pFile->sRecords, O_WRONLY | O_APPEND | O_CREAT, 0644);
    put_record(aStamp, iFrom, 0, 0);
    if (fd >= 0 && write_all(fd, aStamp, 16))
      fprintf(stderr, "fkdriver: %s: %s\n", pFile->sRecords, strerror(errno));
  }
  if (fd < 0 || (n > 0 && write_all(fd, p, n)))
    fprintf(stderr, "fkdriver: %s: %s\n", pFile->sRecords, strerror(errno));
  if (fd >= 0)
    close(fd);
}

/* Sends a write of the file as a message to the connections that asked for them (OFP Notify Enable):
 * the FILTER_MESSAGE_HEADER the project reads, ReplyLength @0, MessageId @8, handle @16, length @20
 * and offset @24. */
static void notify(struct ofp_file *pFile, int64_t iOffset, int32_t iLength)
{
  unsigned char aMessage[36];
  uint32_t n = 32;
  int i, k;

  for (i = 0; i < giCount; i++) {
    if (gaClients[i].pFile != pFile || !gaClients[i].bNotify)
      continue;
    for (k = 0; k < giCount; k++) {
      if (gaClients[k].iOwner != gaClients[i].iId)
        continue;
      memset(aMessage, 0, sizeof aMessage);
      memcpy(aMessage, &n, 4);
      gaClients[i].iMessageId++;
      memcpy(aMessage + 12, &gaClients[i].iMessageId, 8);
      memcpy(aMessage + 24, &iLength, 4);
      memcpy(aMessage + 28, &iOffset, 8);
      /* a frame this small is queued whole or not at all: a connection that reads no messages loses
       * them rather than stopping the stand-in */
      send(gaClients[k].fd, aMessage, sizeof aMessage, MSG_DONTWAIT | MSG_NOSIGNAL);
    }
  }
}

/* The write records one take_writes call gathers, stamped when they are appended */
struct writes {
  struct ofp_file *pFile;
  int fd;                  /* the file, read */
  int64_t iTime, iFrom;    /* iTime: the file's last write time when the records were last appended */
  int64_t aOffsets[256];
  int32_t aLengths[256];
  int n, iCount;
};

/* Appends the gathered records, stamped with the file's last write time now: the time of the last write
 * whose bytes they hold, as the read that found them came before. */
static void flush_writes(struct writes *pWrites)
{
  static unsigned char aRecords[16 * 256];
  struct stat xStat;
  int i;

  if (fstat(pWrites->fd, &xStat) == 0)
    pWrites->iTime = ms1601(&xStat.st_mtim);
  for (i = 0; i < pWrites->n; i++)
    put_record(aRecords + 16 * i, pWrites->iTime, pWrites->aOffsets[i], pWrites->aLengths[i]);
  if (pWrites->n > 0)
    append_records(pWrites->pFile, aRecords, 16 * (size_t)pWrites->n, pWrites->iFrom);
  pWrites->n = 0;
}

static void add_write(struct writes *pWrites, int64_t iOffset, int64_t iLength)
{
  pWrites->aOffsets[pWrites->n] = iOffset;
  pWrites->aLengths[pWrites->n] = (int32_t)iLength;
  notify(pWrites->pFile, iOffset, (int32_t)iLength);
  pWrites->n++;
  pWrites->iCount++;
  if (pWrites->n == 256)
    flush_writes(pWrites);
}

/* Takes the writes the file had since its copy was made: each run of changed bytes (and any growth)
 * becomes a write record at the file's last write time after the read (a run is cut at 1 GiB, as
 * iLength has 32 bits), and the copy takes the new contents and that time. A file written again with
 * no byte changed gets a timestamp record of its time. Without bRecord only the copy is made. Returns
 * the number of records, -1 when the file cannot be read. */
static int take_writes(struct ofp_file *pFile, int bRecord)
{
  static unsigned char aNew[65536], aOld[65536];
  static struct writes xWrites;
  struct stat xNew, xOld;
  struct timespec aTimes[2];
  unsigned char aStamp[16];
  int64_t iPos = 0, iStart = -1;
  ssize_t n, m, i;
  int fdNew = open(pFile->sPath, O_RDONLY), fdCopy = open(pFile->sCopy, O_RDWR | O_CREAT, 0600);

  if (fdNew < 0 || fdCopy < 0 || fstat(fdNew, &xNew) || fstat(fdCopy, &xOld)) {
    if (fdNew >= 0)
      close(fdNew);
    if (fdCopy >= 0)
      close(fdCopy);
    return -1;
  }
  /* watched again, in case a new file has taken the name */
  pFile->iWatch = inotify_add_watch(giNotify, pFile->sPath, IN_MODIFY | IN_CLOSE_WRITE);
  xWrites.pFile = pFile;
  xWrites.fd = fdNew;
  xWrites.iFrom = ms1601(&xOld.st_mtim);
  xWrites.n = 0;
  xWrites.iCount = 0;
  while ((n = read(fdNew, aNew, sizeof aNew)) > 0) {
    m = bRecord ? pread(fdCopy, aOld, (size_t)n, iPos) : -1;
    if (!bRecord || (m == n && memcmp(aNew, aOld, (size_t)n) == 0)) {
      if (iStart >= 0)
        add_write(&xWrites, iStart, iPos - iStart), iStart = -1;
      if (!bRecord && pwrite(fdCopy, aNew, (size_t)n, iPos) != n)
        fprintf(stderr, "fkdriver: %s: %s\n", pFile->sCopy, strerror(errno));
      iPos += n;
      continue;
    }
    for (i = 0; i < n; i++) {
      int bChanged = i >= m || aNew[i] != aOld[i];
      if (bChanged && iStart < 0)
        iStart = iPos + i;
      else if (!bChanged && iStart >= 0)
        add_write(&xWrites, iStart, iPos + i - iStart), iStart = -1;
      else if (bChanged && iPos + i - iStart == (1 << 30))
        add_write(&xWrites, iStart, iPos + i - iStart), iStart = iPos + i;
    }
    if (pwrite(fdCopy, aNew, (size_t)n, iPos) != n)
      fprintf(stderr, "fkdriver: %s: %s\n", pFile->sCopy, strerror(errno));
    iPos += n;
  }
  if (iStart >= 0)
    add_write(&xWrites, iStart, iPos - iStart);
  flush_writes(&xWrites);
  if (bRecord && xWrites.iCount == 0 && xWrites.iTime != xWrites.iFrom) {
    put_record(aStamp, xWrites.iTime, 0, 0);
    append_records(pFile, aStamp, 16, xWrites.iFrom);
  }
  if (ftruncate(fdCopy, iPos) == 0) {
    aTimes[0] = aTimes[1] = (struct timespec){ (time_t)((xWrites.iTime - EPOCH_1601_MS) / 1000), (long)((xWrites.iTime - EPOCH_1601_MS) % 1000) * 1000000 };
    futimens(fdCopy, aTimes);
  }
  close(fdNew);
  close(fdCopy);
  return xWrites.iCount;
}

/* The protected file of a path, NULL when it is not tracked */
static struct ofp_file *find_file(const char *sPath)
{
  int i;

  for (i = 0; i < giFiles; i++)
    if (strcmp(gaFiles[i].sPath, sPath) == 0)
      return &gaFiles[i];
  return NULL;
}

/* Starts keeping the write records of a file. Its copy ($FK_DRIVER_DIR/ofp/<n>.copy, its path in
 * <n>.path) outlives the stand-in; bKnown: the copy exists already (the stand-in starts again). */
static struct ofp_file *track(const char *sPath, int iFile, int bKnown)
{
  struct ofp_file *pFile = &gaFiles[giFiles];
  char sName[PATH_MAX];
  FILE *f;

  if (giFiles == MAX_FILES || repository_folder(sPath, sName, sizeof sName))
    return NULL;
  snprintf(pFile->sPath, sizeof pFile->sPath, "%s", sPath);
  snprintf(pFile->sRecords, sizeof pFile->sRecords, "%s/WriteRecords", sName);
  snprintf(pFile->sCopy, sizeof pFile->sCopy, "%s/ofp/%d.copy", gsDir, iFile);
  if (!bKnown) {
    snprintf(sName, sizeof sName, "%s/ofp", gsDir);
    mkdir(sName, 0700);
    snprintf(sName, sizeof sName, "%s/ofp/%d.path", gsDir, iFile);
    if (!(f = fopen(sName, "w")) || fputs(sPath, f) < 0 || fclose(f) || take_writes(pFile, 0) < 0)
      return NULL;
    giNextFile++;
  }
  pFile->iWatch = inotify_add_watch(giNotify, sPath, IN_MODIFY | IN_CLOSE_WRITE);
  giFiles++;
  return pFile;
}

/* Tracks again the files of an earlier run of the stand-in. */
static void track_known(void)
{
  char sName[PATH_MAX], sPath[PATH_MAX];
  int i;
  FILE *f;

  for (i = 0; i < MAX_FILES; i++) {
    snprintf(sName, sizeof sName, "%s/ofp/%d.path", gsDir, i);
    if (!(f = fopen(sName, "r")))
      break;
    sPath[fread(sPath, 1, sizeof sPath - 1, f)] = 0;
    fclose(f);
    track(sPath, i, 1);
  }
  giNextFile = i;
}


/* Continuous file protection: the folders named in $FK_WATCH (separated by ':') and their subfolders are
 * watched (inotify) for the files whose type the file protection policies protect. The stand-in keeps a
 * copy of each such file ($FK_DRIVER_DIR/cfp/<path>), its content as last reported, and sends the
 * service (the connections of \FKDriverServicePort) a request for each change, after doing what the
 * driver did before: a new file is reported as NEW; a changed one has its version from before the
 * change (that copy, named by its last write time) saved in its repository folder, reported as VER
 * (the copy-on-write the driver did at the first write); a deleted one has its last
 * content saved there as its version before the delete (PREDEL) and an empty deleted version
 * (<time>_DELETED), both reported; a renamed one is reported as REN; a name linked to a file from
 * outside (no write follows) is reported as a written file once its other name is gone. */
#define MAX_WATCHES 1024
#define MAX_TYPES   256
#define MAX_NEW     64

static struct { int iWatch; char sDir[PATH_MAX]; } gaWatches[MAX_WATCHES];
static int giWatches;
static char gasTypes[MAX_TYPES][32]; /* the protected file types (extensions without the dot) */
static int giTypes;
static char gasNew[MAX_NEW][PATH_MAX]; /* created files whose first write is not reported yet */
static int gabOpened[MAX_NEW];          /* whether each was opened since (a linked name never is) */
static int giNew;
static char gasPolicies[MAX_TYPES][2][256]; /* the enabled policies that keep versions, by name */
static int giPolicies;

static void add_policy(const char *sName, const char *sValue, void *pData)
{
  const char *pEnabled = strrchr(sValue, ',');

  /* "VerType,VerValue,ResType,ResValue,Enabled": a policy of type None keeps no versions */
  if (giPolicies < MAX_TYPES && strncasecmp(sValue, "None,", 5) != 0 &&
      !(pEnabled && strcasecmp(pEnabled + 1, "False") == 0)) {
    snprintf(gasPolicies[giPolicies][0], 256, "%s", sName);
    giPolicies++;
  }
}

static void add_type(const char *sExt, const char *sPolicy, void *pData)
{
  int i;

  for (i = 0; i < giPolicies && strcmp(gasPolicies[i][0], sPolicy); i++)
    ;
  if (i < giPolicies && giTypes < MAX_TYPES)
    snprintf(gasTypes[giTypes++], sizeof gasTypes[0], "%s", sExt + (*sExt == '.'));
}

/* The protected file types, as FKSync.BuildFileTypes reads them: FileTypes\Policy and \Custom, each
 * type with its policy from Policies\Policy and \Custom. */
static void read_policies(void)
{
  giPolicies = giTypes = 0;
  registry_values("policies/policy", add_policy, NULL);
  registry_values("policies/custom", add_policy, NULL);
  registry_values("filetypes/policy", add_type, NULL);
  registry_values("filetypes/custom", add_type, NULL);
}

static int is_protected(const char *sPath)
{
  const char *pName = strrchr(sPath, '/'), *pExt = strrchr(sPath, '.');
  int i;

  if (!pExt || pExt < pName || strncmp(sPath, gsRepository, strlen(gsRepository)) == 0)
    return 0;
  for (i = 0; i < giTypes; i++)
    if (strcasecmp(gasTypes[i], pExt + 1) == 0)
      return 1;
  return 0;
}

/* Copies a file, its last write time kept; 0 when done. */
static int copy_file(const char *sFrom, const char *sTo)
{
  static char aBuffer[65536];
  struct stat xStat;
  struct timespec aTimes[2];
  ssize_t n = 0;
  int fdIn = open(sFrom, O_RDONLY), fdOut;

  if (fdIn < 0)
    return -1;
  fdOut = open(sTo, O_WRONLY | O_CREAT | O_TRUNC, 0600);
  if (fdOut < 0 && errno == ENOENT) {
    char sDir[PATH_MAX];
    snprintf(sDir, sizeof sDir, "%s", sTo);
    *strrchr(sDir, '/') = 0;
    make_dirs(sDir);
    fdOut = open(sTo, O_WRONLY | O_CREAT | O_TRUNC, 0600);
  }
  while (fdOut >= 0 && (n = read(fdIn, aBuffer, sizeof aBuffer)) > 0 && write_all(fdOut, aBuffer, (size_t)n) == 0)
    ;
  if (fdOut >= 0 && n == 0 && fstat(fdIn, &xStat) == 0) {
    aTimes[0] = aTimes[1] = xStat.st_mtim;
    futimens(fdOut, aTimes);
  }
  close(fdIn);
  if (fdOut >= 0)
    close(fdOut);
  return fdOut < 0 || n != 0 ? -1 : 0;
}

static void shadow_path(const char *sPath, char *sOut, size_t nOut)
{
  snprintf(sOut, nOut, "%s/cfp%s", gsDir, sPath);
}

/* The path of a version of the file in its repository folder: its time (FKFilename's
 * yyyy-MM-dd_HH.mm.ss.fff, UTC), the suffix, and the file's extension. */
static int version_path(const char *sPath, int64_t iTime, const char *sSuffix, char *sOut, size_t nOut)
{
  char sFolder[PATH_MAX], sTime[32];
  int k;

  if (repository_folder(sPath, sFolder, sizeof sFolder))
    return -1;
  snprintf(sTime, sizeof sTime, "%s", time_text(iTime));
  for (k = 0; sTime[k]; k++)
    sTime[k] = sTime[k] == ' ' ? '_' : sTime[k] == ':' ? '.' : sTime[k];
  snprintf(sOut, nOut, "%s/%s%s%s", sFolder, sTime, sSuffix, strrchr(sPath, '.'));
  return 0;
}

/* Saves a copy of sFrom in the repository folder of the file sPath as its version of time iTime. */
static int save_version(const char *sPath, const char *sFrom, int64_t iTime, const char *sSuffix, char *sOut, size_t nOut)
{
  if (version_path(sPath, iTime, sSuffix, sOut, nOut))
    return -1;
  make_folder(sOut, sPath);
  return access(sOut, F_OK) == 0 ? 0 : copy_file(sFrom, sOut);
}

/* The requests no service took yet (its message connection not attached), sent when one attaches */
static unsigned char gaQueue[1 << 20];
static size_t giQueue;

/* Sends the queued requests on a service's message connection. */
static void send_queued(struct client *pClient)
{
  int i;

  for (i = 0; i < giCount && gaClients[i].iId != pClient->iOwner; i++)
    ;
  if (i < giCount && gaClients[i].bService && giQueue > 0 && write_all(pClient->fd, gaQueue, giQueue) == 0)
    giQueue = 0;
}

/* Sends a request to the service: the message header the service reads (ReplyLength @0, MessageId @8)
 * and, from @16, the UTF-16 text TYPE|SIDs|process|file|live file|hashed folder. The SID of a Unix user
 * is S-1-22-1-<uid>; the writing process is not known. */
static void request(const char *sType, const char *sFile, const char *sPath, const char *sOwner)
{
  static uint16_t w[2048];
  static uint64_t iMessageId;
  char sText[3 * PATH_MAX], sHashed[PATH_MAX];
  struct stat xStat;
  uint32_t n, iReply = 16;
  int i, k, bSent = 0;

  hashed_dir(sOwner, sHashed, sizeof sHashed);
  snprintf(sText, sizeof sText, "%s|S-1-22-1-%u||%s|%s|%s", sType, stat(sPath, &xStat) == 0 ? (unsigned)xStat.st_uid : (unsigned)getuid(),
           sFile, sPath, sHashed);
  memset(w, 0, 16);
  n = 16 + 2 * (uint32_t)to_utf16(sText, w + 8, 2040);
  w[n / 2] = 0;
  n += 2;
  memcpy(w, &iReply, 4);
  iMessageId++;
  memcpy(w + 4, &iMessageId, 8);
  printf("fkdriver: %s\n", sText);
  fflush(stdout);
  for (i = 0; i < giCount; i++)
    for (k = 0; gaClients[i].bService && !gaClients[i].iOwner && k < giCount; k++)
      if (gaClients[k].iOwner == gaClients[i].iId && ++bSent && (write_all(gaClients[k].fd, &n, 4) || write_all(gaClients[k].fd, w, n)))
        fprintf(stderr, "fkdriver: the service did not take a request: %s\n", strerror(errno));
  if (!bSent && giQueue + 4 + n <= sizeof gaQueue) {
    memcpy(gaQueue + giQueue, &n, 4);
    memcpy(gaQueue + giQueue + 4, w, n);
    giQueue += 4 + n;
  }
}

/* Whether two files hold the same bytes (two writes within one tick of the clock leave the same time) */
static int same_content(const char *sOne, const char *sTwo)
{
  static char aOne[65536], aTwo[65536];
  int fdOne = open(sOne, O_RDONLY), fdTwo = open(sTwo, O_RDONLY), bSame = fdOne >= 0 && fdTwo >= 0;
  ssize_t n;

  while (bSame && (n = read(fdOne, aOne, sizeof aOne)) > 0)
    bSame = read_all(fdTwo, aTwo, (size_t)n) == 0 && memcmp(aOne, aTwo, (size_t)n) == 0;
  if (fdOne >= 0)
    close(fdOne);
  if (fdTwo >= 0)
    close(fdTwo);
  return bSame;
}

static int take_new(const char *sPath)
{
  int i;

  for (i = 0; i < giNew; i++)
    if (strcmp(gasNew[i], sPath) == 0) {
      snprintf(gasNew[i], PATH_MAX, "%s", gasNew[--giNew]);
      gabOpened[i] = gabOpened[giNew];
      return 1;
    }
  return 0;
}

/* A protected file written: NEW the first time, else its version before the write (its content as last
 * reported, named by its time) saved, unless it is unchanged. */
static void cfp_written(const char *sPath, int bNew)
{
  char sShadow[PATH_MAX], sVersion[PATH_MAX];
  struct stat xFile, xShadow;

  shadow_path(sPath, sShadow, sizeof sShadow);
  if (stat(sPath, &xFile) || !S_ISREG(xFile.st_mode))
    return;
  if (take_new(sPath) || bNew || stat(sShadow, &xShadow)) {
    if (copy_file(sPath, sShadow) == 0)
      request("NEW", sPath, sPath, sPath);
  } else if (xShadow.st_mtim.tv_sec != xFile.st_mtim.tv_sec || xShadow.st_mtim.tv_nsec != xFile.st_mtim.tv_nsec ||
             xShadow.st_size != xFile.st_size || !same_content(sPath, sShadow)) {
    if (save_version(sPath, sShadow, ms1601(&xShadow.st_mtim), "", sVersion, sizeof sVersion) == 0 && copy_file(sPath, sShadow) == 0)
      request("VER", sVersion, sPath, sPath);
  }
}

/* A protected file deleted: its last content saved as its version before the delete, and its deleted
 * version, an empty marker. */
static void cfp_deleted(const char *sPath)
{
  char sShadow[PATH_MAX], sVersion[PATH_MAX], sDeleted[PATH_MAX];
  struct stat xShadow;
  struct timespec xNow;

  shadow_path(sPath, sShadow, sizeof sShadow);
  take_new(sPath);
  if (stat(sShadow, &xShadow))
    return;
  clock_gettime(CLOCK_REALTIME, &xNow);
  if (save_version(sPath, sShadow, ms1601(&xShadow.st_mtim), "", sVersion, sizeof sVersion) == 0 &&
      save_version(sPath, "/dev/null", ms1601(&xNow), "_DELETED", sDeleted, sizeof sDeleted) == 0) {
    request("PREDEL", sVersion, sPath, sPath);
    request("DEL", sDeleted, sPath, sPath);
  }
  unlink(sShadow);
}

static void watch_folder(const char *sDir);

/* A file of a watched folder renamed from sFrom (NULL: it came from elsewhere) to sTo (NULL: it left). */
static void cfp_renamed(const char *sFrom, const char *sTo)
{
  char sOld[PATH_MAX], sNew[PATH_MAX];
  int bFrom = sFrom && is_protected(sFrom), bTo = sTo && is_protected(sTo);

  if (bFrom && bTo) {
    shadow_path(sFrom, sOld, sizeof sOld);
    shadow_path(sTo, sNew, sizeof sNew);
    make_dirs(sNew);
    rmdir(sNew);
    if (rename(sOld, sNew) == 0)
      request("REN", sFrom, sTo, sFrom);
    else
      cfp_written(sTo, 1);
  } else if (bFrom) {
    cfp_deleted(sFrom);
  } else if (bTo) {
    cfp_written(sTo, 0);
  }
}

/* Watches a folder and its subfolders; the protected files in them get their copy if they have none. */
static void watch_folder(const char *sDir)
{
  char sPath[PATH_MAX], sShadow[PATH_MAX];
  struct dirent *pEntry;
  struct stat xStat;
  DIR *pDir;
  int iWatch, i;

  if (strncmp(sDir, gsRepository, strlen(gsRepository)) == 0 || strncmp(sDir, gsDir, strlen(gsDir)) == 0 ||
      (iWatch = inotify_add_watch(giNotify, sDir, IN_CREATE | IN_OPEN | IN_CLOSE_WRITE | IN_DELETE | IN_MOVED_FROM | IN_MOVED_TO | IN_ONLYDIR)) < 0)
    return;
  for (i = 0; i < giWatches && gaWatches[i].iWatch != iWatch; i++)
    ;
  if (i == giWatches && giWatches < MAX_WATCHES)
    giWatches++;
  gaWatches[i].iWatch = iWatch;
  snprintf(gaWatches[i].sDir, PATH_MAX, "%s", sDir);
  if (!(pDir = opendir(sDir)))
    return;
  while ((pEntry = readdir(pDir)) != NULL) {
    if (pEntry->d_name[0] == '.' && (!pEntry->d_name[1] || (pEntry->d_name[1] == '.' && !pEntry->d_name[2])))
      continue;
    snprintf(sPath, sizeof sPath, "%s/%s", strcmp(sDir, "/") ? sDir : "", pEntry->d_name);
    shadow_path(sPath, sShadow, sizeof sShadow);
    if (lstat(sPath, &xStat) == 0 && S_ISDIR(xStat.st_mode))
      watch_folder(sPath);
    else if (S_ISREG(xStat.st_mode) && is_protected(sPath) && access(sShadow, F_OK) != 0)
      copy_file(sPath, sShadow);
  }
  closedir(pDir);
}

/* The folders of $FK_WATCH. */
static void watch_folders(void)
{
  char sList[8192], *sDir, *pSave;
  const char *sWatch = getenv("FK_WATCH");

  snprintf(sList, sizeof sList, "%s", sWatch ? sWatch : "");
  for (sDir = strtok_r(sList, ":", &pSave); sDir; sDir = strtok_r(NULL, ":", &pSave))
    if (*sDir == '/')
      watch_folder(sDir);
}

/* A protected file deleted just after a new name of it was linked (a rename done as link and unlink,
 * as Mono's File.Move does): the new file not written yet whose time and size are those of the
 * deleted file's copy is that file renamed. Returns 1 when it was. */
static int linked_rename(const char *sPath)
{
  char sShadow[PATH_MAX], sTo[PATH_MAX];
  struct stat xShadow, xNew;
  int i;

  shadow_path(sPath, sShadow, sizeof sShadow);
  for (i = 0; stat(sShadow, &xShadow) == 0 && i < giNew; i++) {
    if (stat(gasNew[i], &xNew) == 0 && xNew.st_size == xShadow.st_size && xNew.st_mtim.tv_sec == xShadow.st_mtim.tv_sec &&
        xNew.st_mtim.tv_nsec == xShadow.st_mtim.tv_nsec) {
      snprintf(sTo, sizeof sTo, "%s", gasNew[i]);
      take_new(sTo);
      cfp_renamed(sPath, sTo);
      return 1;
    }
  }
  return 0;
}

/* One inotify event of a watched folder; pNext: the events after it, of which a rename's second half is
 * taken too. */
static void cfp_event(int i, struct inotify_event *pEvent, char *pNext, char *pEnd)
{
  char sPath[PATH_MAX], sTo[PATH_MAX];
  struct inotify_event *pTo;
  int k;

  snprintf(sPath, sizeof sPath, "%s/%s", gaWatches[i].sDir, pEvent->name);
  if (pEvent->mask & IN_ISDIR) {
    if (pEvent->mask & (IN_CREATE | IN_MOVED_TO))
      watch_folder(sPath);
    return;
  }
  if (pEvent->mask & IN_CREATE) {
    if (is_protected(sPath) && giNew < MAX_NEW) {
      gabOpened[giNew] = 0;
      snprintf(gasNew[giNew++], PATH_MAX, "%s", sPath);
    }
  } else if (pEvent->mask & IN_OPEN) {
    for (k = 0; k < giNew; k++)
      gabOpened[k] |= strcmp(gasNew[k], sPath) == 0;
  } else if (pEvent->mask & IN_CLOSE_WRITE) {
    if (is_protected(sPath))
      cfp_written(sPath, 0);
  } else if (pEvent->mask & IN_DELETE) {
    if (is_protected(sPath) && !linked_rename(sPath))
      cfp_deleted(sPath);
  } else if (pEvent->mask & IN_MOVED_FROM) {
    for (; pNext + sizeof(struct inotify_event) <= pEnd; pNext += sizeof(struct inotify_event) + pTo->len) {
      pTo = (struct inotify_event *)pNext;
      for (k = 0; k < giWatches && gaWatches[k].iWatch != pTo->wd; k++)
        ;
      if ((pTo->mask & IN_MOVED_TO) && pTo->cookie == pEvent->cookie && k < giWatches) {
        snprintf(sTo, sizeof sTo, "%s/%s", gaWatches[k].sDir, pTo->name);
        pTo->mask = 0;
        cfp_renamed(sPath, sTo);
        return;
      }
    }
    cfp_renamed(sPath, NULL);
  } else if (pEvent->mask & IN_MOVED_TO) {
    cfp_renamed(NULL, sPath);
  }
}

/* The created files no one opened once the folders are quiet: names linked to a file (a move in from
 * outside the watched folders, as Mono's File.Move does it: link and unlink), which bring no write.
 * Once the file's other name is gone, it is reported as a written file: new, or changed when its copy
 * is known. */
static void cfp_linked(void)
{
  char sPath[PATH_MAX];
  struct stat xStat;
  int i;

  for (i = giNew - 1; i >= 0; i--) {
    if (gabOpened[i] || lstat(gasNew[i], &xStat) || xStat.st_nlink > 1)
      continue;
    snprintf(sPath, sizeof sPath, "%s", gasNew[i]);
    take_new(sPath);
    cfp_written(sPath, 0);
  }
}

typedef void (*handler)(char *sArgs);

static void cmd_help(char *sArgs);

/* "V B": the driver's version, on the line after the status line. */
static void cmd_version(char *sArgs)
{
  reply("+ V %s\n%s\n", sArgs, "0.0.0.0 stand-in");
}

static void cmd_reload(char *sArgs)
{
  read_settings();
  read_policies();
  watch_folders();
  giReloads++;
  reply("+ Reload done\nSettings reloaded (%u)\n", giReloads);
}

/* The file the connection's Backup opened, with its writes taken; NULL and an error reply without one */
static struct ofp_file *open_file(void)
{
  if (!gpClient->pFile) {
    reply("? No file is open for backup on this connection\n");
    return NULL;
  }
  take_writes(gpClient->pFile, 1);
  return gpClient->pFile;
}

/* Backup "<file>" (an NT path \??\X:\... or a path): opens the file for the caller, who gets the handle,
 * and keeps its write records. Another connection's backup of the file makes it STATUS_ALREADY_COMMITTED. */
static void cmd_backup(char *sArgs)
{
  struct ofp_file *pFile;
  struct stat xStat;
  int i, fd;

  if (*sArgs == '"' && strlen(sArgs) > 1 && sArgs[strlen(sArgs) - 1] == '"')
    sArgs[strlen(sArgs) - 1] = 0, sArgs++;
  if (strncmp(sArgs, "\\??\\", 4) == 0)
    sArgs += 4;
  fd = open(sArgs, O_RDONLY | O_CLOEXEC);
  if (fd < 0 || fstat(fd, &xStat) || !S_ISREG(xStat.st_mode)) {
    reply("? Backup failed for %s: %s\n", sArgs, strerror(fd < 0 ? errno : EINVAL));
    if (fd >= 0)
      close(fd);
    return;
  }
  pFile = find_file(sArgs);
  for (i = 0; pFile && i < giCount; i++) {
    if (gaClients[i].pFile == pFile && &gaClients[i] != gpClient) {
      reply("? Backup failed for %s: STATUS_ALREADY_COMMITTED\n", sArgs);
      close(fd);
      return;
    }
  }
  if (pFile)
    take_writes(pFile, 1);
  else if (!(pFile = track(sArgs, giNextFile, 0))) {
    reply("? Backup failed for %s: its write records cannot be kept\n", sArgs);
    close(fd);
    return;
  }
  fstat(fd, &xStat);
  gpClient->pFile = pFile;
  gpClient->bNotify = 0;
  giPassFd = fd;
  reply("+ Backup %s\n@fd %s 0 0\n", sArgs, time_text(ms1601(&xStat.st_mtim)));
}

/* WriteRecords: brings the WriteRecords of the connection's file (or of every file) up to date. */
static void cmd_writerecords(char *sArgs)
{
  int i, n = 0;

  for (i = 0; i < giFiles; i++) {
    if (gpClient->pFile && gpClient->pFile != &gaFiles[i])
      continue;
    n += take_writes(&gaFiles[i], 1) > 0;
    append_records(&gaFiles[i], NULL, 0, 0);
  }
  reply("+ WriteRecords done\n%d of %d files had new writes\n", n, gpClient->pFile ? 1 : giFiles);
}

/* Truncate yyyy-MM-dd HH:mm:ss.fff (UTC): drops the records up to that time from the WriteRecords of
 * the connection's file, which then starts with a timestamp record of it. */
static void cmd_truncate(char *sArgs)
{
  struct ofp_file *pFile = open_file();
  struct tm xTm;
  int iMs = 0, fdIn, fdOut;
  int64_t iWhen;
  unsigned char aRecord[16];
  char sTemp[PATH_MAX];
  unsigned iKept = 0;

  if (!pFile)
    return;
  memset(&xTm, 0, sizeof xTm);
  if (sscanf(sArgs, "%d-%d-%d %d:%d:%d.%d", &xTm.tm_year, &xTm.tm_mon, &xTm.tm_mday, &xTm.tm_hour,
             &xTm.tm_min, &xTm.tm_sec, &iMs) < 6) {
    reply("? Truncate: bad time %s\n", sArgs);
    return;
  }
  xTm.tm_year -= 1900, xTm.tm_mon -= 1;
  iWhen = (int64_t)timegm(&xTm) * 1000 + iMs + EPOCH_1601_MS;
  snprintf(sTemp, sizeof sTemp, "%s.new", pFile->sRecords);
  append_records(pFile, NULL, 0, iWhen);
  fdIn = open(pFile->sRecords, O_RDONLY);
  fdOut = open(sTemp, O_WRONLY | O_CREAT | O_TRUNC, 0644);
  put_record(aRecord, iWhen, 0, 0);
  if (fdIn < 0 || fdOut < 0 || write_all(fdOut, aRecord, 16)) {
    reply("? Truncate failed for %s: %s\n", pFile->sRecords, strerror(errno));
  } else {
    while (read_all(fdIn, aRecord, 16) == 0) {
      int32_t iLength;
      memcpy(&iLength, aRecord + 12, 4);
      if (iLength != 0 && record_time(aRecord) > iWhen && ++iKept && write_all(fdOut, aRecord, 16))
        break;
    }
    if (rename(sTemp, pFile->sRecords) == 0)
      reply("+ Truncate done\n%u records kept after %s\n", iKept, sArgs);
    else
      reply("? Truncate failed for %s: %s\n", pFile->sRecords, strerror(errno));
  }
  if (fdIn >= 0)
    close(fdIn);
  if (fdOut >= 0)
    close(fdOut);
}

/* OFP Baseline: the baseline of the connection's file is made; its records go on from there. */
static void cmd_baseline(char *sArgs)
{
  if (open_file())
    reply("+ OFP Baseline %s\n", gpClient->pFile->sPath);
}

/* OFP Notify Enable / Disable: the writes of the connection's file are sent to it as messages, or not. */
static void cmd_notify_enable(char *sArgs)
{
  if (open_file()) {
    gpClient->bNotify = 1;
    reply("+ OFP Notify Enable\n");
  }
}

static void cmd_notify_disable(char *sArgs)
{
  gpClient->bNotify = 0;
  reply("+ OFP Notify Disable\n");
}

static const struct {
  const char *sName;
  const char *sHelp;
  handler fn;
} gaCommands[] = {
  { "Help", "Help - lists the commands", cmd_help },
  { "Reload", "Reload - reads the settings again", cmd_reload },
  { "V", "V B - the driver's version", cmd_version },
  { "Backup", "Backup \"<file>\" - opens the file for backup, keeping its write records", cmd_backup },
  { "WriteRecords", "WriteRecords - brings the WriteRecords files up to date", cmd_writerecords },
  { "Truncate", "Truncate <yyyy-MM-dd HH:mm:ss.fff> - drops the write records up to that time", cmd_truncate },
  { "OFP Baseline", "OFP Baseline - the baseline of the open file is made", cmd_baseline },
  { "OFP Notify Enable", "OFP Notify Enable - sends the writes of the open file as messages", cmd_notify_enable },
  { "OFP Notify Disable", "OFP Notify Disable - stops the messages", cmd_notify_disable },
};

#define COMMAND_COUNT (sizeof gaCommands / sizeof gaCommands[0])

static void cmd_help(char *sArgs)
{
  size_t i;

  reply("+ Help\n");
  for (i = 0; i < COMMAND_COUNT; i++)
    reply("%s\n", gaCommands[i].sHelp);
}

/* The longest command name that the text starts with, as a whole word, case ignored. */
static void dispatch(char *sCmd)
{
  size_t i, iBest = COMMAND_COUNT, iBestLen = 0;

  while (isspace((unsigned char)*sCmd))
    sCmd++;
  for (i = strlen(sCmd); i > 0 && isspace((unsigned char)sCmd[i - 1]); i--)
    sCmd[i - 1] = 0;
  for (i = 0; i < COMMAND_COUNT; i++) {
    size_t n = strlen(gaCommands[i].sName);
    if (n > iBestLen && strncasecmp(sCmd, gaCommands[i].sName, n) == 0 && (sCmd[n] == 0 || sCmd[n] == ' ')) {
      iBest = i;
      iBestLen = n;
    }
  }
  if (iBest == COMMAND_COUNT) {
    reply("? Unknown command: %s\n", sCmd);
    return;
  }
  sCmd += iBestLen;
  while (*sCmd == ' ')
    sCmd++;
  gaCommands[iBest].fn(sCmd);
}

/* Sends a frame's length with the descriptor the reply passes (SCM_RIGHTS), then its bytes. */
static int send_reply(int fd, const void *p, uint32_t n)
{
  char aControl[CMSG_SPACE(sizeof(int))];
  struct iovec xIo = { &n, 4 };
  struct msghdr xMsg;
  struct cmsghdr *pCmsg;
  ssize_t iSent;

  if (giPassFd < 0)
    return write_all(fd, &n, 4) || write_all(fd, p, n);
  memset(&xMsg, 0, sizeof xMsg);
  memset(aControl, 0, sizeof aControl);
  xMsg.msg_iov = &xIo;
  xMsg.msg_iovlen = 1;
  xMsg.msg_control = aControl;
  xMsg.msg_controllen = sizeof aControl;
  pCmsg = CMSG_FIRSTHDR(&xMsg);
  pCmsg->cmsg_level = SOL_SOCKET;
  pCmsg->cmsg_type = SCM_RIGHTS;
  pCmsg->cmsg_len = CMSG_LEN(sizeof(int));
  memcpy(CMSG_DATA(pCmsg), &giPassFd, sizeof(int));
  iSent = sendmsg(fd, &xMsg, MSG_NOSIGNAL);
  close(giPassFd);
  giPassFd = -1;
  return iSent != 4 || write_all(fd, p, n);
}

/* One frame in: a framed UTF-16 command, answered by one framed UTF-16 reply; on a message connection
 * the reply to a message (dropped); or a FRAME_* operation. Returns -1 when the client is gone. */
static int serve(struct client *pClient)
{
  uint32_t n, i, iOut;
  unsigned char *buf;
  char *sCmd;
  static unsigned char out[2 * REPLY_MAX];

  if (read_all(pClient->fd, &n, 4))
    return -1;
  if (n == FRAME_ID)
    return write_all(pClient->fd, "\4\0\0\0", 4) || write_all(pClient->fd, &pClient->iId, 4);
  if (n == FRAME_ATTACH) {
    if (read_all(pClient->fd, &pClient->iOwner, 4))
      return -1;
    send_queued(pClient);
    return 0;
  }
  buf = malloc(n + 2);
  if (!buf || read_all(pClient->fd, buf, n)) {
    free(buf);
    return -1;
  }
  if (pClient->iOwner) {
    free(buf);
    return 0;
  }
  sCmd = malloc(n / 2 + 1);
  for (i = 0; i < n / 2; i++)
    sCmd[i] = buf[2 * i + 1] ? '?' : (char)buf[2 * i];
  sCmd[n / 2] = 0;
  free(buf);

  giReply = 0;
  gsReply[0] = 0;
  gpClient = pClient;
  dispatch(sCmd);
  free(sCmd);

  for (i = 0, iOut = 0; i < giReply && iOut + 4 <= sizeof out; i++) {
    if (gsReply[i] == '\n')
      out[iOut++] = '\r', out[iOut++] = 0;
    out[iOut++] = (unsigned char)gsReply[i];
    out[iOut++] = 0;
  }
  return send_reply(pClient->fd, out, iOut) ? -1 : 0;
}

static int listen_on(const char *sDir, const char *sPort)
{
  struct sockaddr_un addr;
  int fd = socket(AF_UNIX, SOCK_STREAM, 0);

  memset(&addr, 0, sizeof addr);
  addr.sun_family = AF_UNIX;
  snprintf(addr.sun_path, sizeof addr.sun_path, "%s/%s", sDir, sPort);
  unlink(addr.sun_path);
  if (fd < 0 || bind(fd, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(fd, 16) != 0) {
    perror(addr.sun_path);
    exit(1);
  }
  return fd;
}

/* Drops a connection; a command connection takes its message connections with it. */
static void drop(int i)
{
  uint32_t iId = gaClients[i].iOwner ? 0 : gaClients[i].iId;
  int k;

  close(gaClients[i].fd);
  giCount--;
  gaClients[i] = gaClients[giCount];
  gaPoll[i] = gaPoll[giCount];
  for (k = giCount - 1; iId && k >= FIRST_CLIENT; k--)
    if (gaClients[k].iOwner == iId)
      drop(k);
}

/* Takes the writes of the files inotify reports changed, and the changes of the watched folders. */
static void take_notified(void)
{
  static char aEvents[65536] __attribute__((aligned(8)));
  ssize_t n = read(giNotify, aEvents, sizeof aEvents), i, m;
  struct inotify_event *pEvent = NULL;
  struct pollfd xPoll = { giNotify, POLLIN, 0 };
  int k;

  /* a rename's second half may come a moment after its first */
  for (i = 0; i + (ssize_t)sizeof(struct inotify_event) <= n; i += sizeof(struct inotify_event) + pEvent->len)
    pEvent = (struct inotify_event *)(aEvents + i);
  if (pEvent && (pEvent->mask & IN_MOVED_FROM) && poll(&xPoll, 1, 20) > 0 && (m = read(giNotify, aEvents + n, sizeof aEvents - (size_t)n)) > 0)
    n += m;

  for (i = 0; i + (ssize_t)sizeof(struct inotify_event) <= n; i += sizeof(struct inotify_event) + pEvent->len) {
    pEvent = (struct inotify_event *)(aEvents + i);
    for (k = 0; k < giFiles; k++)
      if (gaFiles[k].iWatch == pEvent->wd)
        take_writes(&gaFiles[k], 1);
    for (k = 0; pEvent->mask && pEvent->len && k < giWatches; k++)
      if (gaWatches[k].iWatch == pEvent->wd) {
        cfp_event(k, pEvent, aEvents + i + sizeof(struct inotify_event) + pEvent->len, aEvents + n);
        break;
      }
  }
}

int main(void)
{
  uint32_t iNextId = 1;
  int i;

  gsDir = getenv("FK_DRIVER_DIR");
  if (!gsDir || !*gsDir)
    gsDir = "/tmp";
  signal(SIGPIPE, SIG_IGN);
  read_settings();
  giNotify = inotify_init1(IN_CLOEXEC);
  track_known();
  read_policies();
  watch_folders();
  gaPoll[0].fd = listen_on(gsDir, "FKDriverPort");
  gaPoll[0].events = POLLIN;
  gaPoll[1].fd = giNotify;
  gaPoll[1].events = POLLIN;
  gaPoll[2].fd = listen_on(gsDir, "FKDriverServicePort");
  gaPoll[2].events = POLLIN;
  giCount = FIRST_CLIENT;
  printf("fkdriver: listening in %s\n", gsDir);
  fflush(stdout);

  for (;;) {
    /* while a created file waits for its open, a moment with no event ends the wait (cfp_linked) */
    for (i = 0; i < giNew && gabOpened[i]; i++)
      ;
    if ((i = poll(gaPoll, (nfds_t)giCount, i < giNew ? 100 : -1)) < 0) {
      if (errno == EINTR)
        continue;
      return 1;
    }
    if (i == 0)
      cfp_linked();
    for (i = 0; i < FIRST_CLIENT; i += 2) {
      int fd = (gaPoll[i].revents & POLLIN) && giCount < MAX_CLIENTS + FIRST_CLIENT ? accept4(gaPoll[i].fd, NULL, NULL, SOCK_CLOEXEC) : -1;
      if (fd >= 0) {
        memset(&gaClients[giCount], 0, sizeof gaClients[giCount]);
        gaClients[giCount].fd = fd;
        gaClients[giCount].iId = iNextId++;
        gaClients[giCount].bService = i == 2;
        gaPoll[giCount].fd = fd;
        gaPoll[giCount].events = POLLIN;
        gaPoll[giCount].revents = 0;
        giCount++;
      }
    }
    if (gaPoll[1].revents & POLLIN)
      take_notified();
    for (i = giCount - 1; i >= FIRST_CLIENT; i--) {
      if (i < giCount && (gaPoll[i].revents & (POLLIN | POLLHUP | POLLERR))) {
        gaPoll[i].revents = 0;
        if (serve(&gaClients[i]) != 0)
          drop(i);
      }
    }
  }
}
