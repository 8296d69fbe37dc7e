/* Stand-in for FTDI's D2XX driver (FTD2XX.dll, loaded by Mono as libFTD2XX.so).
 * Not the vendor's driver: only the functions ProtoFTDI calls. The devices are named in
 * FTD2XX_DEVICES as "description|serial|terminal path", several separated by ';', and each
 * is served through its terminal, opened raw. */
#define _DEFAULT_SOURCE
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

enum { FT_OK = 0, FT_DEVICE_NOT_FOUND = 2, FT_DEVICE_NOT_OPENED = 3, FT_IO_ERROR = 4 };
#define FT_LIST_NUMBER_ONLY 0x80000000u
#define FT_LIST_BY_INDEX 0x40000000u
#define FT_OPEN_BY_SERIAL_NUMBER 1u
#define FT_OPEN_BY_DESCRIPTION 2u
#define FT_PURGE_RX 1u
#define FT_PURGE_TX 2u

struct device { char description[64], serial[64], path[256]; };
struct handle { int fd; unsigned read_timeout; };

/* Fills devices from FTD2XX_DEVICES; returns how many there are. */
static unsigned list_devices(struct device *devices, unsigned max)
{
	const char *list = getenv("FTD2XX_DEVICES");
	unsigned count = 0;
	while (list && *list && count < max) {
		size_t len = strcspn(list, ";");
		char entry[400];
		snprintf(entry, sizeof entry, "%.*s", (int)len, list);
		struct device *d = &devices[count];
		if (sscanf(entry, "%63[^|]|%63[^|]|%255[^;]", d->description, d->serial, d->path) == 3)
			count++;
		list += len + (list[len] == ';');
	}
	return count;
}

unsigned FT_ListDevices(void *arg1, void *arg2, unsigned flags)
{
	struct device devices[16];
	unsigned count = list_devices(devices, 16);
	if (flags & FT_LIST_NUMBER_ONLY) {
		*(unsigned *)arg1 = count;
		return FT_OK;
	}
	unsigned index = (unsigned)(uintptr_t)arg1;
	if (!(flags & FT_LIST_BY_INDEX) || index >= count)
		return FT_DEVICE_NOT_FOUND;
	strcpy(arg2, (flags & FT_OPEN_BY_DESCRIPTION) ? devices[index].description : devices[index].serial);
	return FT_OK;
}

unsigned FT_OpenEx(void *arg1, unsigned flags, void **handle)
{
	struct device devices[16];
	unsigned count = list_devices(devices, 16);
	(void)flags;
	for (unsigned i = 0; i < count; i++) {
		if (strcmp(devices[i].serial, arg1) != 0)
			continue;
		int fd = open(devices[i].path, O_RDWR | O_NOCTTY);
		struct termios tio;
		if (fd < 0 || tcgetattr(fd, &tio) != 0)
			return FT_DEVICE_NOT_OPENED;
		cfmakeraw(&tio);
		tcsetattr(fd, TCSANOW, &tio);
		struct handle *h = malloc(sizeof *h);
		h->fd = fd;
		h->read_timeout = 0;
		*handle = h;
		return FT_OK;
	}
	return FT_DEVICE_NOT_FOUND;
}

unsigned FT_Close(struct handle *h)
{
	int result = close(h->fd);
	free(h);
	return result == 0 ? FT_OK : FT_IO_ERROR;
}

unsigned FT_SetTimeouts(struct handle *h, unsigned read_timeout, unsigned write_timeout)
{
	(void)write_timeout;
	h->read_timeout = read_timeout;
	return FT_OK;
}

unsigned FT_Write(struct handle *h, void *buffer, unsigned size, unsigned *written)
{
	ssize_t n = write(h->fd, buffer, size);
	if (n < 0)
		return FT_IO_ERROR;
	*written = (unsigned)n;
	return FT_OK;
}

static long now_ms(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return ts.tv_sec * 1000L + ts.tv_nsec / 1000000;
}

/* Waits at most the read timeout; when it passes, returns FT_OK with fewer bytes than asked. */
unsigned FT_Read(struct handle *h, void *buffer, unsigned size, unsigned *received)
{
	long deadline = now_ms() + h->read_timeout;
	*received = 0;
	while (*received < size) {
		long left = deadline - now_ms();
		struct pollfd p = { h->fd, POLLIN, 0 };
		if (left <= 0 || poll(&p, 1, (int)left) == 0)
			break;
		ssize_t n = read(h->fd, (char *)buffer + *received, size - *received);
		if (n < 0)
			return FT_IO_ERROR;
		*received += (unsigned)n;
	}
	return FT_OK;
}

unsigned FT_GetQueueStatus(struct handle *h, unsigned *waiting)
{
	int n;
	if (ioctl(h->fd, FIONREAD, &n) != 0)
		return FT_IO_ERROR;
	*waiting = (unsigned)n;
	return FT_OK;
}

unsigned FT_Purge(struct handle *h, unsigned mask)
{
	if ((mask & FT_PURGE_RX) && tcflush(h->fd, TCIFLUSH) != 0)
		return FT_IO_ERROR;
	if ((mask & FT_PURGE_TX) && tcflush(h->fd, TCOFLUSH) != 0)
		return FT_IO_ERROR;
	return FT_OK;
}
