/*
 * Stand-in for Windows' user32.dll, for running ConfigManettesRA under Mono off Windows.
 * Only the three calls KeyNames makes: the layout is English (US), and no key maps to a
 * printed character, so KeyNames.Label falls back to the key names.
 */
#include <stdint.h>

/* The low word of a layout handle is its language: 0x0409, English (United States). */
void *GetKeyboardLayout(uint32_t thread)
{
    (void)thread;
    return (void *)(uintptr_t)0x04090409;
}

/* No scan code maps to a virtual key. */
uint32_t MapVirtualKeyEx(uint32_t code, uint32_t mapType, void *hkl)
{
    (void)code; (void)mapType; (void)hkl;
    return 0;
}

/* No key prints a character. */
int ToUnicodeEx(uint32_t vk, uint32_t scan, const uint8_t *state, uint16_t *buf, int size,
                uint32_t flags, void *hkl)
{
    (void)vk; (void)scan; (void)state; (void)buf; (void)size; (void)flags; (void)hkl;
    return 0;
}
