/*
 * Stand-in for the game process, used only to run the program under Wine:
 *   VRChat.exe WAVFILE [SECONDS]
 * It renders the WAV's 16-bit stereo 44,100 Hz samples by writing them to render-<its pid>.pcm
 * beside the stand-ins, where the process-loopback stand-in reads them, prints its pid and then
 * stays alive until killed, or for SECONDS.
 */
#define WIN32_LEAN_AND_MEAN
#include <windows.h>
#include <stdio.h>
#include <stdlib.h>

static int Fail(const char *message) { fprintf(stderr, "%s\n", message); return 1; }

int main(int argc, char **argv) {
    if (argc < 2 || argc > 3) return Fail("usage: VRChat.exe WAVFILE [SECONDS]");
    FILE *wav = fopen(argv[1], "rb"); if (!wav) return Fail("Cannot open the WAV file.");
    char riff[12], id[4]; DWORD size; BOOL format = FALSE, data = FALSE;
    struct { WORD tag, channels; DWORD rate, bytes; WORD align, bits; } fmt;
    if (fread(riff, 1, 12, wav) != 12 || memcmp(riff, "RIFF", 4) || memcmp(riff + 8, "WAVE", 4)) return Fail("Not a WAV file.");
    while (!data && fread(id, 1, 4, wav) == 4 && fread(&size, 4, 1, wav) == 1) {
        if (!memcmp(id, "data", 4)) data = TRUE;
        else if (!memcmp(id, "fmt ", 4) && size >= sizeof fmt && fread(&fmt, sizeof fmt, 1, wav) == 1) {
            format = fmt.tag == 1 && fmt.channels == 2 && fmt.rate == 44100 && fmt.bits == 16;
            fseek(wav, size - sizeof fmt + (size & 1), SEEK_CUR);
        }
        else fseek(wav, size + (size & 1), SEEK_CUR);
    }
    if (!format || !data) return Fail("The WAV file must hold 16-bit stereo 44,100 Hz PCM.");
    char path[MAX_PATH]; GetModuleFileNameA(NULL, path, MAX_PATH);
    sprintf(strrchr(path, '\\') + 1, "render-%lu.pcm", GetCurrentProcessId());
    FILE *render = fopen(path, "wb"); if (!render) return Fail("Cannot write the render file.");
    char block[65536]; size_t read;
    while (size && (read = fread(block, 1, min(size, sizeof block), wav))) { fwrite(block, 1, read, render); size -= read; }
    fclose(render); fclose(wav);
    printf("%lu\n", GetCurrentProcessId()); fflush(stdout);
    Sleep(argc == 3 ? atoi(argv[2]) * 1000 : INFINITE);
    return 0;
}
