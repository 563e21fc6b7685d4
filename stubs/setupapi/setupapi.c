/* Stand-in for the four setupapi.dll functions that Program.cs calls, since this machine has
 * neither SetupAPI nor its devices. The devices come from the text file named by the environment
 * variable SETUPAPI_DEVICES, one a line: the setup class GUID in braces, then the hardware IDs
 * separated by spaces (none: the device has no hardware-ID property). Errors are the Win32 codes,
 * handed on through errno, which .NET reads as the last Win32 error. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define DIGCF_ALLCLASSES 0x4
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define INVALID_HANDLE_VALUE ((void *)-1)

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID classGuid; uint32_t devInst; void *reserved; } SP_DEVINFO_DATA;
typedef struct { GUID classGuid; uint16_t ids[1024]; uint32_t idsSize; } Device; /* ids: room for any line's IDs */
typedef struct { uint32_t count; Device devices[]; } DeviceList;

static int done(int error, int result)
{
    errno = error;
    return result;
}

void *SetupDiGetClassDevsW(const GUID *classGuid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *file = NULL;
    char line[1024];
    if (path != NULL && (file = fopen(path, "r")) == NULL) {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    DeviceList *list = calloc(1, sizeof(DeviceList));
    while (file != NULL && fgets(line, sizeof line, file) != NULL) {
        Device device = { 0 };
        GUID *g = &device.classGuid;
        int used = 0;
        if (sscanf(line, " {%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx}%n", &g->data1, &g->data2,
                   &g->data3, &g->data4[0], &g->data4[1], &g->data4[2], &g->data4[3], &g->data4[4],
                   &g->data4[5], &g->data4[6], &g->data4[7], &used) < 11 || used == 0)
            continue;
        if (!(flags & DIGCF_ALLCLASSES) && memcmp(g, classGuid, sizeof(GUID)) != 0)
            continue;
        /* The IDs become a REG_MULTI_SZ: each ends in a NUL, and one more NUL ends the list. */
        uint32_t n = 0;
        for (char *id = strtok(line + used, " \t\r\n"); id != NULL; id = strtok(NULL, " \t\r\n")) {
            while (*id)
                device.ids[n++] = (unsigned char)*id++;
            device.ids[n++] = 0;
        }
        if (n > 0) {
            device.ids[n++] = 0;
            device.idsSize = n * sizeof(uint16_t);
        }
        list = realloc(list, sizeof(DeviceList) + (list->count + 1) * sizeof(Device));
        list->devices[list->count++] = device;
    }
    if (file != NULL)
        fclose(file);
    errno = 0;
    return list;
}

int SetupDiEnumDeviceInfo(DeviceList *list, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
    if (list == NULL || list == INVALID_HANDLE_VALUE)
        return done(ERROR_INVALID_HANDLE, 0);
    if (memberIndex >= list->count)
        return done(ERROR_NO_MORE_ITEMS, 0);
    data->classGuid = list->devices[memberIndex].classGuid;
    data->devInst = memberIndex;
    return done(0, 1);
}

int SetupDiGetDeviceRegistryPropertyW(DeviceList *list, SP_DEVINFO_DATA *data, uint32_t property,
                                      uint32_t *dataType, void *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    if (list == NULL || list == INVALID_HANDLE_VALUE || data->devInst >= list->count)
        return done(ERROR_INVALID_HANDLE, 0);
    Device *device = &list->devices[data->devInst];
    if (property != SPDRP_HARDWAREID || device->idsSize == 0)
        return done(ERROR_INVALID_DATA, 0);
    *requiredSize = device->idsSize;
    if (bufferSize < device->idsSize)
        return done(ERROR_INSUFFICIENT_BUFFER, 0);
    memcpy(buffer, device->ids, device->idsSize);
    *dataType = REG_MULTI_SZ;
    return done(0, 1);
}

int SetupDiDestroyDeviceInfoList(DeviceList *list)
{
    if (list == NULL || list == INVALID_HANDLE_VALUE)
        return done(ERROR_INVALID_HANDLE, 0);
    free(list);
    return done(0, 1);
}
