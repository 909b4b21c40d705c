// Stand-in for the Snarl notification program: as the window "Snarl" of the user32 stand-in, it
// prints each request with its sender's process id in place of showing it, and answers with
// that notification's number, counting from 1.
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

int main(void)
{
    const char *folder = getenv("USER32_WINDOWS");
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    snprintf(address.sun_path, sizeof address.sun_path, "%s/Snarl", folder ? folder : "/tmp");

    // One Snarl at a time: a socket left by one that has gone is taken over.
    int window = socket(AF_UNIX, SOCK_STREAM, 0);
    if (connect(window, (struct sockaddr *)&address, sizeof address) == 0)
    {
        fprintf(stderr, "Snarl already running\n");
        return 1;
    }
    close(window);
    unlink(address.sun_path);
    window = socket(AF_UNIX, SOCK_STREAM, 0);
    if (bind(window, (struct sockaddr *)&address, sizeof address) != 0 || listen(window, 8) != 0)
    {
        perror(address.sun_path);
        return 1;
    }

    int32_t notification = 0;
    for (;;)
    {
        int sender = accept(window, NULL, NULL);
        int32_t header[4];   // msg, wParam (the sender's process id), dwData, cbData
        while (recv(sender, header, sizeof header, MSG_WAITALL) == sizeof header)
        {
            char *request = malloc(header[3]);
            if (recv(sender, request, header[3], MSG_WAITALL) != header[3])
            {
                free(request);
                break;
            }
            printf("%d: %.*s\n", header[1], header[3], request);
            fflush(stdout);
            free(request);
            notification++;
            send(sender, &notification, sizeof notification, MSG_NOSIGNAL);
        }
        close(sender);
    }
}
