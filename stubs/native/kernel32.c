/* Stand-in for the two kernel32 calls the launchpad makes: the process error mode, kept in memory. */

static int error_mode;

int GetErrorMode(void)
{
    return error_mode;
}

int SetErrorMode(int mode)
{
    int old = error_mode;
    error_mode = mode;
    return old;
}
