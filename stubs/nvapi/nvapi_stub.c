/*
 * A stand-in for the NVIDIA driver's NVAPI library, and for the three kernel32 calls that load it,
 * used by QuameVel's tests and runs under Mono. Mono's own config maps kernel32.dll to the process
 * itself, so this library (libnvapi_stub.so) is put into the process, with LD_PRELOAD for runs and
 * dlopen for tests, and answers NvidiaDriver's kernel32 imports. LoadLibraryExW accepts nvapi64.dll
 * or nvapi.dll from any folder and hands back this library, whose nvapi_QueryInterface answers the
 * DRS ids NvidiaDriver asks for. Written from NvidiaDriver's calls: the structures below have the
 * byte layouts it reads and writes, and the status codes are the ones it tells apart (-7 end of a
 * list, -160 setting not found, -166 application not found; -1 for any other failure).
 *
 * Sessions live in memory. The stored settings are one text file named by NVAPI_STUB_SETTINGS, which
 * LoadSettings reads (starting from a base and a global profile and the available id 0x20D690F8 when
 * the file does not exist) and SaveSettings writes; SaveSettingsToFile and LoadSettingsFromFile use
 * the same format. One record a line, strings and values as hex of their bytes up to the last
 * nonzero one ("-" when empty):
 *   ids <count> <id>...
 *   profile <gpu> <predefined> <name>            (the first is the base profile, the second the global)
 *   app <predefined> <flags> <name> <friendly> <launcher> <file in folder> <command line>
 *   setting <id> <type> <current predefined> <predefined valid> <predefined value> <current value>
 * Apps and settings belong to the profile line above them. Names compare without regard to ASCII case.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { END = -7, NO_SETTING = -160, NO_APP = -166, FAIL = -1 };

typedef struct { uint32_t version; uint16_t name[2048]; uint32_t gpu, predefined, apps, settings; } Info;
typedef struct { uint32_t version, predefined; uint16_t name[2048], friendly[2048], launcher[2048], file[2048]; uint32_t flags; uint16_t cmd[2048]; } App;
typedef struct { uint32_t version; uint16_t name[2048]; uint32_t id, type, location, current_predefined, predefined_valid; uint8_t predefined[4100], current[4100]; } Setting;
_Static_assert(sizeof(Info) == 4116 && sizeof(App) == 20492 && sizeof(Setting) == 12320, "NvidiaDriver's structure sizes");

typedef struct { Info info; App *apps; Setting *settings; uint32_t napps, nsettings; } Profile;
/* p[0] is the base profile and p[1] the global one. */
typedef struct { Profile **p; uint32_t n; } Session;

/* The available setting ids, as the last load found them. */
static uint32_t ids[4096], nids;

/* Copies a structure to the caller, keeping the version word the caller wrote. */
static void give(void *dst, const void *src, size_t size) { memcpy((char *)dst + 4, (const char *)src + 4, size - 4); }
static void *append(void *list, uint32_t *n, const void *item, size_t size)
{
    list = realloc(list, (*n + 1) * size);
    memcpy((char *)list + *n * size, item, size);
    ++*n;
    return list;
}
static int same(const uint16_t *a, const uint16_t *b)
{
    for (;; a++, b++) {
        uint16_t x = *a >= 'A' && *a <= 'Z' ? *a + 32 : *a, y = *b >= 'A' && *b <= 'Z' ? *b + 32 : *b;
        if (x != y) return 0;
        if (!x) return 1;
    }
}
static const uint16_t *file_name(const uint16_t *s)
{
    const uint16_t *r = s;
    for (; *s; s++) if (*s == '\\' || *s == '/') r = s + 1;
    return r;
}
/* UTF-16 to UTF-8 for file paths; out holds 4 bytes for each unit plus one. */
static char *narrow(const uint16_t *w, char *out)
{
    char *o = out;
    for (; *w; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 63)); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
    }
    *o = 0;
    return out;
}

