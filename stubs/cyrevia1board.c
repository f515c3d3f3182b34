/*
 * Stand-in for the CYREVIA-1 board and its Windows USB driver (setupapi.dll, kernel32.dll).
 * The board is not on this machine: this library takes its place so that Obvevik's own USB
 * code runs unchanged under Mono (App.config maps both DLLs here with <dllmap os="!windows">).
 * It answers the AT91SAM firmware's commands from memory: 64 KiB of FPGA registers,
 * a 512 KiB SPI DataFlash, the PRE-1 preamp, the radio settings, the LCD text and,
 * with CYREVIA1_BOOTLOADER=1 when the pipes are opened, the bootloader's flash protocol.
 * The received signal's level is CYREVIA1_SIGNAL (read when the pipes are opened, 100 if unset):
 * the IIR level register answers it times the PCM1754 digital gain (2^bits 4-7), held to 131071.
 * The SD card is the image file CYREVIA1_SD (read at each block read; all zeros if unset).
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TRUE 1
#define FALSE 0
#define DEVICE_PATH "\\\\?\\usb#cyrevia-1#stand-in#{e6ef7dcd-1795-4a08-9fbf-aa78423c26f0}"
#define PIPE_OUT ((void *)0x5C1A0000L)
#define PIPE_IN ((void *)0x5C1A0001L)
#define FLASH_SIZE 0x80000
#define FW_SIZE 0x40000
#define SIGNATURE "ACYREVIA-1  "                 /* 'A': FPGA configured */
#define LEVEL_REG (40960 + 3036)                 /* Fpga.iir + 3036: 18-bit peak level */
#define PCM1754_REG 1536                         /* Fpga.pcm1754 */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int last_error;

static unsigned char regs[0x10000] = SIGNATURE;  /* FPGA register space, configured at power-up */
static unsigned char flash[FLASH_SIZE];          /* SPI DataFlash */
static int flash_ready, wel, flash_protect = 0x0c; /* SPRL and sector protection bits */
static unsigned char preamp[7], lcd[256], sd_block[512];
static unsigned char fw[FW_SIZE];                /* AT91SAM flash (bootloader) */
static unsigned int radio_freq;
static unsigned char radio_item[6][4];
static const char version[] = "CYREVIA-1 board stand-in V1.00\n";
static int bootloader;
static long signal_level = 100;

static unsigned char *in_buf, *reply;            /* bytes from the host, bytes to the host */
static long in_len, in_cap, reply_len, reply_cap;

static void put(const void *p, long n)
{
	if (reply_len + n > reply_cap) {
		reply_cap = (reply_len + n) * 2;
		reply = realloc(reply, reply_cap);
	}
	memcpy(reply + reply_len, p, n);
	reply_len += n;
}

static void put_byte(int b)
{
	unsigned char c = (unsigned char)b;
	put(&c, 1);
}

static unsigned int le(const unsigned char *p, int n)
{
	unsigned int v = 0;
	while (n-- > 0) v = (v << 8) | p[n];
	return v;
}

/* one SPI transfer to the DataFlash: w[0] is the opcode, rn bytes answer */
static void spi(const unsigned char *w, int wn, int rn)
{
	int op = wn > 0 ? w[0] : 0;
	long a = wn >= 4 ? (long)((w[1] << 16) | (w[2] << 8) | w[3]) % FLASH_SIZE : 0;
	int i;

	if (!flash_ready) { memset(flash, 0xff, FLASH_SIZE); flash_ready = 1; }
	switch (op) {
	case 0x06: wel = 1; break;                                    /* write enable */
	case 0x02:                                                    /* page program */
		if (wel)
			for (i = 4; i < wn; i++)
				flash[(a & ~0xffL) | ((a + i - 4) & 0xff)] &= w[i];
		wel = 0;
		break;
	case 0x01:                                                    /* write status */
		if (wel && wn >= 2) flash_protect = w[1] & 0x8c;
		wel = 0;
		break;
	case 0x60:                                                    /* chip erase */
		if (wel) memset(flash, 0xff, FLASH_SIZE);
		wel = 0;
		break;
	}
	for (i = 0; i < rn; i++) {
		if (op == 0x03) put_byte(flash[(a + i) % FLASH_SIZE]);      /* read */
		else if (op == 0x05) put_byte(flash_protect | 0x10 | (wel << 1)); /* status, /WP high */
		else put_byte(0xff);
	}
}

