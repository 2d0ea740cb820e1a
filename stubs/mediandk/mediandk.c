/* Stand-in for the headset's libmediandk.so (AMediaFormat, AMediaCodec encoders, AMediaMuxer).
 * The encoders hand each queued input buffer back as an output buffer, after one codec-config
 * buffer and one format change; the muxer writes each sample to its file descriptor as a plain
 * record (int32 track, int64 time in us, int32 size, bytes). The file is no real MP4. */
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>
#include <unistd.h>

#define MAX_KEYS 32
#define NBUF 4
#define FLAG_CODEC_CONFIG 2
#define TRY_AGAIN_LATER (-1)
#define FORMAT_CHANGED (-2)

typedef struct { char name[64]; int is_str; int32_t i; char s[128]; } Entry;
typedef struct { int count; Entry e[MAX_KEYS]; } AMediaFormat;

typedef struct { int32_t offset; int32_t size; int64_t presentationTimeUs; uint32_t flags; } BufferInfo;

enum { FREE, INPUT, PENDING, OUTPUT };

typedef struct {
    pthread_mutex_t lock;
    AMediaFormat format;
    int configured, started, config_sent, format_sent;
    size_t cap;
    uint8_t *data[NBUF + 1];          /* the last one holds the codec-config bytes */
    int state[NBUF];
    BufferInfo info[NBUF];
    int queue[NBUF], qhead, qcount;   /* buffers waiting to come out, in queue order */
} AMediaCodec;

typedef struct { int fd, tracks, started; } AMediaMuxer;

static Entry *find(AMediaFormat *f, const char *name, int create) {
    for (int k = 0; k < f->count; k++)
        if (strcmp(f->e[k].name, name) == 0) return &f->e[k];
    if (!create || f->count >= MAX_KEYS) return NULL;
    Entry *e = &f->e[f->count++];
    memset(e, 0, sizeof *e);
    strncpy(e->name, name, sizeof e->name - 1);
    return e;
}

AMediaFormat *AMediaFormat_new(void) { return calloc(1, sizeof(AMediaFormat)); }
int AMediaFormat_delete(AMediaFormat *f) { free(f); return 0; }

void AMediaFormat_setInt32(AMediaFormat *f, const char *name, int32_t v) {
    Entry *e = find(f, name, 1);
    if (e) { e->is_str = 0; e->i = v; }
}

void AMediaFormat_setString(AMediaFormat *f, const char *name, const char *v) {
    Entry *e = find(f, name, 1);
    if (e) { e->is_str = 1; strncpy(e->s, v, sizeof e->s - 1); }
}

bool AMediaFormat_getInt32(AMediaFormat *f, const char *name, int32_t *out) {
    Entry *e = f ? find(f, name, 0) : NULL;
    if (!e || e->is_str) return false;
    *out = e->i;
    return true;
}

AMediaCodec *AMediaCodec_createEncoderByType(const char *mime) {
    if (!mime || (strncmp(mime, "video/", 6) != 0 && strncmp(mime, "audio/", 6) != 0)) return NULL;
    AMediaCodec *c = calloc(1, sizeof(AMediaCodec));
    pthread_mutex_init(&c->lock, NULL);
    AMediaFormat_setString(&c->format, "mime", mime);
    return c;
}

int AMediaCodec_configure(AMediaCodec *c, const AMediaFormat *fmt, void *surface, void *crypto, uint32_t flags) {
    if (!c || !fmt || c->configured) return -1;
    c->format = *fmt;
    int32_t w = 0, h = 0, max = 0;
    AMediaFormat_getInt32(&c->format, "width", &w);
    AMediaFormat_getInt32(&c->format, "height", &h);
    AMediaFormat_getInt32(&c->format, "max-input-size", &max);
    c->cap = max > 0 ? (size_t)max : (w > 0 && h > 0) ? (size_t)w * h * 3 / 2 : 1 << 20;
    /* A video encoder's input buffers hold its padded frame (see AMediaCodec_getInputFormat). */
    size_t padded = (size_t)w * ((h + 15) & ~15) * 3 / 2;
    if (w > 0 && h > 0 && c->cap < padded) c->cap = padded;
    for (int k = 0; k < NBUF; k++) c->data[k] = calloc(1, c->cap);
    c->data[NBUF] = calloc(1, 16);
    memcpy(c->data[NBUF], "codec-config", 12);
    c->configured = 1;
    return 0;
}

int AMediaCodec_start(AMediaCodec *c) {
    if (!c || !c->configured) return -1;
    c->started = 1;
    return 0;
}

int AMediaCodec_stop(AMediaCodec *c) {
    if (!c) return -1;
    pthread_mutex_lock(&c->lock);
    c->started = 0;
    c->qcount = 0;
    for (int k = 0; k < NBUF; k++) c->state[k] = FREE;
    pthread_mutex_unlock(&c->lock);
    return 0;
}

int AMediaCodec_delete(AMediaCodec *c) {
    if (!c) return -1;
    for (int k = 0; k <= NBUF; k++) free(c->data[k]);
    pthread_mutex_destroy(&c->lock);
    free(c);
    return 0;
}

