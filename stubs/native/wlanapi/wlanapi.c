/* Stand-in for wlanapi.dll (Native Wifi): the connected wireless interfaces of the machine named by
   WINDOWS_MACHINE are the lines of its file "wlan", "<interface guid> <security enabled 0/1>
   <profile name>". Structures are laid out as wlanapi.h lays them out. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_SUPPORTED 50
#define ERROR_NOT_FOUND 1168
#define WLAN_MAX_NAME_LENGTH 256
#define wlan_interface_state_connected 1
#define wlan_intf_opcode_current_connection 7
#define MAX_INTERFACES 64

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct
{
    GUID InterfaceGuid;
    uint16_t strInterfaceDescription[WLAN_MAX_NAME_LENGTH];
    int32_t isState;
} WLAN_INTERFACE_INFO;

typedef struct
{
    uint32_t dwNumberOfItems;
    uint32_t dwIndex;
    WLAN_INTERFACE_INFO InterfaceInfo[];
} WLAN_INTERFACE_INFO_LIST;

typedef struct
{
    struct { uint32_t uSSIDLength; uint8_t ucSSID[32]; } dot11Ssid;
    int32_t dot11BssType;
    uint8_t dot11Bssid[6];
    int32_t dot11PhyType;
    uint32_t uDot11PhyIndex;
    uint32_t wlanSignalQuality;
    uint32_t ulRxRate;
    uint32_t ulTxRate;
} WLAN_ASSOCIATION_ATTRIBUTES;

typedef struct
{
    int32_t bSecurityEnabled;
    int32_t bOneXEnabled;
    int32_t dot11AuthAlgorithm;
    int32_t dot11CipherAlgorithm;
} WLAN_SECURITY_ATTRIBUTES;

typedef struct
{
    int32_t isState;
    int32_t wlanConnectionMode;
    uint16_t strProfileName[WLAN_MAX_NAME_LENGTH];
    WLAN_ASSOCIATION_ATTRIBUTES wlanAssociationAttributes;
    WLAN_SECURITY_ATTRIBUTES wlanSecurityAttributes;
} WLAN_CONNECTION_ATTRIBUTES;

_Static_assert(sizeof(WLAN_INTERFACE_INFO) == 532, "WLAN_INTERFACE_INFO as on Windows");
_Static_assert(sizeof(WLAN_CONNECTION_ATTRIBUTES) == 604, "WLAN_CONNECTION_ATTRIBUTES as on Windows");

typedef struct
{
    GUID guid;
    int security;
    char profile[WLAN_MAX_NAME_LENGTH * 4];
} Interface;

/* Reads "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx", braces allowed, into Windows' GUID layout. */
static int parse_guid(const char *text, GUID *guid)
{
    unsigned int d[11];
    if (*text == '{')
        text++;
    if (sscanf(text, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d[0], &d[1], &d[2], &d[3], &d[4],
               &d[5], &d[6], &d[7], &d[8], &d[9], &d[10]) != 11)
        return 0;
    guid->Data1 = d[0];
    guid->Data2 = (uint16_t)d[1];
    guid->Data3 = (uint16_t)d[2];
    for (int i = 0; i < 8; i++)
        guid->Data4[i] = (uint8_t)d[3 + i];
    return 1;
}

static int load(Interface *interfaces)
{
    const char *machine = getenv("WINDOWS_MACHINE");
    char path[4096], line[2048], guid[64];
    int count = 0, offset;
    FILE *file;

    if (machine == NULL)
        return 0;
    snprintf(path, sizeof path, "%s/wlan", machine);
    if ((file = fopen(path, "r")) == NULL)
        return 0;
    while (count < MAX_INTERFACES && fgets(line, sizeof line, file) != NULL)
    {
        Interface *item = &interfaces[count];
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "%63s %d %n", guid, &item->security, &offset) < 2 || !parse_guid(guid, &item->guid))
            continue;
        snprintf(item->profile, sizeof item->profile, "%s", line + offset);
        count++;
    }
    fclose(file);
    return count;
}

