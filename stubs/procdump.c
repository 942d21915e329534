/* Replacement for procdump.dll on Linux, built as the libprocdump.so that
 * [DllImport("procdump.dll")] loads. Procdump writes a dump of process pid to filearg: its memory
 * map (/proc/PID/maps) always, and with debug_mode 1 the contents of each readable region, read
 * from /proc/PID/mem. It returns false when it can't read the process. */
#include <fcntl.h>
#include <iconv.h>
#include <stdio.h>
#include <string.h>
#include <stdint.h>
#include <unistd.h>

unsigned char Procdump(int pid, const uint16_t *filearg, int debug_mode)
{
    char path[4096], file[4096], line[4096];
    size_t length = 0;
    while (filearg[length])
        length++;
    /* The file name arrives as UTF-16. */
    char *in = (char *)filearg, *out = file;
    size_t inLeft = length * 2, outLeft = sizeof file - 1;
    iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
    iconv(utf8, &in, &inLeft, &out, &outLeft);
    iconv_close(utf8);
    *out = 0;

    snprintf(path, sizeof path, "/proc/%d/maps", pid);
    FILE *maps = fopen(path, "r");
    snprintf(path, sizeof path, "/proc/%d/mem", pid);
    int mem = debug_mode == 1 ? open(path, O_RDONLY) : -1;
    FILE *dump = maps && (debug_mode != 1 || mem >= 0) ? fopen(file, "wb") : NULL;
    if (!dump) {
        if (maps)
            fclose(maps);
        if (mem >= 0)
            close(mem);
        return 0;
    }
    fprintf(dump, "Dump of process %d\nMemory map:\n", pid);
    while (fgets(line, sizeof line, maps))
        fputs(line, dump);
    rewind(maps);
    while (mem >= 0 && fgets(line, sizeof line, maps)) {
        unsigned long start, end;
        char perms[5];
        static char buffer[65536];
        if (sscanf(line, "%lx-%lx %4s", &start, &end, perms) != 3 || perms[0] != 'r')
            continue;
        fprintf(dump, "\nRegion %lx-%lx:\n", start, end);
        for (unsigned long at = start; at < end; at += sizeof buffer) {
            size_t want = end - at < sizeof buffer ? end - at : sizeof buffer;
            /* Some readable regions, such as [vvar], still refuse reads: the rest of them is skipped. */
            if (pread(mem, buffer, want, (off_t)at) != (ssize_t)want)
                break;
            fwrite(buffer, 1, want, dump);
        }
    }
    if (mem >= 0)
        close(mem);
    fclose(maps);
    fclose(dump);
    return 1;
}
