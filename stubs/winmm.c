/*
 * Stand-in for Windows' WinMM MIDI functions, used only to run the program under Wine, which has no
 * MIDI cable here. The ports come from cables.txt in this DLL's folder, one cable a line:
 * OUTPUT NAME<TAB>INPUT NAME[<TAB>association]. A cable carries messages across processes through
 * its wire file beside cables.txt ("<OUTPUT NAME>.wire"), one line of six hex digits a message in
 * wire order. A started input tails that file on a thread of its own and calls its callback with
 * MIM_DATA.
 */
#define WIN32_LEAN_AND_MEAN
#include <windows.h>
#include <stdio.h>

#define EXPORT __declspec(dllexport)
enum { OK = 0, BADDEVICEID = 2, INVALHANDLE = 5, MAXCABLES = 128, MANUFACTURER = 0xFFFF, PRODUCT = 1, DRIVER = 0x0100 };
typedef struct { WORD Mid, Pid; UINT DriverVersion; WCHAR Name[32]; DWORD Support; } InCaps;
typedef struct { WORD Mid, Pid; UINT DriverVersion; WCHAR Name[32]; WORD Technology, Voices, Notes, ChannelMask; DWORD Support; } OutCaps;
typedef void (CALLBACK *Callback)(HANDLE, UINT, DWORD_PTR, DWORD_PTR, DWORD_PTR);
typedef struct { DWORD magic; UINT id; WCHAR wire[MAX_PATH]; Callback callback; DWORD_PTR instance; HANDLE thread, file; volatile LONG stop; DWORD started; } Port;
static WCHAR folder[MAX_PATH], names[MAXCABLES][2][32];

BOOL WINAPI DllMain(HINSTANCE module, DWORD reason, LPVOID reserved) {
    if (reason == DLL_PROCESS_ATTACH) { GetModuleFileNameW(module, folder, MAX_PATH); WCHAR *slash = wcsrchr(folder, L'\\'); if (slash) slash[1] = 0; }
    return TRUE;
}

/* Reads cables.txt afresh, so cables added or removed by another process show up at once. */
static UINT Cables(void) {
    WCHAR path[MAX_PATH]; swprintf(path, MAX_PATH, L"%lscables.txt", folder);
    HANDLE file = CreateFileW(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, NULL, OPEN_EXISTING, 0, NULL);
    if (file == INVALID_HANDLE_VALUE) return 0;
    static char text[65536]; DWORD size = 0; ReadFile(file, text, sizeof text - 1, &size, NULL); CloseHandle(file); text[size] = 0;
    UINT count = 0;
    for (char *line = strtok(text, "\r\n"); line && count < MAXCABLES; line = strtok(NULL, "\r\n")) {
        char *in = strchr(line, '\t'); if (!in) continue; *in++ = 0;
        char *extra = strchr(in, '\t'); if (extra) *extra = 0;
        if (!MultiByteToWideChar(CP_UTF8, 0, line, -1, names[count][0], 32) || !MultiByteToWideChar(CP_UTF8, 0, in, -1, names[count][1], 32)) continue;
        count++;
    }
    return count;
}
static BOOL Name(UINT_PTR id, int side, WCHAR name[32]) {
    if (id >= Cables()) return FALSE;
    wcscpy(name, names[id][side]); return TRUE;
}
/* An input's wire file is the one of the output on the same cable line. */
static BOOL Wire(UINT id, WCHAR wire[MAX_PATH]) {
    if (id >= Cables()) return FALSE;
    swprintf(wire, MAX_PATH, L"%ls%ls.wire", folder, names[id][0]); return TRUE;
}
static Port *Open(UINT id, int side) {
    Port *port = calloc(1, sizeof *port);
    if (!Wire(id, port->wire)) { free(port); return NULL; }
    port->magic = side ? 0x4D494E49 : 0x4D4F5554; port->id = id; return port;
}
static Port *Valid(HANDLE handle, int side) { Port *port = handle; return port && port->magic == (side ? 0x4D494E49u : 0x4D4F5554u) ? port : NULL; }

