/*
 * Stand-in for fltlib.dll, the user-mode side of the Windows filter manager. A "communication port"
 * such as \FKDriverPort is a Unix socket of the same name in $FK_DRIVER_DIR (default /tmp), served by
 * the stand-in driver process fkdriver (fkdriver.c beside this file). A message is sent as a 4-byte
 * length and its bytes; the reply comes back the same way. Errors are the HRESULTs Windows gives.
 * A reply may pass a descriptor (SCM_RIGHTS), as the driver hands the caller a file handle: its text
 * names it "@fd", which becomes the caller's number for it. A length with the top bit set is an
 * operation between the two stand-ins (FRAME_*), not a command.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>
#include "io.h"

#define HRESULT_FILE_NOT_FOUND 0x80070002u
#define HRESULT_INVALID_HANDLE 0x80070006u
#define HRESULT_BROKEN_PIPE    0x8007006Du
#define HRESULT_MORE_DATA      0x800700EAu
#define HRESULT_ABORTED        0x800703E3u

#define FRAME_ID     0x80000000u /* asks the id of this connection; the reply holds 4 bytes */
#define FRAME_ATTACH 0x80000001u /* + 4-byte id: this new connection carries that connection's messages */

/* One transaction at a time on any port: the message thread and the command thread share a port. */
static pthread_mutex_t gxLock = PTHREAD_MUTEX_INITIALIZER;

/* Reads a reply's 4-byte length, and the descriptor passed with it if any (else -1). */
static int read_length(int fd, uint32_t *pLen, int *pPassed)
{
  char aControl[CMSG_SPACE(sizeof(int))];
  struct iovec xIo = { pLen, 4 };
  struct msghdr xMsg;
  struct cmsghdr *pCmsg;
  ssize_t r;

  *pPassed = -1;
  memset(&xMsg, 0, sizeof xMsg);
  xMsg.msg_iov = &xIo;
  xMsg.msg_iovlen = 1;
  xMsg.msg_control = aControl;
  xMsg.msg_controllen = sizeof aControl;
  do
    r = recvmsg(fd, &xMsg, MSG_CMSG_CLOEXEC);
  while (r < 0 && errno == EINTR);
  if (r <= 0)
    return -1;
  for (pCmsg = CMSG_FIRSTHDR(&xMsg); pCmsg; pCmsg = CMSG_NXTHDR(&xMsg, pCmsg))
    if (pCmsg->cmsg_level == SOL_SOCKET && pCmsg->cmsg_type == SCM_RIGHTS)
      memcpy(pPassed, CMSG_DATA(pCmsg), sizeof(int));
  return r < 4 ? read_all(fd, (char *)pLen + r, 4 - (size_t)r) : 0;
}

/* Puts the caller's number of a passed descriptor in place of the UTF-16 "@fd" of a reply. */
static uint32_t name_descriptor(char *buf, uint32_t n, int iFd)
{
  char sNumber[16];
  uint32_t i, k, iLen = (uint32_t)snprintf(sNumber, sizeof sNumber, "%d", iFd);

  for (i = 0; i + 6 <= n; i += 2) {
    if (memcmp(buf + i, "@\0f\0d\0", 6) == 0) {
      memmove(buf + i + 2 * iLen, buf + i + 6, n - i - 6);
      for (k = 0; k < iLen; k++)
        buf[i + 2 * k] = sNumber[k], buf[i + 2 * k + 1] = 0;
      return n - 6 + 2 * iLen;
    }
  }
  return n;
}

/* Sends one frame (iHead, then nIn bytes) and reads one framed reply into pOut (at most nOut bytes). */
static uint32_t transact(int fd, uint32_t iHead, const void *pIn, uint32_t nIn, void *pOut, uint32_t nOut,
                         uint32_t *pGot)
{
  uint32_t n;
  int iPassed;
  char *buf;

  pthread_mutex_lock(&gxLock);
  if (write_all(fd, &iHead, 4) || write_all(fd, pIn, nIn) || read_length(fd, &n, &iPassed)) {
    pthread_mutex_unlock(&gxLock);
    return HRESULT_BROKEN_PIPE;
  }
  buf = malloc(n + 32);
  if (read_all(fd, buf, n)) {
    pthread_mutex_unlock(&gxLock);
    free(buf);
    return HRESULT_BROKEN_PIPE;
  }
  pthread_mutex_unlock(&gxLock);
  if (iPassed >= 0)
    n = name_descriptor(buf, n, iPassed);
  if (pOut && nOut)
    memcpy(pOut, buf, n < nOut ? n : nOut);
  *pGot = n < nOut ? n : nOut;
  free(buf);
  return n > nOut ? HRESULT_MORE_DATA : 0;
}

/* lpPortName "\FKDriverPort" names the socket $FK_DRIVER_DIR/FKDriverPort. The connection context
 * is not passed on. */
int FilterConnectCommunicationPort(const char *lpPortName, uint32_t dwOptions, const void *lpContext,
                                   uint32_t dwSizeOfContext, uint32_t lpSecurityAttributes, intptr_t *hPort)
{
  struct sockaddr_un addr;
  const char *dir = getenv("FK_DRIVER_DIR");
  int fd;

  *hPort = 0;
  if (!dir || !*dir)
    dir = "/tmp";
  while (*lpPortName == '\\' || *lpPortName == '/')
    lpPortName++;
  memset(&addr, 0, sizeof addr);
  addr.sun_family = AF_UNIX;
  snprintf(addr.sun_path, sizeof addr.sun_path, "%s/%s", dir, lpPortName);
  fd = socket(AF_UNIX, SOCK_STREAM, 0);
  if (fd < 0)
    return (int)HRESULT_FILE_NOT_FOUND;
  if (connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
    close(fd);
    return (int)HRESULT_FILE_NOT_FOUND;
  }
  *hPort = fd;
  return 0;
}