static Profile *add_profile(Session *s, const uint16_t *name)
{
    Profile *p = calloc(1, sizeof *p);
    for (int i = 0; i < 2047 && name[i]; i++) p->info.name[i] = name[i];
    s->p = realloc(s->p, (s->n + 1) * sizeof *s->p);
    s->p[s->n++] = p;
    return p;
}
static void clear(Session *s)
{
    for (uint32_t i = 0; i < s->n; i++) { free(s->p[i]->apps); free(s->p[i]->settings); free(s->p[i]); }
    free(s->p);
    s->p = NULL;
    s->n = 0;
}
/* A handle is valid only in the session that gave it out. */
static Profile *own(Session *s, void *handle)
{
    for (uint32_t i = 0; i < s->n; i++) if (s->p[i] == handle) return handle;
    return NULL;
}

static void put(FILE *f, const void *data, size_t size)
{
    const uint8_t *b = data;
    while (size && !b[size - 1]) size--;
    fputs(size ? " " : " -", f);
    for (size_t i = 0; i < size; i++) fprintf(f, "%02X", b[i]);
}
static int get(FILE *f, void *data, size_t size)
{
    static char t[2 * 4100 + 2];
    if (fscanf(f, "%8201s", t) != 1) return 0;
    if (!strcmp(t, "-")) return 1;
    size_t n = strlen(t);
    if (n % 2 || n / 2 > size || strspn(t, "0123456789ABCDEFabcdef") != n) return 0;
    for (size_t i = 0; i < n / 2; i++) { char h[3] = { t[2 * i], t[2 * i + 1], 0 }; ((uint8_t *)data)[i] = (uint8_t)strtoul(h, NULL, 16); }
    return 1;
}
static int write_file(Session *s, const char *path)
{
    FILE *f = fopen(path, "w");
    if (!f) return FAIL;
    fprintf(f, "ids %u", nids);
    for (uint32_t i = 0; i < nids; i++) fprintf(f, " %08X", ids[i]);
    for (uint32_t i = 0; i < s->n; i++) {
        Profile *p = s->p[i];
        fprintf(f, "\nprofile %u %u", p->info.gpu, p->info.predefined); put(f, p->info.name, sizeof p->info.name);
        for (App *a = p->apps; a < p->apps + p->napps; a++) {
            fprintf(f, "\napp %u %u", a->predefined, a->flags);
            put(f, a->name, sizeof a->name); put(f, a->friendly, sizeof a->friendly); put(f, a->launcher, sizeof a->launcher); put(f, a->file, sizeof a->file); put(f, a->cmd, sizeof a->cmd);
        }
        for (Setting *v = p->settings; v < p->settings + p->nsettings; v++) {
            fprintf(f, "\nsetting %08X %u %u %u", v->id, v->type, v->current_predefined, v->predefined_valid);
            put(f, v->predefined, sizeof v->predefined); put(f, v->current, sizeof v->current);
        }
    }
    fputc('\n', f);
    return fclose(f) ? FAIL : 0;
}
/* Replaces the session and the available ids only when the whole file reads. */
static int read_file(Session *s, const char *path)
{
    FILE *f = fopen(path, "r");
    if (!f) return FAIL;
    Session t = { 0 };
    Profile *p = NULL;
    static uint32_t read_ids[4096];
    uint32_t n = 0;
    char word[16];
    int ok = 1;
    while (ok && fscanf(f, "%15s", word) == 1) {
        if (!strcmp(word, "ids")) {
            ok = fscanf(f, "%u", &n) == 1 && n <= 4096;
            for (uint32_t i = 0; ok && i < n; i++) ok = fscanf(f, "%x", &read_ids[i]) == 1;
        } else if (!strcmp(word, "profile")) {
            Info i = { 0 };
            ok = fscanf(f, "%u %u", &i.gpu, &i.predefined) == 2 && get(f, i.name, sizeof i.name - 2);
            if (ok) { p = add_profile(&t, i.name); p->info.gpu = i.gpu; p->info.predefined = i.predefined; }
        } else if (!strcmp(word, "app") && p) {
            static App a;
            memset(&a, 0, sizeof a);
            ok = fscanf(f, "%u %u", &a.predefined, &a.flags) == 2 && get(f, a.name, sizeof a.name - 2) && get(f, a.friendly, sizeof a.friendly - 2)
                && get(f, a.launcher, sizeof a.launcher - 2) && get(f, a.file, sizeof a.file - 2) && get(f, a.cmd, sizeof a.cmd - 2);
            if (ok) p->apps = append(p->apps, &p->napps, &a, sizeof a);
        } else if (!strcmp(word, "setting") && p) {
            static Setting v;
            memset(&v, 0, sizeof v);
            ok = fscanf(f, "%x %u %u %u", &v.id, &v.type, &v.current_predefined, &v.predefined_valid) == 4 && get(f, v.predefined, sizeof v.predefined) && get(f, v.current, sizeof v.current);
            if (ok) p->settings = append(p->settings, &p->nsettings, &v, sizeof v);
        } else ok = 0;
    }
    fclose(f);
    if (!ok || t.n < 2) { clear(&t); return FAIL; }
    clear(s);
    *s = t;
    memcpy(ids, read_ids, n * sizeof *ids);
    nids = n;
    return 0;
}

