/*
 * Stand-in for the Windows MIDI Services loopback transport, used only to run the program under
 * Wine, which has no such service. It serves the service class's transport object with its
 * configuration and metadata interfaces in the slot order src/WindowsMidiService.cs declares. A
 * created pair becomes one cable line in cables.txt beside this DLL,
 * "NAME A<TAB>NAME B<TAB>{association}", which the WinMM stand-in lists as an output and an input;
 * a remove deletes the line with that association.
 */
#define WIN32_LEAN_AND_MEAN
#include <windows.h>
#include <objbase.h>
#include <stdio.h>

typedef struct { void **slots; LONG refs; const GUID *iid; } Object;
static const GUID Service = {0x2ba15e4e, 0x5417, 0x4a66, {0x85, 0xb8, 0x2b, 0x22, 0x60, 0xef, 0xbc, 0x84}};
static const GUID Transport = {0xea264200, 0x3328, 0x49e5, {0x88, 0x15, 0x73, 0x64, 0x9a, 0x87, 0x48, 0xbe}};
static const GUID Config = {0xf19dd642, 0x1809, 0x4497, {0x9e, 0xee, 0xf2, 0x30, 0xb1, 0x1b, 0xd6, 0xfb}};
static const GUID Metadata = {0x469c7722, 0xf779, 0x40c3, {0xb6, 0x48, 0x52, 0x62, 0x0f, 0x75, 0xdc, 0xee}};
static const GUID Loopback = {0x942bf02d, 0x93c0, 0x4ea8, {0xb0, 0x3e, 0xd5, 0x11, 0x56, 0xca, 0x75, 0xe1}};
static WCHAR folder[MAX_PATH];
static LONG live;

BOOL WINAPI DllMain(HINSTANCE module, DWORD reason, LPVOID reserved) {
    if (reason == DLL_PROCESS_ATTACH) { GetModuleFileNameW(module, folder, MAX_PATH); WCHAR *slash = wcsrchr(folder, L'\\'); if (slash) slash[1] = 0; }
    return TRUE;
}

static HRESULT STDMETHODCALLTYPE QueryInterface(Object *self, REFIID iid, void **out) {
    if (!IsEqualGUID(iid, &IID_IUnknown) && !IsEqualGUID(iid, self->iid)) { *out = NULL; return E_NOINTERFACE; }
    InterlockedIncrement(&self->refs); *out = self; return S_OK;
}
static ULONG STDMETHODCALLTYPE AddRef(Object *self) { return InterlockedIncrement(&self->refs); }
static ULONG STDMETHODCALLTYPE Release(Object *self) {
    LONG refs = InterlockedDecrement(&self->refs);
    if (!refs) { free(self); InterlockedDecrement(&live); }
    return refs;
}
static HRESULT New(void **slots, const GUID *iid, void **out) {
    Object *self = malloc(sizeof *self); *out = self; if (!self) return E_OUTOFMEMORY;
    self->slots = slots; self->refs = 1; self->iid = iid; InterlockedIncrement(&live); return S_OK;
}
/* Hands the caller a CoTaskMemAlloc'ed UTF-16 copy of a UTF-8 JSON text. */
static HRESULT Answer(const char *text, LPWSTR *out, HRESULT result) {
    int size = MultiByteToWideChar(CP_UTF8, 0, text, -1, NULL, 0);
    if (!(*out = CoTaskMemAlloc(size * sizeof(WCHAR)))) return E_OUTOFMEMORY;
    MultiByteToWideChar(CP_UTF8, 0, text, -1, *out, size); return result;
}
static HRESULT Fail(const char *reason, LPWSTR *out) {
    char text[256]; snprintf(text, sizeof text, "{\"success\":false,\"reason\":\"%s\"}", reason); return Answer(text, out, E_FAIL);
}

