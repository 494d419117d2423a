/*
 * Stand-in for Windows' process-loopback audio capture (ActivateAudioInterfaceAsync in
 * Mmdevapi.dll), used only to run the program under Wine, which has neither process loopback nor a
 * sound device here. What a process renders is the file render-<pid>.pcm beside this DLL (16-bit
 * stereo 44,100 Hz samples, written by the game stand-in). From Start the capture client hands it
 * out at real-time pace in 10 ms packets; once it is used up, or when the process renders nothing,
 * the packets are silent.
 */
#define WIN32_LEAN_AND_MEAN
#define COBJMACROS
#include <windows.h>
#include <initguid.h>
#include <audioclient.h>
#include <mmdeviceapi.h>
#include <stdio.h>

enum { FRAMES = 441, BYTES = FRAMES * 4 };
typedef struct Object { void **slots; LONG refs; const GUID *iid; void (*drop)(struct Object *); } Object;
typedef struct { Object base; DWORD flags; BOOL initialized, started, held; HANDLE event, file; DWORD pid; ULONGLONG origin, packets; BYTE buffer[BYTES]; } Client;
typedef struct { Object base; Client *client; } Capture;
typedef struct { Object base; IActivateAudioInterfaceCompletionHandler *handler; DWORD pid; HRESULT result; Client *client; } Operation;
static WCHAR folder[MAX_PATH];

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
    if (!refs) { if (self->drop) self->drop(self); free(self); }
    return refs;
}
static void *New(size_t size, void **slots, const GUID *iid, void (*drop)(Object *)) {
    Object *self = calloc(1, size); if (!self) return NULL;
    self->slots = slots; self->refs = 1; self->iid = iid; self->drop = drop; return self;
}
static HRESULT STDMETHODCALLTYPE NotImplemented() { return E_NOTIMPL; }

/* A packet is due for every 10 ms since Start that has not been handed out yet. */
static BOOL Due(Client *client) { return client->started && (GetTickCount64() - client->origin) / 10 > client->packets; }
static HRESULT STDMETHODCALLTYPE GetBuffer(Capture *self, BYTE **data, UINT32 *frames, DWORD *flags, UINT64 *position, UINT64 *clock) {
    Client *client = self->client;
    if (client->held) return AUDCLNT_E_OUT_OF_ORDER;
    *data = NULL; *frames = 0; *flags = 0;
    if (!Due(client)) return AUDCLNT_S_BUFFER_EMPTY;
    if (!client->file) {
        WCHAR path[MAX_PATH]; swprintf(path, MAX_PATH, L"%lsrender-%lu.pcm", folder, client->pid);
        client->file = CreateFileW(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, NULL, OPEN_EXISTING, 0, NULL);
        if (client->file == INVALID_HANDLE_VALUE) client->file = NULL;
    }
    ULONGLONG offset = client->packets * BYTES; OVERLAPPED at = { .Offset = (DWORD)offset, .OffsetHigh = (DWORD)(offset >> 32) }; DWORD read = 0;
    if (!client->file || !ReadFile(client->file, client->buffer, BYTES, &read, &at)) read = 0;
    memset(client->buffer + read, 0, BYTES - read);
    *data = client->buffer; *frames = FRAMES; *flags = read ? 0 : AUDCLNT_BUFFERFLAGS_SILENT;
    if (position) *position = client->packets * FRAMES;
    if (clock) *clock = GetTickCount64() * 10000;
    client->held = TRUE; return S_OK;
}
static HRESULT STDMETHODCALLTYPE ReleaseBuffer(Capture *self, UINT32 frames) {
    if (!self->client->held) return AUDCLNT_E_OUT_OF_ORDER;
    if (frames != 0 && frames != FRAMES) return AUDCLNT_E_INVALID_SIZE;
    self->client->held = FALSE; if (frames) self->client->packets++;
    return S_OK;
}
static HRESULT STDMETHODCALLTYPE GetNextPacketSize(Capture *self, UINT32 *frames) { *frames = Due(self->client) ? FRAMES : 0; return S_OK; }
static void *CaptureSlots[] = { QueryInterface, AddRef, Release, GetBuffer, ReleaseBuffer, GetNextPacketSize };
static void DropCapture(Object *self) { Release(&((Capture *)self)->client->base); }