static int Initialize(void) { return 0; }
static int CreateSession(Session **out) { *out = calloc(1, sizeof **out); return 0; }
static int DestroySession(Session *s) { clear(s); free(s); return 0; }
static int LoadSettings(Session *s)
{
    const char *path = getenv("NVAPI_STUB_SETTINGS");
    if (!path) return FAIL;
    if (!access(path, F_OK)) return read_file(s, path);
    clear(s);
    add_profile(s, u"Base Profile")->info.predefined = 1;
    add_profile(s, u"Global Profile")->info.predefined = 1;
    ids[0] = 0x20D690F8;
    nids = 1;
    return 0;
}
static int SaveSettings(Session *s) { const char *path = getenv("NVAPI_STUB_SETTINGS"); return path ? write_file(s, path) : FAIL; }
static int LoadSettingsFromFile(Session *s, const uint16_t *path) { char b[4 * 2048 + 1]; return read_file(s, narrow(path, b)); }
static int SaveSettingsToFile(Session *s, const uint16_t *path) { char b[4 * 2048 + 1]; return write_file(s, narrow(path, b)); }
static int EnumProfiles(Session *s, uint32_t index, Profile **out)
{
    if (index >= s->n) return END;
    *out = s->p[index];
    return 0;
}
static int GetBaseProfile(Session *s, Profile **out) { if (s->n < 2) return FAIL; *out = s->p[0]; return 0; }
static int GetCurrentGlobalProfile(Session *s, Profile **out) { if (s->n < 2) return FAIL; *out = s->p[1]; return 0; }
static int FindProfileByName(Session *s, const uint16_t *name, Profile **out)
{
    for (uint32_t i = 0; i < s->n; i++) if (same(s->p[i]->info.name, name)) { *out = s->p[i]; return 0; }
    return FAIL;
}
static int GetProfileInfo(Session *s, Profile *p, Info *out)
{
    if (!own(s, p)) return FAIL;
    p->info.apps = p->napps;
    p->info.settings = p->nsettings;
    give(out, &p->info, sizeof *out);
    return 0;
}
static int EnumApplications(Session *s, Profile *p, uint32_t start, uint32_t *count, App *out)
{
    if (!own(s, p)) return FAIL;
    if (start >= p->napps) return END;
    if (*count > p->napps - start) *count = p->napps - start;
    for (uint32_t i = 0; i < *count; i++) give(out + i, p->apps + start + i, sizeof *out);
    return 0;
}
static int EnumSettings(Session *s, Profile *p, uint32_t start, uint32_t *count, Setting *out)
{
    if (!own(s, p)) return FAIL;
    if (start >= p->nsettings) return END;
    if (*count > p->nsettings - start) *count = p->nsettings - start;
    for (uint32_t i = 0; i < *count; i++) give(out + i, p->settings + start + i, sizeof *out);
    return 0;
}
/* An application bound by the whole path wins over one bound by the bare file name. */
static int FindApplicationByName(Session *s, const uint16_t *name, Profile **out, App *app)
{
    App *hit = NULL;
    for (uint32_t i = 0; i < s->n; i++)
        for (App *a = s->p[i]->apps; a < s->p[i]->apps + s->p[i]->napps; a++) {
            if (same(a->name, name)) { hit = a; *out = s->p[i]; goto found; }
            if (!hit && file_name(a->name) == a->name && same(a->name, file_name(name))) { hit = a; *out = s->p[i]; }
        }
    if (!hit) return NO_APP;
found:
    give(app, hit, sizeof *app);
    return 0;
}
static int EnumAvailableSettingIds(uint32_t *out, uint32_t *count)
{
    if (*count > nids) *count = nids;
    memcpy(out, ids, *count * sizeof *ids);
    return 0;
}
/* Looks in the profile, then the global profile, then the base profile; Location says which. */
static int GetSetting(Session *s, Profile *p, uint32_t id, Setting *out)
{
    if (!own(s, p) || s->n < 2) return FAIL;
    Profile *order[3] = { p, s->p[1], s->p[0] };
    for (uint32_t l = 0; l < 3; l++)
        for (Setting *v = order[l]->settings; v < order[l]->settings + order[l]->nsettings; v++)
            if (v->id == id) { give(out, v, sizeof *out); out->location = l; return 0; }
    return NO_SETTING;
}
static int CreateProfile(Session *s, const Info *info, Profile **out)
{
    Profile *existing;
    if (!info->name[0] || !FindProfileByName(s, info->name, &existing)) return FAIL;
    *out = add_profile(s, info->name);
    (*out)->info.gpu = info->gpu;
    return 0;
}
/* One application name may be bound in one profile only. */
static int CreateApplication(Session *s, Profile *p, const App *app)
{
    if (!own(s, p) || !app->name[0]) return FAIL;
    for (uint32_t i = 0; i < s->n; i++)
        for (App *a = s->p[i]->apps; a < s->p[i]->apps + s->p[i]->napps; a++) if (same(a->name, app->name)) return FAIL;
    p->apps = append(p->apps, &p->napps, app, sizeof *app);
    p->apps[p->napps - 1].predefined = 0;
    return 0;
}
static int DeleteApplicationEx(Session *s, Profile *p, const App *app)
{
    if (!own(s, p)) return FAIL;
    for (uint32_t i = 0; i < p->napps; i++)
        if (same(p->apps[i].name, app->name)) { memmove(p->apps + i, p->apps + i + 1, (p->napps - i - 1) * sizeof *app); p->napps--; return 0; }
    return NO_APP;
}
/* Writes the type and current value into the profile's own setting, adding it when missing. */
static int SetSetting(Session *s, Profile *p, const Setting *value)
{
    if (!own(s, p)) return FAIL;
    Setting *v = p->settings;
    while (v < p->settings + p->nsettings && v->id != value->id) v++;
    if (v == p->settings + p->nsettings) {
        static Setting blank;
        blank.id = value->id;
        p->settings = append(p->settings, &p->nsettings, &blank, sizeof blank);
        v = p->settings + p->nsettings - 1;
    }
    v->type = value->type;
    v->current_predefined = 0;
    memcpy(v->current, value->current, sizeof v->current);
    return 0;
}

