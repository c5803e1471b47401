/* Stand-in for Windows' MCI (winmm.dll) with one open wave file: it keeps time as if the file
 * played, and makes no sound. Commands: open "FILE" type waveaudio alias A, set A time format
 * milliseconds, play A from 0, stop A, close A, status A mode|length|position. */
#include <stdio.h>
#include <string.h>
#include <time.h>

#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_UNRECOGNIZED_COMMAND 261

static char alias[64];
static long length_ms;   /* the file's length */
static long position_ms; /* where play stood when it was stopped */
static double started;   /* when play began, 0 when not playing */

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

static long position(void)
{
    long pos = started ? (long)(now_ms() - started) : position_ms;
    return pos < length_ms ? pos : length_ms;
}

/* Length of a WAV file in ms from its byte rate and data size, -1 when it can't be read. */
static long wav_length(const char *file)
{
    unsigned char hdr[8];
    unsigned long size, byte_rate = 0;
    FILE *f = fopen(file, "rb");

    if (!f || fread(hdr, 1, 8, f) != 8 || memcmp(hdr, "RIFF", 4) || fseek(f, 12, SEEK_SET)) {
        if (f)
            fclose(f);
        return -1;
    }
    while (fread(hdr, 1, 8, f) == 8) {
        size = hdr[4] | hdr[5] << 8 | hdr[6] << 16 | (unsigned long)hdr[7] << 24;
        if (!memcmp(hdr, "data", 4) && byte_rate) {
            fclose(f);
            return (long)(size * 1000.0 / byte_rate);
        }
        if (!memcmp(hdr, "fmt ", 4)) {
            unsigned char fmt[16];
            if (size < 16 || fread(fmt, 1, 16, f) != 16)
                break;
            byte_rate = fmt[8] | fmt[9] << 8 | fmt[10] << 16 | (unsigned long)fmt[11] << 24;
            size -= 16;
        }
        if (fseek(f, size + (size & 1), SEEK_CUR))
            break;
    }
    fclose(f);
    return -1;
}

int mciSendString(const char *command, char *ret, int ret_len, void *callback)
{
    char verb[16], name[64], what[32], file[1024];
    long len;

    (void)callback;
    if (ret && ret_len > 0)
        ret[0] = 0;
    if (sscanf(command, "open \"%1023[^\"]\" type waveaudio alias %63s", file, name) == 2) {
        if ((len = wav_length(file)) < 0)
            return MCIERR_FILE_NOT_FOUND;
        strcpy(alias, name);
        length_ms = len;
        position_ms = 0;
        started = 0;
        return 0;
    }
    if (sscanf(command, "%15s %63s", verb, name) != 2 || !alias[0] || strcmp(name, alias))
        return MCIERR_INVALID_DEVICE_NAME;
    if (!strcmp(verb, "set"))
        return 0;
    if (!strcmp(verb, "play")) {
        started = now_ms();
        return 0;
    }
    if (!strcmp(verb, "stop")) {
        position_ms = position();
        started = 0;
        return 0;
    }
    if (!strcmp(verb, "close")) {
        alias[0] = 0;
        return 0;
    }
    if (!strcmp(verb, "status") && sscanf(command, "%*s %*s %31s", what) == 1 && ret) {
        if (!strcmp(what, "mode"))
            snprintf(ret, ret_len, "%s", started && position() < length_ms ? "playing" : "stopped");
        else if (!strcmp(what, "length"))
            snprintf(ret, ret_len, "%ld", length_ms);
        else if (!strcmp(what, "position"))
            snprintf(ret, ret_len, "%ld", position());
        else
            return MCIERR_UNRECOGNIZED_COMMAND;
        return 0;
    }
    return MCIERR_UNRECOGNIZED_COMMAND;
}
