/*
 * Stand-in for the native Sony camera remote SDK wrapper (libSonyCameraRemoteSdkWrapper.so).
 * It is not the vendor library: it simulates one camera on the functions that
 * 016_JallaviaHardwareSony imports (RawSonySdk.g.cs), with the same ABI. The camera keeps its
 * device properties and settings, answers with the callbacks the managed code waits for, and
 * on a shutter release writes a JPEG into the folder given by set_save_info. The picture is made
 * from the camera's state: blue ramps over the columns, green over the rows, and red is the
 * exposure level given by how long the shutter button was held (bulb mode).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <jpeglib.h>

typedef uint16_t u16;
typedef intptr_t handle_t;

typedef struct { int32_t code; u16 message[256]; } SonyResult;
typedef struct { u16 *buffer; int32_t size; } CStrOut;
typedef struct { uint32_t code; uint32_t type; uint64_t value; } DeviceProperty;

typedef struct {
    void (*on_connected)(handle_t, int32_t);
    void (*on_disconnected)(handle_t, uint32_t);
    void (*on_property_changed)(handle_t);
    void (*on_lv_property_changed)(handle_t);
    void (*on_complete_download)(handle_t, const u16 *, uint32_t);
    void (*on_warning)(handle_t, uint32_t);
    void (*on_warning_ext)(handle_t, uint32_t, int32_t, int32_t, int32_t);
    void (*on_error)(handle_t, uint32_t);
    void (*on_property_changed_codes)(handle_t, uint32_t, uint32_t *);
    void (*on_lv_property_changed_codes)(handle_t, uint32_t, uint32_t *);
    void *rest[8];
} Callbacks;

/* Codes shared with SCRSDK.cs. */
#define CR_ERROR_GENERIC 0x8000u
#define CR_ERROR_CONNECT 0x8200u
#define CR_WARNING_EXPOSURE_STARTED 0x00020011u
#define CR_DATATYPE_UINT8 0x01u
#define CR_DATATYPE_UINT16 0x02u
#define CR_DATATYPE_UINT32 0x03u
#define SETTINGS_FILE_TYPE 1u
#define PICTURE_FILE_TYPE 0u

#define IMAGE_WIDTH 9504
#define IMAGE_HEIGHT 6336
#define MAX_PROPERTIES 32
#define MAX_SETTINGS 8

static const char *DEVICE_ID = "SCRSTANDIN0F4240";
static const char *DEVICE_MODEL = "Remote SDK stand-in camera";
static const char *DEVICE_CONNECTION = "USB";

typedef struct {
    Callbacks cbs;
    int connected;
    char folder[1024];
    char prefix[256];
    int next_number;
    DeviceProperty props[MAX_PROPERTIES];
    int n_props;
    uint32_t setting_keys[MAX_SETTINGS];
    uint32_t setting_values[MAX_SETTINGS];
    int n_settings;
    struct timespec shutter_down;
    int shutter_is_down;
} Camera;

typedef struct { int n_devices; } EnumerationContext;

static int initialized;

static SonyResult result(int32_t code, const char *message)
{
    SonyResult r;
    memset(&r, 0, sizeof r);
    r.code = code;
    for (int i = 0; message && message[i] && i < 255; i++)
        r.message[i] = (u16)(unsigned char)message[i];
    return r;
}

static SonyResult ok(void) { return result(0, NULL); }

