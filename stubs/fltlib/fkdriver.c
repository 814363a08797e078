/*
 * Stand-in for the FK file-system filter driver (a Windows kernel device, not rebuilt here). It serves
 * the driver's command port \FKDriverPort as the Unix socket $FK_DRIVER_DIR/FKDriverPort, reached
 * through the fltlib stand-in (fltlib.c). A command is UTF-16 text; the reply is UTF-16 text whose
 * first line starts with '+' for done or '?' for an error. Only the commands the project sends are
 * answered, keeping what they set.
 */
#include <ctype.h>
#include <errno.h>
#include <poll.h>
#include <signal.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>
#include "io.h"

#define MAX_CLIENTS 64
#define REPLY_MAX   65534

static char gsReply[REPLY_MAX];
static size_t giReply;
static unsigned giReloads;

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

typedef void (*handler)(char *sArgs);

static void cmd_help(char *sArgs);

static void cmd_reload(char *sArgs)
{
  giReloads++;
  reply("+ Reload done\nSettings reloaded (%u)\n", giReloads);
}

static const struct {
  const char *sName;
  const char *sHelp;
  handler fn;
} gaCommands[] = {
  { "Help", "Help - lists the commands", cmd_help },
  { "Reload", "Reload - reads the settings again", cmd_reload },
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

/* One framed UTF-16 command in, one framed UTF-16 reply out. Returns -1 when the client is gone. */
static int serve(int fd)
{
  uint32_t n, i, iOut;
  unsigned char *buf;
  char *sCmd;
  static unsigned char out[2 * REPLY_MAX];

  if (read_all(fd, &n, 4))
    return -1;
  buf = malloc(n + 2);
  if (!buf || read_all(fd, buf, n)) {
    free(buf);
    return -1;
  }
  sCmd = malloc(n / 2 + 1);
  for (i = 0; i < n / 2; i++)
    sCmd[i] = buf[2 * i + 1] ? '?' : (char)buf[2 * i];
  sCmd[n / 2] = 0;
  free(buf);

  giReply = 0;
  gsReply[0] = 0;
  dispatch(sCmd);
  free(sCmd);

  for (i = 0, iOut = 0; i < giReply && iOut + 4 <= sizeof out; i++) {
    if (gsReply[i] == '\n')
      out[iOut++] = '\r', out[iOut++] = 0;
    out[iOut++] = (unsigned char)gsReply[i];
    out[iOut++] = 0;
  }
  if (write_all(fd, &iOut, 4) || write_all(fd, out, iOut))
    return -1;
  return 0;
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

int main(void)
{
  struct pollfd aPoll[MAX_CLIENTS + 1];
  int iCount = 1, i;
  const char *sDir = getenv("FK_DRIVER_DIR");

  if (!sDir || !*sDir)
    sDir = "/tmp";
  signal(SIGPIPE, SIG_IGN);
  aPoll[0].fd = listen_on(sDir, "FKDriverPort");
  aPoll[0].events = POLLIN;
  printf("fkdriver: listening in %s\n", sDir);
  fflush(stdout);

  for (;;) {
    if (poll(aPoll, (nfds_t)iCount, -1) < 0) {
      if (errno == EINTR)
        continue;
      return 1;
    }
    if ((aPoll[0].revents & POLLIN) && iCount <= MAX_CLIENTS) {
      int fd = accept(aPoll[0].fd, NULL, NULL);
      if (fd >= 0) {
        aPoll[iCount].fd = fd;
        aPoll[iCount].events = POLLIN;
        aPoll[iCount].revents = 0;
        iCount++;
      }
    }
    for (i = iCount - 1; i >= 1; i--) {
      if (aPoll[i].revents & (POLLIN | POLLHUP | POLLERR)) {
        if (serve(aPoll[i].fd) != 0) {
          close(aPoll[i].fd);
          aPoll[i] = aPoll[--iCount];
        }
      }
    }
  }
}
