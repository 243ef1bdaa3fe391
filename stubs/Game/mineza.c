/*
 * Stand-in for the game, Game/Mineza.exe: the real game isn't rebuilt here.
 *
 * It writes out what the launcher (or the guardian) gave it, to game-run.txt
 * beside it and to standard output, then runs until it is closed: SIGTERM or
 * a kill, a file named "close" appearing beside it (which it removes), or
 * MINEZA_STANDIN_SECONDS seconds when that variable is set.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static const char *value(const char *name)
{
    const char *v = getenv(name);
    return v ? v : "";
}

int main(int argc, char **argv)
{
    char folder[4096] = ".";
    char path[4200];
    const char *slash = strrchr(argv[0], '/');
    if (slash && (size_t)(slash - argv[0]) < sizeof folder) {
        memcpy(folder, argv[0], (size_t)(slash - argv[0]));
        folder[slash - argv[0]] = '\0';
    }

    char text[16384];
    int n = snprintf(text, sizeof text,
        "pid=%ld\nsite=%s\nplayer=%s\nhandle=%s\nlaunch_code=%s\narguments=",
        (long)getpid(), value("MINEZA_SITE"), value("MINEZA_PLAYER"),
        value("MINEZA_PLAYER_HANDLE"), value("MINEZA_LAUNCH_CODE"));
    for (int i = 1; i < argc && n < (int)sizeof text; i++)
        n += snprintf(text + n, sizeof text - n, i > 1 ? " %s" : "%s", argv[i]);
    if (n < (int)sizeof text) snprintf(text + n, sizeof text - n, "\n");

    /* Written aside and renamed, so a reader never sees half of it. */
    char done[4200];
    snprintf(path, sizeof path, "%s/game-run.txt.tmp", folder);
    snprintf(done, sizeof done, "%s/game-run.txt", folder);
    FILE *out = fopen(path, "w");
    if (out) { fputs(text, out); fclose(out); rename(path, done); }
    fputs(text, stdout);
    fflush(stdout);

    long seconds = atol(value("MINEZA_STANDIN_SECONDS"));
    snprintf(path, sizeof path, "%s/close", folder);
    for (long tenths = 0; seconds <= 0 || tenths < seconds * 10; tenths++) {
        if (access(path, F_OK) == 0) { remove(path); break; }
        usleep(100000);
    }
    return 0;
}
