/* Stands in for IIS Hostable Web Core (hwebcore.dll), which exists only on Windows: it checks the
   two configuration files and reports activation and shutdown, but serves nothing. Built into
   libhwebcore.so beside WorkerRole.dll, where Mono finds it for DllImport("hwebcore.dll"). */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

#define HRESULT_FILE_NOT_FOUND ((int)0x80070002)
#define HRESULT_ALREADY_RUNNING ((int)0x80070420)
#define HRESULT_NOT_ACTIVE ((int)0x80070426)

static int active;

/* CharSet.Unicode strings are UTF-16; the paths here are ASCII. */
static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i;
    for (i = 0; wide[i] && i + 1 < size; i++)
        out[i] = (char)wide[i];
    out[i] = 0;
}

int WebCoreActivate(const uint16_t *appHostConfig, const uint16_t *rootWebConfig, const uint16_t *instanceName)
{
    char app[4096], web[4096], name[256];
    narrow(appHostConfig, app, sizeof app);
    narrow(rootWebConfig, web, sizeof web);
    narrow(instanceName, name, sizeof name);
    if (active)
        return HRESULT_ALREADY_RUNNING;
    if (access(app, R_OK) != 0 || access(web, R_OK) != 0)
        return HRESULT_FILE_NOT_FOUND;
    active = 1;
    printf("Hostable Web Core stand-in: %s activated with %s and %s (serves nothing)\n", name, app, web);
    fflush(stdout);
    return 0;
}

int WebCoreShutdown(int immediate)
{
    if (!active)
        return HRESULT_NOT_ACTIVE;
    active = 0;
    printf("Hostable Web Core stand-in: shut down\n");
    fflush(stdout);
    return 0;
}
