/* Stand-in for GpioApi.dll, the handheld device's GPIO driver, which no machine here has.
   It works on line files laid out like Linux's sysfs GPIO interface: line n is the folder gpio<n>
   under $GPIO_ROOT, or under /sys/class/gpio when GPIO_ROOT is unset. */
#include <stdio.h>
#include <stdlib.h>

static FILE *openLineFile(int nGpio, const char *name, const char *mode)
{
    const char *root = getenv("GPIO_ROOT");
    char path[4096];
    snprintf(path, sizeof path, "%s/gpio%d/%s", root ? root : "/sys/class/gpio", nGpio, name);
    return fopen(path, mode);
}

int GpioSetInput(int nGpio)
{
    FILE *direction = openLineFile(nGpio, "direction", "w");
    if (direction == NULL)
    {
        return 0;
    }
    int written = fputs("in", direction) >= 0;
    return (fclose(direction) == 0) && written;
}

int GpioGetLevel(int nGpio, int *pLevel)
{
    FILE *value = openLineFile(nGpio, "value", "r");
    if (value == NULL)
    {
        return 0;
    }
    int read = fscanf(value, "%d", pLevel) == 1;
    fclose(value);
    return read;
}
