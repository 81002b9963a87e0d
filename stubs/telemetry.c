/* Stand-in for the game's telemetry plugin (telemetry.dll). GetTelemetryData returns the current
   text of the file named by the environment variable TELEMETRY_DATA, read again on each call,
   or an empty string when it is unset or missing. Whoever plays the game writes that file. */
#include <stdio.h>
#include <stdlib.h>

static char data[65536];

const char *GetTelemetryData(void)
{
    const char *path = getenv("TELEMETRY_DATA");
    FILE *file = path ? fopen(path, "rb") : NULL;
    size_t length = 0;
    if (file) {
        length = fread(data, 1, sizeof data - 1, file);
        fclose(file);
    }
    data[length] = '\0';
    return data;
}
