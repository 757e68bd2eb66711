/* Stand-in for the game client (not the real game). Built under the game exe's name in a
   game folder; when started it writes its working folder into game-started there and keeps
   running a while (GAME_SECONDS, default 20), so the updater can see it running. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int main(void)
{
    char dir[4096];
    FILE *f = fopen("game-started", "w");
    if (f && getcwd(dir, sizeof dir)) fprintf(f, "%s\n", dir);
    if (f) fclose(f);
    sleep(getenv("GAME_SECONDS") ? atoi(getenv("GAME_SECONDS")) : 20);
    return 0;
}
