/* Stands in for Windows' Core Audio capture device, which Mono reaches through ole32.dll's
   CoCreateInstance: one microphone whose sound is the 16-bit PCM WAV file named by
   MIXVOICE_MICROPHONE_WAV, offered at the pace of the clock from each Start, then silence. Without
   a readable file there is no microphone. Only the interfaces and slots MixVoice calls are here. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define E_NOTIMPL (long)0x80004001
#define E_NOINTERFACE (long)0x80004002
#define E_INVALIDARG (long)0x80070057
#define E_NOTFOUND (long)0x80070490
#define REGDB_E_CLASSNOTREG (long)0x80040154
#define AUDCLNT_E_UNSUPPORTED_FORMAT (long)0x88890008
#define AUDCLNT_S_BUFFER_EMPTY 0x08890001

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_MMDeviceEnumerator = { 0xBCDE0395, 0xE52F, 0x467C, { 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E } };
static const GUID IID_IMMDeviceEnumerator = { 0xA95664D2, 0x9614, 0x4F35, { 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6 } };
static const GUID IID_IMMDevice = { 0xD666063F, 0x1587, 0x4E43, { 0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F } };
static const GUID IID_IMMDeviceCollection = { 0x0BD7A1BE, 0x7A1A, 0x44DB, { 0x83, 0x97, 0xCC, 0x53, 0x92, 0x38, 0x7B, 0x5E } };
static const GUID IID_IPropertyStore = { 0x886D8EEB, 0x8CF2, 0x4446, { 0x8D, 0x02, 0xCD, 0xBA, 0x1D, 0xBD, 0xCF, 0x99 } };
static const GUID IID_IAudioClient = { 0x1CB9AD4C, 0xDBFA, 0x4C32, { 0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2 } };
static const GUID IID_IAudioCaptureClient = { 0xC8ADBD64, 0xE71E, 0x48A0, { 0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17 } };
/* PKEY_Device_FriendlyName is property 14 of this set. */
static const GUID FriendlyNameSet = { 0xA45C254E, 0xDF1C, 0x4EFD, { 0x80, 0x20, 0x67, 0xD1, 0x46, 0xA8, 0x50, 0xE0 } };
static const char Id[] = "{0.0.1.00000000}.{wav}", Name[] = "WAV file microphone";

/* Every object: its vtable first, as COM callers expect. Audio clients hold the file, capture
   clients their audio client. */
struct object {
    void *const *vtable; const GUID *iid; int refs; struct object *client;
    char *file, *format, *data, *silence; uint32_t frames, position; int64_t start;
};

static long add(struct object *o) { return __sync_add_and_fetch(&o->refs, 1); }
static long release(struct object *o)
{
    long refs = __sync_sub_and_fetch(&o->refs, 1);
    if (!refs) { if (o->client) release(o->client); free(o->file); free(o->silence); free(o); }
    return refs;
}
static long query(struct object *o, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, o->iid, sizeof(GUID))) { *out = 0; return E_NOINTERFACE; }
    add(o); *out = o; return 0;
}
static long unused(void) { return E_NOTIMPL; }
static struct object *make(void *const *vtable, const GUID *iid)
{
    struct object *o = calloc(1, sizeof *o);
    o->vtable = vtable; o->iid = iid; o->refs = 1;
    return o;
}
static uint16_t field(const char *at) { uint16_t value; memcpy(&value, at, 2); return value; }
static uint32_t rate(struct object *o) { uint32_t value; memcpy(&value, o->format + 4, 4); return value; }

/* Reads the whole file, read anew each time so a changed variable or file counts at once. */
static int load(struct object *o)
{
    const char *path = getenv("MIXVOICE_MICROPHONE_WAV");
    FILE *f = path ? fopen(path, "rb") : 0;
    if (!f) return 0;
    long size = fseek(f, 0, SEEK_END) ? -1 : ftell(f);
    rewind(f);
    o->file = malloc(size > 0 ? size : 1);
    int ok = size >= 12 && fread(o->file, 1, size, f) == (size_t)size && !memcmp(o->file, "RIFF", 4) && !memcmp(o->file + 8, "WAVE", 4);
    fclose(f);
    uint32_t length;
    for (long at = 12; ok && at + 8 <= size; at += 8 + length + (length & 1))
    {
        memcpy(&length, o->file + at + 4, 4);
        if (length > size - at - 8) length = size - at - 8;
        if (!memcmp(o->file + at, "fmt ", 4) && length >= 16) o->format = o->file + at + 8;
        if (!memcmp(o->file + at, "data", 4) && o->format) { o->data = o->file + at + 8; o->frames = length / field(o->format + 12); }
    }
    /* Tag 1 with 16 bits and a block of one sample a channel: 16-bit PCM, the only format the stand-in plays. */
    return ok && o->data && field(o->format) == 1 && field(o->format + 14) == 16 && field(o->format + 2) && field(o->format + 12) == 2 * field(o->format + 2) && rate(o);
}
static int present(void) { struct object o = { 0 }; int ok = load(&o); free(o.file); return ok; }
/* Returned strings are freed by the caller with free (Mono's CoTaskMemFree). */
static uint16_t *wide(const char *text)
{
    size_t n = strlen(text) + 1;
    uint16_t *s = malloc(2 * n);
    for (size_t i = 0; i < n; i++) s[i] = (unsigned char)text[i];
    return s;
}
static int64_t now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000000000LL + t.tv_nsec; }