EXPORT UINT WINAPI midiOutGetNumDevs(void) { return Cables(); }
EXPORT UINT WINAPI midiInGetNumDevs(void) { return Cables(); }
EXPORT UINT WINAPI midiOutGetDevCapsW(UINT_PTR id, OutCaps *caps, UINT size) {
    OutCaps value = { MANUFACTURER, PRODUCT, DRIVER, {0}, 1, 0, 0, 0xFFFF, 0 };
    if (!Name(id, 0, value.Name)) return BADDEVICEID;
    memcpy(caps, &value, min(size, sizeof value)); return OK;
}
EXPORT UINT WINAPI midiInGetDevCapsW(UINT_PTR id, InCaps *caps, UINT size) {
    InCaps value = { MANUFACTURER, PRODUCT, DRIVER, {0}, 0 };
    if (!Name(id, 1, value.Name)) return BADDEVICEID;
    memcpy(caps, &value, min(size, sizeof value)); return OK;
}
EXPORT UINT WINAPI midiOutOpen(HANDLE *handle, UINT id, DWORD_PTR callback, DWORD_PTR instance, DWORD flags) {
    Port *port = Open(id, 0); *handle = port; return port ? OK : BADDEVICEID;
}
EXPORT UINT WINAPI midiOutGetID(HANDLE handle, UINT *id) { Port *port = Valid(handle, 0); if (!port) return INVALHANDLE; *id = port->id; return OK; }
/* One WriteFile of one whole line in append mode, so writers in several processes never interleave. */
EXPORT UINT WINAPI midiOutShortMsg(HANDLE handle, DWORD message) {
    Port *port = Valid(handle, 0); if (!port) return INVALHANDLE;
    HANDLE file = CreateFileW(port->wire, FILE_APPEND_DATA, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, NULL, OPEN_ALWAYS, 0, NULL);
    if (file == INVALID_HANDLE_VALUE) return INVALHANDLE;
    char line[8]; sprintf(line, "%02x%02x%02x\n", (unsigned)(message & 0xFF), (unsigned)(message >> 8 & 0xFF), (unsigned)(message >> 16 & 0xFF));
    DWORD written; BOOL ok = WriteFile(file, line, 7, &written, NULL); CloseHandle(file);
    return ok && written == 7 ? OK : INVALHANDLE;
}
EXPORT UINT WINAPI midiOutClose(HANDLE handle) { Port *port = Valid(handle, 0); if (!port) return INVALHANDLE; port->magic = 0; free(port); return OK; }

EXPORT UINT WINAPI midiInOpen(HANDLE *handle, UINT id, DWORD_PTR callback, DWORD_PTR instance, DWORD flags) {
    Port *port = Open(id, 1); *handle = port; if (!port) return BADDEVICEID;
    if ((flags & 0x70000) == 0x30000) port->callback = (Callback)callback;
    port->instance = instance; return OK;
}
EXPORT UINT WINAPI midiInGetID(HANDLE handle, UINT *id) { Port *port = Valid(handle, 1); if (!port) return INVALHANDLE; *id = port->id; return OK; }
/* Reads whole lines as they are appended and hands each message on in order, status in the low byte. */
static DWORD WINAPI Tail(void *argument) {
    Port *port = argument; char line[8]; DWORD have = 0;
    while (!port->stop) {
        DWORD read = 0;
        if (!ReadFile(port->file, line + have, 7 - have, &read, NULL) || read == 0) { Sleep(1); continue; }
        if ((have += read) < 7) continue;
        have = 0; line[6] = 0;
        unsigned status, data1, data2;
        if (sscanf(line, "%2x%2x%2x", &status, &data1, &data2) == 3 && port->callback)
            port->callback((HANDLE)port, 963, port->instance, status | data1 << 8 | data2 << 16, GetTickCount() - port->started);
    }
    return 0;
}
EXPORT UINT WINAPI midiInStart(HANDLE handle) {
    Port *port = Valid(handle, 1); if (!port) return INVALHANDLE;
    if (port->thread) return OK;
    port->file = CreateFileW(port->wire, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, NULL, OPEN_ALWAYS, 0, NULL);
    if (port->file == INVALID_HANDLE_VALUE) { port->file = NULL; return INVALHANDLE; }
    SetFilePointer(port->file, 0, NULL, FILE_END);
    port->stop = 0; port->started = GetTickCount(); port->thread = CreateThread(NULL, 0, Tail, port, 0, NULL);
    return OK;
}
EXPORT UINT WINAPI midiInStop(HANDLE handle) {
    Port *port = Valid(handle, 1); if (!port) return INVALHANDLE;
    if (!port->thread) return OK;
    port->stop = 1; WaitForSingleObject(port->thread, INFINITE); CloseHandle(port->thread); CloseHandle(port->file);
    port->thread = port->file = NULL; return OK;
}
EXPORT UINT WINAPI midiInClose(HANDLE handle) {
    Port *port = Valid(handle, 1); if (!port) return INVALHANDLE;
    midiInStop(handle); port->magic = 0; free(port); return OK;
}
