/*
 * Stands in for the user32.dll window calls ZaldaRen.ScannerHost makes, so the host runs where there is no Windows:
 * the hidden window it parents sources to is a bare handle, and its thread has no message queue, so a wait for
 * input lasts its full time and there is never a message to peek. .NET finds it beside the host as libuser32.dll.so.
 */
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define WAIT_TIMEOUT 0x102

uint16_t RegisterClassExW(const void *windowClass) { (void)windowClass; return 0xC001; }

void *CreateWindowExW(uint32_t exStyle, const uint16_t *className, const uint16_t *name, uint32_t style, int x, int y,
    int width, int height, void *parent, void *menu, void *instance, void *param)
{
    (void)exStyle; (void)className; (void)name; (void)style; (void)x; (void)y; (void)width; (void)height;
    (void)parent; (void)menu; (void)instance; (void)param;
    return malloc(1);
}

int DestroyWindow(void *window) { free(window); return 1; }

intptr_t DefWindowProcW(void *window, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    (void)window; (void)message; (void)wParam; (void)lParam;
    return 0;
}

uint32_t MsgWaitForMultipleObjectsEx(uint32_t count, void **handles, uint32_t milliseconds, uint32_t wakeMask, uint32_t flags)
{
    (void)count; (void)handles; (void)wakeMask; (void)flags;
    struct timespec wait = { milliseconds / 1000, (long)(milliseconds % 1000) * 1000000L };
    nanosleep(&wait, NULL);
    return WAIT_TIMEOUT;
}

int PeekMessageW(void *message, void *window, uint32_t filterMin, uint32_t filterMax, uint32_t remove)
{
    (void)message; (void)window; (void)filterMin; (void)filterMax; (void)remove;
    return 0;
}

int TranslateMessage(const void *message) { (void)message; return 0; }

intptr_t DispatchMessageW(const void *message) { (void)message; return 0; }
