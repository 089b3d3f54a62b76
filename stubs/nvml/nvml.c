/* Stand-in for NVML, the NVIDIA driver's library (nvml.dll), which these machines lack: only the
 * ten functions that NvmlGpuLib calls. nvmlInit_v2 reads the "driver", "cuda" and "gpu" lines of
 * stub-machine.txt in the current directory afresh (format in README.md). nvml.targets builds it
 * as libnvml.dll.so, the name under which DllImport("nvml.dll") finds it on Linux. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum {
    NVML_SUCCESS = 0,
    NVML_ERROR_UNINITIALIZED = 1,
    NVML_ERROR_INVALID_ARGUMENT = 2,
    NVML_ERROR_NOT_SUPPORTED = 3,
    NVML_ERROR_INSUFFICIENT_SIZE = 7,
    NVML_ERROR_DRIVER_NOT_LOADED = 9,
};

/* Laid out as src/Nvml.cs declares them, one byte a char. */
typedef struct {
    char busIdLegacy[16];
    unsigned int domain;
    unsigned int bus;
    unsigned int device;
    unsigned int pciDeviceId;
    unsigned int pciSubSystemId;
    char busId[32];
} nvmlPciInfo_t;

typedef struct {
    unsigned int gpu;
    unsigned int memory;
} nvmlUtilization_t;

#define MAX_GPUS 64
#define FIELD 128

/* One "gpu" line: name|bus id|temperature|gpu %|memory %; the device handle points at it. */
typedef struct {
    char name[FIELD];
    char busId[FIELD];
    char temperature[FIELD];
    char gpuRate[FIELD];
    char memoryRate[FIELD];
} gpu_t;

static int initialised;
static char driver[FIELD];
static char cuda[FIELD];
static gpu_t gpus[MAX_GPUS];
static unsigned int gpuCount;

/* The text after "word " at the start of line, or NULL. */
static const char *after(const char *line, const char *word)
{
    size_t n = strlen(word);
    return strncmp(line, word, n) == 0 && line[n] == ' ' ? line + n + 1 : NULL;
}

/* A field that is empty or "-" makes its query NVML_ERROR_NOT_SUPPORTED. */
static int supported(const char *field)
{
    return field[0] != '\0' && strcmp(field, "-") != 0;
}

static int check(const gpu_t *device)
{
    if (!initialised)
        return NVML_ERROR_UNINITIALIZED;
    return device >= gpus && device < gpus + gpuCount ? NVML_SUCCESS : NVML_ERROR_INVALID_ARGUMENT;
}

static int text(char *out, unsigned int length, const char *field)
{
    if (!supported(field))
        return NVML_ERROR_NOT_SUPPORTED;
    if (strlen(field) >= length)
        return NVML_ERROR_INSUFFICIENT_SIZE;
    strcpy(out, field);
    return NVML_SUCCESS;
}

int nvmlInit_v2(void)
{
    FILE *file = fopen("stub-machine.txt", "r");
    char line[1024];
    const char *rest;
    int loaded = 0;

    cuda[0] = '\0';
    gpuCount = 0;
    while (file && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = '\0';
        if ((rest = after(line, "driver"))) {
            snprintf(driver, FIELD, "%s", rest);
            loaded = 1;
        } else if ((rest = after(line, "cuda"))) {
            snprintf(cuda, FIELD, "%s", rest);
        } else if ((rest = after(line, "gpu")) && gpuCount < MAX_GPUS) {
            gpu_t *gpu = &gpus[gpuCount++];
            char *fields[] = { gpu->name, gpu->busId, gpu->temperature, gpu->gpuRate, gpu->memoryRate };
            for (int i = 0; i < 5; i++) {
                size_t n = strcspn(rest, "|");
                snprintf(fields[i], FIELD, "%.*s", (int)n, rest);
                rest += n + (rest[n] == '|');
            }
        }
    }
    if (file)
        fclose(file);
    initialised = loaded;
    return loaded ? NVML_SUCCESS : NVML_ERROR_DRIVER_NOT_LOADED;
}

int nvmlShutdown(void)
{
    if (!initialised)
        return NVML_ERROR_UNINITIALIZED;
    initialised = 0;
    return NVML_SUCCESS;
}

int nvmlDeviceGetCount_v2(unsigned int *deviceCount)
{
    if (!initialised)
        return NVML_ERROR_UNINITIALIZED;
    *deviceCount = gpuCount;
    return NVML_SUCCESS;
}

int nvmlSystemGetDriverVersion(char *version, unsigned int length)
{
    return initialised ? text(version, length, driver) : NVML_ERROR_UNINITIALIZED;
}

int nvmlSystemGetCudaDriverVersion_v2(int *cudaDriverVersion)
{
    if (!initialised)
        return NVML_ERROR_UNINITIALIZED;
    if (!supported(cuda))
        return NVML_ERROR_NOT_SUPPORTED;
    *cudaDriverVersion = atoi(cuda);
    return NVML_SUCCESS;
}

int nvmlDeviceGetHandleByIndex(unsigned int index, gpu_t **device)
{
    if (!initialised)
        return NVML_ERROR_UNINITIALIZED;
    if (index >= gpuCount)
        return NVML_ERROR_INVALID_ARGUMENT;
    *device = &gpus[index];
    return NVML_SUCCESS;
}

int nvmlDeviceGetName(gpu_t *device, char *name, unsigned int length)
{
    int result = check(device);
    return result == NVML_SUCCESS ? text(name, length, device->name) : result;
}

int nvmlDeviceGetTemperature(gpu_t *device, int sensorType, unsigned int *temp)
{
    int result = check(device);
    if (result != NVML_SUCCESS)
        return result;
    if (sensorType != 0) /* NVML_TEMPERATURE_GPU */
        return NVML_ERROR_INVALID_ARGUMENT;
    if (!supported(device->temperature))
        return NVML_ERROR_NOT_SUPPORTED;
    *temp = (unsigned int)strtoul(device->temperature, NULL, 10);
    return NVML_SUCCESS;
}

int nvmlDeviceGetUtilizationRates(gpu_t *device, nvmlUtilization_t *utilization)
{
    int result = check(device);
    if (result != NVML_SUCCESS)
        return result;
    if (!supported(device->gpuRate) || !supported(device->memoryRate))
        return NVML_ERROR_NOT_SUPPORTED;
    utilization->gpu = (unsigned int)strtoul(device->gpuRate, NULL, 10);
    utilization->memory = (unsigned int)strtoul(device->memoryRate, NULL, 10);
    return NVML_SUCCESS;
}

int nvmlDeviceGetPciInfo_v3(gpu_t *device, nvmlPciInfo_t *pci)
{
    int result = check(device);
    if (result != NVML_SUCCESS)
        return result;
    if (!supported(device->busId))
        return NVML_ERROR_NOT_SUPPORTED;
    memset(pci, 0, sizeof *pci);
    strncpy(pci->busIdLegacy, device->busId, sizeof pci->busIdLegacy - 1);
    return NVML_SUCCESS;
}
