/* Plain stand-in for Adobe Reader, Acrobat and Internet Explorer, built as acrord32, acrobat and
 * iexplore.exe: it starts one child of itself, as the viewer starts its sandboxed child, and both
 * wait until they are killed. */
#include <unistd.h>

int main(void)
{
    fork();
    for (;;)
        pause();
}
