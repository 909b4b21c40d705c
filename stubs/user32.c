// Stand-in for Windows' user32.dll, the two calls Program.cs imports. A window is a Unix-domain
// socket that its owner listens on at $USER32_WINDOWS/<title> (/tmp when unset); its handle is
// a connection to it.
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

// Laid out as COPYDATASTRUCT in Program.cs.
typedef struct
{
    intptr_t dwData;
    int32_t cbData;
    void *lpData;
} COPYDATASTRUCT;

// The class name is not looked at: the title alone names the window.
intptr_t FindWindow(const char *strClassName, const char *strWindowName)
{
    const char *folder = getenv("USER32_WINDOWS");
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    snprintf(address.sun_path, sizeof address.sun_path, "%s/%s", folder ? folder : "/tmp", strWindowName);

    int window = socket(AF_UNIX, SOCK_STREAM, 0);
    if (connect(window, (struct sockaddr *)&address, sizeof address) == 0)
        return window;
    close(window);
    return 0;
}

// Hands the window msg, wParam, dwData and cbData as four 32-bit ints, then the cbData bytes,
// and returns the 32-bit int it answers, or 0 when it answers nothing.
int32_t SendMessage(intptr_t hWnd, int32_t Msg, int32_t wParam, COPYDATASTRUCT *lParam)
{
    int32_t header[4] = { Msg, wParam, (int32_t)lParam->dwData, lParam->cbData };
    int32_t answer = 0;
    if (send(hWnd, header, sizeof header, MSG_NOSIGNAL) == sizeof header
        && send(hWnd, lParam->lpData, lParam->cbData, MSG_NOSIGNAL) == lParam->cbData)
        recv(hWnd, &answer, sizeof answer, MSG_WAITALL);
    return answer;
}
