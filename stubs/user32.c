/* Stand-in for the few user32.dll calls that installer-window makes without a try/catch,
 * for running it under Mono off Windows. The build compiles it into libuser32.so beside the exe. */
#include <stdint.h>
#include <stddef.h>

/* The same name gives the same id in every process, as Windows does for one session:
 * the id is worked out from the name, in the range kept for registered messages. */
unsigned int RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t hash = 2166136261u;
    for (; name != NULL && *name != 0; name++)
        hash = (hash ^ *name) * 16777619u;
    return 0xC000u + (hash % 0x4000u);
}

/* No other windows to broadcast to here: nothing is sent. */
int PostMessage(void *window, unsigned int message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

/* The window manager moves the window here; dragging has nothing to release or send. */
int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(void *window, int message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}
