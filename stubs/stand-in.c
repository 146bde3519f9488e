/* Stand-in for the document application and the OP program that the link program starts: it
   prints the path it was started as and its arguments on one line, closes its standard output and
   error so that no reader waits for it, and stays running for 60 seconds, so that the link
   program's next start finds it running. stubs/run builds it as docs-client.exe and as
   op-program.exe. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    int i;

    for (i = 0; i < argc; i++)
        printf(i ? " %s" : "%s", argv[i]);
    printf("\n");
    fflush(stdout);
    fclose(stdout);
    fclose(stderr);
    sleep(60);
    return 0;
}
