/* Stand-in for the ZaldeVio console (the device agent): a native process that runs until it is ended. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
