/*
 * Stand-in for fltlib.dll, the user-mode side of the Windows filter manager. A "communication port"
 * such as \FKDriverPort is a Unix socket of the same name in $FK_DRIVER_DIR (default /tmp), served by
 * the stand-in driver process fkdriver (fkdriver.c beside this file). A message is sent as a 4-byte
 * length and its bytes; the reply comes back the same way. Errors are the HRESULTs Windows gives.
 */
#include <errno.h>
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

/* Sends one framed message and reads one framed reply into pOut (at most nOut bytes). */
static uint32_t transact(int fd, const void *pIn, uint32_t nIn, void *pOut, uint32_t nOut, uint32_t *pGot)
{
  uint32_t n;
  char *buf;

  if (write_all(fd, &nIn, 4) || write_all(fd, pIn, nIn) || read_all(fd, &n, 4))
    return HRESULT_BROKEN_PIPE;
  buf = malloc(n ? n : 1);
  if (read_all(fd, buf, n)) {
    free(buf);
    return HRESULT_BROKEN_PIPE;
  }
  if (pOut && nOut)
    memcpy(pOut, buf, n < nOut ? n : nOut);
  *pGot = n < nOut ? n : nOut;
  free(buf);
  return n > nOut ? HRESULT_MORE_DATA : 0;
}

/* lpPortName "\FKDriverPort" names the socket $FK_DRIVER_DIR/FKDriverPort. The connection context
 * is not passed on. */
int FilterConnectCommunicationPort(const char *lpPortName, uint32_t dwOptions, uint32_t lpContext,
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
  r = transact((int)hPort, lpInBuffer, (uint32_t)dwInBufferSize, lpOutBuffer, (uint32_t)dwOutBufferSize, &got);
  *lpBytesReturned = (int)got;
  return (int)r;
}
