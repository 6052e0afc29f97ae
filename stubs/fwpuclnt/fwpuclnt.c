/*
 * Stand-in for Windows' fwpuclnt.dll (the Windows Filtering Platform management API) on
 * machines without Windows, so the kill switch's own code (KillSwitch, KillSwitchPlanner,
 * Wfp.cs and its marshalling) can run. It filters nothing.
 *
 * Build: gcc -shared -fPIC -o fwpuclnt.dll.so fwpuclnt.c  (fwpuclnt.dll.so is the name .NET
 * probes for DllImport("fwpuclnt.dll") off Windows; the service build does this on Linux and
 * puts the library beside the service).
 *
 * Exports exactly the 16 functions MiriLio.Service/src/Wfp.cs imports, with the x64 layouts
 * Wfp.cs marshals. Provider, sublayer and filters are kept in a text state file, so they outlive
 * the process as non-dynamic WFP objects do: $MIRILIO_WFP_STATE, else MiriLio/wfp.state under
 * $XDG_DATA_HOME or ~/.local/share (beside the service log). A transaction works on a copy that
 * commit writes and abort drops; outside one, each change is written at once. Errors are WFP's.
 */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/stat.h>

#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_PROVIDER_NOT_FOUND 0x80320005u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_E_TXN_IN_PROGRESS 0x8032000Bu
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define ERROR_FILE_NOT_FOUND 2u
#define ERROR_ACCESS_DENIED 5u

/* Condition value types Wfp.cs uses. */
enum { FWP_UINT8 = 1, FWP_UINT16 = 2, FWP_UINT32 = 3, FWP_UINT64 = 4, FWP_BYTE_BLOB_TYPE = 12,
       FWP_V4_ADDR_MASK = 256, FWP_V6_ADDR_MASK = 257 };

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint16_t *name, *description; } DISPLAY_DATA;
typedef struct { uint32_t size; uint8_t *data; } BYTE_BLOB;
typedef struct { uint32_t type; union { uint8_t u8; uint16_t u16; uint32_t u32; uint64_t *u64; BYTE_BLOB *blob; uint32_t *v4; uint8_t *v6; }; } VALUE;
typedef struct { GUID key; DISPLAY_DATA display; uint32_t flags; BYTE_BLOB data; uint16_t *serviceName; } PROVIDER;
typedef struct { GUID key; DISPLAY_DATA display; uint32_t flags; GUID *providerKey; BYTE_BLOB data; uint16_t weight; } SUBLAYER;
typedef struct { GUID field; uint32_t match; VALUE value; } CONDITION;
typedef struct { uint32_t type; GUID filterType; } ACTION;
typedef struct {
    GUID key; DISPLAY_DATA display; uint32_t flags; GUID *providerKey; BYTE_BLOB data;
    GUID layer, subLayer; VALUE weight; uint32_t numConditions; CONDITION *conditions;
    ACTION action; union { uint64_t raw; GUID providerContextKey; } context;
    GUID *reserved; uint64_t id; VALUE effectiveWeight;
} FILTER;

/* The offsets FindOurFilters reads (Marshal.OffsetOf on Wfp.FwpmFilter0). */
_Static_assert(offsetof(FILTER, subLayer) == 80 && offsetof(FILTER, action) == 128 && sizeof(FILTER) == 200,
               "FWPM_FILTER0 x64 layout");

typedef struct { GUID key, layer, subLayer; uint64_t id; unsigned weight, action; char name[256], conditions[4096]; } ENTRY;
typedef struct { GUID providers[16], subLayers[16]; int providerCount, subLayerCount, count; ENTRY *filters; } STATE;
typedef struct { int inTxn; STATE txn; } SESSION;
typedef struct { STATE view; int next; } ENUM;

static const GUID Zero;

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

