/*
 * STAND-IN for StrCmpLogicalW of Windows' shlwapi.dll (a part of the host OS, absent on Linux).
 * Built by BatchPrint.Core's build with gcc into a file named shlwapi.dll beside bpcli and the
 * tests, where .NET looks for it. Strings are UTF-16, as .NET passes them. Runs of digits compare
 * by value ("1.pdf" < "2.pdf" < "10.pdf"), everything else ignoring ASCII case.
 */
#include <stdint.h>

static uint16_t fold(uint16_t c) { return (c >= 'A' && c <= 'Z') ? (uint16_t)(c + 32) : c; }
static int digit(uint16_t c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b) {
        if (digit(*a) && digit(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const uint16_t *ea = a, *eb = b;
            while (digit(*ea)) ea++;
            while (digit(*eb)) eb++;
            if (ea - a != eb - b) return (ea - a) < (eb - b) ? -1 : 1;
            for (; a < ea; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        uint16_t x = fold(*a), y = fold(*b);
        if (x != y) return x < y ? -1 : 1;
        a++, b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
