/* Stand-in for Windows' shlwapi.dll, which can't be had here: StrCmpLogicalW, the order in which
   names are listed by number. Runs of digits compare as numbers, other characters without regard
   to case, so "2.png" comes before "10.png". Mono hands the strings over as UTF-16. */
#include <stdint.h>
#include <wctype.h>

static int digit(uint16_t c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b) {
        if (digit(*a) && digit(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const uint16_t *x = a, *y = b;
            while (digit(*x)) x++;
            while (digit(*y)) y++;
            /* the longer run, leading zeros aside, is the larger number */
            if (x - a != y - b) return x - a < y - b ? -1 : 1;
            for (; a < x; a++, b++)
                if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wint_t ca = towlower(*a), cb = towlower(*b);
        if (ca != cb) return ca < cb ? -1 : 1;
        a++;
        b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