/* A small JSON reader: each step takes and returns a position, NULL once anything is unreadable. */
static const char *Space(const char *p) { while (p && (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n')) p++; return p; }
static const char *String(const char *p, char *text, int size) {
    p = Space(p); if (!p || *p++ != '"') return NULL;
    int n = 0;
    while (*p != '"') {
        if (!*p || n > size - 4) return NULL;
        char c = *p++;
        if (c == '\\' && *p == 'u') {
            unsigned code; if (sscanf(p + 1, "%4x", &code) != 1) return NULL;
            p += 5;
            if (code < 0x80) text[n++] = code;
            else if (code < 0x800) { text[n++] = 0xC0 | code >> 6; text[n++] = 0x80 | (code & 0x3F); }
            else { text[n++] = 0xE0 | code >> 12; text[n++] = 0x80 | (code >> 6 & 0x3F); text[n++] = 0x80 | (code & 0x3F); }
            continue;
        }
        if (c == '\\') { c = *p++; c = c == 'n' ? '\n' : c == 't' ? '\t' : c == 'r' ? '\r' : c == 'b' ? '\b' : c == 'f' ? '\f' : c; }
        text[n++] = c;
    }
    text[n] = 0; return p + 1;
}
static const char *Skip(const char *p) {
    p = Space(p); if (!p) return NULL;
    if (*p != '"' && *p != '{' && *p != '[') { while (*p && !strchr(",}] \t\r\n", *p)) p++; return p; }
    int depth = 0;
    do {
        if (!*p) return NULL;
        if (*p == '"') { for (p++; *p && *p != '"'; p += *p == '\\' && p[1] ? 2 : 1); if (!*p) return NULL; }
        else if (*p == '{' || *p == '[') depth++;
        else if (*p == '}' || *p == ']') depth--;
        p++;
    } while (depth > 0);
    return p;
}
/* The value of the object's member named key (any case), or with no key its first member, whose name goes to name. */
static const char *Member(const char *p, const char *key, char name[64]) {
    char own[64]; if (!name) name = own;
    p = Space(p); if (!p || *p++ != '{') return NULL;
    for (p = Space(p); *p != '}'; ) {
        if (!(p = String(p, name, 64)) || *(p = Space(p)) != ':') return NULL;
        p = Space(p + 1);
        if (!key || !_stricmp(name, key)) return p;
        if (!(p = Skip(p))) return NULL;
        if (*(p = Space(p)) == ',') p = Space(p + 1);
    }
    return NULL;
}

/* Reads cables.txt whole; a missing file is an empty one. */
static int Cables(WCHAR path[MAX_PATH], char *text, int size) {
    swprintf(path, MAX_PATH, L"%lscables.txt", folder);
    HANDLE file = CreateFileW(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, NULL, OPEN_EXISTING, 0, NULL);
    DWORD read = 0;
    if (file == INVALID_HANDLE_VALUE) { text[0] = 0; return GetLastError() == ERROR_FILE_NOT_FOUND ? 0 : -1; }
    BOOL ok = ReadFile(file, text, size - 1, &read, NULL); CloseHandle(file); text[read] = 0;
    return ok ? (int)read : -1;
}
/* Replaces cables.txt in one move, so the WinMM stand-in never reads half a file. */
static BOOL Store(const WCHAR path[MAX_PATH], const char *text, int length) {
    WCHAR temp[MAX_PATH]; swprintf(temp, MAX_PATH, L"%ls.new", path);
    HANDLE file = CreateFileW(temp, GENERIC_WRITE, 0, NULL, CREATE_ALWAYS, 0, NULL);
    if (file == INVALID_HANDLE_VALUE) return FALSE;
    DWORD written; BOOL ok = WriteFile(file, text, length, &written, NULL) && written == (DWORD)length; CloseHandle(file);
    return ok && MoveFileExW(temp, path, MOVEFILE_REPLACE_EXISTING);
}
/* The start of the line whose third field is the association, or NULL. */
static char *Line(char *text, const char *association) {
    for (char *line = text, *end; *line; line = end + strspn(end, "\r\n")) {
        char *field = strchr(line, '\t'); end = line + strcspn(line, "\r\n");
        if (field && (field = strchr(field + 1, '\t')) && field < end && end - field - 1 == (int)strlen(association) && !_strnicmp(field + 1, association, end - field - 1)) return line;
    }
    return NULL;
}

static HRESULT STDMETHODCALLTYPE Initialize(Object *self, GUID transport, void *devices, void *services) { return IsEqualGUID(&transport, &Loopback) ? S_OK : E_INVALIDARG; }
static HRESULT STDMETHODCALLTYPE UpdateConfiguration(Object *self, LPCWSTR configuration, LPWSTR *response) {
    static char payload[16384], text[65536]; char association[64], a[64], b[64], idA[64], idB[64], reply[512]; WCHAR path[MAX_PATH];
    *response = NULL;
    if (!configuration || !WideCharToMultiByte(CP_UTF8, 0, configuration, -1, payload, sizeof payload, NULL, NULL)) return Fail("Unreadable configuration.", response);
    const char *settings = Member(Member(payload, "endpointTransportPluginSettings", NULL), "{942bf02d-93c0-4ea8-b03e-d51156ca75e1}", NULL);
    const char *create = Member(settings, "create", NULL), *remove = Space(Member(settings, "remove", NULL));
    int length = Cables(path, text, sizeof text - 256);
    if (length < 0) return Fail("Unreadable cables.txt.", response);
    if (create) {
        const char *pair = Member(create, NULL, association), *endpointA = Member(pair, "endpointA", NULL), *endpointB = Member(pair, "endpointB", NULL);
        if (!String(Member(endpointA, "name", NULL), a, 32) || !String(Member(endpointB, "name", NULL), b, 32) || !*a || !*b || strpbrk(a, "\t\r\n") || strpbrk(b, "\t\r\n") ||
            !String(Member(endpointA, "uniqueIdentifier", NULL), idA, 48) || !String(Member(endpointB, "uniqueIdentifier", NULL), idB, 48) || strlen(association) != 38 || association[0] != '{')
            return Fail("Unreadable loopback definition.", response);
        if (Line(text, association)) return Fail("The association already exists.", response);
        length += sprintf(text + length, "%s%s\t%s\t%s\n", length && text[length - 1] != '\n' ? "\n" : "", a, b, association);
        if (!Store(path, text, length)) return Fail("Could not write cables.txt.", response);
        snprintf(reply, sizeof reply, "{\"success\":true,\"endpointA\":\"loopback#%s\",\"endpointB\":\"loopback#%s\"}", idA, idB);
        return Answer(reply, response, S_OK);
    }
    const char *end = remove && *remove == '[' ? Space(String(remove + 1, association, 64)) : NULL;
    if (end && *end == ']') {
        char *line = Line(text, association);
        if (!line) return Fail("No loopback has that association.", response);
        char *next = strchr(line, '\n'); next = next ? next + 1 : line + strlen(line);
        memmove(line, next, strlen(next) + 1);
        if (!Store(path, text, strlen(text))) return Fail("Could not write cables.txt.", response);
        return Answer("{\"success\":true}", response, S_OK);
    }
    return Fail("Unreadable configuration.", response);
}
static HRESULT STDMETHODCALLTYPE Shutdown(Object *self) { return S_OK; }
static void *ConfigSlots[] = { QueryInterface, AddRef, Release, Initialize, UpdateConfiguration, Shutdown };

static HRESULT STDMETHODCALLTYPE GetTransportList(Object *self, LPWSTR *response) {
    return Answer("{\"{942BF02D-93C0-4EA8-B03E-D51156CA75E1}\":{\"name\":\"Loopback\",\"description\":\"Loopback endpoint pairs (stand-in)\",\"isRuntimeCreatableByApps\":true}}", response, S_OK);
}
static HRESULT STDMETHODCALLTYPE GetTransformList(Object *self, LPWSTR *response) { *response = NULL; return E_NOTIMPL; }
static void *MetadataSlots[] = { QueryInterface, AddRef, Release, GetTransportList, GetTransformList };

static HRESULT STDMETHODCALLTYPE Activate(Object *self, REFIID iid, void **out) {
    if (IsEqualGUID(iid, &Config)) return New(ConfigSlots, &Config, out);
    if (IsEqualGUID(iid, &Metadata)) return New(MetadataSlots, &Metadata, out);
    *out = NULL; return E_NOINTERFACE;
}
static void *TransportSlots[] = { QueryInterface, AddRef, Release, Activate };

static HRESULT STDMETHODCALLTYPE CreateInstance(Object *self, IUnknown *outer, REFIID iid, void **out) {
    void *transport; *out = NULL;
    if (outer) return CLASS_E_NOAGGREGATION;
    HRESULT result = New(TransportSlots, &Transport, &transport); if (FAILED(result)) return result;
    result = QueryInterface(transport, iid, out); Release(transport); return result;
}
static HRESULT STDMETHODCALLTYPE LockServer(Object *self, BOOL lock) { if (lock) InterlockedIncrement(&live); else InterlockedDecrement(&live); return S_OK; }
static void *FactorySlots[] = { QueryInterface, AddRef, Release, CreateInstance, LockServer };

__declspec(dllexport) HRESULT WINAPI DllGetClassObject(REFCLSID clsid, REFIID iid, void **out) {
    void *factory; *out = NULL;
    if (!IsEqualGUID(clsid, &Service)) return CLASS_E_CLASSNOTAVAILABLE;
    HRESULT result = New(FactorySlots, &IID_IClassFactory, &factory); if (FAILED(result)) return result;
    result = QueryInterface(factory, iid, out); Release(factory); return result;
}
__declspec(dllexport) HRESULT WINAPI DllCanUnloadNow(void) { return live ? S_FALSE : S_OK; }