static void format_guid(const GUID *g, char *out)
{
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3, g->d4[0], g->d4[1],
            g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

static int parse_guid(const char *s, GUID *g)
{
    return s && sscanf(s, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx", &g->d1, &g->d2, &g->d3,
                       &g->d4[0], &g->d4[1], &g->d4[2], &g->d4[3], &g->d4[4], &g->d4[5], &g->d4[6], &g->d4[7]) == 11;
}

/* UTF-16 to UTF-8; tabs and line breaks become spaces, so a name stays one field of one line. */
static void to_utf8(const uint16_t *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; s && *s && n + 5 < cap; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c == '\t' || c == '\n' || c == '\r')
            c = ' ';
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 63)); out[n++] = (char)(0x80 | (c & 63)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 63)); out[n++] = (char)(0x80 | (c >> 6 & 63)); out[n++] = (char)(0x80 | (c & 63)); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16 with its terminator; returns the number of units written. */
static size_t to_utf16(const char *s, uint16_t *out)
{
    size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 7 : more == 2 ? 15 : more == 1 ? 31 : 127;
        for (; more > 0 && *p; more--) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) { out[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10)); out[n++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
        else out[n++] = (uint16_t)c;
    }
    out[n++] = 0;
    return n;
}

static const char *state_path(void)
{
    static char path[4096];
    const char *set = getenv("MIRILIO_WFP_STATE"), *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (set && *set)
        return set;
    if (data && *data) snprintf(path, sizeof path, "%s/MiriLio", data);
    else snprintf(path, sizeof path, "%s/.local/share/MiriLio", home ? home : ".");
    for (char *p = strchr(path + 1, '/'); p; p = strchr(p + 1, '/'))
        *p = 0, mkdir(path, 0700), *p = '/';
    mkdir(path, 0700);
    strcat(path, "/wfp.state");
    return path;
}

static void free_state(STATE *st) { free(st->filters); memset(st, 0, sizeof *st); }

/* A missing file is an empty state. Lines: provider <key>, sublayer <key>, and
 * filter<TAB>id<TAB>key<TAB>layer<TAB>sublayer<TAB>weight<TAB>action<TAB>name<TAB>conditions. */
static int load(STATE *st)
{
    memset(st, 0, sizeof *st);
    FILE *f = fopen(state_path(), "r");
    if (!f)
        return 1;
    char line[8192];
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        char *rest = line, *kind = strsep(&rest, " \t");
        if (!strcmp(kind, "provider") && st->providerCount < 16)
            st->providerCount += parse_guid(rest, &st->providers[st->providerCount]);
        else if (!strcmp(kind, "sublayer") && st->subLayerCount < 16)
            st->subLayerCount += parse_guid(rest, &st->subLayers[st->subLayerCount]);
        else if (!strcmp(kind, "filter")) {
            st->filters = realloc(st->filters, (st->count + 1) * sizeof(ENTRY));
            ENTRY *e = memset(&st->filters[st->count++], 0, sizeof(ENTRY));
            e->id = strtoull(strsep(&rest, "\t"), NULL, 10);
            parse_guid(strsep(&rest, "\t"), &e->key);
            parse_guid(strsep(&rest, "\t"), &e->layer);
            parse_guid(strsep(&rest, "\t"), &e->subLayer);
            e->weight = (unsigned)strtoul(strsep(&rest, "\t"), NULL, 10);
            e->action = (unsigned)strtoul(strsep(&rest, "\t"), NULL, 16);
            snprintf(e->name, sizeof e->name, "%s", rest ? strsep(&rest, "\t") : "");
            snprintf(e->conditions, sizeof e->conditions, "%s", rest ? rest : "");
        }
    }
    fclose(f);
    return 1;
}