static const struct { uint32_t id; void *call; } calls[] = {
    { 0x0150E828, Initialize }, { 0x0694D52E, CreateSession }, { 0xDAD9CFF8, DestroySession },
    { 0x375DBD6B, LoadSettings }, { 0xFCBC7E14, SaveSettings }, { 0xD3EDE889, LoadSettingsFromFile },
    { 0x2BE25DF8, SaveSettingsToFile }, { 0xBC371EE0, EnumProfiles }, { 0xDA8466A0, GetBaseProfile },
    { 0x617BFF9F, GetCurrentGlobalProfile }, { 0x7E4A9A0B, FindProfileByName }, { 0x61CD6FD6, GetProfileInfo },
    { 0x7FA2173A, EnumApplications }, { 0xAE3039DA, EnumSettings }, { 0xEEE566B2, FindApplicationByName },
    { 0xF020614A, EnumAvailableSettingIds }, { 0x73BF8338, GetSetting }, { 0xCC176068, CreateProfile },
    { 0x4347A9DE, CreateApplication }, { 0xC5EA85A1, DeleteApplicationEx }, { 0x577DD202, SetSetting },
};

void *nvapi_QueryInterface(uint32_t id)
{
    for (size_t i = 0; i < sizeof calls / sizeof *calls; i++) if (calls[i].id == id) return calls[i].call;
    return NULL;
}
/* The module handle is the call table; the folder part of the path is not looked at. */
void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
    (void)file; (void)flags;
    return same(file_name(path), u"nvapi64.dll") || same(file_name(path), u"nvapi.dll") ? (void *)calls : NULL;
}
void *GetProcAddress(void *module, const char *name) { return module == calls && !strcmp(name, "nvapi_QueryInterface") ? (void *)nvapi_QueryInterface : NULL; }
int FreeLibrary(void *module) { return module == calls; }
