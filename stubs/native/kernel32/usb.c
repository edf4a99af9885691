/* Stand-in for kernel32.dll's CreateFile, DeviceIoControl and CloseHandle on USB hubs: a hub
   opened as \\.\<name> or \\?\<name> is the file devices/<name> of the machine named by
   WINDOWS_MACHINE, one port a line, "<port> connected <class hex> <vid hex> <pid hex> [<node name
   of an attached hub>]" or "<port> empty". The IOCTL structures are laid out as usbioctl.h lays
   them out (packed). Handles are small integers. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define IOCTL_USB_GET_NODE_CONNECTION_NAME 0x220414
#define IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX 0x220448
#define USB_DEVICE_DESCRIPTOR_TYPE 1
#define USB_HUB_CLASS 0x09
#define MAX_HANDLES 64

typedef struct __attribute__((packed))
{
    uint8_t bLength;
    uint8_t bDescriptorType;
    uint16_t bcdUSB;
    uint8_t bDeviceClass;
    uint8_t bDeviceSubClass;
    uint8_t bDeviceProtocol;
    uint8_t bMaxPacketSize0;
    uint16_t idVendor;
    uint16_t idProduct;
    uint16_t bcdDevice;
    uint8_t iManufacturer;
    uint8_t iProduct;
    uint8_t iSerialNumber;
    uint8_t bNumConfigurations;
} USB_DEVICE_DESCRIPTOR;

typedef struct __attribute__((packed))
{
    uint32_t ConnectionIndex;
    USB_DEVICE_DESCRIPTOR DeviceDescriptor;
    uint8_t CurrentConfigurationValue;
    uint8_t Speed;
    uint8_t DeviceIsHub;
    uint16_t DeviceAddress;
    uint32_t NumberOfOpenPipes;
    int32_t ConnectionStatus; /* USB_CONNECTION_STATUS: 0 NoDeviceConnected, 1 DeviceConnected */
} USB_NODE_CONNECTION_INFORMATION_EX;

typedef struct __attribute__((packed))
{
    uint32_t ConnectionIndex;
    uint32_t ActualLength;
    uint16_t NodeName[];
} USB_NODE_CONNECTION_NAME;

_Static_assert(sizeof(USB_NODE_CONNECTION_INFORMATION_EX) == 35, "laid out as usbioctl.h");

/* The file behind each open handle; handle n is files[n - 1]. */
static char *files[MAX_HANDLES];

typedef struct
{
    int connected;
    unsigned int deviceClass, vendor, product;
    char node[1024];
} Port;

/* Finds the line of a port in the hub's file; 0 when the port is not there. */
static int read_port(const char *file, uint32_t index, Port *port)
{
    char line[1200], state[16];
    int number, offset, found = 0;
    FILE *hub = fopen(file, "r");

    if (hub == NULL)
        return 0;
    while (!found && fgets(line, sizeof line, hub) != NULL)
    {
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "%d %15s", &number, state) != 2 || number < 1 || (uint32_t)number != index)
            continue;
        memset(port, 0, sizeof *port);
        if (strcmp(state, "empty") == 0)
            found = 1;
        else if (sscanf(line, "%*d connected %x %x %x %n", &port->deviceClass, &port->vendor, &port->product, &offset) == 3)
        {
            found = port->connected = 1;
            sscanf(line + offset, "%1023s", port->node);
        }
    }
    fclose(hub);
    return found;
}

static const char *file_of(void *handle)
{
    intptr_t n = (intptr_t)handle;
    return n >= 1 && n <= MAX_HANDLES ? files[n - 1] : NULL;
}

