/* STAND-IN for Windows' user32.dll, which does not exist off Windows. Mapped for Mono by the
 * dllmap in ZalbeLio.dll.config. It keeps, per window handle, the style value that SetWindowLong
 * last stored and answers the other calls that ZalbeLio makes without any effect. */
#include <stddef.h>
#include <stdint.h>

#define SLOTS 256

static intptr_t handles[SLOTS];
static int values[SLOTS];
static int used;

static int find(intptr_t hwnd, int index)
{
    for (int i = 0; i < used; i++)
        if (handles[i] == hwnd + index)
            return i;
    return -1;
}

int GetWindowLong(intptr_t hwnd, int index)
{
    int i = find(hwnd, index);
    return i < 0 ? 0 : values[i];
}

int SetWindowLong(intptr_t hwnd, int index, int value)
{
    int i = find(hwnd, index);
    if (i < 0) {
        if (used == SLOTS)
            used = 0;
        i = used++;
        handles[i] = hwnd + index;
        values[i] = 0;
    }
    int previous = values[i];
    values[i] = value;
    return previous;
}

int SendMessage(intptr_t hwnd, int msg, int wparam, int lparam)
{
    return 0;
}

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SetWindowPos(intptr_t hwnd, int after, int x, int y, int cx, int cy, int flags)
{
    return 1;
}
