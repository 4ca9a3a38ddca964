/*
 * Stand-in for the Windows user32 window functions declared in src/Utility1.cs
 * (GetFocus, GetClassName, SendMessage). Built into libuser32.so beside
 * HaloBatch.exe so that Mono resolves [DllImport("user32.dll")] to it.
 *
 * Under Mono there are no native window handles, so no window has the focus:
 * GetFocus returns 0, GetClassName gives an empty name and SendMessage does
 * nothing and returns 0. Mono on Linux treats CharSet.Auto as Ansi and finds
 * the plain names (8-bit text).
 */
#include <stdint.h>
#include <stddef.h>

int32_t GetFocus(void)
{
    return 0;
}

int32_t GetClassName(int32_t hwnd, char *name, int32_t max)
{
    (void)hwnd;
    if (name != NULL && max > 0)
        name[0] = 0;
    return 0;
}

/* lParam may be a number, a string or a text buffer; with no window there is nothing to do. */
int32_t SendMessage(int32_t hwnd, int32_t msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd;
    (void)msg;
    (void)wparam;
    (void)lparam;
    return 0;
}
