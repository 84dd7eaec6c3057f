/*
 * Stand-in for the native ZennoriaVimbaWrapper library (no camera or Vimba C API here).
 * get_zennoria_data(camera_id, out) writes the calibration data of the camera as "key:value" lines
 * into out and returns 0, or a negative Vimba error code. The data comes from the section
 * "[<camera_id>]" of ZennoriaVimbaWrapper.settings, in the folder of this library.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

#define OUT_CAPACITY 512          /* the caller's buffer holds 512 characters */
#define VMB_ERROR_NOT_FOUND (-3)  /* no data for this camera */
#define VMB_ERROR_MORE_DATA (-9)  /* the data does not fit into the caller's buffer */
#define VMB_ERROR_OTHER (-13)     /* the settings file cannot be read */

static int settings_path(char *path, size_t size)
{
    Dl_info info;
    if (!dladdr((void *)settings_path, &info) || info.dli_fname == NULL) return -1;
    const char *slash = strrchr(info.dli_fname, '/');
    size_t dir = slash ? (size_t)(slash - info.dli_fname + 1) : 0;
    if (snprintf(path, size, "%.*sZennoriaVimbaWrapper.settings", (int)dir, info.dli_fname) >= (int)size) return -1;
    return 0;
}

int get_zennoria_data(const char *camera_id, char *out)
{
    char path[4096], line[1024];
    size_t used = 0;
    int in_section = 0, found = 0, result = 0;

    out[0] = '\0';
    if (settings_path(path, sizeof path) != 0) return VMB_ERROR_OTHER;
    FILE *file = fopen(path, "r");
    if (file == NULL) return VMB_ERROR_OTHER;

    while (fgets(line, sizeof line, file) != NULL)
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '#' || line[0] == '\0') continue;
        if (line[0] == '[')
        {
            char *end = strchr(line, ']');
            in_section = end != NULL && (size_t)(end - line - 1) == strlen(camera_id)
                         && strncmp(line + 1, camera_id, strlen(camera_id)) == 0;
            found |= in_section;
            continue;
        }
        if (!in_section) continue;
        size_t length = strlen(line);
        if (used + length + 2 > OUT_CAPACITY)
        {
            result = VMB_ERROR_MORE_DATA;
            break;
        }
        memcpy(out + used, line, length);
        used += length;
        out[used++] = '\n';
        out[used] = '\0';
    }
    fclose(file);
    if (result != 0) return result;
    return found ? 0 : VMB_ERROR_NOT_FOUND;
}
