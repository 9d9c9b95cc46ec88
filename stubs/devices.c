/* Stand-in for the Windows device API (setupapi.dll and cfgmgr32.dll), used only off Windows.
   It exports just the functions that src/NativeMethods.cs imports and answers them from a table of
   devices instead of hardware: the file that the environment variable DEVICE_TABLE names,
   tab-separated, one device a line, in the columns of the enum below. An empty column is a property
   the device doesn't have. Disabling or enabling a device writes its new state back to that file. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { ID, NAME, CLASS, SERVICE, DRIVER, ADDRESS, CONTAINER, SERVICE_GUID, STATE, COLUMNS };
enum { CR_SUCCESS = 0, CR_NO_SUCH_DEVNODE = 0x0D, CR_ACCESS_DENIED = 51, DN_STARTED = 0x08, CM_PROB_DISABLED = 0x16, CM_DISABLE_PERSIST = 0x08 };
enum { DEVPROP_TYPE_GUID = 0x0D, DEVPROP_TYPE_STRING = 0x12 };

typedef uint16_t wchar16;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } guid;
typedef struct { guid fmtid; uint32_t pid; } devpropkey;
typedef struct { uint32_t size; guid class_guid; uint32_t dev_inst; void *reserved; } devinfo_data;
typedef struct { char *text; uint32_t count; const char *(*rows)[COLUMNS]; } table;

/* The DEVPROPKEYs of NativeMethods, each with the column that answers it. */
static const struct { devpropkey key; int column; } properties[] = {
    { { { 0xB725F130, 0x47EF, 0x101A, { 0xA5, 0xF1, 0x02, 0x60, 0x8C, 0x9E, 0xEB, 0xAC } }, 10 }, NAME },
    { { { 0xA45C254E, 0xDF1C, 0x4EFD, { 0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0 } }, 14 }, NAME },
    { { { 0xA45C254E, 0xDF1C, 0x4EFD, { 0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0 } }, 9 }, CLASS },
    { { { 0xA45C254E, 0xDF1C, 0x4EFD, { 0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0 } }, 6 }, SERVICE },
    { { { 0xA8B865DD, 0x2E3D, 0x4094, { 0xAD, 0x97, 0xE5, 0x93, 0xA7, 0x0C, 0x75, 0xD6 } }, 5 }, DRIVER },
    { { { 0x2BD67D8B, 0x8BEB, 0x48D5, { 0x87, 0xE0, 0x6C, 0xDA, 0x34, 0x28, 0x04, 0x0A } }, 1 }, ADDRESS },
    { { { 0x8C7ED206, 0x3F8A, 0x4827, { 0xB3, 0xAB, 0xAE, 0x9E, 0x1F, 0xAE, 0xFC, 0x6C } }, 2 }, CONTAINER },
    { { { 0x2BD67D8B, 0x8BEB, 0x48D5, { 0x87, 0xE0, 0x6C, 0xDA, 0x34, 0x28, 0x04, 0x0A } }, 2 }, SERVICE_GUID },
};

static int load(table *t)
{
    const char *path = getenv("DEVICE_TABLE");
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    t->text = malloc(size + 1);
    t->text[fread(t->text, 1, size, f)] = 0;
    fclose(f);
    t->count = 0;
    t->rows = NULL;
    for (char *line = t->text, *end; line; line = end ? end + 1 : NULL) {
        if ((end = strchr(line, '\n'))) *end = 0;
        size_t length = strlen(line);
        if (length && line[length - 1] == '\r') line[--length] = 0;
        if (!length) continue;
        t->rows = realloc(t->rows, (t->count + 1) * sizeof *t->rows);
        for (int c = 0; c < COLUMNS; c++) {
            t->rows[t->count][c] = line;
            line += strcspn(line, "\t");
            if (*line) *line++ = 0;
        }
        t->count++;
    }
    return 1;
}

static void unload(table *t) { free(t->rows); free(t->text); }

static int save(const table *t)
{
    const char *path = getenv("DEVICE_TABLE");
    FILE *f = path ? fopen(path, "wb") : NULL;
    if (!f) return 0;
    for (uint32_t r = 0; r < t->count; r++)
        for (int c = 0; c < COLUMNS; c++) fprintf(f, "%s%c", t->rows[r][c], c == STATE ? '\n' : '\t');
    return fclose(f) == 0;
}

/* Devices are numbered from 1 in table order; 0 is no device. */
static const char **row(const table *t, uint32_t dev_inst) { return dev_inst >= 1 && dev_inst <= t->count ? t->rows[dev_inst - 1] : NULL; }

