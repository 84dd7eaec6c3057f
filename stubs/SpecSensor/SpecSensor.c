/*
 * Stand-in for the native SpecSensor SDK that Jallavia.Hardware.Dorvolor.SpecSensorLib loads with
 * DllImport("SpecSensor.dll"); not the vendor's library. It simulates line cameras: it keeps the
 * features the driver gets and sets, advances Acquisition.FrameCounter by itself at the frame rate
 * while acquiring, and fills each frame from those features (exposure, frame number, pixel, band,
 * shutter). Strings are UTF-16 (uint16_t), bools one byte, handle 0 is the system.
 * Built with gcc by SpecSensor.StandIn.csproj into the output as libSpecSensor.dll.so, a name .NET
 * probes on Linux for "SpecSensor.dll".
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <uchar.h>

typedef uint16_t wc;
typedef int (*data_cb)(void *buf, int64_t size, int64_t frame_no, void *ctx);

enum {
    OK = 0, E_NOT_LOADED = -1, E_HANDLE = -2, E_FEATURE = -3, E_RANGE = -4, E_TYPE = -5,
    E_INDEX = -6, E_BUFFER = -7, E_TIMEOUT = -700, E_ABORTED = -701, E_NOT_ACQUIRING = -706
};

#define RING_FRAMES 64
#define MAX_DATA_NUMBER 4095

typedef struct {
    const char *name;
    int width, height; /* sensor pixels and bands */
} model_t;

static const model_t models[] = { { "SimCam-A", 32, 16 }, { "SimCam-B", 64, 8 } };
#define MODEL_COUNT 2

typedef struct {
    const model_t *model;
    pthread_mutex_t lock;
    int initialized, shutter_open, acquiring;
    int bin_spatial, bin_spectral; /* enum indices: factor 1 << index */
    double exposure_ms, frame_rate, temperature;
    char calibration[1024], playback[1024];
    int64_t counter_base;       /* FrameCounter when acquisition started */
    double start_time;          /* seconds, monotonic */
    int64_t last_delivered;     /* FrameCounter of the last frame handed out */
    data_cb callback;
    void *callback_ctx;
    pthread_t callback_thread;
    int callback_running;
} device_t;

static int loaded;

