/*
 * Stand-in for Windows' winmm.dll wave input (waveIn*), loaded by Mono as libwinmm.so beside
 * ZalteTra.exe. It has one device, "Микрофон стенда (WAV)", which plays the PCM WAV file named by
 * ZALTETRA_WAVE_INPUT into the buffers it is given, at the file's real pace, converted to the
 * format the caller opened (16-bit PCM at any rate and channel count), then silence. With
 * ZALTETRA_WAVE_FAIL_AFTER=<seconds> the device fails after that long: waveInAddBuffer returns
 * MMSYSERR_NODRIVER. Only callback functions (CALLBACK_FUNCTION) are supported.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_NODRIVER 6
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WIM_OPEN 0x3BE
#define WIM_CLOSE 0x3BF
#define WIM_DATA 0x3C0
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 16
#define CALLBACK_FUNCTION 0x30000

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    uint16_t szPname[32];
    uint32_t dwFormats;
    uint16_t wChannels, wReserved1;
} WAVEINCAPSW;

typedef void (*WaveInProc)(void *, uint32_t, uintptr_t, uintptr_t, uintptr_t);

typedef struct {
    WAVEFORMATEX format;
    WaveInProc callback;
    uintptr_t instance;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    WAVEHDR *queue[64];
    int count, running, closing, failed, thread_started;
    int16_t *samples; /* the WAV file as mono 16-bit */
    long length, rate, position_us;
    double fail_after;
} Device;

static const char *NAME = "Микрофон стенда (WAV)";

static int16_t *load_wav(const char *path, long *length, long *rate) {
    FILE *file = path ? fopen(path, "rb") : NULL;
    unsigned char header[12], chunk[8];
    uint16_t channels = 1, bits = 16;
    int16_t *mono = NULL;
    *length = 0; *rate = 16000;
    if (!file) return NULL;
    if (fread(header, 1, 12, file) != 12 || memcmp(header, "RIFF", 4) || memcmp(header + 8, "WAVE", 4)) { fclose(file); return NULL; }
    while (fread(chunk, 1, 8, file) == 8) {
        uint32_t size = chunk[4] | chunk[5] << 8 | chunk[6] << 16 | (uint32_t)chunk[7] << 24;
        if (!memcmp(chunk, "fmt ", 4)) {
            unsigned char fmt[16];
            if (size < 16 || fread(fmt, 1, 16, file) != 16) break;
            channels = fmt[2] | fmt[3] << 8;
            *rate = fmt[4] | fmt[5] << 8 | fmt[6] << 16 | (long)fmt[7] << 24;
            bits = fmt[14] | fmt[15] << 8;
            fseek(file, size - 16 + (size & 1), SEEK_CUR);
        } else if (!memcmp(chunk, "data", 4) && bits == 16 && channels > 0) {
            int16_t *raw = malloc(size ? size : 2);
            long frames = (long)(fread(raw, 1, size, file) / 2 / channels);
            mono = malloc(sizeof(int16_t) * (frames ? frames : 1));
            for (long i = 0; i < frames; i++) {
                long sum = 0;
                for (int c = 0; c < channels; c++) sum += raw[i * channels + c];
                mono[i] = (int16_t)(sum / channels);
            }
            free(raw);
            *length = frames;
            break;
        } else fseek(file, size + (size & 1), SEEK_CUR);
    }
    fclose(file);
    return mono;
}

