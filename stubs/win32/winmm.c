/* Stand-in for the Windows API (not Windows): sound recording (winmm waveIn). See win32.h.
 * There is no sound device here: a started device fills the queued buffers with silence, one
 * after another, each when its duration has passed. Opening, starting, resetting and closing are
 * recorded. */
#include "win32.h"
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { uint16_t wFormatTag, nChannels; DWORD nSamplesPerSec, nAvgBytesPerSec; uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
typedef struct WAVEHDR { char *lpData; DWORD dwBufferLength, dwBytesRecorded; uintptr_t dwUser; DWORD dwFlags, dwLoops; struct WAVEHDR *lpNext; uintptr_t reserved; } WAVEHDR;

#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t cond;
    WAVEHDR *queue;
    DWORD bytes_per_sec;
    int started, closing;
    pthread_t thread;
} wave_in;

static void set_flags(WAVEHDR *h, DWORD f) { __atomic_store_n(&h->dwFlags, f, __ATOMIC_RELEASE); }

static void *record(void *arg) {
    wave_in *w = arg;
    pthread_mutex_lock(&w->lock);
    while (!w->closing) {
        if (!w->started || !w->queue) { pthread_cond_wait(&w->cond, &w->lock); continue; }
        WAVEHDR *h = w->queue;
        uint64_t ns = (uint64_t)h->dwBufferLength * 1000000000u / w->bytes_per_sec;
        struct timespec end;
        clock_gettime(CLOCK_MONOTONIC, &end);
        end.tv_sec += ns / 1000000000u;
        end.tv_nsec += ns % 1000000000u;
        if (end.tv_nsec >= 1000000000) { end.tv_sec++; end.tv_nsec -= 1000000000; }
        int timed_out = 0;
        while (!timed_out && !w->closing && w->started && w->queue == h)
            timed_out = pthread_cond_timedwait(&w->cond, &w->lock, &end) != 0;
        if (!timed_out || w->queue != h) continue;
        memset(h->lpData, 0, h->dwBufferLength);
        h->dwBytesRecorded = h->dwBufferLength;
        w->queue = h->lpNext;
        set_flags(h, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE);
    }
    pthread_mutex_unlock(&w->lock);
    return NULL;
}

DWORD waveInOpen(wave_in **out, DWORD device, const WAVEFORMATEX *f, uintptr_t callback, uintptr_t instance, DWORD flags) {
    stub_record("waveInOpen device=%d rate=%u channels=%u bits=%u", (int)device, f->nSamplesPerSec, f->nChannels, f->wBitsPerSample);
    if (f->wFormatTag != 1 || !f->nAvgBytesPerSec) return WAVERR_BADFORMAT;
    wave_in *w = calloc(1, sizeof *w);
    pthread_mutex_init(&w->lock, NULL);
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&w->cond, &a);
    w->bytes_per_sec = f->nAvgBytesPerSec;
    pthread_create(&w->thread, NULL, record, w);
    *out = w;
    return 0;
}

DWORD waveInPrepareHeader(wave_in *w, WAVEHDR *h, DWORD size) {
    if (size != sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    set_flags(h, h->dwFlags | WHDR_PREPARED);
    return 0;
}

DWORD waveInAddBuffer(wave_in *w, WAVEHDR *h, DWORD size) {
    if (size != sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&w->lock);
    h->lpNext = NULL;
    h->dwBytesRecorded = 0;
    set_flags(h, (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE);
    WAVEHDR **p = &w->queue;
    while (*p) p = &(*p)->lpNext;
    *p = h;
    pthread_cond_broadcast(&w->cond);
    pthread_mutex_unlock(&w->lock);
    return 0;
}

DWORD waveInStart(wave_in *w) {
    stub_record("waveInStart");
    pthread_mutex_lock(&w->lock);
    w->started = 1;
    pthread_cond_broadcast(&w->cond);
    pthread_mutex_unlock(&w->lock);
    return 0;
}

/* Stops recording and hands every queued buffer back as done. */
DWORD waveInReset(wave_in *w) {
    stub_record("waveInReset");
    pthread_mutex_lock(&w->lock);
    w->started = 0;
    for (WAVEHDR *h = w->queue, *next; h; h = next) {
        next = h->lpNext;
        set_flags(h, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE);
    }
    w->queue = NULL;
    pthread_cond_broadcast(&w->cond);
    pthread_mutex_unlock(&w->lock);
    return 0;
}

DWORD waveInUnprepareHeader(wave_in *w, WAVEHDR *h, DWORD size) {
    if (size != sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    set_flags(h, h->dwFlags & ~WHDR_PREPARED);
    return 0;
}

DWORD waveInClose(wave_in *w) {
    pthread_mutex_lock(&w->lock);
    if (w->queue) { pthread_mutex_unlock(&w->lock); return WAVERR_STILLPLAYING; }
    w->closing = 1;
    pthread_cond_broadcast(&w->cond);
    pthread_mutex_unlock(&w->lock);
    pthread_join(w->thread, NULL);
    pthread_cond_destroy(&w->cond);
    pthread_mutex_destroy(&w->lock);
    free(w);
    stub_record("waveInClose");
    return 0;
}