ssize_t AMediaCodec_dequeueInputBuffer(AMediaCodec *c, int64_t timeoutUs) {
    ssize_t idx = TRY_AGAIN_LATER;
    pthread_mutex_lock(&c->lock);
    for (int k = 0; c->started && k < NBUF; k++)
        if (c->state[k] == FREE) { c->state[k] = INPUT; idx = k; break; }
    pthread_mutex_unlock(&c->lock);
    return idx;
}

uint8_t *AMediaCodec_getInputBuffer(AMediaCodec *c, size_t idx, size_t *outSize) {
    if (!c || idx >= NBUF || c->state[idx] != INPUT) { if (outSize) *outSize = 0; return NULL; }
    *outSize = c->cap;
    return c->data[idx];
}

int AMediaCodec_queueInputBuffer(AMediaCodec *c, size_t idx, int64_t offset, size_t size, uint64_t timeUs, uint32_t flags) {
    pthread_mutex_lock(&c->lock);
    int r = -1;
    if (idx < NBUF && c->state[idx] == INPUT && offset >= 0 && (size_t)offset + size <= c->cap) {
        c->state[idx] = PENDING;
        c->info[idx] = (BufferInfo){ (int32_t)offset, (int32_t)size, (int64_t)timeUs, flags };
        c->queue[(c->qhead + c->qcount++) % NBUF] = (int)idx;
        r = 0;
    }
    pthread_mutex_unlock(&c->lock);
    return r;
}

ssize_t AMediaCodec_dequeueOutputBuffer(AMediaCodec *c, BufferInfo *info, int64_t timeoutUs) {
    ssize_t idx = TRY_AGAIN_LATER;
    pthread_mutex_lock(&c->lock);
    if (!c->started) {
    } else if (!c->config_sent) {
        c->config_sent = 1;
        *info = (BufferInfo){ 0, 12, 0, FLAG_CODEC_CONFIG };
        idx = NBUF;
    } else if (c->qcount > 0 && !c->format_sent) {
        c->format_sent = 1;
        idx = FORMAT_CHANGED;
    } else if (c->qcount > 0) {
        idx = c->queue[c->qhead];
        c->qhead = (c->qhead + 1) % NBUF;
        c->qcount--;
        c->state[idx] = OUTPUT;
        *info = c->info[idx];
    }
    pthread_mutex_unlock(&c->lock);
    return idx;
}

uint8_t *AMediaCodec_getOutputBuffer(AMediaCodec *c, size_t idx, size_t *outSize) {
    if (!c || idx > NBUF || (idx < NBUF && c->state[idx] != OUTPUT)) { if (outSize) *outSize = 0; return NULL; }
    *outSize = idx == NBUF ? 16 : c->cap;
    return c->data[idx];
}

AMediaFormat *AMediaCodec_getOutputFormat(AMediaCodec *c) {
    AMediaFormat *f = AMediaFormat_new();
    *f = c->format;
    return f;
}

/* A video encoder's input rows are the width apart, and it pads the luma plane to 16 rows. */
AMediaFormat *AMediaCodec_getInputFormat(AMediaCodec *c) {
    AMediaFormat *f = AMediaCodec_getOutputFormat(c);
    int32_t w = 0, h = 0;
    if (AMediaFormat_getInt32(f, "width", &w) && AMediaFormat_getInt32(f, "height", &h)) {
        AMediaFormat_setInt32(f, "stride", w);
        AMediaFormat_setInt32(f, "slice-height", (h + 15) & ~15);
    }
    return f;
}

int AMediaCodec_releaseOutputBuffer(AMediaCodec *c, size_t idx, bool render) {
    if (!c || idx > NBUF) return -1;
    pthread_mutex_lock(&c->lock);
    if (idx < NBUF && c->state[idx] == OUTPUT) c->state[idx] = FREE;
    pthread_mutex_unlock(&c->lock);
    return 0;
}

AMediaMuxer *AMediaMuxer_new(int fd, int format) {
    if (fd < 0) return NULL;
    AMediaMuxer *m = calloc(1, sizeof(AMediaMuxer));
    m->fd = fd;
    return m;
}

int AMediaMuxer_delete(AMediaMuxer *m) { free(m); return 0; }

ssize_t AMediaMuxer_addTrack(AMediaMuxer *m, const AMediaFormat *format) {
    return (!m || m->started || !format) ? -1 : m->tracks++;
}

int AMediaMuxer_start(AMediaMuxer *m) {
    if (!m || m->tracks == 0 || m->started) return -1;
    m->started = 1;
    return 0;
}

int AMediaMuxer_stop(AMediaMuxer *m) {
    if (!m || !m->started) return -1;
    m->started = 0;
    return 0;
}

static int write_all(int fd, const void *p, size_t n) {
    const uint8_t *b = p;
    while (n > 0) {
        ssize_t w = write(fd, b, n);
        if (w <= 0) return -1;
        b += w;
        n -= (size_t)w;
    }
    return 0;
}

int AMediaMuxer_writeSampleData(AMediaMuxer *m, size_t track, const uint8_t *data, const BufferInfo *info) {
    if (!m || !m->started || (ssize_t)track >= m->tracks || info->size < 0) return -1;
    int32_t t = (int32_t)track, size = info->size;
    int64_t time = info->presentationTimeUs;
    if (write_all(m->fd, &t, 4) || write_all(m->fd, &time, 8) || write_all(m->fd, &size, 4)
        || write_all(m->fd, data + info->offset, (size_t)size)) return -1;
    return 0;
}