void *CreateFileW(const uint16_t *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                  uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    const char *machine = getenv("WINDOWS_MACHINE");
    char name[1024], path[4096];
    size_t n = 0;
    FILE *file;

    (void)desiredAccess; (void)shareMode; (void)securityAttributes; (void)creationDisposition;
    (void)flagsAndAttributes; (void)templateFile;
    /* UTF-16 to UTF-8. */
    for (; fileName != NULL && *fileName && n < sizeof name - 4; fileName++)
    {
        uint16_t c = *fileName;
        if (c < 0x80)
            name[n++] = (char)c;
        else if (c < 0x800)
        {
            name[n++] = (char)(0xC0 | (c >> 6));
            name[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            name[n++] = (char)(0xE0 | (c >> 12));
            name[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            name[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    name[n] = 0;
    if (machine == NULL || n < 5 || (strncmp(name, "\\\\.\\", 4) != 0 && strncmp(name, "\\\\?\\", 4) != 0))
        return (void *)(intptr_t)-1;
    snprintf(path, sizeof path, "%s/devices/%s", machine, name + 4);
    if ((file = fopen(path, "r")) == NULL)
        return (void *)(intptr_t)-1;
    fclose(file);
    for (int i = 0; i < MAX_HANDLES; i++)
        if (files[i] == NULL)
        {
            files[i] = strdup(path);
            return (void *)(intptr_t)(i + 1);
        }
    return (void *)(intptr_t)-1;
}

int32_t DeviceIoControl(void *device, uint32_t ioControlCode, void *inBuffer, uint32_t inBufferSize, void *outBuffer,
                        uint32_t outBufferSize, uint32_t *bytesReturned, void *overlapped)
{
    const char *file = file_of(device);
    uint32_t index;
    Port port;

    (void)overlapped;
    if (file == NULL || inBuffer == NULL || outBuffer == NULL || inBufferSize < sizeof(uint32_t))
        return 0;
    memcpy(&index, inBuffer, sizeof index);
    if (ioControlCode == IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX)
    {
        USB_NODE_CONNECTION_INFORMATION_EX info;
        if (inBufferSize < sizeof info || outBufferSize < sizeof info || !read_port(file, index, &port))
            return 0;
        memset(&info, 0, sizeof info);
        info.ConnectionIndex = index;
        if (port.connected)
        {
            info.DeviceDescriptor.bLength = sizeof info.DeviceDescriptor;
            info.DeviceDescriptor.bDescriptorType = USB_DEVICE_DESCRIPTOR_TYPE;
            info.DeviceDescriptor.bDeviceClass = (uint8_t)port.deviceClass;
            info.DeviceDescriptor.idVendor = (uint16_t)port.vendor;
            info.DeviceDescriptor.idProduct = (uint16_t)port.product;
            info.DeviceIsHub = port.deviceClass == USB_HUB_CLASS;
            info.ConnectionStatus = 1;
        }
        memcpy(outBuffer, &info, sizeof info);
        if (bytesReturned != NULL)
            *bytesReturned = sizeof info;
        return 1;
    }
    if (ioControlCode == IOCTL_USB_GET_NODE_CONNECTION_NAME)
    {
        USB_NODE_CONNECTION_NAME header;
        size_t length, written = sizeof header;
        /* Only a port with a hub attached has a node name. */
        if (outBufferSize < sizeof header || !read_port(file, index, &port) || port.node[0] == 0)
            return 0;
        length = strlen(port.node);
        header.ConnectionIndex = index;
        header.ActualLength = (uint32_t)(sizeof header + (length + 1) * 2);
        memcpy(outBuffer, &header, sizeof header);
        /* As Windows does, a buffer too small for the name gets only the length it needs. */
        if (outBufferSize >= header.ActualLength)
        {
            uint8_t *name = (uint8_t *)outBuffer + sizeof header;
            for (size_t i = 0; i <= length; i++)
            {
                uint16_t c = (uint8_t)port.node[i];
                memcpy(name + 2 * i, &c, 2);
            }
            written = header.ActualLength;
        }
        if (bytesReturned != NULL)
            *bytesReturned = (uint32_t)written;
        return 1;
    }
    return 0;
}

int32_t CloseHandle(void *handle)
{
    intptr_t n = (intptr_t)handle;
    if (file_of(handle) == NULL)
        return 0;
    free(files[n - 1]);
    files[n - 1] = NULL;
    return 1;
}
