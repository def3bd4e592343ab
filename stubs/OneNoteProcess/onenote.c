/* Stand-in for the OneNote program: a native process named OneNote (Mono names a process after its
 * executable file) that only waits until it is ended, so that the watchdog has a OneNote to watch,
 * end and start again. Build: cc -o OneNote onenote.c, with ONENOTE.EXE linked to it. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
