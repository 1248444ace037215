/*
 * STAND-IN: the native compositor (ValreTroCompositor.dll) that the server's CompositorDriver loads,
 * and kernel32's LoadLibrary, GetProcAddress and FreeLibrary that it is loaded with (036's App.config
 * maps those three here under Mono; kernel32's other functions are not mapped). The compositor is a
 * renderer: this one keeps its sources, layout, background and output, ticks at the output's refresh
 * rate, reports the size of the uncompressed frames it is given and a background file it cannot open,
 * and hands out each tick's composited frames in the output buffer the driver gave it. It renders
 * nothing into them, decodes nothing, and makes no thumbnails or play reports.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

/* kernel32: a Windows name "X.dll" is the "libX.so" beside this library. */
void *LoadLibrary(const char *name)
{
    size_t length = strlen(name);
    Dl_info self;
    if (length > 4 && strcasecmp(name + length - 4, ".dll") == 0 && dladdr((void *)LoadLibrary, &self)) {
        const char *slash = strrchr(self.dli_fname, '/');
        int folder = slash ? (int)(slash - self.dli_fname + 1) : 0;
        char path[4096];
        snprintf(path, sizeof path, "%.*slib%.*s.so", folder, self.dli_fname, (int)(length - 4), name);
        void *module = dlopen(path, RTLD_NOW);
        if (module)
            return module;
    }
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

/* The compositor. */
#define MAX_SOURCES 32

typedef void (*tick_callback)(void);
typedef void (*frame_callback)(void *buffer, int output0Offset, int output1Offset, int pixelFormat, int width, int height, int doDMA);
typedef void (*resolution_callback)(int sourceIndex, uint32_t width, uint32_t height);
typedef void (*play_report_callback)(int channel, void *report);
typedef void (*thumbnail_callback)(int sourceIndex, const void *jpeg, int length);
typedef void (*background_failure_callback)(const char *fileName);

/* One window of a layout, as the driver packs WindowData. */
#pragma pack(push, 1)
struct window {
    int32_t x, y, width, height;
    uint8_t transparency;
    int32_t source_type, source_index, source_width, source_height;
    float source_clip_left, source_clip_right, source_clip_top, source_clip_bottom;
    int32_t window_clip_left, window_clip_right, window_clip_top, window_clip_bottom;
    uint8_t border_thickness, border_red, border_green, border_blue;
    int32_t rotation;
    double brightness, contrast, hue, saturation, gamma;
    float buffering_indicator;
};
#pragma pack(pop)

struct source {
    int used, type;
    uint32_t width, height, reported_width, reported_height;
};

struct compositor {
    /* Recursive: the driver's callbacks call back in on the ticking thread. Held while they run,
       so a call from another thread returns only once no callback uses what it changes. */
    pthread_mutex_t lock;
    pthread_t thread;
    int started, running;
    tick_callback on_tick;
    frame_callback on_frame;
    resolution_callback on_resolution;
    play_report_callback on_play_report;
    thumbnail_callback on_thumbnail;
    background_failure_callback on_background_failure;
    int width, height, outputs, pixel_format, buffer_size;
    float refresh_rate;
    void *buffer;
    struct source sources[MAX_SOURCES];
    int window_count, cut_out_count;
    char failed_background[4096];
};

/* A source in use (of that type, unless type is -1). */
static int is_source(struct compositor *c, int index, int type)
{
    pthread_mutex_lock(&c->lock);
    int known = index >= 0 && index < MAX_SOURCES && c->sources[index].used && (type < 0 || c->sources[index].type == type);
    pthread_mutex_unlock(&c->lock);
    return known;
}

static void tick(struct compositor *c)
{
    if (c->on_tick)
        c->on_tick();
    for (int i = 0; i < MAX_SOURCES; i++) {
        struct source *s = &c->sources[i];
        if (s->used && (s->width != s->reported_width || s->height != s->reported_height) && c->on_resolution) {
            s->reported_width = s->width;
            s->reported_height = s->height;
            c->on_resolution(i, s->width, s->height);
        }
    }
    if (c->failed_background[0] && c->on_background_failure) {
        c->on_background_failure(c->failed_background);
        c->failed_background[0] = 0;
    }
    if (c->buffer && c->on_frame)
        c->on_frame(c->buffer, 0, c->outputs > 1 ? c->buffer_size / c->outputs : 0, c->pixel_format, c->width, c->height, 1);
}

static void *run(void *argument)
{
    struct compositor *c = argument;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    for (;;) {
        pthread_mutex_lock(&c->lock);
        int running = c->running;
        long period = (long)(1e9 / (c->refresh_rate > 0 ? c->refresh_rate : 60));
        pthread_mutex_unlock(&c->lock);
        if (!running)
            return NULL;
        next.tv_nsec += period;
        while (next.tv_nsec >= 1000000000) {
            next.tv_nsec -= 1000000000;
            next.tv_sec++;
        }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        pthread_mutex_lock(&c->lock);
        if (c->running)
            tick(c);
        pthread_mutex_unlock(&c->lock);
    }
}

struct compositor *compositor_create(void)
{
    struct compositor *c = calloc(1, sizeof *c);
    pthread_mutexattr_t attributes;
    pthread_mutexattr_init(&attributes);
    pthread_mutexattr_settype(&attributes, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&c->lock, &attributes);
    pthread_mutexattr_destroy(&attributes);
    return c;
}

void compositor_destroy(struct compositor *c)
{
    pthread_mutex_lock(&c->lock);
    c->running = 0;
    pthread_mutex_unlock(&c->lock);
    if (c->started)
        pthread_join(c->thread, NULL);
    pthread_mutex_destroy(&c->lock);
    free(c);
}

int compositor_set_callbacks(struct compositor *c, tick_callback on_tick, frame_callback on_frame, resolution_callback on_resolution,
                             play_report_callback on_play_report, thumbnail_callback on_thumbnail, background_failure_callback on_background_failure)
{
    pthread_mutex_lock(&c->lock);
    c->on_tick = on_tick;
    c->on_frame = on_frame;
    c->on_resolution = on_resolution;
    c->on_play_report = on_play_report;
    c->on_thumbnail = on_thumbnail;
    c->on_background_failure = on_background_failure;
    pthread_mutex_unlock(&c->lock);
    return 0;
}

/* Output k of outputs is written at k * bufferSize / outputs; the first output starts the ticks. */
int compositor_set_output(struct compositor *c, int width, int height, int outputs, float refreshRate, int pixelFormat, void *buffer, int bufferSize)
{
    if (width <= 0 || height <= 0 || outputs <= 0 || !buffer || bufferSize <= 0)
        return -1;
    pthread_mutex_lock(&c->lock);
    c->width = width;
    c->height = height;
    c->outputs = outputs;
    c->refresh_rate = refreshRate;
    c->pixel_format = pixelFormat;
    c->buffer = buffer;
    c->buffer_size = bufferSize;
    int result = 0;
    if (!c->started) {
        c->running = 1;
        result = pthread_create(&c->thread, NULL, run, c) == 0 ? 0 : -1;
        c->started = result == 0;
    }
    pthread_mutex_unlock(&c->lock);
    return result;
}

/* The source's index, or -1 when all are taken. */
int compositor_add_source(struct compositor *c, int sourceType)
{
    pthread_mutex_lock(&c->lock);
    int index = 0;
    while (index < MAX_SOURCES && c->sources[index].used)
        index++;
    if (index < MAX_SOURCES)
        c->sources[index] = (struct source){ .used = 1, .type = sourceType };
    pthread_mutex_unlock(&c->lock);
    return index < MAX_SOURCES ? index : -1;
}

int compositor_remove_source(struct compositor *c, int sourceIndex)
{
    pthread_mutex_lock(&c->lock);
    int known = is_source(c, sourceIndex, -1);
    if (known)
        c->sources[sourceIndex].used = 0;
    pthread_mutex_unlock(&c->lock);
    return known ? 0 : -1;
}

/* Compressed media (video or audio) of a source of type 0; dropped, as nothing is decoded. */
int compositor_add_media(struct compositor *c, int sourceIndex, const uint8_t *data, int length, int isHeader, int isAudio, int64_t timestamp, int resetRequested)
{
    return is_source(c, sourceIndex, 0) && (data || length == 0) && length >= 0 ? 0 : -1;
}

/* A playback command (play, pause, volume, mute, ...) for a compressed source. */
int compositor_media_control(struct compositor *c, int sourceIndex, int command, int64_t parameter)
{
    return is_source(c, sourceIndex, 0) ? 0 : -1;
}

/* An uncompressed frame of a source of any type (a compressed source shows frames too, such as shared
   photos); its size is reported on the next tick when it changed. */
int compositor_add_frame(struct compositor *c, int sourceIndex, const void *image, int pixelFormat, int stride, int width, int height, int resetLayout)
{
    pthread_mutex_lock(&c->lock);
    int known = is_source(c, sourceIndex, -1) && image && width > 0 && height > 0;
    if (known) {
        c->sources[sourceIndex].width = (uint32_t)width;
        c->sources[sourceIndex].height = (uint32_t)height;
    }
    pthread_mutex_unlock(&c->lock);
    return known ? 0 : -1;
}

/* Refused (-1) when the window size is not this compositor's or a window shows no source of it. */
int compositor_set_layout(struct compositor *c, const struct window *windows, int windowCount, int windowSize, const int32_t *cutOuts, int cutOutCount)
{
    if (windowSize != (int)sizeof(struct window) || windowCount < 0 || cutOutCount < 0)
        return -1;
    pthread_mutex_lock(&c->lock);
    int accepted = 1;
    for (int i = 0; i < windowCount && accepted; i++)
        accepted = is_source(c, windows[i].source_index, windows[i].source_type);
    if (accepted) {
        c->window_count = windowCount;
        c->cut_out_count = cutOutCount;
    }
    pthread_mutex_unlock(&c->lock);
    return accepted ? 0 : -1;
}

/* A file that cannot be opened is reported through the background failure callback. */
int compositor_set_background(struct compositor *c, const char *fileName)
{
    FILE *file = fopen(fileName, "rb");
    pthread_mutex_lock(&c->lock);
    if (file)
        fclose(file);
    else
        snprintf(c->failed_background, sizeof c->failed_background, "%s", fileName);
    pthread_mutex_unlock(&c->lock);
    return 0;
}
