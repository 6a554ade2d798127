/*
 * Stand-in for the USB fan/temperature display (VID 0x0416, PID 0x1100) behind hidapi: no such
 * device exists on this machine. Built as libhidapi-hidraw.so.0, it exports only the hidapi
 * functions that Library.HID calls and answers as the display does. Replies queue in order, as a
 * HID device's input reports do: [0] report id 1, [1] the command, then data.
 *
 * It prints each frame it shows ("display 45 C 1200 RPM", "--" where nothing is chosen), and also
 * appends it to the file named by HIDSTUB_DISPLAY when that is set. HIDSTUB_FIRMWARE names a file
 * that keeps the device's 12-byte version across runs. HIDSTUB_UNPLUGGED=1 unplugs the device.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <wchar.h>

#define REPORT 64
#define QUEUE 64

typedef struct hid_device_ { int open; } hid_device;

static hid_device device;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned char replies[QUEUE][REPORT];
static int head, count;
static unsigned char seed;
static unsigned char version[12] = { 'S', 'T', 'A', 'N', 'D', 'I', 'N', '-', '0', '0', '0', '1' };
static unsigned char image[65536];
static unsigned int image_size, image_sum;

static int unplugged(void)
{
    const char *u = getenv("HIDSTUB_UNPLUGGED");
    return u && strcmp(u, "1") == 0;
}

static void firmware(const char *mode)
{
    const char *path = getenv("HIDSTUB_FIRMWARE");
    FILE *f = path ? fopen(path, mode) : NULL;
    if (!f)
        return;
    if (*mode == 'r') {
        unsigned char v[12];
        if (fread(v, 1, 12, f) == 12)
            memcpy(version, v, 12);
    } else {
        fwrite(version, 1, 12, f);
    }
    fclose(f);
}

static unsigned char *reply(unsigned char cmd)
{
    unsigned char *r;
    if (count == QUEUE) {
        head = (head + 1) % QUEUE;
        count--;
    }
    r = replies[(head + count++) % QUEUE];
    memset(r, 0, REPORT);
    r[0] = 1;
    r[1] = cmd;
    return r;
}

/* Undoes Service1.Scrambler: each sent bit is state bit 7 xor state bit 4 xor the plain bit, and
 * the state shifts left adding the sent bit at bit 1. */
static void descramble(const unsigned char *in, unsigned char *out, size_t n)
{
    unsigned char state = seed;
    for (size_t i = 3; i < n; i++) {
        out[i] = 0;
        for (int b = 7; b >= 0; b--) {
            int sent = (in[i] >> b) & 1;
            out[i] |= (sent ^ (state >> 7) ^ ((state >> 4) & 1)) << b;
            state = (unsigned char)((state << 1) + (sent << 1));
        }
    }
}

static void show(const unsigned char *plain)
{
    char temp[8] = "--", fan[8] = "--", line[64];
    int rpm = plain[5] << 8 | plain[6];
    if (plain[4] != 0xFF)
        snprintf(temp, sizeof temp, "%d", plain[4]);
    if (rpm != 0xFFFF)
        snprintf(fan, sizeof fan, "%d", rpm);
    snprintf(line, sizeof line, "display %s C %s RPM\n", temp, fan);
    fputs(line, stdout);
    fflush(stdout);
    const char *path = getenv("HIDSTUB_DISPLAY");
    FILE *f = path ? fopen(path, "a") : NULL;
    if (f) {
        fputs(line, f);
        fclose(f);
    }
}

static void request(const unsigned char *data, size_t length)
{
    unsigned char plain[REPORT + 1] = { 0 };
    unsigned int size, sum;
    int ok;
    switch (data[2]) {
    case 0xE3:
        seed = (unsigned char)rand();
        reply(0xE3)[2] = seed;
        break;
    case 0xE4:
        memcpy(reply(0xE4) + 2, version, 12);
        break;
    case 0xE0:
        descramble(data, plain, length < sizeof plain ? length : sizeof plain);
        show(plain);
        reply(0xE0)[2] = plain[3];
        break;
    case 0xE5:
        count = 0;
        break;
    case 0xE1:
        if (data[3] == 0)
            image_size = image_sum = 0;
        for (int i = 4; i < 52 && i < (int)length; i++) {
            if (image_size < sizeof image)
                image[image_size] = data[i];
            image_size++;
            image_sum += data[i];
        }
        reply(0xE1)[2] = 0;
        break;
    case 0xE2:
        size = data[3] | data[4] << 8;
        sum = data[5] | data[6] << 8 | data[7] << 16 | (unsigned int)data[8] << 24;
        ok = size == (image_size & 0xFFFF) && sum == ~image_sum;
        reply(0xE2)[2] = ok ? 0 : 1;
        if (ok && image_size >= 524) {
            memcpy(version, image + 512, 12);
            firmware("w");
        }
        break;
    }
}

int hid_init(void)
{
    srand((unsigned int)time(NULL) ^ (unsigned int)getpid());
    return 0;
}

int hid_exit(void)
{
    return 0;
}

hid_device *hid_open(unsigned short vendor_id, unsigned short product_id, const wchar_t *serial_number)
{
    (void)serial_number;
    if (unplugged() || vendor_id != 0x0416 || product_id != 0x1100)
        return NULL;
    pthread_mutex_lock(&lock);
    device.open = 1;
    count = 0;
    firmware("r");
    pthread_mutex_unlock(&lock);
    return &device;
}

void hid_close(hid_device *dev)
{
    dev->open = 0;
}

int hid_write(hid_device *dev, const unsigned char *data, size_t length)
{
    if (unplugged() || !dev->open || length < 9)
        return -1;
    pthread_mutex_lock(&lock);
    request(data, length);
    pthread_mutex_unlock(&lock);
    return (int)length;
}

int hid_read_timeout(hid_device *dev, unsigned char *data, size_t length, int milliseconds)
{
    int n = 0;
    (void)milliseconds;
    if (unplugged() || !dev->open)
        return -1;
    pthread_mutex_lock(&lock);
    if (count > 0) {
        n = length < REPORT ? (int)length : REPORT;
        memcpy(data, replies[head], n);
        head = (head + 1) % QUEUE;
        count--;
    }
    pthread_mutex_unlock(&lock);
    return n;
}

int hid_get_product_string(hid_device *dev, wchar_t *string, size_t maxlen)
{
    (void)dev;
    wcsncpy(string, L"USB display stand-in", maxlen);
    return 0;
}