/* Written to a side file and renamed over the state, so a reader never sees half of it. */
static uint32_t save(const STATE *st)
{
    char temp[4200], k[37], l[37], s[37];
    snprintf(temp, sizeof temp, "%s.tmp", state_path());
    FILE *f = fopen(temp, "w");
    if (!f)
        return ERROR_ACCESS_DENIED;
    for (int i = 0; i < st->providerCount; i++) { format_guid(&st->providers[i], k); fprintf(f, "provider %s\n", k); }
    for (int i = 0; i < st->subLayerCount; i++) { format_guid(&st->subLayers[i], k); fprintf(f, "sublayer %s\n", k); }
    for (int i = 0; i < st->count; i++) {
        const ENTRY *e = &st->filters[i];
        format_guid(&e->key, k); format_guid(&e->layer, l); format_guid(&e->subLayer, s);
        fprintf(f, "filter\t%llu\t%s\t%s\t%s\t%u\t%x\t%s\t%s\n", (unsigned long long)e->id, k, l, s, e->weight,
                e->action, e->name, e->conditions);
    }
    return fclose(f) == 0 && rename(temp, state_path()) == 0 ? 0 : ERROR_ACCESS_DENIED;
}

static int find(const GUID *list, int count, const GUID *key)
{
    for (int i = 0; i < count; i++)
        if (same(&list[i], key))
            return i;
    return -1;
}

static int find_filter(const STATE *st, const GUID *key)
{
    for (int i = 0; i < st->count; i++)
        if (same(&st->filters[i].key, key))
            return i;
    return -1;
}

/* One condition as text: field, match type, value type and the value the pointer leads to. */
static void describe(const CONDITION *c, char *out, size_t cap)
{
    char field[37], value[1100] = "";
    format_guid(&c->field, field);
    switch (c->value.type) {
    case FWP_UINT8: sprintf(value, "%u", c->value.u8); break;
    case FWP_UINT16: sprintf(value, "%u", c->value.u16); break;
    case FWP_UINT32: sprintf(value, "%u", c->value.u32); break;
    case FWP_UINT64: sprintf(value, "%llu", (unsigned long long)*c->value.u64); break;
    case FWP_V4_ADDR_MASK: sprintf(value, "%08x/%08x", c->value.v4[0], c->value.v4[1]); break;
    case FWP_V6_ADDR_MASK:
        for (int i = 0; i < 16; i++) sprintf(value + 2 * i, "%02x", c->value.v6[i]);
        sprintf(value + 32, "/%u", c->value.v6[16]);
        break;
    case FWP_BYTE_BLOB_TYPE:
        for (uint32_t i = 0; i < c->value.blob->size && i < 512; i++) sprintf(value + 2 * i, "%02x", c->value.blob->data[i]);
        break;
    }
    snprintf(out, cap, "%s:%u:%u:%s ", field, c->match, c->value.type, value);
}

/* Runs one change on the transaction's copy, or on the state file at once outside a transaction. */
typedef uint32_t (*CHANGE)(STATE *, const void *, void *);

static uint32_t change(void *engine, CHANGE op, const void *arg, void *result)
{
    SESSION *session = engine;
    if (session->inTxn)
        return op(&session->txn, arg, result);
    STATE st;
    load(&st);
    uint32_t code = op(&st, arg, result);
    if (code == 0)
        code = save(&st);
    free_state(&st);
    return code;
}

static uint32_t add_provider(STATE *st, const void *arg, void *result)
{
    const PROVIDER *p = arg;
    if (find(st->providers, st->providerCount, &p->key) >= 0)
        return FWP_E_ALREADY_EXISTS;
    if (st->providerCount == 16)
        return ERROR_ACCESS_DENIED;
    st->providers[st->providerCount++] = p->key;
    return 0;
}

static uint32_t delete_provider(STATE *st, const void *arg, void *result)
{
    int i = find(st->providers, st->providerCount, arg);
    if (i < 0)
        return FWP_E_PROVIDER_NOT_FOUND;
    st->providers[i] = st->providers[--st->providerCount];
    return 0;
}

static uint32_t add_sublayer(STATE *st, const void *arg, void *result)
{
    const SUBLAYER *s = arg;
    if (find(st->subLayers, st->subLayerCount, &s->key) >= 0)
        return FWP_E_ALREADY_EXISTS;
    if (s->providerKey && find(st->providers, st->providerCount, s->providerKey) < 0)
        return FWP_E_PROVIDER_NOT_FOUND;
    if (st->subLayerCount == 16)
        return ERROR_ACCESS_DENIED;
    st->subLayers[st->subLayerCount++] = s->key;
    return 0;
}

