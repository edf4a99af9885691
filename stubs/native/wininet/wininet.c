/* Stand-in for wininet.dll: InternetGetConnectedState reads the connection flags of the machine
   named by WINDOWS_MACHINE from its file "internet" (a number, e.g. 2 for LAN); with no such file
   the machine is offline. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

#define INTERNET_CONNECTION_MODEM 0x01
#define INTERNET_CONNECTION_LAN 0x02
#define INTERNET_CONNECTION_PROXY 0x04

int32_t InternetGetConnectedState(uint32_t *flags, uint32_t reserved)
{
    const char *machine = getenv("WINDOWS_MACHINE");
    char path[4096];
    unsigned long value = 0;
    FILE *file;

    (void)reserved;
    *flags = 0;
    if (machine == NULL)
        return 0;
    snprintf(path, sizeof path, "%s/internet", machine);
    file = fopen(path, "r");
    if (file == NULL)
        return 0;
    if (fscanf(file, "%lu", &value) != 1)
        value = 0;
    fclose(file);
    *flags = (uint32_t)value;
    /* Connected when a modem, a LAN or a proxy carries the connection. */
    return (value & (INTERNET_CONNECTION_MODEM | INTERNET_CONNECTION_LAN | INTERNET_CONNECTION_PROXY)) != 0;
}
