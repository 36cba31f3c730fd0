/*
 * Stand-in for the board's I2C and SPI buses (/dev/i2c-N, /dev/spidevB.C), which System.Device.Gpio's
 * UnixI2cBus and UnixSpiDevice reach through "libc": built as libc.so and found first on LD_LIBRARY_PATH,
 * it takes open, ioctl, read, write and close for those device files and hands every other call on to the
 * real C library. A path /dev/X is taken when $BUS_STANDIN_DIR/X exists (default /var/lib/bus-standin).
 * I2C bus N is the folder i2c-N; the device at address A is the file named by A in two hex digits (its
 * byte registers from 0; missing: nothing answers at A). A write sets the register pointer to its first
 * byte and stores the other bytes from there on; a read returns the bytes from the pointer on (0 past the
 * end of the file). The file is read and written on each transfer, so it can be changed from outside.
 * SPI: the file spidevB.C stands for a bus; writes are taken and reads give zeros. Where the file holds the
 * word "acknowledge" (the FPGA's status command bus), a transfer's reply is its request one byte later
 * with 0x01, done, in its last byte, as the status command handler answers a command it carried out.
 * Build: gcc -shared -fPIC -o libc.so buses.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_FDS 4096
#define I2C_SLAVE 0x0703
#define I2C_SLAVE_FORCE 0x0706
#define I2C_FUNCS 0x0705
#define I2C_RDWR 0x0707
#define I2C_FUNC_I2C 0x00000001UL
#define I2C_M_RD 0x0001

struct i2c_msg { uint16_t addr, flags, len; uint8_t *buf; };
struct i2c_rdwr_ioctl_data { struct i2c_msg *msgs; uint32_t nmsgs; };
struct spi_ioc_transfer { uint64_t tx_buf, rx_buf; uint32_t len, speed_hz; uint16_t delay_usecs; uint8_t bits_per_word,
    cs_change, tx_nbits, rx_nbits, word_delay_usecs, pad; };

enum { NONE, I2C, SPI };
static struct { int kind, bus, address, acknowledge; uint8_t pointer; } taken[MAX_FDS];

static void *real(const char *name)
{
    static void *libc;
    if (!libc) libc = dlopen("libc.so.6", RTLD_LAZY | RTLD_NOLOAD);
    return dlsym(libc, name);
}

static const char *folder(void)
{
    const char *dir = getenv("BUS_STANDIN_DIR");
    return dir && *dir ? dir : "/var/lib/bus-standin";
}

static int device_file(int fd, char *path, size_t size)
{
    snprintf(path, size, "%s/i2c-%d/%02x", folder(), taken[fd].bus, taken[fd].address);
    return access(path, F_OK) == 0 ? 0 : (errno = ENXIO, -1);
}

static int i2c_write(int fd, const uint8_t *data, size_t length)
{
    char path[512];
    if (device_file(fd, path, sizeof path) < 0) return -1;
    if (length == 0) return 0;
    taken[fd].pointer = data[0];
    if (length > 1) {
        int file = ((int (*)(const char *, int, ...))real("open"))(path, O_WRONLY);
        if (file < 0) return -1;
        ssize_t done = pwrite(file, data + 1, length - 1, taken[fd].pointer);
        ((int (*)(int))real("close"))(file);
        if (done < 0) return -1;
        taken[fd].pointer += length - 1;
    }
    return (int)length;
}

static int i2c_read(int fd, uint8_t *data, size_t length)
{
    char path[512];
    if (device_file(fd, path, sizeof path) < 0) return -1;
    memset(data, 0, length);
    int file = ((int (*)(const char *, int, ...))real("open"))(path, O_RDONLY);
    if (file < 0) return -1;
    ssize_t done = pread(file, data, length, taken[fd].pointer);
    ((int (*)(int))real("close"))(file);
    if (done < 0) return -1;
    taken[fd].pointer += length;
    return (int)length;
}

int open(const char *path, int flags, ...)
{
    va_list arguments;
    va_start(arguments, flags);
    mode_t mode = (flags & (O_CREAT | O_TMPFILE)) ? va_arg(arguments, mode_t) : 0;
    va_end(arguments);
    int (*next)(const char *, int, ...) = real("open");
    int bus, select;
    char standin[512];
    int kind = sscanf(path, "/dev/i2c-%d", &bus) == 1 ? I2C : sscanf(path, "/dev/spidev%d.%d", &bus, &select) == 2 ? SPI : NONE;
    if (kind == NONE) return next(path, flags, mode);
    snprintf(standin, sizeof standin, "%s/%s", folder(), path + 5);
    if (access(standin, F_OK) != 0) { errno = ENOENT; return -1; }
    char word[12] = "";
    FILE *file = kind == SPI ? fopen(standin, "r") : NULL;
    if (file) { if (!fgets(word, sizeof word, file)) word[0] = 0; fclose(file); }
    int fd = next("/dev/null", O_RDWR);
    if (fd >= 0 && fd < MAX_FDS) {
        taken[fd].kind = kind; taken[fd].bus = bus; taken[fd].address = 0; taken[fd].pointer = 0;
        taken[fd].acknowledge = strncmp(word, "acknowledge", 11) == 0;
    }
    return fd;
}

int close(int fd)
{
    if (fd >= 0 && fd < MAX_FDS) taken[fd].kind = NONE;
    return ((int (*)(int))real("close"))(fd);
}

ssize_t read(int fd, void *data, size_t length)
{
    if (fd < 0 || fd >= MAX_FDS || taken[fd].kind == NONE) return ((ssize_t (*)(int, void *, size_t))real("read"))(fd, data, length);
    if (taken[fd].kind == SPI) { memset(data, 0, length); return (ssize_t)length; }
    return i2c_read(fd, data, length);
}

ssize_t write(int fd, const void *data, size_t length)
{
    if (fd < 0 || fd >= MAX_FDS || taken[fd].kind == NONE) return ((ssize_t (*)(int, const void *, size_t))real("write"))(fd, data, length);
    if (taken[fd].kind == SPI) return (ssize_t)length;
    return i2c_write(fd, data, length);
}

int ioctl(int fd, unsigned long request, ...)
{
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);
    if (fd < 0 || fd >= MAX_FDS || taken[fd].kind == NONE) return ((int (*)(int, unsigned long, void *))real("ioctl"))(fd, request, argument);
    if (taken[fd].kind == SPI) {
        unsigned size = (request >> 16) & 0x3fff, number = request & 0xff, direction = request >> 30;
        if (number == 0) {
            // SPI_IOC_MESSAGE(n): the transfers' receive buffers get their replies; the answer is the bytes moved.
            struct spi_ioc_transfer *transfers = argument;
            int moved = 0;
            for (unsigned i = 0; i < size / sizeof *transfers; i++) {
                uint8_t *request = (uint8_t *)(uintptr_t)transfers[i].tx_buf, *reply = (uint8_t *)(uintptr_t)transfers[i].rx_buf;
                uint32_t length = transfers[i].len;
                if (!reply) { moved += (int)length; continue; }
                memset(reply, 0, length);
                if (taken[fd].acknowledge && request && length > 1) {
                    memmove(reply + 1, request, length - 2);
                    reply[length - 1] = 0x01;
                }
                moved += (int)length;
            }
            return moved;
        } else if (direction & 2) memset(argument, 0, size);
        return 0;
    }
    switch (request) {
    case I2C_SLAVE:
    case I2C_SLAVE_FORCE:
        taken[fd].address = (int)(uintptr_t)argument;
        return 0;
    case I2C_FUNCS:
        *(unsigned long *)argument = I2C_FUNC_I2C;
        return 0;
    case I2C_RDWR: {
        struct i2c_rdwr_ioctl_data *transfer = argument;
        for (uint32_t i = 0; i < transfer->nmsgs; i++) {
            struct i2c_msg *message = &transfer->msgs[i];
            taken[fd].address = message->addr;
            if ((message->flags & I2C_M_RD ? i2c_read(fd, message->buf, message->len) : i2c_write(fd, message->buf, message->len)) < 0)
                return -1;
        }
        return (int)transfer->nmsgs;
    }
    default:
        errno = ENOTTY;
        return -1;
    }
}