/* length of the whole command at p (n bytes there so far) */
static long command_length(const unsigned char *p, long n)
{
	switch (p[0]) {
	case 'R': return 5;
	case 'W': return n < 5 ? 5 : 5 + le(p + 3, 2);
	case 'C': return n < 5 ? 5 : 5 + (long)le(p + 1, 4);
	case 'S': return n < 6 ? 6 : 6 + le(p + 2, 2);
	case 'P': return 8;
	case '1': return 7;
	case 'L': return n < 3 ? 3 : 3 + le(p + 1, 2);
	case 'D': return n < 3 ? 3 : 3 + le(p + 1, 2);
	default: return 1;                                            /* '?', '0', unknown */
	}
}

static void command(const unsigned char *p, long n)
{
	int a, i;
	long level;
	FILE *f;
	const char *sd;

	switch (p[0]) {
	case 'R':
		a = le(p + 1, 2);
		level = signal_level << ((regs[PCM1754_REG] >> 4) & 0x0f);
		if (level > 131071) level = 131071;
		for (i = 0; i < (int)le(p + 3, 2); i++) {
			int r = (a + i) & 0xffff;
			if (r >= LEVEL_REG && r < LEVEL_REG + 3) put_byte((int)(level >> ((r - LEVEL_REG) * 8)));
			else put_byte(regs[r]);
		}
		break;
	case 'W':
		a = le(p + 1, 2);
		for (i = 5; i < n; i++) regs[(a + i - 5) & 0xffff] = p[i];
		break;
	case 'C':                                                     /* configuration data */
		memcpy(regs, SIGNATURE, sizeof SIGNATURE - 1);
		break;
	case 'S':
		spi(p + 6, (int)(n - 6), le(p + 4, 2));
		break;
	case 'P':
		memcpy(preamp, p + 1, 7);
		break;
	case '0':
		put(&radio_freq, 4);
		for (i = 1; i < 6; i++) put(radio_item[i], 4);
		break;
	case '1':
		if (p[1] == 0) radio_freq = le(p + 3, 4);
		else if (p[1] < 6 && p[2] < 4) radio_item[p[1]][p[2]] = p[3];
		break;
	case 'L':
		memset(lcd, 0, sizeof lcd);
		memcpy(lcd, p + 3, n - 3 < (long)sizeof lcd - 1 ? n - 3 : (long)sizeof lcd - 1);
		break;
	case '?':
		put(version, sizeof version - 1);
		break;
	case 'D':                                                    /* SD block read, block number le(p + 3) */
		memset(sd_block, 0, sizeof sd_block);
		if ((sd = getenv("CYREVIA1_SD")) != NULL && (f = fopen(sd, "rb")) != NULL) {
			if (fseek(f, le(p + 3, 2) * 512L, SEEK_SET) == 0) fread(sd_block, 1, sizeof sd_block, f);
			fclose(f);
		}
		put(sd_block, sizeof sd_block);
		break;
	}
}

/* bootloader: 512-byte packets 'W' page(2) data, answered by their sum and 'X' ('F' past the flash) */
static void bootloader_packet(const unsigned char *p)
{
	int i, sum = 0;
	long at = le(p + 1, 2) * 128L;

	for (i = 0; i < 512; i++) sum += p[i];
	if (at < FW_SIZE) memcpy(fw + at, p + 3, 128);
	put_byte(sum & 0xff);
	put_byte((sum >> 8) & 0xff);
	put_byte(at < FW_SIZE ? 'X' : 'F');
}

