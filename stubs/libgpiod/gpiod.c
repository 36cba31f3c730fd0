/*
 * Stand-in for libgpiod 1.x (libgpiod.so.2), the native library that System.Device.Gpio's LibGpiodDriver
 * calls (board GPIO: the reset button of the factory reset handler and BoardInit --testReset, the lines
 * of the embedded device). Only the functions that driver calls. There is no GPIO chip: chip N is the
 * folder $GPIOD_STANDIN_DIR/gpiochipN (default /var/lib/gpio-standin), the value of its line L the text
 * "0" or "1" in the file L of that folder (missing: 0). Reads go to the file each time, writes replace
 * it, so a line is set from outside with: echo 1 > /var/lib/gpio-standin/gpiochip3/11.
 * Build: gcc -shared -fPIC -o libgpiod.so.2 gpiod.c
 */
#include <errno.h>
#include <limits.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define LINES_PER_CHIP 32

enum { DIRECTION_INPUT = 1, DIRECTION_OUTPUT = 2 };

struct gpiod_chip;

struct gpiod_line {
    struct gpiod_chip *chip;
    unsigned int offset;
    int direction;
    bool requested;
    bool events;
    int last_value;
};

struct gpiod_chip {
    char name[32];
    char path[PATH_MAX];
    struct gpiod_line lines[LINES_PER_CHIP];
};

struct gpiod_chip_iter {
    int next;
};

struct gpiod_line_event {
    struct timespec ts;
    int event_type;
};

enum { EVENT_RISING_EDGE = 1, EVENT_FALLING_EDGE = 2 };
enum { WAIT_TIMEOUT = 0, WAIT_EVENT = 1 };

static const char *standin_dir(void)
{
    const char *dir = getenv("GPIOD_STANDIN_DIR");
    return dir && *dir ? dir : "/var/lib/gpio-standin";
}

static void line_file(const struct gpiod_line *line, char *file, size_t size)
{
    snprintf(file, size, "%s/%u", line->chip->path, line->offset);
}

static int read_line(const struct gpiod_line *line)
{
    char file[PATH_MAX + 16];
    line_file(line, file, sizeof file);
    FILE *stream = fopen(file, "r");
    if (!stream)
        return errno == ENOENT ? 0 : -1;
    int value = fgetc(stream);
    fclose(stream);
    return value == '1';
}

static int write_line(const struct gpiod_line *line, int value)
{
    char file[PATH_MAX + 16], temporary[PATH_MAX + 24];
    line_file(line, file, sizeof file);
    snprintf(temporary, sizeof temporary, "%s.new", file);
    FILE *stream = fopen(temporary, "w");
    if (!stream)
        return -1;
    fputs(value ? "1\n" : "0\n", stream);
    if (fclose(stream) != 0)
        return -1;
    return rename(temporary, file);
}

const char *gpiod_version_string(void)
{
    return "1.6.3";
}

struct gpiod_chip *gpiod_chip_open_by_number(unsigned int number)
{
    struct gpiod_chip *chip = calloc(1, sizeof *chip);
    struct stat status;
    if (!chip)
        return NULL;
    snprintf(chip->name, sizeof chip->name, "gpiochip%u", number);
    snprintf(chip->path, sizeof chip->path, "%s/%s", standin_dir(), chip->name);
    if (stat(chip->path, &status) != 0 || !S_ISDIR(status.st_mode)) {
        free(chip);
        errno = ENOENT;
        return NULL;
    }
    for (unsigned int offset = 0; offset < LINES_PER_CHIP; offset++) {
        chip->lines[offset].chip = chip;
        chip->lines[offset].offset = offset;
        chip->lines[offset].direction = DIRECTION_INPUT;
    }
    return chip;
}

void gpiod_chip_close(struct gpiod_chip *chip)
{
    free(chip);
}

const char *gpiod_chip_name(struct gpiod_chip *chip)
{
    return chip->name;
}

