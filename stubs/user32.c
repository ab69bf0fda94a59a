/*
 * A stand-in for the window system's message registry (user32), for Mono where there is none.
 * Only the two functions that src/Program.cs calls.
 */
#include <stdint.h>
#include <stdio.h>

/* The same name gives the same id in every process and run: a hash of its UTF-16 units (FNV-1a),
   within 0xC000 to 0xFFFF. An empty name fails with 0. */
int RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    if (!name || !*name) return 0;
    for (; *name; name++) hash = (hash ^ *name) * 16777619u;
    return 0xC000 + (int)(hash % 0x4000);
}

/* No window system here delivers a broadcast to other processes: the call is reported on
   standard error and succeeds. */
int PostMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    fprintf(stderr, "PostMessage 0x%lx 0x%x\n", (long)hwnd, (unsigned)msg);
    return 1;
}