static void take(const unsigned char *p, long n)
{
	long len, done = 0;

	if (in_len + n > in_cap) {
		in_cap = (in_len + n) * 2;
		in_buf = realloc(in_buf, in_cap);
	}
	memcpy(in_buf + in_len, p, n);
	in_len += n;
	while (done < in_len) {
		len = bootloader ? 512 : command_length(in_buf + done, in_len - done);
		if (in_len - done < len) break;
		if (bootloader) bootloader_packet(in_buf + done);
		else command(in_buf + done, len);
		done += len;
	}
	memmove(in_buf, in_buf + done, in_len - done);
	in_len -= done;
}

/* ---------------- setupapi.dll ---------------- */

void *SetupDiGetClassDevs(void *guid, void *enumerator, void *parent, int flags)
{
	return (void *)1;
}

int SetupDiEnumDeviceInterfaces(void *set, void *info, void *guid, int index, void *data)
{
	if (index == 0) return TRUE;
	last_error = 259;                                             /* ERROR_NO_MORE_ITEMS */
	return FALSE;
}

int SetupDiGetDeviceInterfaceDetail(void *set, void *data, void *detail, int size, int *required, void *info)
{
	int need = 4 + (int)sizeof DEVICE_PATH;

	if (required) *required = need;
	if (detail == NULL || size < need) {
		last_error = 122;                                         /* ERROR_INSUFFICIENT_BUFFER */
		return FALSE;
	}
	memcpy((char *)detail + 4, DEVICE_PATH, sizeof DEVICE_PATH);
	return TRUE;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
	return TRUE;
}

/* ---------------- kernel32.dll ---------------- */

void *CreateFile(const char *name, unsigned access, unsigned share, void *security,
		 unsigned disposition, unsigned flags, void *template_file)
{
	void *h = (void *)-1L;                                        /* INVALID_HANDLE_VALUE */
	const char *env;

	pthread_mutex_lock(&lock);
	if (name && strncmp(name, DEVICE_PATH, sizeof DEVICE_PATH - 1) == 0) {
		if (strcmp(name + sizeof DEVICE_PATH - 1, "\\PIPE00") == 0) h = PIPE_OUT;
		if (strcmp(name + sizeof DEVICE_PATH - 1, "\\PIPE01") == 0) {
			h = PIPE_IN;
			in_len = reply_len = 0;
			env = getenv("CYREVIA1_SIGNAL");
			signal_level = env ? atol(env) : 100;
			env = getenv("CYREVIA1_BOOTLOADER");
			bootloader = env && strcmp(env, "1") == 0;
			if (bootloader) put_byte('X');                      /* start code */
		}
	}
	last_error = h == (void *)-1L ? 2 : 0;                        /* ERROR_FILE_NOT_FOUND */
	pthread_mutex_unlock(&lock);
	return h;
}

int WriteFile(void *h, const void *buf, int n, int *written, void *overlapped)
{
	if (written) *written = 0;
	if (h != PIPE_OUT) { last_error = 6; return FALSE; }          /* ERROR_INVALID_HANDLE */
	pthread_mutex_lock(&lock);
	take(buf, n);
	pthread_mutex_unlock(&lock);
	if (written) *written = n;
	return TRUE;
}

int ReadFile(void *h, void *buf, int n, int *nread, void *overlapped)
{
	int ret = FALSE;

	if (nread) *nread = 0;
	if (h != PIPE_IN) { last_error = 6; return FALSE; }
	pthread_mutex_lock(&lock);
	if (reply_len == 0) last_error = 121;                         /* ERROR_SEM_TIMEOUT */
	else {
		if (n > reply_len) n = (int)reply_len;
		memcpy(buf, reply, n);
		memmove(reply, reply + n, reply_len - n);
		reply_len -= n;
		if (nread) *nread = n;
		ret = TRUE;
	}
	pthread_mutex_unlock(&lock);
	return ret;
}

int CancelIo(void *h)
{
	return TRUE;
}

int GetLastError(void)
{
	return last_error;
}