static uint32_t delete_sublayer(STATE *st, const void *arg, void *result)
{
    int i = find(st->subLayers, st->subLayerCount, arg);
    if (i < 0)
        return FWP_E_SUBLAYER_NOT_FOUND;
    st->subLayers[i] = st->subLayers[--st->subLayerCount];
    return 0;
}

static uint32_t add_filter(STATE *st, const void *arg, void *result)
{
    const FILTER *f = arg;
    if (find(st->subLayers, st->subLayerCount, &f->subLayer) < 0)
        return FWP_E_SUBLAYER_NOT_FOUND;
    ENTRY e = { .key = f->key, .layer = f->layer, .subLayer = f->subLayer, .id = 1,
                .weight = f->weight.type == FWP_UINT8 ? f->weight.u8 : 0, .action = f->action.type };
    /* A zero key asks the engine for a new one. */
    if (same(&e.key, &Zero) && getrandom(&e.key, sizeof e.key, 0) != sizeof e.key)
        return ERROR_ACCESS_DENIED;
    if (find_filter(st, &e.key) >= 0)
        return FWP_E_ALREADY_EXISTS;
    to_utf8(f->display.name, e.name, sizeof e.name);
    for (uint32_t i = 0, n = 0; i < f->numConditions; i++, n = strlen(e.conditions))
        describe(&f->conditions[i], e.conditions + n, sizeof e.conditions - n);
    for (int i = 0; i < st->count; i++)
        if (st->filters[i].id >= e.id)
            e.id = st->filters[i].id + 1;
    st->filters = realloc(st->filters, (st->count + 1) * sizeof(ENTRY));
    st->filters[st->count++] = e;
    *(uint64_t *)result = e.id;
    return 0;
}

static uint32_t delete_filter(STATE *st, const void *arg, void *result)
{
    int i = find_filter(st, arg);
    if (i < 0)
        return FWP_E_FILTER_NOT_FOUND;
    memmove(&st->filters[i], &st->filters[i + 1], (st->count - i - 1) * sizeof(ENTRY));
    st->count--;
    return 0;
}

uint32_t FwpmEngineOpen0(const uint16_t *serverName, uint32_t authnService, void *authIdentity,
                         const void *session, void **engineHandle)
{
    *engineHandle = calloc(1, sizeof(SESSION));
    return *engineHandle ? 0 : ERROR_ACCESS_DENIED;
}

uint32_t FwpmEngineClose0(void *engineHandle)
{
    SESSION *session = engineHandle;
    free_state(&session->txn);
    free(session);
    return 0;
}

uint32_t FwpmTransactionBegin0(void *engineHandle, uint32_t flags)
{
    SESSION *session = engineHandle;
    if (session->inTxn)
        return FWP_E_TXN_IN_PROGRESS;
    session->inTxn = load(&session->txn);
    return 0;
}

uint32_t FwpmTransactionCommit0(void *engineHandle)
{
    SESSION *session = engineHandle;
    if (!session->inTxn)
        return FWP_E_NO_TXN_IN_PROGRESS;
    uint32_t code = save(&session->txn);
    free_state(&session->txn);
    session->inTxn = 0;
    return code;
}

uint32_t FwpmTransactionAbort0(void *engineHandle)
{
    SESSION *session = engineHandle;
    if (!session->inTxn)
        return FWP_E_NO_TXN_IN_PROGRESS;
    free_state(&session->txn);
    session->inTxn = 0;
    return 0;
}

uint32_t FwpmProviderAdd0(void *engineHandle, const PROVIDER *provider, void *sd)
{
    return change(engineHandle, add_provider, provider, NULL);
}

uint32_t FwpmProviderDeleteByKey0(void *engineHandle, const GUID *key)
{
    return change(engineHandle, delete_provider, key, NULL);
}

uint32_t FwpmSubLayerAdd0(void *engineHandle, const SUBLAYER *subLayer, void *sd)
{
    return change(engineHandle, add_sublayer, subLayer, NULL);
}

