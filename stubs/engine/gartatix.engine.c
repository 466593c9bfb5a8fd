/*
 * Stand-in of the native engine gartatix.engine.dll, for running and testing the uploader where the
 * real engine cannot be had. gcc builds it into a shared library of that exact name beside the test
 * assemblies, where Mono loads it. It keeps the processing parameters, finds a session folder's start
 * time from its file names, and hands a data file back unconverted. Not part of the program.
 */
#define _DEFAULT_SOURCE
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* The layout of a one-dimensional SAFEARRAY as the caller marshals it. */
typedef struct
{
    uint32_t cElements;
    int32_t lLbound;
} SAFEARRAYBOUND;

typedef struct
{
    uint16_t cDims;
    uint16_t fFeatures;
    uint32_t cbElements;
    uint32_t cLocks;
    void *pvData;
    SAFEARRAYBOUND rgsabound[1];
} SAFEARRAY;

static double g_shift;
static double g_scale;
static int g_loadMax;
static int g_loadScaling;

void SetParameters(double shift, double scale, int loadMax, int loadScaling)
{
    g_shift = shift;
    g_scale = scale;
    g_loadMax = loadMax;
    g_loadScaling = loadScaling;
}

/*
 * pattern is "<folder>\*.dat". Returns the earliest start time, in seconds since 1970, encoded in
 * the names rdatYYMMDD_HHMMSS...dat of that folder's files, or 0 if none has one.
 */
int DetermineIdentifier(const char *pattern)
{
    char folder[4096];
    const char *slash;
    DIR *dir;
    struct dirent *entry;
    long earliest = 0;

    if (pattern == NULL)
        return 0;

    slash = strrchr(pattern, '\\');
    if (slash == NULL)
        slash = strrchr(pattern, '/');
    if (slash == NULL || (size_t)(slash - pattern) >= sizeof(folder))
        return 0;

    memcpy(folder, pattern, (size_t)(slash - pattern));
    folder[slash - pattern] = '\0';

    dir = opendir(folder);
    if (dir == NULL)
        return 0;

    while ((entry = readdir(dir)) != NULL)
    {
        struct tm start;
        int year, month, day, hour, minute, second;
        size_t length = strlen(entry->d_name);
        long seconds;

        if (length < 4 || strcmp(entry->d_name + length - 4, ".dat") != 0)
            continue;
        if (sscanf(entry->d_name, "rdat%2d%2d%2d_%2d%2d%2d", &year, &month, &day, &hour, &minute, &second) != 6)
            continue;

        memset(&start, 0, sizeof(start));
        start.tm_year = 100 + year;
        start.tm_mon = month - 1;
        start.tm_mday = day;
        start.tm_hour = hour;
        start.tm_min = minute;
        start.tm_sec = second;
        seconds = (long)timegm(&start);

        if (earliest == 0 || seconds < earliest)
            earliest = seconds;
    }

    closedir(dir);
    return (int)earliest;
}

/*
 * Returns filename's bytes, unconverted, as a one-dimensional byte SAFEARRAY; NULL if it cannot be
 * read. nextFile, level and equinox are accepted as the real engine takes them.
 */
SAFEARRAY *ConvertData(const char *filename, const char *nextFile, char level, int64_t equinox)
{
    FILE *file;
    long size;
    SAFEARRAY *array;

    (void)nextFile;
    (void)level;
    (void)equinox;

    file = filename == NULL ? NULL : fopen(filename, "rb");
    if (file == NULL)
        return NULL;

    fseek(file, 0, SEEK_END);
    size = ftell(file);
    fseek(file, 0, SEEK_SET);

    array = calloc(1, sizeof(SAFEARRAY));
    array->cDims = 1;
    array->cbElements = 1;
    array->pvData = malloc(size > 0 ? (size_t)size : 1);
    array->rgsabound[0].cElements = (uint32_t)fread(array->pvData, 1, (size_t)size, file);
    array->rgsabound[0].lLbound = 0;
    fclose(file);
    return array;
}