static double now(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* Fills one buffer from the file at the caller's rate and channel count, then waits as long as
   the buffer lasts before handing it back. */
static void *play(void *argument) {
    Device *device = argument;
    double started = now(), delivered = 0;
    long frame = 0;
    pthread_mutex_lock(&device->lock);
    while (device->running) {
        if (device->count == 0) { pthread_cond_wait(&device->wake, &device->lock); continue; }
        WAVEHDR *header = device->queue[0];
        memmove(device->queue, device->queue + 1, sizeof(WAVEHDR *) * --device->count);
        int channels = device->format.nChannels;
        long frames = header->dwBufferLength / (2 * channels);
        int16_t *out = (int16_t *)header->lpData;
        for (long i = 0; i < frames; i++, frame++) {
            long source = (long)((double)frame * device->rate / device->format.nSamplesPerSec);
            int16_t value = source < device->length ? device->samples[source] : 0;
            for (int c = 0; c < channels; c++) out[i * channels + c] = value;
        }
        header->dwBytesRecorded = frames * 2 * channels;
        header->dwFlags = (header->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        delivered += (double)frames / device->format.nSamplesPerSec;
        pthread_mutex_unlock(&device->lock);
        double wait = started + delivered - now();
        if (wait > 0) usleep((useconds_t)(wait * 1e6));
        device->callback(device, WIM_DATA, device->instance, (uintptr_t)header, 0);
        pthread_mutex_lock(&device->lock);
        if (device->fail_after > 0 && now() - started >= device->fail_after) device->failed = 1;
    }
    pthread_mutex_unlock(&device->lock);
    return NULL;
}

uint32_t waveInGetNumDevs(void) { return 1; }

uint32_t waveInGetDevCapsW(uintptr_t id, WAVEINCAPSW *caps, uint32_t size) {
    if (id != 0 && id != (uintptr_t)-1) return MMSYSERR_BADDEVICEID;
    if (!caps || size < sizeof(WAVEINCAPSW)) return MMSYSERR_INVALPARAM;
    memset(caps, 0, sizeof *caps);
    caps->wChannels = 1;
    caps->dwFormats = 0xFFFFF;
    /* UTF-8 to UTF-16 for the name, which is Cyrillic and Latin only. */
    const unsigned char *p = (const unsigned char *)NAME;
    for (int i = 0; *p && i < 31; i++) {
        if (*p < 0x80) caps->szPname[i] = *p++;
        else { caps->szPname[i] = (uint16_t)((p[0] & 0x1F) << 6 | (p[1] & 0x3F)); p += 2; }
    }
    return MMSYSERR_NOERROR;
}

uint32_t waveInOpen(void **handle, uintptr_t id, const WAVEFORMATEX *format, WaveInProc callback, uintptr_t instance, uint32_t flags) {
    if (id != 0 && id != (uintptr_t)-1) return MMSYSERR_BADDEVICEID;
    if (!format || format->wFormatTag != 1 || format->wBitsPerSample != 16 || !format->nChannels || !format->nSamplesPerSec) return WAVERR_BADFORMAT;
    if ((flags & 0x70000) != CALLBACK_FUNCTION || !callback) return MMSYSERR_INVALPARAM;
    Device *device = calloc(1, sizeof(Device));
    device->format = *format;
    device->callback = callback;
    device->instance = instance;
    pthread_mutex_init(&device->lock, NULL);
    pthread_cond_init(&device->wake, NULL);
    device->samples = load_wav(getenv("ZALTETRA_WAVE_INPUT"), &device->length, &device->rate);
    const char *fail = getenv("ZALTETRA_WAVE_FAIL_AFTER");
    device->fail_after = fail ? atof(fail) : 0;
    *handle = device;
    callback(device, WIM_OPEN, instance, 0, 0);
    return MMSYSERR_NOERROR;
}

uint32_t waveInPrepareHeader(void *handle, WAVEHDR *header, uint32_t size) {
    if (!handle || !header || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    header->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveInUnprepareHeader(void *handle, WAVEHDR *header, uint32_t size) {
    if (!handle || !header || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    header->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveInAddBuffer(void *handle, WAVEHDR *header, uint32_t size) {
    Device *device = handle;
    if (!device || !header || size < sizeof(WAVEHDR) || !(header->dwFlags & WHDR_PREPARED)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&device->lock);
    uint32_t result = MMSYSERR_NOERROR;
    if (device->failed) result = MMSYSERR_NODRIVER;
    else if (device->count >= 64) result = MMSYSERR_INVALPARAM;
    else {
        header->dwFlags = (header->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        device->queue[device->count++] = header;
        pthread_cond_signal(&device->wake);
    }
    pthread_mutex_unlock(&device->lock);
    return result;
}

uint32_t waveInStart(void *handle) {
    Device *device = handle;
    if (!device) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&device->lock);
    if (!device->running) {
        device->running = 1;
        device->thread_started = pthread_create(&device->thread, NULL, play, device) == 0;
    }
    pthread_mutex_unlock(&device->lock);
    return MMSYSERR_NOERROR;
}

static void halt(Device *device) {
    pthread_mutex_lock(&device->lock);
    int was = device->running;
    device->running = 0;
    pthread_cond_broadcast(&device->wake);
    pthread_mutex_unlock(&device->lock);
    if (was && device->thread_started) pthread_join(device->thread, NULL);
    device->thread_started = 0;
}

uint32_t waveInStop(void *handle) {
    if (!handle) return MMSYSERR_INVALPARAM;
    halt(handle);
    return MMSYSERR_NOERROR;
}

/* Stops and hands every queued buffer back, marked done and empty. */
uint32_t waveInReset(void *handle) {
    Device *device = handle;
    if (!device) return MMSYSERR_INVALPARAM;
    halt(device);
    pthread_mutex_lock(&device->lock);
    WAVEHDR *pending[64];
    int count = device->count;
    memcpy(pending, device->queue, sizeof(WAVEHDR *) * count);
    device->count = 0;
    pthread_mutex_unlock(&device->lock);
    for (int i = 0; i < count; i++) {
        pending[i]->dwBytesRecorded = 0;
        pending[i]->dwFlags = (pending[i]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        device->callback(device, WIM_DATA, device->instance, (uintptr_t)pending[i], 0);
    }
    return MMSYSERR_NOERROR;
}

uint32_t waveInClose(void *handle) {
    Device *device = handle;
    if (!device) return MMSYSERR_INVALPARAM;
    halt(device);
    device->callback(device, WIM_CLOSE, device->instance, 0, 0);
    free(device->samples);
    pthread_mutex_destroy(&device->lock);
    pthread_cond_destroy(&device->wake);
    free(device);
    return MMSYSERR_NOERROR;
}
