/*
 * Stand-in for Shell32's CommandLineToArgvW, by Microsoft's documented parsing rules.
 * The result is one malloc'd block (pointer array, then the UTF-16 strings), so free() releases it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static int is_space(uint16_t c)
{
    return c == ' ' || c == '\t';
}

/*
 * Splits cmdline; counts the arguments and the UTF-16 units they need (terminators included).
 * When argv is not NULL it also writes the arguments into text and points argv at them.
 */
static int split(const uint16_t *s, uint16_t **argv, uint16_t *text, size_t *units)
{
    int count = 0;
    size_t used = 0;

    /* The program name: quoted up to the next quote, else up to whitespace; backslashes are literal. */
    if (argv)
        argv[count] = text + used;
    if (*s == '"') {
        for (s++; *s && *s != '"'; s++, used++)
            if (argv)
                text[used] = *s;
        if (*s)
            s++;
    } else {
        for (; *s && !is_space(*s); s++, used++)
            if (argv)
                text[used] = *s;
    }
    if (argv)
        text[used] = 0;
    used++;
    count++;

    for (;;) {
        while (is_space(*s))
            s++;
        if (!*s)
            break;
        if (argv)
            argv[count] = text + used;
        int quoted = 0;
        while (*s && (quoted || !is_space(*s))) {
            size_t backslashes = 0;
            while (s[backslashes] == '\\')
                backslashes++;
            if (s[backslashes] == '"') {
                /* 2n backslashes + quote: n backslashes, the quote toggles quoting;
                   2n+1 backslashes + quote: n backslashes and a literal quote. */
                for (size_t i = 0; i < backslashes / 2; i++, used++)
                    if (argv)
                        text[used] = '\\';
                if (backslashes % 2) {
                    if (argv)
                        text[used] = '"';
                    used++;
                } else {
                    quoted = !quoted;
                }
                s += backslashes + 1;
            } else if (backslashes) {
                for (size_t i = 0; i < backslashes; i++, used++)
                    if (argv)
                        text[used] = '\\';
                s += backslashes;
            } else {
                if (argv)
                    text[used] = *s;
                used++;
                s++;
            }
        }
        if (argv)
            text[used] = 0;
        used++;
        count++;
    }
    if (argv)
        argv[count] = NULL;
    *units = used;
    return count;
}

uint16_t **CommandLineToArgvW(const uint16_t *cmdline, int *numArgs)
{
    size_t units;
    int count;
    uint16_t exe[4096];
    if (*cmdline == 0) {
        /* An empty command line gives one argument: the path of the current executable (UTF-8 widened to UTF-16). */
        char path[4096];
        ssize_t n = readlink("/proc/self/exe", path, sizeof path);
        units = 0;
        for (ssize_t i = 0; i < n && units < 4094; ) {
            uint32_t c = (unsigned char)path[i++];
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
            if (more)
                c &= 0x3F >> more;
            for (; more && i < n; more--)
                c = c << 6 | ((unsigned char)path[i++] & 0x3F);
            if (c >= 0x10000) {
                exe[units++] = 0xD800 + ((c - 0x10000) >> 10);
                exe[units++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
            } else {
                exe[units++] = c;
            }
        }
        exe[units++] = 0;
        count = 1;
    } else {
        count = split(cmdline, NULL, NULL, &units);
    }
    uint16_t **argv = malloc((count + 1) * sizeof *argv + units * sizeof(uint16_t));
    uint16_t *text = (uint16_t *)(argv + count + 1);
    if (*cmdline == 0) {
        memcpy(text, exe, units * sizeof *exe);
        argv[0] = text;
        argv[1] = NULL;
    } else {
        split(cmdline, argv, text, &units);
    }
    *numArgs = count;
    return argv;
}
