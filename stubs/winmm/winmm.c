/*
 * Stand-in for the Windows sound device (winmm.dll's waveOut functions), built as libwinmm.so so that
 * NAudio's WaveOut runs under Mono on Linux. No sound is made: one device consumes each queued buffer
 * at the real rate of the opened format (nAvgBytesPerSec), then marks it done and calls the
 * CALLBACK_FUNCTION callback with WOM_DONE, as NAudio's WaveOut expects.
 * Only the functions NAudio's WaveOut calls: waveOutGetNumDevs, waveOutOpen, waveOutPrepareHeader,
 * waveOutUnprepareHeader, waveOutWrite, waveOutReset, waveOutPause, waveOutRestart, waveOutClose,
 * waveOutGetPosition, waveOutSetVolume, waveOutGetVolume.
 * Handles are small numbers looked up in a list of open devices, so a closed handle gives
 * MMSYSERR_INVALHANDLE. All state is guarded by one mutex; callbacks run with it released.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALFLAG 10
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

#define WAVE_MAPPER ((uintptr_t)-1)
#define CALLBACK_TYPEMASK 0x00070000u
#define CALLBACK_NULL 0x00000000u
#define CALLBACK_FUNCTION 0x00030000u

#define WOM_DONE 0x3BD

#define WHDR_DONE 0x01u
#define WHDR_PREPARED 0x02u
#define WHDR_INQUEUE 0x10u

#define TIME_BYTES 4u

/* WAVEFORMATEX (NAudio's WaveFormat, Pack = 2). */
typedef struct __attribute__((packed))
{
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;

/* WAVEHDR (NAudio's WaveHeader: IntPtr, int, int, IntPtr, flags, int, IntPtr, IntPtr). */
typedef struct wavehdr
{
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

/* MMTIME (NAudio's MmTime: wType, then a 4..12 byte union; only cb is used). */
typedef struct
{
    uint32_t wType;
    uint32_t cb;
    uint32_t pad;
} MMTIME;

typedef void (*wave_callback)(void *hwo, uint32_t msg, uintptr_t instance, uintptr_t param1,
                              uintptr_t param2);

struct device
{
    struct device *next_device;
    uintptr_t id;
    WAVEFORMATEX format;
    wave_callback callback;
    uintptr_t instance;
    pthread_cond_t wake;
    WAVEHDR *head;
    WAVEHDR *tail;
    uint32_t head_played;
    uint32_t position;
    unsigned generation;
    int paused;
    int closing;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct device *devices;
static uintptr_t last_id;
static uint32_t volume = 0xFFFFFFFFu;

static struct device *find_device(void *hwo)
{
    struct device *dev;
    for (dev = devices; dev != NULL; dev = dev->next_device)
        if (dev->id == (uintptr_t)hwo)
            return dev;
    return NULL;
}

static void add_ns(struct timespec *t, uint64_t ns)
{
    ns += (uint64_t)t->tv_nsec;
    t->tv_sec += (time_t)(ns / 1000000000u);
    t->tv_nsec = (long)(ns % 1000000000u);
}

/* Plays the queue: each slice of about 10 ms is counted as played when its time has passed. */
static void *device_thread(void *arg)
{
    struct device *dev = arg;
    uint32_t slice_bytes = dev->format.nAvgBytesPerSec / 100;
    struct timespec deadline;
    int clock_running = 0;

    slice_bytes -= slice_bytes % dev->format.nBlockAlign;
    if (slice_bytes == 0)
        slice_bytes = dev->format.nBlockAlign;

    pthread_mutex_lock(&lock);
    while (!dev->closing)
    {
        WAVEHDR *hdr = dev->head;
        unsigned generation = dev->generation;
        uint32_t slice;

        if (dev->paused || hdr == NULL)
        {
            clock_running = 0;
            pthread_cond_wait(&dev->wake, &lock);
            continue;
        }
        if (!clock_running)
        {
            clock_gettime(CLOCK_MONOTONIC, &deadline);
            clock_running = 1;
        }

        slice = hdr->dwBufferLength - dev->head_played;
        if (slice > slice_bytes)
            slice = slice_bytes;
        add_ns(&deadline, (uint64_t)slice * 1000000000u / dev->format.nAvgBytesPerSec);
        while (!dev->closing && !dev->paused && dev->generation == generation)
            if (pthread_cond_timedwait(&dev->wake, &lock, &deadline) == ETIMEDOUT)
                break;
        if (dev->closing || dev->paused || dev->generation != generation)
            continue;

        dev->head_played += slice;
        dev->position += slice;
        if (dev->head_played >= hdr->dwBufferLength)
        {
            wave_callback callback = dev->callback;
            uintptr_t instance = dev->instance;

            dev->head = hdr->lpNext;
            if (dev->head == NULL)
                dev->tail = NULL;
            dev->head_played = 0;
            hdr->lpNext = NULL;
            hdr->dwFlags = (hdr->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
            if (callback != NULL)
            {
                pthread_mutex_unlock(&lock);
                callback((void *)dev->id, WOM_DONE, instance, (uintptr_t)hdr, 0);
                pthread_mutex_lock(&lock);
            }
        }
    }
    pthread_mutex_unlock(&lock);

    /* waveOutClose has taken the device out of the list; nothing else refers to it. */
    pthread_cond_destroy(&dev->wake);
    free(dev);
    return NULL;
}

uint32_t waveOutGetNumDevs(void)
{
    return 1;
}

uint32_t waveOutOpen(void **phwo, uintptr_t uDeviceID, const WAVEFORMATEX *pwfx, uintptr_t dwCallback,
                     uintptr_t dwInstance, uint32_t fdwOpen)
{
    struct device *dev;
    pthread_condattr_t attr;
    pthread_attr_t thread_attr;
    pthread_t thread;
    uint32_t callback_type = fdwOpen & CALLBACK_TYPEMASK;

    if (uDeviceID != WAVE_MAPPER && uDeviceID != 0)
        return MMSYSERR_BADDEVICEID;
    if (callback_type != CALLBACK_NULL && callback_type != CALLBACK_FUNCTION)
        return MMSYSERR_INVALFLAG;
    if (phwo == NULL || pwfx == NULL)
        return MMSYSERR_INVALPARAM;
    if (pwfx->nAvgBytesPerSec == 0 || pwfx->nBlockAlign == 0)
        return WAVERR_BADFORMAT;

    dev = calloc(1, sizeof *dev);
    if (dev == NULL)
        return MMSYSERR_NOMEM;
    dev->format = *pwfx;
    dev->callback = callback_type == CALLBACK_FUNCTION ? (wave_callback)dwCallback : NULL;
    dev->instance = dwInstance;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&dev->wake, &attr);
    pthread_condattr_destroy(&attr);

    pthread_mutex_lock(&lock);
    dev->id = ++last_id;
    pthread_attr_init(&thread_attr);
    pthread_attr_setdetachstate(&thread_attr, PTHREAD_CREATE_DETACHED);
    if (pthread_create(&thread, &thread_attr, device_thread, dev) != 0)
    {
        pthread_attr_destroy(&thread_attr);
        pthread_mutex_unlock(&lock);
        pthread_cond_destroy(&dev->wake);
        free(dev);
        return MMSYSERR_NOMEM;
    }
    pthread_attr_destroy(&thread_attr);
    dev->next_device = devices;
    devices = dev;
    *phwo = (void *)dev->id;
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(void *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    uint32_t result = MMSYSERR_NOERROR;

    pthread_mutex_lock(&lock);
    if (find_device(hwo) == NULL)
        result = MMSYSERR_INVALHANDLE;
    else if (pwh == NULL || cbwh < sizeof(WAVEHDR))
        result = MMSYSERR_INVALPARAM;
    else
        pwh->dwFlags |= WHDR_PREPARED;
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t waveOutUnprepareHeader(void *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    uint32_t result = MMSYSERR_NOERROR;

    pthread_mutex_lock(&lock);
    if (find_device(hwo) == NULL)
        result = MMSYSERR_INVALHANDLE;
    else if (pwh == NULL || cbwh < sizeof(WAVEHDR))
        result = MMSYSERR_INVALPARAM;
    else if (pwh->dwFlags & WHDR_INQUEUE)
        result = WAVERR_STILLPLAYING;
    else
        pwh->dwFlags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t waveOutWrite(void *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
    struct device *dev;
    uint32_t result = MMSYSERR_NOERROR;

    pthread_mutex_lock(&lock);
    dev = find_device(hwo);
    if (dev == NULL)
        result = MMSYSERR_INVALHANDLE;
    else if (pwh == NULL || cbwh < sizeof(WAVEHDR))
        result = MMSYSERR_INVALPARAM;
    else if (!(pwh->dwFlags & WHDR_PREPARED))
        result = WAVERR_UNPREPARED;
    else if (pwh->dwFlags & WHDR_INQUEUE)
        result = WAVERR_STILLPLAYING;
    else
    {
        pwh->dwFlags = (pwh->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        pwh->lpNext = NULL;
        if (dev->tail != NULL)
            dev->tail->lpNext = pwh;
        else
            dev->head = pwh;
        dev->tail = pwh;
        pthread_cond_signal(&dev->wake);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Marks every queued buffer done and calls back WOM_DONE for each, before returning. */
uint32_t waveOutReset(void *hwo)
{
    struct device *dev;
    WAVEHDR *hdr;
    WAVEHDR *returned;
    wave_callback callback;
    uintptr_t instance;

    pthread_mutex_lock(&lock);
    dev = find_device(hwo);
    if (dev == NULL)
    {
        pthread_mutex_unlock(&lock);
        return MMSYSERR_INVALHANDLE;
    }
    returned = dev->head;
    for (hdr = returned; hdr != NULL; hdr = hdr->lpNext)
        hdr->dwFlags = (hdr->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    dev->head = NULL;
    dev->tail = NULL;
    dev->head_played = 0;
    dev->position = 0;
    dev->paused = 0;
    dev->generation++;
    callback = dev->callback;
    instance = dev->instance;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&lock);

    while (returned != NULL)
    {
        hdr = returned;
        returned = hdr->lpNext;
        hdr->lpNext = NULL;
        if (callback != NULL)
            callback(hwo, WOM_DONE, instance, (uintptr_t)hdr, 0);
    }
    return MMSYSERR_NOERROR;
}

static uint32_t set_paused(void *hwo, int paused)
{
    struct device *dev;
    uint32_t result = MMSYSERR_NOERROR;

    pthread_mutex_lock(&lock);
    dev = find_device(hwo);
    if (dev == NULL)
        result = MMSYSERR_INVALHANDLE;
    else
    {
        dev->paused = paused;
        pthread_cond_signal(&dev->wake);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t waveOutPause(void *hwo)
{
    return set_paused(hwo, 1);
}

uint32_t waveOutRestart(void *hwo)
{
    return set_paused(hwo, 0);
}

/* Buffers still queued are dropped without callbacks; the device thread frees the device. */
uint32_t waveOutClose(void *hwo)
{
    struct device **link;
    struct device *dev;

    pthread_mutex_lock(&lock);
    for (link = &devices; *link != NULL && (*link)->id != (uintptr_t)hwo; link = &(*link)->next_device)
        ;
    dev = *link;
    if (dev == NULL)
    {
        pthread_mutex_unlock(&lock);
        return MMSYSERR_INVALHANDLE;
    }
    *link = dev->next_device;
    dev->head = NULL;
    dev->tail = NULL;
    dev->closing = 1;
    pthread_cond_signal(&dev->wake);
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

/* Always answers in bytes played since open or the last reset. */
uint32_t waveOutGetPosition(void *hwo, MMTIME *pmmt, uint32_t cbmmt)
{
    struct device *dev;
    uint32_t result = MMSYSERR_NOERROR;

    pthread_mutex_lock(&lock);
    dev = find_device(hwo);
    if (dev == NULL)
        result = MMSYSERR_INVALHANDLE;
    else if (pmmt == NULL || cbmmt < 8)
        result = MMSYSERR_INVALPARAM;
    else
    {
        pmmt->wType = TIME_BYTES;
        pmmt->cb = dev->position;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* One volume for the device, as a handle or a device id (NAudio sets it before opening). */
uint32_t waveOutSetVolume(void *hwo, uint32_t dwVolume)
{
    (void)hwo;
    pthread_mutex_lock(&lock);
    volume = dwVolume;
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutGetVolume(void *hwo, uint32_t *pdwVolume)
{
    (void)hwo;
    if (pdwVolume == NULL)
        return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&lock);
    *pdwVolume = volume;
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}
