/*
 * Stand-in for kernel32.dll (the process calls the overlay makes), built off Windows as
 * libkernel32.so beside the launcher. The process snapshot and OpenProcess fail, so the launcher
 * sees no process tree and no process times; CloseHandle succeeds. Mono itself still serves the
 * kernel32 memory calls that its own config maps.
 */
#include <stdint.h>
#include <string.h>

typedef int BOOL;
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define WAIT_FAILED 0xFFFFFFFFu

/* PROCESSENTRY32W; never filled here, only named for the signatures. */
typedef struct PROCESSENTRY32W PROCESSENTRY32W;

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void)flags; (void)pid;
    return INVALID_HANDLE_VALUE;
}

BOOL Process32FirstW(void *snap, PROCESSENTRY32W *e) { (void)snap; (void)e; return 0; }
BOOL Process32NextW(void *snap, PROCESSENTRY32W *e) { (void)snap; (void)e; return 0; }

BOOL CloseHandle(void *h) { (void)h; return 1; }

void *OpenProcess(uint32_t access, BOOL inherit, int32_t pid)
{
    (void)access; (void)inherit; (void)pid;
    return 0;
}

/* Fails and zeroes the four FILETIME outputs. */
BOOL GetProcessTimes(void *h, int64_t *creation, int64_t *exit, int64_t *kernel, int64_t *user)
{
    (void)h;
    if (creation) *creation = 0;
    if (exit) *exit = 0;
    if (kernel) *kernel = 0;
    if (user) *user = 0;
    return 0;
}

uint32_t WaitForSingleObject(void *h, uint32_t ms) { (void)h; (void)ms; return WAIT_FAILED; }
