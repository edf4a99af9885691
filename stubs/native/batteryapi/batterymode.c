/* Stand-in for the battery API library that BatteryBusiness.GetBatteryDataIdea loads from
 * Battery/64/ (the build links it there under the file name the code loads): GetBatteryMode fills
 * the battery flags from $WINDOWS_MACHINE/batterymode, the names of the set flags one a line. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Nine Win32 BOOLs, in the order the caller's BatteryInfomation declares them. */
static const char *const flag_names[] = {
    "FCC_RUNNING", "MAIN_BAT_BAD", "SECOND_BAT_BAD", "STORAGE_MODE", "ILLEGAL_BAT",
    "BAT_FAILURE", "BAT_72HRs", "FAST_CHARGE", "RESERVED_GET_MODE"
};
#define FLAG_COUNT (sizeof flag_names / sizeof flag_names[0])

/* Returns 0; with no file every flag is clear. */
int GetBatteryMode(int *flags)
{
    const char *machine = getenv("WINDOWS_MACHINE");
    char path[4096], line[256];
    FILE *file;
    size_t i;

    memset(flags, 0, FLAG_COUNT * sizeof(int));
    snprintf(path, sizeof path, "%s/batterymode", machine ? machine : ".");
    file = fopen(path, "r");
    if (!file)
        return 0;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, " \t\r\n")] = '\0';
        for (i = 0; i < FLAG_COUNT; i++)
            if (strcmp(line, flag_names[i]) == 0)
                flags[i] = 1;
    }
    fclose(file);
    return 0;
}