uint32_t FwpmSubLayerDeleteByKey0(void *engineHandle, const GUID *key)
{
    return change(engineHandle, delete_sublayer, key, NULL);
}

uint32_t FwpmFilterAdd0(void *engineHandle, const FILTER *filter, void *sd, uint64_t *id)
{
    return change(engineHandle, add_filter, filter, id);
}

uint32_t FwpmFilterDeleteByKey0(void *engineHandle, const GUID *key)
{
    return change(engineHandle, delete_filter, key, NULL);
}

/* The enumeration sees the filters as they are when it starts; the template is not applied. */
uint32_t FwpmFilterCreateEnumHandle0(void *engineHandle, const void *enumTemplate, void **enumHandle)
{
    SESSION *session = engineHandle;
    ENUM *e = calloc(1, sizeof(ENUM));
    if (!e)
        return ERROR_ACCESS_DENIED;
    if (!session->inTxn)
        load(&e->view);
    else if ((e->view = session->txn).count > 0) {
        e->view.filters = malloc(e->view.count * sizeof(ENTRY));
        memcpy(e->view.filters, session->txn.filters, e->view.count * sizeof(ENTRY));
    }
    *enumHandle = e;
    return 0;
}

/* Hands back one block, freed by FwpmFreeMemory0: the pointer array, then an FWPM_FILTER0 and
 * its UTF-16 name per entry. Conditions stay in the state file (Wfp.cs reads only the keys). */
uint32_t FwpmFilterEnum0(void *engineHandle, void *enumHandle, uint32_t numEntriesRequested,
                         FILTER ***entries, uint32_t *numEntriesReturned)
{
    ENUM *e = enumHandle;
    uint32_t count = (uint32_t)(e->view.count - e->next);
    if (count > numEntriesRequested)
        count = numEntriesRequested;
    *entries = NULL;
    *numEntriesReturned = count;
    if (count == 0)
        return 0;
    size_t each = sizeof(FILTER) + 256 * 2 * sizeof(uint16_t);
    uint8_t *block = calloc(1, count * (sizeof(FILTER *) + each));
    if (!block)
        return ERROR_ACCESS_DENIED;
    FILTER **list = (FILTER **)block;
    for (uint32_t i = 0; i < count; i++) {
        const ENTRY *src = &e->view.filters[e->next++];
        FILTER *f = list[i] = (FILTER *)(block + count * sizeof(FILTER *) + i * each);
        f->key = src->key;
        f->layer = src->layer;
        f->subLayer = src->subLayer;
        f->weight.type = FWP_UINT8;
        f->weight.u8 = (uint8_t)src->weight;
        f->action.type = src->action;
        f->id = src->id;
        f->display.name = (uint16_t *)(f + 1);
        to_utf16(src->name, f->display.name);
    }
    *entries = list;
    return 0;
}

uint32_t FwpmFilterDestroyEnumHandle0(void *engineHandle, void *enumHandle)
{
    ENUM *e = enumHandle;
    free_state(&e->view);
    free(e);
    return 0;
}

/* An existing file yields a blob holding its path in UTF-16; a missing one fails as on Windows. */
uint32_t FwpmGetAppIdFromFileName0(const uint16_t *fileName, BYTE_BLOB **appId)
{
    char path[4096];
    struct stat info;
    to_utf8(fileName, path, sizeof path);
    if (stat(path, &info) != 0)
        return ERROR_FILE_NOT_FOUND;
    size_t units = 0;
    while (fileName[units++]) {}
    BYTE_BLOB *blob = malloc(sizeof(BYTE_BLOB) + units * 2);
    if (!blob)
        return ERROR_ACCESS_DENIED;
    blob->size = (uint32_t)(units * 2);
    blob->data = (uint8_t *)(blob + 1);
    memcpy(blob->data, fileName, units * 2);
    *appId = blob;
    return 0;
}

void FwpmFreeMemory0(void **p)
{
    free(*p);
    *p = NULL;
}
