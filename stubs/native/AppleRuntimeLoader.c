/*
 * Stand-in for the Apple device runtime loader: loads nothing, so setup_dlls always succeeds.
 * An error handle is a malloc'd message, copied out with copy_error and freed with delete_error.
 */
#include <stdlib.h>
#include <string.h>

typedef int (*seh_filter)(void *exception_info);

static seh_filter installed_filter;

void *setup_dlls(void)
{
    return NULL;
}

size_t copy_error(const char *error, char *buffer, size_t size)
{
    size_t needed = strlen(error) + 1;
    if (buffer != NULL)
        memcpy(buffer, error, needed < size ? needed : size);
    return needed;
}

void delete_error(char *error)
{
    free(error);
}

/* There is no structured exception handling here; the filter is kept but never called. */
void install_seh_handler(seh_filter handler)
{
    installed_filter = handler;
}