/* Writes UTF-8 text as UTF-16 with its terminating NUL to out, if given; returns the units needed. */
static uint32_t utf16(const char *text, wchar16 *out)
{
    uint32_t n = 0;
    for (const unsigned char *s = (const unsigned char *)text; *s;) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (out) out[n] = c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

static wchar16 upper(wchar16 c) { return c >= 'a' && c <= 'z' ? c - ('a' - 'A') : c; }

static int same_id(const wchar16 *id, const char *text)
{
    wchar16 *other = malloc(utf16(text, NULL) * sizeof *other);
    utf16(text, other);
    uint32_t i = 0;
    while (other[i] && upper(other[i]) == upper(id[i])) i++;
    int same = !other[i] && !id[i];
    free(other);
    return same;
}

static int parse_guid(const char *text, guid *g)
{
    unsigned int d[11];
    int end = 0;
    if (sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x%n", &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7], &d[8], &d[9], &d[10], &end) != 11 || text[end]) return 0;
    g->data1 = d[0];
    g->data2 = d[1];
    g->data3 = d[2];
    for (int i = 0; i < 8; i++) g->data4[i] = d[3 + i];
    return 1;
}

/* Lists every device of the table, absent ones too, whatever class, enumerator and flags ask for. */
void *SetupDiGetClassDevsW(const void *class_guid, const wchar16 *enumerator, void *parent, uint32_t flags)
{
    table *t = malloc(sizeof *t);
    if (load(t)) return t;
    free(t);
    return (void *)(intptr_t)-1;
}

int SetupDiEnumDeviceInfo(void *set, uint32_t index, devinfo_data *data)
{
    if (index >= ((table *)set)->count) return 0;
    memset(&data->class_guid, 0, sizeof data->class_guid);
    data->dev_inst = index + 1;
    return 1;
}

int SetupDiGetDeviceInstanceIdW(void *set, devinfo_data *data, wchar16 *id, uint32_t size, uint32_t *required)
{
    const char **device = row(set, data->dev_inst);
    if (!device) return 0;
    *required = utf16(device[ID], NULL);
    if (size < *required) return 0;
    utf16(device[ID], id);
    return 1;
}

int SetupDiGetDevicePropertyW(void *set, devinfo_data *data, const devpropkey *key, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required, uint32_t flags)
{
    const char **device = row(set, data->dev_inst), *value = NULL;
    int column = -1;
    *required = 0;
    for (size_t i = 0; device && i < sizeof properties / sizeof *properties; i++)
        if (!memcmp(&properties[i].key.fmtid, &key->fmtid, sizeof key->fmtid) && properties[i].key.pid == key->pid) column = properties[i].column;
    if (column < 0 || !*(value = device[column])) return 0;
    if (column == CONTAINER || column == SERVICE_GUID) {
        guid g;
        if (!parse_guid(value, &g)) return 0;
        *type = DEVPROP_TYPE_GUID;
        *required = sizeof g;
        if (!buffer || size < sizeof g) return 0;
        memcpy(buffer, &g, sizeof g);
        return 1;
    }
    *type = DEVPROP_TYPE_STRING;
    *required = utf16(value, NULL) * sizeof(wchar16);
    if (!buffer || size < *required) return 0;
    utf16(value, (wchar16 *)buffer);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    unload(set);
    free(set);
    return 1;
}

uint32_t CM_Locate_DevNodeW(uint32_t *dev_inst, const wchar16 *id, uint32_t flags)
{
    table t;
    uint32_t result = CR_NO_SUCH_DEVNODE;
    if (!load(&t)) return result;
    for (uint32_t r = 0; r < t.count && result; r++)
        if (same_id(id, t.rows[r][ID]) && strcmp(t.rows[r][STATE], "absent")) { *dev_inst = r + 1; result = CR_SUCCESS; }
    unload(&t);
    return result;
}

uint32_t CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t dev_inst, uint32_t flags)
{
    table t;
    uint32_t result = CR_NO_SUCH_DEVNODE;
    if (!load(&t)) return result;
    const char **device = row(&t, dev_inst);
    if (device && !strcmp(device[STATE], "started")) { *status = DN_STARTED; *problem = 0; result = CR_SUCCESS; }
    else if (device && !strncmp(device[STATE], "disabled", 8)) { *status = 0; *problem = CM_PROB_DISABLED; result = CR_SUCCESS; }
    unload(&t);
    return result;
}

static uint32_t set_state(uint32_t dev_inst, const char *state)
{
    table t;
    uint32_t result = CR_NO_SUCH_DEVNODE;
    if (!load(&t)) return result;
    const char **device = row(&t, dev_inst);
    if (device && strcmp(device[STATE], "absent")) {
        device[STATE] = state;
        result = save(&t) ? CR_SUCCESS : CR_ACCESS_DENIED;
    }
    unload(&t);
    return result;
}

/* A disable without CM_DISABLE_PERSIST lasts only until the next restart, which the table keeps as a
   state of its own. */
uint32_t CM_Disable_DevNode(uint32_t dev_inst, uint32_t flags) { return set_state(dev_inst, flags & CM_DISABLE_PERSIST ? "disabled" : "disabled until restart"); }

uint32_t CM_Enable_DevNode(uint32_t dev_inst, uint32_t flags) { return set_state(dev_inst, "started"); }