static double now_s(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void to_ascii(const wc *s, char *out, size_t cap)
{
    size_t i = 0;
    for (; s && s[i] && i + 1 < cap; i++) out[i] = (char)s[i];
    out[i] = 0;
}

static void to_wide(const char *s, wc *out, int cap)
{
    int i = 0;
    if (cap <= 0) return;
    for (; s[i] && i + 1 < cap; i++) out[i] = (wc)(unsigned char)s[i];
    out[i] = 0;
}

#define FEATURE(f) char name[256]; to_ascii(f, name, sizeof name)
#define IS(s) (strcmp(name, s) == 0)
#define DEV(h) device_t *d = (device_t *)(h); if (!loaded) return E_NOT_LOADED; if (!d) return E_HANDLE

static int width(const device_t *d) { return d->model->width >> d->bin_spatial; }
static int height(const device_t *d) { return d->model->height >> d->bin_spectral; }
static double wavelength(const device_t *d, int band)
{
    int f = 1 << d->bin_spectral;
    return 400.0 + 10.0 * (band * f + (f - 1) / 2.0);
}

/* FrameCounter: advances at the frame rate while acquiring. Caller holds the lock. */
static int64_t counter(const device_t *d)
{
    if (!d->acquiring) return d->counter_base;
    return d->counter_base + (int64_t)((now_s() - d->start_time) * d->frame_rate);
}

/* Frame content (BIL, 16-bit little endian): band b row of pixels x. Caller holds the lock. */
static void fill_frame(const device_t *d, uint8_t *buf, int64_t frame_no)
{
    int w = width(d), h = height(d);
    for (int b = 0; b < h; b++)
        for (int x = 0; x < w; x++) {
            int64_t v = d->shutter_open
                ? (int64_t)(d->exposure_ms * 100 + 0.5) + frame_no + x + 50 * b
                : 10 + x;
            if (v > MAX_DATA_NUMBER) v = MAX_DATA_NUMBER;
            buf[2 * (b * w + x)] = (uint8_t)(v & 0xff);
            buf[2 * (b * w + x) + 1] = (uint8_t)(v >> 8);
        }
}

/* Waits for the next frame and copies it. Called without the lock held. */
static int next_frame(device_t *d, uint8_t *buf, int64_t *size, int64_t *frame_no, int64_t timeout_ms)
{
    double deadline = now_s() + timeout_ms / 1000.0;
    pthread_mutex_lock(&d->lock);
    for (;;) {
        if (!d->acquiring) { pthread_mutex_unlock(&d->lock); return E_NOT_ACQUIRING; }
        int64_t c = counter(d);
        if (c - d->last_delivered > RING_FRAMES) d->last_delivered = c - RING_FRAMES;
        if (c > d->last_delivered) break;
        double next = d->start_time + (d->last_delivered + 1 - d->counter_base) / d->frame_rate;
        double wake = next < deadline ? next : deadline;
        double t = now_s();
        if (t >= deadline) { pthread_mutex_unlock(&d->lock); return E_TIMEOUT; }
        pthread_mutex_unlock(&d->lock);
        double s = wake - t + 0.0002;
        struct timespec ts = { (time_t)s, (long)((s - (time_t)s) * 1e9) };
        nanosleep(&ts, NULL);
        pthread_mutex_lock(&d->lock);
    }
    int64_t bytes = (int64_t)width(d) * height(d) * 2;
    if (*size < bytes) { pthread_mutex_unlock(&d->lock); return E_BUFFER; }
    d->last_delivered++;
    fill_frame(d, buf, d->last_delivered);
    *size = bytes;
    *frame_no = d->last_delivered;
    pthread_mutex_unlock(&d->lock);
    return OK;
}

static void *callback_loop(void *arg)
{
    device_t *d = arg;
    int64_t cap = (int64_t)d->model->width * d->model->height * 2;
    uint8_t *buf = malloc(cap);
    for (;;) {
        pthread_mutex_lock(&d->lock);
        int run = d->callback_running;
        data_cb cb = d->callback;
        void *ctx = d->callback_ctx;
        pthread_mutex_unlock(&d->lock);
        if (!run) break;
        int64_t size = cap, frame_no = 0;
        if (next_frame(d, buf, &size, &frame_no, 100) == OK && cb) cb(buf, size, frame_no, ctx);
    }
    free(buf);
    return NULL;
}

static void start_acquisition(device_t *d)
{
    d->start_time = now_s();
    d->last_delivered = d->counter_base;
    d->acquiring = 1;
    if (d->callback && !d->callback_running) {
        d->callback_running = 1;
        pthread_create(&d->callback_thread, NULL, callback_loop, d);
    }
}

static void stop_acquisition(device_t *d)
{
    d->counter_base = counter(d);
    d->acquiring = 0;
    if (d->callback_running) {
        d->callback_running = 0;
        pthread_mutex_unlock(&d->lock);
        pthread_join(d->callback_thread, NULL);
        pthread_mutex_lock(&d->lock);
    }
}

/* ------------------------------------------------------------------ library */

int SI_Load(const wc *license) { (void)license; loaded = 1; return OK; }
int SI_Unload(void) { loaded = 0; return OK; }

int SI_Open(int index, void **handle)
{
    if (!loaded) return E_NOT_LOADED;
    if (index < 0 || index >= MODEL_COUNT) return E_INDEX;
    device_t *d = calloc(1, sizeof *d);
    d->model = &models[index];
    pthread_mutex_init(&d->lock, NULL);
    d->shutter_open = 1;
    d->exposure_ms = 5.0;
    d->frame_rate = 100.0;
    d->temperature = 25.0;
    *handle = d;
    return OK;
}

int SI_Close(void *h)
{
    DEV(h);
    pthread_mutex_lock(&d->lock);
    stop_acquisition(d);
    pthread_mutex_unlock(&d->lock);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return OK;
}

const wc *SI_GetErrorString(int code)
{
    switch (code) {
    case OK: return u"Success";
    case E_NOT_LOADED: return u"Library not loaded";
    case E_HANDLE: return u"Invalid handle";
    case E_FEATURE: return u"Feature not implemented";
    case E_RANGE: return u"Value out of range";
    case E_TYPE: return u"Feature has another type or is read only";
    case E_INDEX: return u"Index out of range";
    case E_BUFFER: return u"Buffer too small";
    case E_TIMEOUT: return u"Wait timed out";
    case E_ABORTED: return u"Acquisition aborted";
    case E_NOT_ACQUIRING: return u"Acquisition not in progress";
    default: return u"Unknown error";
    }
}

/* ------------------------------------------------------------------ features */

static const char *const readable[] = {
    "Camera.ExposureTime", "Camera.FrameRate", "Camera.Image.Width", "Camera.Image.Height",
    "Camera.Image.SizeBytes", "Camera.WavelengthTable", "Camera.MaxDataNumber", "Camera.Binning.Spatial",
    "Camera.Binning.Spectral", "Camera.Temperature", "Camera.Shutter.IsOpen", "Camera.CalibrationPack",
    "Grabber.PlaybackFile", "Acquisition.FrameCounter", "Acquisition.Acquiring", "Initialize",
    "Acquisition.Start", "Acquisition.Stop", "Acquisition.RingBuffer.Sync", "Acquisition.FrameCounter.Reset",
    "Camera.OpenShutter", "Camera.CloseShutter", NULL };

static int implemented(void *h, const char *name)
{
    if (!h) return strcmp(name, "DeviceCount") == 0 || strcmp(name, "DeviceName") == 0;
    for (int i = 0; readable[i]; i++) if (strcmp(readable[i], name) == 0) return 1;
    return 0;
}

static int is_flag(void *h, const wc *f, uint8_t *out, int writable)
{
    if (!loaded) return E_NOT_LOADED;
    FEATURE(f);
    int impl = implemented(h, name);
    if (writable < 0) { *out = (uint8_t)impl; return OK; }
    if (!impl) return E_FEATURE;
    int w = IS("Camera.ExposureTime") || IS("Camera.FrameRate") || IS("Camera.Binning.Spatial") ||
            IS("Camera.Binning.Spectral") || IS("Camera.CalibrationPack") || IS("Grabber.PlaybackFile");
    *out = (uint8_t)(writable ? w : !w);
    return OK;
}

int SI_IsImplemented(void *h, const wc *f, uint8_t *out) { return is_flag(h, f, out, -1); }
int SI_IsWritable(void *h, const wc *f, uint8_t *out) { return is_flag(h, f, out, 1); }
int SI_IsReadOnly(void *h, const wc *f, uint8_t *out) { return is_flag(h, f, out, 0); }
int SI_IsReadable(void *h, const wc *f, uint8_t *out)
{
    if (!loaded) return E_NOT_LOADED;
    FEATURE(f);
    *out = (uint8_t)implemented(h, name);
    return OK;
}

int SI_GetFeatureType(void *h, const wc *f, wc *out, int cap)
{
    if (!loaded) return E_NOT_LOADED;
    FEATURE(f);
    if (!implemented(h, name)) return E_FEATURE;
    const char *type = "Command";
    if (IS("Camera.ExposureTime") || IS("Camera.FrameRate") || IS("Camera.Temperature")) type = "Float";
    else if (IS("Camera.Shutter.IsOpen") || IS("Acquisition.Acquiring")) type = "Boolean";
    else if (IS("Camera.WavelengthTable") || IS("Camera.Binning.Spatial") || IS("Camera.Binning.Spectral") ||
             IS("DeviceName")) type = "Enumeration";
    else if (IS("Camera.CalibrationPack") || IS("Grabber.PlaybackFile")) type = "String";
    else if (IS("DeviceCount") || IS("Acquisition.FrameCounter") || IS("Camera.MaxDataNumber") ||
             strncmp(name, "Camera.Image.", 13) == 0) type = "Integer";
    to_wide(type, out, cap);
    return OK;
}

int SI_GetInt(void *h, const wc *f, int64_t *out)
{
    if (!loaded) return E_NOT_LOADED;
    FEATURE(f);
    if (!h) {
        if (IS("DeviceCount")) { *out = MODEL_COUNT; return OK; }
        return E_FEATURE;
    }
    device_t *d = h;
    int rc = OK;
    pthread_mutex_lock(&d->lock);
    if (IS("Camera.Image.Width")) *out = width(d);
    else if (IS("Camera.Image.Height")) *out = height(d);
    else if (IS("Camera.Image.SizeBytes")) *out = (int64_t)width(d) * height(d) * 2;
    else if (IS("Camera.MaxDataNumber")) *out = MAX_DATA_NUMBER;
    else if (IS("Acquisition.FrameCounter")) *out = counter(d);
    else rc = implemented(h, name) ? E_TYPE : E_FEATURE;
    pthread_mutex_unlock(&d->lock);
    return rc;
}

int SI_GetIntMax(void *h, const wc *f, int64_t *out)
{
    DEV(h);
    FEATURE(f);
    if (IS("Camera.Image.Width")) { *out = d->model->width; return OK; }
    if (IS("Camera.Image.Height")) { *out = d->model->height; return OK; }
    if (IS("Camera.MaxDataNumber")) { *out = MAX_DATA_NUMBER; return OK; }
    return implemented(h, name) ? E_TYPE : E_FEATURE;
}

int SI_SetInt(void *h, const wc *f, int64_t v)
{
    DEV(h);
    FEATURE(f);
    (void)v;
    return implemented(h, name) ? E_TYPE : E_FEATURE;
}

static int float_range(device_t *d, const char *name, double *min, double *max)
{
    if (IS("Camera.ExposureTime")) {
        *min = 0.05;
        *max = 1000.0 / d->frame_rate; /* no longer than one frame period */
        if (*max > 100.0) *max = 100.0;
        return OK;
    }
    if (IS("Camera.FrameRate")) { *min = 1.0; *max = 500.0; return OK; }
    if (IS("Camera.Temperature")) { *min = -40.0; *max = 80.0; return OK; }
    return E_FEATURE;
}

static int get_float(void *h, const wc *f, double *out, int which)
{
    DEV(h);
    FEATURE(f);
    double min, max;
    pthread_mutex_lock(&d->lock);
    int rc = float_range(d, name, &min, &max);
    if (rc == OK)
        *out = which < 0 ? min : which > 0 ? max :
               IS("Camera.ExposureTime") ? d->exposure_ms :
               IS("Camera.FrameRate") ? d->frame_rate : d->temperature;
    else if (implemented(h, name)) rc = E_TYPE;
    pthread_mutex_unlock(&d->lock);
    return rc;
}

int SI_GetFloat(void *h, const wc *f, double *out) { return get_float(h, f, out, 0); }
int SI_GetFloatMin(void *h, const wc *f, double *out) { return get_float(h, f, out, -1); }
int SI_GetFloatMax(void *h, const wc *f, double *out) { return get_float(h, f, out, 1); }

int SI_SetFloat(void *h, const wc *f, double v)
{
    DEV(h);
    FEATURE(f);
    double min, max;
    pthread_mutex_lock(&d->lock);
    int rc = float_range(d, name, &min, &max);
    if (rc == OK && (IS("Camera.Temperature"))) rc = E_TYPE;
    else if (rc == OK && (v < min - 1e-9 || v > max + 1e-9)) rc = E_RANGE;
    else if (rc == OK && IS("Camera.FrameRate") && d->exposure_ms > 1000.0 / v + 1e-9) rc = E_RANGE;
    else if (rc == OK) {
        if (IS("Camera.ExposureTime")) d->exposure_ms = v;
        else {
            if (d->acquiring) { /* keep the counter continuous across a rate change */
                d->counter_base = counter(d);
                d->last_delivered = d->last_delivered < d->counter_base ? d->last_delivered : d->counter_base;
                d->start_time = now_s();
            }
            d->frame_rate = v;
        }
    }
    else if (implemented(h, name)) rc = E_TYPE;
    pthread_mutex_unlock(&d->lock);
    return rc;
}

int SI_GetBool(void *h, const wc *f, uint8_t *out)
{
    DEV(h);
    FEATURE(f);
    pthread_mutex_lock(&d->lock);
    int rc = OK;
    if (IS("Camera.Shutter.IsOpen")) *out = (uint8_t)d->shutter_open;
    else if (IS("Acquisition.Acquiring")) *out = (uint8_t)d->acquiring;
    else rc = implemented(h, name) ? E_TYPE : E_FEATURE;
    pthread_mutex_unlock(&d->lock);
    return rc;
}

int SI_SetBool(void *h, const wc *f, uint8_t v)
{
    DEV(h);
    FEATURE(f);
    (void)v;
    return implemented(h, name) ? E_TYPE : E_FEATURE;
}

static const char *const binnings[] = { "1", "2", "4" };

static int enum_count(const device_t *d, const char *name, int *count)
{
    if (!d) { if (IS("DeviceName")) { *count = MODEL_COUNT; return OK; } return E_FEATURE; }
    if (IS("Camera.WavelengthTable")) { *count = height(d); return OK; }
    if (IS("Camera.Binning.Spatial")) { *count = 3; return OK; }
    if (IS("Camera.Binning.Spectral")) { *count = 2; return OK; }
    return E_FEATURE;
}

int SI_GetEnumCount(void *h, const wc *f, int *out)
{
    if (!loaded) return E_NOT_LOADED;
    FEATURE(f);
    device_t *d = h;
    if (d) pthread_mutex_lock(&d->lock);
    int rc = enum_count(d, name, out);
    if (d) pthread_mutex_unlock(&d->lock);
    return rc != OK && implemented(h, name) ? E_TYPE : rc;
}

int SI_GetEnumStringByIndex(void *h, const wc *f, int i, wc *out, int cap)
{
    if (!loaded) return E_NOT_LOADED;
    FEATURE(f);
    device_t *d = h;
    int count;
    char text[64];
    if (d) pthread_mutex_lock(&d->lock);
    int rc = enum_count(d, name, &count);
    if (rc == OK && (i < 0 || i >= count)) rc = E_INDEX;
    if (rc == OK) {
        if (!d) strcpy(text, models[i].name);
        else if (IS("Camera.WavelengthTable")) {
            /* fixed-point text, two decimals, independent of the C locale */
            long hundredths = (long)(wavelength(d, i) * 100 + 0.5);
            char *p = text + sizeof text - 1;
            *p = 0;
            for (int k = 0; k < 2; k++, hundredths /= 10) *--p = (char)('0' + hundredths % 10);
            *--p = '.';
            do { *--p = (char)('0' + hundredths % 10); hundredths /= 10; } while (hundredths);
            memmove(text, p, strlen(p) + 1);
        }
        else strcpy(text, binnings[i]);
        to_wide(text, out, cap);
    }
    if (d) pthread_mutex_unlock(&d->lock);
    return rc;
}

int SI_GetEnumIndex(void *h, const wc *f, int *out)
{
    DEV(h);
    FEATURE(f);
    if (IS("Camera.Binning.Spatial")) { *out = d->bin_spatial; return OK; }
    if (IS("Camera.Binning.Spectral")) { *out = d->bin_spectral; return OK; }
    return implemented(h, name) ? E_TYPE : E_FEATURE;
}

int SI_SetEnumIndex(void *h, const wc *f, int i)
{
    DEV(h);
    FEATURE(f);
    int count, rc;
    pthread_mutex_lock(&d->lock);
    rc = enum_count(d, name, &count);
    if (rc == OK && IS("Camera.WavelengthTable")) rc = E_TYPE;
    else if (rc == OK && (i < 0 || i >= count)) rc = E_INDEX;
    else if (rc == OK && d->acquiring) rc = E_TYPE; /* the image size cannot change while acquiring */
    else if (rc == OK) { if (IS("Camera.Binning.Spatial")) d->bin_spatial = i; else d->bin_spectral = i; }
    pthread_mutex_unlock(&d->lock);
    return rc;
}

int SI_GetString(void *h, const wc *f, wc *out, int cap)
{
    DEV(h);
    FEATURE(f);
    if (IS("Camera.CalibrationPack")) { to_wide(d->calibration, out, cap); return OK; }
    if (IS("Grabber.PlaybackFile")) { to_wide(d->playback, out, cap); return OK; }
    return implemented(h, name) ? E_TYPE : E_FEATURE;
}

int SI_SetString(void *h, const wc *f, const wc *v)
{
    DEV(h);
    FEATURE(f);
    if (IS("Camera.CalibrationPack")) { to_ascii(v, d->calibration, sizeof d->calibration); return OK; }
    if (IS("Grabber.PlaybackFile")) { to_ascii(v, d->playback, sizeof d->playback); return OK; }
    return implemented(h, name) ? E_TYPE : E_FEATURE;
}

int SI_Command(void *h, const wc *f)
{
    DEV(h);
    FEATURE(f);
    int rc = OK;
    pthread_mutex_lock(&d->lock);
    if (IS("Initialize")) d->initialized = 1;
    else if (!d->initialized) rc = E_HANDLE;
    else if (IS("Acquisition.Start")) { if (!d->acquiring) start_acquisition(d); }
    else if (IS("Acquisition.Stop")) { if (d->acquiring) stop_acquisition(d); }
    else if (IS("Acquisition.RingBuffer.Sync")) d->last_delivered = counter(d);
    else if (IS("Acquisition.FrameCounter.Reset")) {
        d->counter_base = 0;
        d->last_delivered = 0;
        d->start_time = now_s();
    }
    else if (IS("Camera.OpenShutter")) d->shutter_open = 1;
    else if (IS("Camera.CloseShutter")) d->shutter_open = 0;
    else rc = implemented(h, name) ? E_TYPE : E_FEATURE;
    pthread_mutex_unlock(&d->lock);
    return rc;
}

/* ------------------------------------------------------------------ frames */

int SI_CreateBuffer(void *h, int64_t size, void **buf)
{
    DEV(h);
    if (size <= 0) return E_RANGE;
    *buf = calloc(1, (size_t)size);
    return *buf ? OK : E_BUFFER;
}

int SI_DisposeBuffer(void *h, void *buf)
{
    DEV(h);
    free(buf);
    return OK;
}

int SI_Wait(void *h, uint8_t *buf, int64_t *size, int64_t *frame_no, int64_t timeout_ms)
{
    DEV(h);
    return next_frame(d, buf, size, frame_no, timeout_ms);
}

int SI_RegisterDataCallback(void *h, data_cb cb, void *ctx)
{
    DEV(h);
    pthread_mutex_lock(&d->lock);
    d->callback = cb;
    d->callback_ctx = ctx;
    if (d->acquiring && !d->callback_running) {
        d->callback_running = 1;
        pthread_create(&d->callback_thread, NULL, callback_loop, d);
    }
    pthread_mutex_unlock(&d->lock);
    return OK;
}

int SI_UnregisterDataCallback(void *h)
{
    DEV(h);
    pthread_mutex_lock(&d->lock);
    d->callback = NULL;
    if (d->callback_running) {
        d->callback_running = 0;
        pthread_mutex_unlock(&d->lock);
        pthread_join(d->callback_thread, NULL);
        pthread_mutex_lock(&d->lock);
    }
    pthread_mutex_unlock(&d->lock);
    return OK;
}

/* Feature callbacks are accepted and never fired: no feature of the stand-in changes by itself
   except the frame counter, which the driver polls. */
int SI_RegisterFeatureCallback(void *h, const wc *f, void *cb, void *ctx)
{
    (void)h; (void)f; (void)cb; (void)ctx;
    return loaded ? OK : E_NOT_LOADED;
}

int SI_UnregisterFeatureCallback(void *h, const wc *f, void *cb)
{
    (void)h; (void)f; (void)cb;
    return loaded ? OK : E_NOT_LOADED;
}