/* UTF-16 (with surrogate pairs) to UTF-8. */
static void to_utf8(const u16 *in, char *out, size_t cap)
{
    size_t o = 0;
    for (size_t i = 0; in && in[i] && o + 4 < cap; i++) {
        uint32_t c = in[i];
        if (c >= 0xD800 && c < 0xDC00 && in[i + 1] >= 0xDC00 && in[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | (c >> 6)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | (c >> 12)); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | (c >> 18)); out[o++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

/* UTF-8 to UTF-16; returns the number of code units written, without the terminator. */
static size_t to_utf16(const char *in, u16 *out, size_t cap)
{
    const unsigned char *s = (const unsigned char *)in;
    size_t o = 0;
    while (*s && o + 2 < cap) {
        uint32_t c;
        if (*s < 0x80) c = *s++;
        else if ((*s & 0xE0) == 0xC0) { c = ((s[0] & 0x1Fu) << 6) | (s[1] & 0x3Fu); s += 2; }
        else if ((*s & 0xF0) == 0xE0) { c = ((s[0] & 0x0Fu) << 12) | ((s[1] & 0x3Fu) << 6) | (s[2] & 0x3Fu); s += 3; }
        else { c = ((s[0] & 0x07u) << 18) | ((s[1] & 0x3Fu) << 12) | ((s[2] & 0x3Fu) << 6) | (s[3] & 0x3Fu); s += 4; }
        if (c >= 0x10000) { c -= 0x10000; out[o++] = (u16)(0xD800 + (c >> 10)); out[o++] = (u16)(0xDC00 + (c & 0x3FF)); }
        else out[o++] = (u16)c;
    }
    out[o] = 0;
    return o;
}

static void write_out(CStrOut *out, const char *text)
{
    if (out && out->buffer && out->size > 0) to_utf16(text, out->buffer, (size_t)out->size);
}

static DeviceProperty *find_property(Camera *cam, uint32_t code)
{
    for (int i = 0; i < cam->n_props; i++)
        if (cam->props[i].code == code) return &cam->props[i];
    return NULL;
}

static void notify_properties(Camera *cam, uint32_t *codes, uint32_t n)
{
    handle_t h = (handle_t)cam;
    if (cam->cbs.on_property_changed) cam->cbs.on_property_changed(h);
    if (cam->cbs.on_property_changed_codes) cam->cbs.on_property_changed_codes(h, n, codes);
}

static void notify_all_properties(Camera *cam)
{
    uint32_t codes[MAX_PROPERTIES];
    for (int i = 0; i < cam->n_props; i++) codes[i] = cam->props[i].code;
    notify_properties(cam, codes, (uint32_t)cam->n_props);
}

static void complete_download(Camera *cam, const char *path, uint32_t type)
{
    u16 wide[2048];
    to_utf16(path, wide, 2048);
    if (cam->cbs.on_complete_download) cam->cbs.on_complete_download((handle_t)cam, wide, type);
}

static void join_path(char *out, size_t cap, const char *folder, const char *name)
{
    size_t n = strlen(folder);
    snprintf(out, cap, "%s%s%s", folder, (n > 0 && folder[n - 1] == '/') ? "" : "/", name);
}

void sony_camera_remote_sdk_get_sdk_version(CStrOut *version) { write_out(version, "1.13.0"); }

SonyResult sony_camera_remote_sdk_init(void)
{
    initialized = 1;
    return ok();
}

void sony_camera_remote_sdk_release(void) { initialized = 0; }

SonyResult sony_camera_remote_sdk_enumerate_available_devices_begin(handle_t *context, int32_t *n_devices)
{
    if (!initialized) return result(CR_ERROR_GENERIC, "SDK not initialized");
    EnumerationContext *ctx = calloc(1, sizeof *ctx);
    ctx->n_devices = 1;
    *context = (handle_t)ctx;
    *n_devices = ctx->n_devices;
    return ok();
}

SonyResult sony_camera_remote_sdk_enumerate_available_devices_get(handle_t context, int32_t index, CStrOut *id, CStrOut *model, CStrOut *connection)
{
    EnumerationContext *ctx = (EnumerationContext *)context;
    if (!ctx || index < 0 || index >= ctx->n_devices) return result(CR_ERROR_GENERIC, "No such device");
    write_out(id, DEVICE_ID);
    write_out(model, DEVICE_MODEL);
    write_out(connection, DEVICE_CONNECTION);
    return ok();
}

void sony_camera_remote_sdk_enumerate_available_devices_end(handle_t context) { free((void *)context); }

handle_t sony_camera_remote_sdk_create_camera(Callbacks cbs)
{
    Camera *cam = calloc(1, sizeof *cam);
    cam->cbs = cbs;
    cam->next_number = 1;
    /* The properties the camera starts with, by their SCRSDK.cs codes: drive mode (1), battery
       remaining in percent (2), battery level (3), battery display unit (4). */
    static const DeviceProperty initial[] = {
        {1, CR_DATATYPE_UINT32, 1}, {2, CR_DATATYPE_UINT16, 87}, {3, CR_DATATYPE_UINT16, 3},
        {4, CR_DATATYPE_UINT8, 1},
    };
    cam->n_props = (int)(sizeof initial / sizeof initial[0]);
    memcpy(cam->props, initial, sizeof initial);
    cam->n_settings = 1;
    cam->setting_keys[0] = 0;  /* live view */
    cam->setting_values[0] = 1;
    return (handle_t)cam;
}

void sony_camera_remote_sdk_delete_camera(handle_t camera) { free((void *)camera); }

SonyResult sony_camera_remote_sdk_connect_camera(handle_t context, int32_t index, handle_t camera)
{
    EnumerationContext *ctx = (EnumerationContext *)context;
    Camera *cam = (Camera *)camera;
    if (!ctx || !cam || index < 0 || index >= ctx->n_devices) return result(CR_ERROR_CONNECT, "No such device");
    cam->connected = 1;
    if (cam->cbs.on_connected) cam->cbs.on_connected(camera, 1);
    notify_all_properties(cam);
    return ok();
}

SonyResult sony_camera_remote_sdk_disconnect_camera(handle_t camera)
{
    Camera *cam = (Camera *)camera;
    if (cam->connected) {
        cam->connected = 0;
        if (cam->cbs.on_disconnected) cam->cbs.on_disconnected(camera, 0);
    }
    return ok();
}

SonyResult sony_camera_remote_sdk_release_camera(handle_t camera)
{
    ((Camera *)camera)->connected = 0;
    return ok();
}

SonyResult sony_camera_remote_sdk_set_save_info(handle_t camera, const u16 *folder, const u16 *prefix, int32_t start)
{
    Camera *cam = (Camera *)camera;
    to_utf8(folder, cam->folder, sizeof cam->folder);
    to_utf8(prefix, cam->prefix, sizeof cam->prefix);
    cam->next_number = start;
    return ok();
}

SonyResult sony_camera_remote_sdk_get_device_properties(handle_t camera, const uint32_t *codes, int32_t n_codes, DeviceProperty *props, int32_t n_props, int32_t *n_written)
{
    Camera *cam = (Camera *)camera;
    if (!cam->connected) return result(CR_ERROR_GENERIC, "Camera not connected");
    int written = 0;
    /* Only the codes this camera supports are answered, in the order they were asked for. */
    for (int i = 0; i < n_codes && written < n_props; i++) {
        DeviceProperty *p = find_property(cam, codes[i]);
        if (p) props[written++] = *p;
    }
    *n_written = written;
    return ok();
}

SonyResult sony_camera_remote_sdk_set_device_property(handle_t camera, uint32_t code, uint32_t type, uint64_t value)
{
    Camera *cam = (Camera *)camera;
    if (!cam->connected) return result(CR_ERROR_GENERIC, "Camera not connected");
    DeviceProperty *p = find_property(cam, code);
    if (!p) return result(CR_ERROR_GENERIC, "Property not supported");
    p->type = type;
    p->value = value;
    notify_properties(cam, &code, 1);
    return ok();
}

SonyResult sony_camera_remote_sdk_get_device_setting(handle_t camera, uint32_t key, uint32_t *value)
{
    Camera *cam = (Camera *)camera;
    for (int i = 0; i < cam->n_settings; i++)
        if (cam->setting_keys[i] == key) { *value = cam->setting_values[i]; return ok(); }
    return result(CR_ERROR_GENERIC, "Setting not supported");
}

SonyResult sony_camera_remote_sdk_set_device_setting(handle_t camera, uint32_t key, uint32_t value)
{
    Camera *cam = (Camera *)camera;
    for (int i = 0; i < cam->n_settings; i++)
        if (cam->setting_keys[i] == key) { cam->setting_values[i] = value; return ok(); }
    return result(CR_ERROR_GENERIC, "Setting not supported");
}

SonyResult sony_camera_remote_sdk_shutter_button_down(handle_t camera)
{
    Camera *cam = (Camera *)camera;
    if (!cam->connected) return result(CR_ERROR_GENERIC, "Camera not connected");
    clock_gettime(CLOCK_MONOTONIC, &cam->shutter_down);
    cam->shutter_is_down = 1;
    return ok();
}

static int write_picture(const char *path, int red)
{
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    struct jpeg_compress_struct c;
    struct jpeg_error_mgr err;
    c.err = jpeg_std_error(&err);
    jpeg_create_compress(&c);
    jpeg_stdio_dest(&c, f);
    c.image_width = IMAGE_WIDTH;
    c.image_height = IMAGE_HEIGHT;
    c.input_components = 3;
    c.in_color_space = JCS_RGB;
    jpeg_set_defaults(&c);
    jpeg_set_quality(&c, 95, TRUE);
    for (int i = 0; i < 3; i++) c.comp_info[i].h_samp_factor = c.comp_info[i].v_samp_factor = 1;
    jpeg_start_compress(&c, TRUE);
    unsigned char *row = malloc(IMAGE_WIDTH * 3);
    while (c.next_scanline < c.image_height) {
        int y = (int)c.next_scanline;
        for (int x = 0; x < IMAGE_WIDTH; x++) {
            row[3 * x] = (unsigned char)red;
            row[3 * x + 1] = (unsigned char)(y * 255 / (IMAGE_HEIGHT - 1));
            row[3 * x + 2] = (unsigned char)(x * 255 / (IMAGE_WIDTH - 1));
        }
        JSAMPROW rows[1] = {row};
        jpeg_write_scanlines(&c, rows, 1);
    }
    jpeg_finish_compress(&c);
    jpeg_destroy_compress(&c);
    free(row);
    fclose(f);
    return 1;
}

SonyResult sony_camera_remote_sdk_shutter_button_up(handle_t camera)
{
    Camera *cam = (Camera *)camera;
    if (!cam->connected || !cam->shutter_is_down) return result(CR_ERROR_GENERIC, "Shutter button is not down");
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    cam->shutter_is_down = 0;
    long exposure_ms = (now.tv_sec - cam->shutter_down.tv_sec) * 1000 + (now.tv_nsec - cam->shutter_down.tv_nsec) / 1000000;
    if (cam->cbs.on_warning) cam->cbs.on_warning(camera, CR_WARNING_EXPOSURE_STARTED);
    /* One level step per 16 ms held, saturating like a sensor. */
    int red = exposure_ms / 16 > 255 ? 255 : (int)(exposure_ms / 16);
    char name[300], path[1400];
    snprintf(name, sizeof name, "%s%05d.JPG", cam->prefix, cam->next_number++);
    join_path(path, sizeof path, cam->folder, name);
    if (!write_picture(path, red)) return result(CR_ERROR_GENERIC, "Cannot write the picture");
    complete_download(cam, path, PICTURE_FILE_TYPE);
    return ok();
}

/* The settings file holds one line per property: code, type and value. */
SonyResult sony_camera_remote_sdk_download_settings_file(handle_t camera, const u16 *folder, const u16 *file_name)
{
    Camera *cam = (Camera *)camera;
    char dir[1024], name[256], path[1400];
    to_utf8(folder, dir, sizeof dir);
    to_utf8(file_name, name, sizeof name);
    join_path(path, sizeof path, dir, name);
    FILE *f = fopen(path, "w");
    if (!f) return result(CR_ERROR_GENERIC, "Cannot write the settings file");
    for (int i = 0; i < cam->n_props; i++)
        fprintf(f, "%u %u %llu\n", cam->props[i].code, cam->props[i].type, (unsigned long long)cam->props[i].value);
    fclose(f);
    complete_download(cam, path, SETTINGS_FILE_TYPE);
    return ok();
}

SonyResult sony_camera_remote_sdk_upload_settings_file(handle_t camera, const u16 *full_path)
{
    Camera *cam = (Camera *)camera;
    char path[1400];
    to_utf8(full_path, path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return result(CR_ERROR_GENERIC, "Cannot read the settings file");
    unsigned code, type;
    unsigned long long value;
    while (fscanf(f, "%u %u %llu", &code, &type, &value) == 3) {
        DeviceProperty *p = find_property(cam, code);
        if (p) { p->type = type; p->value = value; }
    }
    fclose(f);
    notify_all_properties(cam);
    return ok();
}