int FilterSendMessage(intptr_t hPort, void *lpInBuffer, int dwInBufferSize, void *lpOutBuffer,
                      int dwOutBufferSize, int *lpBytesReturned)
{
  uint32_t got = 0, r;

  *lpBytesReturned = 0;
  if (hPort <= 0)
    return (int)HRESULT_INVALID_HANDLE;
  r = transact((int)hPort, (uint32_t)dwInBufferSize, lpInBuffer, (uint32_t)dwInBufferSize, lpOutBuffer,
               (uint32_t)dwOutBufferSize, &got);
  *lpBytesReturned = (int)got;
  return (int)r;
}

/* The message connection of each port that waits for messages: a second connection to the driver,
 * attached to the port's own connection by its id, on which the driver sends the port's messages. */
static struct {
  intptr_t hPort;
  uint32_t iId;
  int fd;
} gaMessages[64];

/* The message connection of hPort, attached on first use; -1 when the port is gone. */
static int message_socket(intptr_t hPort)
{
  struct sockaddr_un addr;
  socklen_t iAddr = sizeof addr;
  uint32_t iId, iGot, aAttach[2] = { FRAME_ATTACH, 0 };
  int i, iFree = -1, fd;

  if (transact((int)hPort, FRAME_ID, NULL, 0, &iId, 4, &iGot) || iGot != 4)
    return -1;
  pthread_mutex_lock(&gxLock);
  for (i = 0; i < 64; i++) {
    if (gaMessages[i].fd > 0 && gaMessages[i].hPort == hPort && gaMessages[i].iId == iId) {
      pthread_mutex_unlock(&gxLock);
      return gaMessages[i].fd;
    }
    /* a port number used again by a new connection leaves the old entry behind */
    if (gaMessages[i].fd > 0 && gaMessages[i].hPort == hPort) {
      close(gaMessages[i].fd);
      gaMessages[i].fd = 0;
    }
    if (gaMessages[i].fd <= 0 && iFree < 0)
      iFree = i;
  }
  pthread_mutex_unlock(&gxLock);
  fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
  aAttach[1] = iId;
  if (iFree < 0 || fd < 0 || getpeername((int)hPort, (struct sockaddr *)&addr, &iAddr) != 0 ||
      connect(fd, (struct sockaddr *)&addr, iAddr) != 0 || write_all(fd, aAttach, sizeof aAttach)) {
    if (fd >= 0)
      close(fd);
    return -1;
  }
  pthread_mutex_lock(&gxLock);
  gaMessages[iFree].hPort = hPort;
  gaMessages[iFree].iId = iId;
  gaMessages[iFree].fd = fd;
  pthread_mutex_unlock(&gxLock);
  return fd;
}

/* Forgets a message connection that broke (the driver gone): the port's next wait attaches a new one,
 * even where a new driver gives the port's new connection the same id. */
static void forget_message_socket(int fd)
{
  int i;

  pthread_mutex_lock(&gxLock);
  for (i = 0; i < 64; i++)
    if (gaMessages[i].fd == fd)
      gaMessages[i].fd = 0;
  pthread_mutex_unlock(&gxLock);
  close(fd);
}

/* Waits for the next message of the port's driver. The wait ends early when the thread is interrupted
 * (a signal, as when the runtime aborts the thread): HRESULT_ABORTED. */
unsigned FilterGetMessage(intptr_t hPort, void *lpMessageBuffer, int dwMessageBufferSize, void *lpOverlapped)
{
  uint32_t n;
  ssize_t r;
  char *buf;
  int fd = hPort > 0 ? message_socket(hPort) : -1;

  if (fd < 0)
    return HRESULT_INVALID_HANDLE;
  r = read(fd, &n, 4);
  if (r < 0 && errno == EINTR)
    return HRESULT_ABORTED;
  if (r <= 0 || (r < 4 && read_all(fd, (char *)&n + r, 4 - (size_t)r))) {
    forget_message_socket(fd);
    return HRESULT_BROKEN_PIPE;
  }
  buf = malloc(n ? n : 1);
  if (read_all(fd, buf, n)) {
    free(buf);
    forget_message_socket(fd);
    return HRESULT_BROKEN_PIPE;
  }
  memcpy(lpMessageBuffer, buf, n < (uint32_t)dwMessageBufferSize ? n : (uint32_t)dwMessageBufferSize);
  free(buf);
  return n > (uint32_t)dwMessageBufferSize ? HRESULT_MORE_DATA : 0;
}

/* Sends the reply to a message on the port's message connection. */
unsigned FilterReplyMessage(intptr_t hPort, void *lpReplyBuffer, int dwReplyBufferSize)
{
  uint32_t n = (uint32_t)dwReplyBufferSize;
  int i, fd = -1;

  pthread_mutex_lock(&gxLock);
  for (i = 0; i < 64; i++)
    if (gaMessages[i].fd > 0 && gaMessages[i].hPort == hPort)
      fd = gaMessages[i].fd;
  pthread_mutex_unlock(&gxLock);
  if (fd < 0)
    return HRESULT_INVALID_HANDLE;
  return write_all(fd, &n, 4) || write_all(fd, lpReplyBuffer, n) ? HRESULT_BROKEN_PIPE : 0;
}
