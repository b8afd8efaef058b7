/*
 * Stand-in for an SDK / MTI filter plug-in (the library that FilterDll_t names). It converts the job
 * computed from its input: a header line that records what it was given (job id, conversion types,
 * print and accounting tickets, MTI job config file), the input with ASCII letters upper-cased, and a
 * trailer with the byte count. The converted bytes are streamed back through the filter's callback,
 * the trailer with endOfJob. When the environment names a file in SDKFILTER_RECORD, the
 * InitJobStreaming, SetJobConversionTypes, CancelStreaming and CloseStreaming calls are appended to it,
 * one line each.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "../common/utf16.h"

typedef int32_t BOOL;
typedef BOOL (*output_callback)(void *streamToken, const uint8_t *data, uint32_t bytes, BOOL endOfJob);

typedef struct {
    output_callback callback;
    void *callbackToken;
    uint32_t jobId;
    char in[256], out[256], ticket[512], accounting[512], config[512];
    int started;
    uint64_t bytes;
    volatile int cancelled;
} job_t;

/* MTI job config files set before InitJobStreaming, by callback token. */
static struct { void *token; char file[512]; } pending[32];
static pthread_mutex_t pending_lock = PTHREAD_MUTEX_INITIALIZER;

static void record(const char *format, ...)
{
    const char *path = getenv("SDKFILTER_RECORD");
    FILE *f = path ? fopen(path, "a") : NULL;
    if (f) {
        va_list args;
        va_start(args, format);
        vfprintf(f, format, args);
        va_end(args);
        fputc('\n', f);
        fclose(f);
    }
}

static BOOL emit(job_t *job, const char *data, size_t bytes, BOOL endOfJob)
{
    return job->callback(job->callbackToken, (const uint8_t *)data, (uint32_t)bytes, endOfJob);
}

/* The plug-in's input: converts the chunk and streams it back. */
static BOOL JobData(job_t *job, const uint8_t *data, uint32_t bytes, BOOL endOfJob)
{
    char line[2400];
    if (job->cancelled)
        return 0;
    if (!job->started) {
        job->started = 1;
        snprintf(line, sizeof line, "[sdkfilter job=%u in=%s out=%s ticket=%s accounting=%s config=%s]\n",
                 job->jobId, job->in, job->out, job->ticket, job->accounting, job->config);
        if (!emit(job, line, strlen(line), 0))
            return 0;
    }
    if (bytes) {
        char *converted = malloc(bytes);
        for (uint32_t i = 0; i < bytes; i++)
            converted[i] = (char)toupper(data[i]);
        BOOL more = emit(job, converted, bytes, 0);
        free(converted);
        job->bytes += bytes;
        if (!more)
            return 0;
    }
    if (endOfJob) {
        snprintf(line, sizeof line, "[end bytes=%llu]\n", (unsigned long long)job->bytes);
        return emit(job, line, strlen(line), 1);
    }
    return !job->cancelled;
}

void *InitJobStreaming(void *callback, void *callbackToken, uint32_t jobId, void **driverToken)
{
    job_t *job = calloc(1, sizeof(job_t));
    job->callback = (output_callback)callback;
    job->callbackToken = callbackToken;
    job->jobId = jobId;
    pthread_mutex_lock(&pending_lock);
    for (int i = 0; i < 32; i++) {
        if (pending[i].token == callbackToken) {
            snprintf(job->config, sizeof job->config, "%s", pending[i].file);
            pending[i].token = NULL;
        }
    }
    pthread_mutex_unlock(&pending_lock);
    *driverToken = job;
    record("InitJobStreaming job=%u config=%s", jobId, job->config);
    return (void *)JobData;
}

BOOL CancelStreaming(job_t *job)
{
    job->cancelled = 1;
    record("CancelStreaming job=%u", job->jobId);
    return 1;
}

void CloseStreaming(job_t *job)
{
    record("CloseStreaming job=%u", job->jobId);
    free(job);
}

void SetJobConversionTypes(job_t *job, const uint16_t *in, const uint16_t *out)
{
    utf16_to_utf8(in, job->in, sizeof job->in);
    utf16_to_utf8(out, job->out, sizeof job->out);
    record("SetJobConversionTypes in=%s out=%s", job->in, job->out);
}

void SetJobPrintTicket(job_t *job, const uint16_t *ticket)
{
    utf16_to_utf8(ticket, job->ticket, sizeof job->ticket);
}

void SetJobAccountingTicket(job_t *job, const uint16_t *ticket)
{
    utf16_to_utf8(ticket, job->accounting, sizeof job->accounting);
}

/* MTI: the job config file, set before InitJobStreaming with the filter's callback token. */
void SetJobConfigFile(void *callbackToken, const uint16_t *configFile)
{
    pthread_mutex_lock(&pending_lock);
    for (int i = 0; i < 32; i++) {
        if (pending[i].token == NULL || pending[i].token == callbackToken) {
            pending[i].token = callbackToken;
            utf16_to_utf8(configFile, pending[i].file, sizeof pending[i].file);
            break;
        }
    }
    pthread_mutex_unlock(&pending_lock);
}
