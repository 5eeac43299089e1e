/* Stand-in for the preview pane of Windows' Screen Saver Settings, for trying /p under Mono and Xvfb.
 * It is not part of the product. It opens a 320x240 pane (an X window), starts the saver in it as
 * Windows does (mono SAVER /p <window id>), keeps the pane for SECONDS, destroys it, waits for the
 * saver and prints the saver's exit code, which is also its own.
 * Usage: preview_host SECONDS SAVER.exe */
#include <X11/Xlib.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc < 3) { fprintf(stderr, "usage: %s SECONDS SAVER.exe\n", argv[0]); return 2; }
    Display *d = XOpenDisplay(NULL);
    if (!d) { fprintf(stderr, "no X display\n"); return 2; }
    Window pane = XCreateSimpleWindow(d, DefaultRootWindow(d), 100, 100, 320, 240, 1,
                                      BlackPixel(d, DefaultScreen(d)), WhitePixel(d, DefaultScreen(d)));
    XStoreName(d, pane, "Preview pane");
    XMapWindow(d, pane);
    XSync(d, False);

    char id[32];
    snprintf(id, sizeof id, "%lu", (unsigned long)pane);
    printf("pane %s\n", id);
    fflush(stdout);
    pid_t saver = fork();
    if (saver == 0) { execlp("mono", "mono", argv[2], "/p", id, (char *)NULL); _exit(127); }

    sleep((unsigned)atoi(argv[1]));
    XDestroyWindow(d, pane);
    XSync(d, False);
    int status = 0;
    waitpid(saver, &status, 0);
    int code = WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status);
    printf("saver exit code: %d\n", code);
    return code;
}