static HRESULT STDMETHODCALLTYPE Initialize(Client *self, AUDCLNT_SHAREMODE mode, DWORD flags, REFERENCE_TIME duration, REFERENCE_TIME period, const WAVEFORMATEX *format, LPCGUID session) {
    if (self->initialized) return AUDCLNT_E_ALREADY_INITIALIZED;
    if (mode != AUDCLNT_SHAREMODE_SHARED || !(flags & AUDCLNT_STREAMFLAGS_LOOPBACK) || !format) return E_INVALIDARG;
    if (format->wFormatTag != WAVE_FORMAT_PCM || format->nChannels != 2 || format->nSamplesPerSec != 44100 || format->wBitsPerSample != 16 ||
        format->nBlockAlign != 4 || format->nAvgBytesPerSec != 176400) return AUDCLNT_E_UNSUPPORTED_FORMAT;
    self->flags = flags; self->initialized = TRUE; return S_OK;
}
static HRESULT STDMETHODCALLTYPE Start(Client *self) {
    if (!self->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (self->started) return AUDCLNT_E_NOT_STOPPED;
    self->origin = GetTickCount64() - self->packets * 10; self->started = TRUE; return S_OK;
}
static HRESULT STDMETHODCALLTYPE Stop(Client *self) {
    if (!self->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (!self->started) return S_FALSE;
    self->started = FALSE; return S_OK;
}
static HRESULT STDMETHODCALLTYPE SetEventHandle(Client *self, HANDLE event) {
    if (!self->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (!(self->flags & AUDCLNT_STREAMFLAGS_EVENTCALLBACK)) return AUDCLNT_E_EVENTHANDLE_NOT_EXPECTED;
    if (!event) return E_INVALIDARG;
    self->event = event; return S_OK;
}
static HRESULT STDMETHODCALLTYPE GetService(Client *self, REFIID iid, void **out) {
    *out = NULL;
    if (!self->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (!IsEqualGUID(iid, &IID_IAudioCaptureClient)) return E_NOINTERFACE;
    Capture *capture = New(sizeof(Capture), CaptureSlots, &IID_IAudioCaptureClient, DropCapture); if (!capture) return E_OUTOFMEMORY;
    AddRef(&self->base); capture->client = self; *out = capture; return S_OK;
}
static void *ClientSlots[] = { QueryInterface, AddRef, Release, Initialize, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    Start, Stop, NotImplemented, SetEventHandle, GetService };
static void DropClient(Object *self) { if (((Client *)self)->file) CloseHandle(((Client *)self)->file); }

static HRESULT STDMETHODCALLTYPE GetActivateResult(Operation *self, HRESULT *result, IUnknown **client) {
    *result = self->result; *client = (IUnknown *)self->client;
    if (self->client) AddRef(&self->client->base);
    return S_OK;
}
static void *OperationSlots[] = { QueryInterface, AddRef, Release, GetActivateResult };
static void DropOperation(Object *self) { if (((Operation *)self)->client) Release(&((Operation *)self)->client->base); }

/* Runs on a thread of its own: a client only for a process that is still running, then the caller's handler. */
static DWORD WINAPI Complete(void *argument) {
    Operation *operation = argument; HANDLE process = OpenProcess(SYNCHRONIZE, FALSE, operation->pid);
    CoInitializeEx(NULL, COINIT_MULTITHREADED);
    if (!process) operation->result = HRESULT_FROM_WIN32(GetLastError());
    else if (WaitForSingleObject(process, 0) != WAIT_TIMEOUT) operation->result = HRESULT_FROM_WIN32(ERROR_INVALID_PARAMETER);
    else if (!(operation->client = New(sizeof(Client), ClientSlots, &IID_IAudioClient, DropClient))) operation->result = E_OUTOFMEMORY;
    else { operation->client->pid = operation->pid; operation->result = S_OK; }
    if (process) CloseHandle(process);
    IActivateAudioInterfaceCompletionHandler_ActivateCompleted(operation->handler, (IActivateAudioInterfaceAsyncOperation *)operation);
    IActivateAudioInterfaceCompletionHandler_Release(operation->handler);
    Release(&operation->base); CoUninitialize(); return 0;
}
__declspec(dllexport) HRESULT WINAPI ActivateAudioInterfaceAsync(LPCWSTR path, REFIID iid, PROPVARIANT *parameters, IActivateAudioInterfaceCompletionHandler *handler, IActivateAudioInterfaceAsyncOperation **out) {
    struct { int type; DWORD pid; int mode; } *activation;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!path || _wcsicmp(path, L"VAD\\Process_Loopback") || !IsEqualGUID(iid, &IID_IAudioClient) || !handler || !parameters || parameters->vt != VT_BLOB ||
        parameters->blob.cbSize != sizeof *activation || !(activation = (void *)parameters->blob.pBlobData) || activation->type != 1) return E_INVALIDARG;
    Operation *operation = New(sizeof(Operation), OperationSlots, &IID_IActivateAudioInterfaceAsyncOperation, DropOperation); if (!operation) return E_OUTOFMEMORY;
    operation->handler = handler; IActivateAudioInterfaceCompletionHandler_AddRef(handler); operation->pid = activation->pid; operation->result = E_FAIL;
    AddRef(&operation->base);
    HANDLE thread = CreateThread(NULL, 0, Complete, operation, 0, NULL);
    if (!thread) { HRESULT failure = HRESULT_FROM_WIN32(GetLastError()); IActivateAudioInterfaceCompletionHandler_Release(handler); free(operation); return failure; }
    CloseHandle(thread); *out = (IActivateAudioInterfaceAsyncOperation *)operation; return S_OK;
}