/* IAudioCaptureClient: what has elapsed since Start and not yet been taken, 10 ms at a time. */
static uint32_t ready(struct object *o)
{
    struct object *c = o->client;
    if (!c->start) return 0;
    uint32_t r = rate(c), elapsed = (uint32_t)((now() - c->start) * r / 1000000000LL) - c->position, packet = r / 100;
    if (c->position < c->frames && elapsed > c->frames - c->position) elapsed = c->frames - c->position;
    return elapsed < packet ? elapsed : packet;
}
static long next_packet(struct object *o, uint32_t *frames) { *frames = ready(o); return 0; }
static long get_buffer(struct object *o, char **data, uint32_t *frames, uint32_t *flags, uint64_t *position, uint64_t *counter)
{
    struct object *c = o->client;
    uint32_t n = ready(o), block = field(c->format + 12);
    *frames = n; *position = c->position; *flags = 0;
    *counter = (c->start + (int64_t)c->position * 1000000000LL / rate(c)) / 100;
    /* After the file's end the microphone hears silence (AUDCLNT_BUFFERFLAGS_SILENT). */
    if (c->position >= c->frames) { *data = o->silence; *flags = 2; }
    else *data = c->data + (size_t)c->position * block;
    return n ? 0 : AUDCLNT_S_BUFFER_EMPTY;
}
static long release_buffer(struct object *o, uint32_t frames) { o->client->position += frames; return 0; }
static void *const capture_client[] = { query, add, release, get_buffer, release_buffer, next_packet };

/* IAudioClient over the file's own format, so the caller resamples it. */
static long initialize(struct object *o, int mode, int flags, int64_t duration, int64_t period, const char *format, const GUID *session)
{
    return memcmp(format, o->format, 16) ? AUDCLNT_E_UNSUPPORTED_FORMAT : 0;
}
static long mix_format(struct object *o, char **format)
{
    *format = calloc(1, 18);
    memcpy(*format, o->format, 16);
    return 0;
}
/* Each Start plays the file from its beginning. */
static long start(struct object *o) { o->position = 0; o->start = now(); return 0; }
static long stop(struct object *o) { o->start = 0; return 0; }
static long service(struct object *o, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IAudioCaptureClient, sizeof(GUID))) { *out = 0; return E_NOINTERFACE; }
    struct object *c = make(capture_client, &IID_IAudioCaptureClient);
    add(o); c->client = o; c->silence = calloc(rate(o) / 100 + 1, field(o->format + 12));
    *out = c; return 0;
}
static void *const audio_client[] = { query, add, release, initialize, unused, unused, unused, unused, mix_format, unused, start, stop, unused, unused, service };

/* IPropertyStore: the friendly name as a VT_LPWSTR; other properties are empty (VT_EMPTY). */
static long get_value(struct object *o, const char *key, uint16_t *value)
{
    memset(value, 0, 24);
    uint32_t id; memcpy(&id, key + 16, 4);
    if (!memcmp(key, &FriendlyNameSet, sizeof(GUID)) && id == 14) { uint16_t *name = wide(Name); value[0] = 31; memcpy(value + 4, &name, sizeof name); }
    return 0;
}
static void *const property_store[] = { query, add, release, unused, unused, get_value };

/* IMMDevice */
static long activate(struct object *o, const GUID *iid, int context, void *parameters, void **out)
{
    *out = 0;
    if (memcmp(iid, &IID_IAudioClient, sizeof(GUID))) return E_NOINTERFACE;
    struct object *c = make(audio_client, &IID_IAudioClient);
    if (!load(c)) { release(c); return E_NOTFOUND; }
    *out = c; return 0;
}
static long open_store(struct object *o, int access, void **out) { *out = make(property_store, &IID_IPropertyStore); return 0; }
static long get_id(struct object *o, uint16_t **id) { *id = wide(Id); return 0; }
static void *const device[] = { query, add, release, activate, open_store, get_id };

/* IMMDeviceCollection: the file's microphone, or nothing; frames holds the count. */
static long count(struct object *o, uint32_t *n) { *n = o->frames; return 0; }
static long item(struct object *o, uint32_t i, void **out)
{
    if (i >= o->frames) { *out = 0; return E_INVALIDARG; }
    *out = make(device, &IID_IMMDevice); return 0;
}
static void *const collection[] = { query, add, release, count, item };

/* IMMDeviceEnumerator: flow 1 is eCapture, 2 eAll; state 1 is DEVICE_STATE_ACTIVE. */
static long endpoints(struct object *o, int flow, int states, void **out)
{
    struct object *c = make(collection, &IID_IMMDeviceCollection);
    c->frames = flow >= 1 && (states & 1) && present();
    *out = c; return 0;
}
static long default_endpoint(struct object *o, int flow, int role, void **out)
{
    *out = flow == 1 && present() ? make(device, &IID_IMMDevice) : 0;
    return *out ? 0 : E_NOTFOUND;
}
static long get_device(struct object *o, const uint16_t *id, void **out)
{
    size_t i = 0;
    while (Id[i] && id[i] == (unsigned char)Id[i]) i++;
    /* Any other id names no endpoint here, as flow 0 (eRender) does. */
    return default_endpoint(o, !Id[i] && !id[i] ? 1 : 0, 0, out);
}
static void *const enumerator[] = { query, add, release, endpoints, default_endpoint, get_device };

long CoCreateInstance(const GUID *clsid, void *outer, unsigned context, const GUID *iid, void **out)
{
    *out = 0;
    if (memcmp(clsid, &CLSID_MMDeviceEnumerator, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    struct object *o = make(enumerator, &IID_IMMDeviceEnumerator);
    long result = query(o, iid, out);
    release(o);
    return result;
}