const char *gpiod_chip_label(struct gpiod_chip *chip)
{
    return chip->name;
}

unsigned int gpiod_chip_num_lines(struct gpiod_chip *chip)
{
    (void)chip;
    return LINES_PER_CHIP;
}

struct gpiod_chip_iter *gpiod_chip_iter_new(void)
{
    return calloc(1, sizeof(struct gpiod_chip_iter));
}

struct gpiod_chip *gpiod_chip_iter_next_noclose(struct gpiod_chip_iter *iter)
{
    while (iter->next < 64) {
        struct gpiod_chip *chip = gpiod_chip_open_by_number(iter->next++);
        if (chip)
            return chip;
    }
    return NULL;
}

void gpiod_chip_iter_free_noclose(struct gpiod_chip_iter *iter)
{
    free(iter);
}

struct gpiod_line *gpiod_chip_get_line(struct gpiod_chip *chip, unsigned int offset)
{
    if (offset >= LINES_PER_CHIP) {
        errno = EINVAL;
        return NULL;
    }
    return &chip->lines[offset];
}

int gpiod_line_direction(struct gpiod_line *line)
{
    return line->direction;
}

int gpiod_line_bias(struct gpiod_line *line)
{
    (void)line;
    return 1; /* as-is */
}

bool gpiod_line_is_free(struct gpiod_line *line)
{
    return !line->requested;
}

static int request(struct gpiod_line *line, int direction)
{
    if (line->requested) {
        errno = EBUSY;
        return -1;
    }
    line->requested = true;
    line->direction = direction;
    return 0;
}

int gpiod_line_request_input(struct gpiod_line *line, const char *consumer)
{
    (void)consumer;
    return request(line, DIRECTION_INPUT);
}

int gpiod_line_request_input_flags(struct gpiod_line *line, const char *consumer, int flags)
{
    (void)consumer;
    (void)flags;
    return request(line, DIRECTION_INPUT);
}

int gpiod_line_request_output(struct gpiod_line *line, const char *consumer, int default_value)
{
    (void)consumer;
    if (request(line, DIRECTION_OUTPUT) != 0)
        return -1;
    return write_line(line, default_value);
}

int gpiod_line_request_both_edges_events(struct gpiod_line *line, const char *consumer)
{
    (void)consumer;
    if (request(line, DIRECTION_INPUT) != 0)
        return -1;
    line->events = true;
    line->last_value = read_line(line);
    return 0;
}

void gpiod_line_release(struct gpiod_line *line)
{
    line->requested = false;
    line->events = false;
}

int gpiod_line_get_value(struct gpiod_line *line)
{
    if (!line->requested) {
        errno = EPERM;
        return -1;
    }
    return read_line(line);
}

int gpiod_line_set_value(struct gpiod_line *line, int value)
{
    if (!line->requested || line->direction != DIRECTION_OUTPUT) {
        errno = EPERM;
        return -1;
    }
    return write_line(line, value);
}

/* Edges are found by reading the line's file every millisecond until the timeout. */
int gpiod_line_event_wait(struct gpiod_line *line, const struct timespec *timeout)
{
    const struct timespec step = { 0, 1000000 };
    long long remaining = (long long)timeout->tv_sec * 1000 + timeout->tv_nsec / 1000000;
    do {
        int value = read_line(line);
        if (value >= 0 && value != line->last_value)
            return WAIT_EVENT;
        nanosleep(&step, NULL);
    } while (remaining-- > 0);
    return WAIT_TIMEOUT;
}

int gpiod_line_event_read(struct gpiod_line *line, struct gpiod_line_event *event)
{
    int value = read_line(line);
    if (value < 0)
        return -1;
    clock_gettime(CLOCK_MONOTONIC, &event->ts);
    event->event_type = value ? EVENT_RISING_EDGE : EVENT_FALLING_EDGE;
    line->last_value = value;
    return 0;
}
