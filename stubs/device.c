/* Stand-in for the controller with its bootloader, served on a pseudo terminal.
 * Not the real device: a plain replacement that speaks the protocol Flasher.cs speaks.
 * Usage: device NAME VERSION FLASHFILE [app]; prints the terminal's path, then serves until killed. */
#define _XOPEN_SOURCE 600
#define _DEFAULT_SOURCE
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define FLASH_SIZE (256 * 1024)

static int master;
static unsigned char flash[FLASH_SIZE];
static unsigned long used; /* highest byte written so far, plus one */
static const char *flash_file;

static void reply(const char *text)
{
	char buf[256];
	int n = snprintf(buf, sizeof buf, "%s\r\n", text);
	if (write(master, buf, n) != n)
		exit(1);
}

/* Reads one line ending in CR; an LF is skipped. */
static void read_line(char *line, size_t size)
{
	size_t n = 0;
	char c;
	for (;;) {
		if (read(master, &c, 1) != 1)
			exit(1);
		if (c == '\r')
			break;
		if (c != '\n' && n + 1 < size)
			line[n++] = c;
	}
	line[n] = 0;
}

static void save_flash(void)
{
	FILE *f = fopen(flash_file, "wb");
	if (!f || fwrite(flash, 1, used, f) != used || fclose(f) != 0) {
		perror(flash_file);
		exit(1);
	}
}

static unsigned decode(char c)
{
	return (unsigned)(c - 0x20) & 0x3F;
}

/* Reads one block as Flasher.UUDump sends it; returns 1 when every checksum matches. */
static int read_block(unsigned char *block, unsigned long size)
{
	char line[128];
	unsigned long pos = 0, sum = 0, rows = 0;
	int good = 1;
	while (pos < size) {
		read_line(line, sizeof line);
		unsigned long count = decode(line[0]);
		if (count > size - pos)
			count = size - pos;
		if (count == 0 || strlen(line) < 1 + 4 * ((count + 2) / 3))
			good = 0;
		for (unsigned long i = 0; i < count; i++) {
			const char *g = line + 1 + 4 * (i / 3);
			unsigned bits = decode(g[0]) << 18 | decode(g[1]) << 12 | decode(g[2]) << 6 | decode(g[3]);
			block[pos] = (unsigned char)(bits >> (16 - 8 * (i % 3)));
			sum += block[pos++];
		}
		if (++rows % 20 == 0 || pos == size) {
			read_line(line, sizeof line);
			if (strtoul(line, NULL, 10) != sum)
				good = 0;
			sum = 0;
		}
	}
	return good;
}

static void write_command(const char *args)
{
	static unsigned char block[FLASH_SIZE];
	unsigned long addr, size;
	if (sscanf(args, "%lu %lu", &addr, &size) != 2 || size % 8 != 0 || addr + size > FLASH_SIZE) {
		reply("2");
		return;
	}
	reply("0");
	for (int attempt = 1; attempt <= 3; attempt++) {
		if (read_block(block, size)) {
			memcpy(flash + addr, block, size);
			if (addr + size > used)
				used = addr + size;
			save_flash();
			reply("OK");
			return;
		}
		reply(attempt < 3 ? "RESEND" : "FAILED");
	}
}

int main(int argc, char **argv)
{
	if (argc < 4) {
		fprintf(stderr, "usage: %s NAME VERSION FLASHFILE [app]\n", argv[0]);
		return 2;
	}
	const char *name = argv[1], *version = argv[2];
	int application = argc > 4 && strcmp(argv[4], "app") == 0;
	flash_file = argv[3];
	memset(flash, 0xFF, sizeof flash);
	save_flash();

	master = posix_openpt(O_RDWR | O_NOCTTY);
	if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
		perror("posix_openpt");
		return 1;
	}
	/* The slave stays open here, so the host may open and close it as often as it likes. */
	int slave = open(ptsname(master), O_RDWR | O_NOCTTY);
	struct termios tio;
	if (slave < 0 || tcgetattr(slave, &tio) != 0) {
		perror(ptsname(master));
		return 1;
	}
	cfmakeraw(&tio);
	tcsetattr(slave, TCSANOW, &tio);
	printf("%s\n", ptsname(master));
	fflush(stdout);

	char line[128], text[256];
	for (;;) {
		read_line(line, sizeof line);
		if (line[0] == 0)
			continue;
		if (strcmp(line, "V") == 0) {
			if (application)
				snprintf(text, sizeof text, "MelriTo %s %s\r\nFlash %d bytes", name, version, FLASH_SIZE);
			else
				snprintf(text, sizeof text, "Bootloader for %s: %s\r\nFlash %d bytes", name, version, FLASH_SIZE);
			reply(text);
		} else if (application) {
			if (strcmp(line, "Bootloader") == 0)
				application = 0;
		} else if (strcmp(line, "E") == 0) {
			memset(flash, 0xFF, sizeof flash);
			used = 0;
			save_flash();
			reply("0");
		} else if (line[0] == 'W' && line[1] == ' ') {
			write_command(line + 2);
		} else if (strcmp(line, "S") == 0) {
			application = 1;
		} else {
			reply("1");
		}
	}
}