/* UTF-8 to a zero-terminated UTF-16 WCHAR array of the given length. */
static void to_wide(const char *text, uint16_t *wide, int length)
{
    const unsigned char *s = (const unsigned char *)text;
    int n = 0;
    while (*s && n < length - 2)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        for (; more > 0 && (*s & 0xC0) == 0x80; more--)
            c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000)
        {
            c -= 0x10000;
            wide[n++] = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        wide[n++] = (uint16_t)c;
    }
    wide[n] = 0;
}

uint32_t WlanOpenHandle(uint32_t clientVersion, void *reserved, uint32_t *negotiatedVersion, void **clientHandle)
{
    static uintptr_t next = 1;
    if (reserved != NULL || negotiatedVersion == NULL || clientHandle == NULL || clientVersion < 1)
        return ERROR_INVALID_PARAMETER;
    *negotiatedVersion = clientVersion > 2 ? 2 : clientVersion;
    *clientHandle = (void *)next++;
    return ERROR_SUCCESS;
}

uint32_t WlanCloseHandle(void *clientHandle, void *reserved)
{
    (void)reserved;
    return clientHandle == NULL ? ERROR_INVALID_HANDLE : ERROR_SUCCESS;
}

uint32_t WlanEnumInterfaces(void *clientHandle, void *reserved, WLAN_INTERFACE_INFO_LIST **interfaceList)
{
    Interface interfaces[MAX_INTERFACES];
    WLAN_INTERFACE_INFO_LIST *list;
    int count;

    if (clientHandle == NULL)
        return ERROR_INVALID_HANDLE;
    if (reserved != NULL || interfaceList == NULL)
        return ERROR_INVALID_PARAMETER;
    count = load(interfaces);
    list = calloc(1, sizeof *list + count * sizeof(WLAN_INTERFACE_INFO));
    if (list == NULL)
        return ERROR_NOT_ENOUGH_MEMORY;
    list->dwNumberOfItems = (uint32_t)count;
    for (int i = 0; i < count; i++)
    {
        list->InterfaceInfo[i].InterfaceGuid = interfaces[i].guid;
        list->InterfaceInfo[i].isState = wlan_interface_state_connected;
    }
    *interfaceList = list;
    return ERROR_SUCCESS;
}

uint32_t WlanQueryInterface(void *clientHandle, const GUID *interfaceGuid, int32_t opCode, void *reserved,
                            uint32_t *dataSize, void **data, int32_t *opcodeValueType)
{
    Interface interfaces[MAX_INTERFACES];
    int count;

    if (clientHandle == NULL)
        return ERROR_INVALID_HANDLE;
    if (interfaceGuid == NULL || reserved != NULL || dataSize == NULL || data == NULL)
        return ERROR_INVALID_PARAMETER;
    if (opCode != wlan_intf_opcode_current_connection)
        return ERROR_NOT_SUPPORTED;
    count = load(interfaces);
    for (int i = 0; i < count; i++)
    {
        WLAN_CONNECTION_ATTRIBUTES *connection;
        if (memcmp(&interfaces[i].guid, interfaceGuid, sizeof(GUID)) != 0)
            continue;
        if ((connection = calloc(1, sizeof *connection)) == NULL)
            return ERROR_NOT_ENOUGH_MEMORY;
        connection->isState = wlan_interface_state_connected;
        to_wide(interfaces[i].profile, connection->strProfileName, WLAN_MAX_NAME_LENGTH);
        connection->wlanSecurityAttributes.bSecurityEnabled = interfaces[i].security != 0;
        *dataSize = sizeof *connection;
        *data = connection;
        if (opcodeValueType != NULL)
            *opcodeValueType = 0; /* wlan_opcode_value_type_query_only */
        return ERROR_SUCCESS;
    }
    return ERROR_NOT_FOUND;
}

void WlanFreeMemory(void *memory)
{
    free(memory);
}
