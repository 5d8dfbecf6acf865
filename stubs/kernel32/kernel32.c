/*
 * Stand-in for the Windows named-pipe calls of kernel32 that InstallerService makes, over a
 * Unix domain socket named after the pipe name's last part in the temp folder ($TMPDIR or /tmp).
 * SupportLib.dll.config maps kernel32.dll to this library under Mono.
 * Build: gcc -shared -fPIC -o libkernel32.so kernel32.c
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_BROKEN_PIPE 109
#define ERROR_PIPE_BUSY 231
#define INVALID_HANDLE_VALUE ((void *)-1)

typedef struct pipe
{
    int listener;
    int client;
    char path[sizeof ((struct sockaddr_un *)0)->sun_path];
    struct pipe *next;
} pipe_t;

/* Pipes not yet closed with CloseHandle; each holds its name, as one instance does on Windows. */
static pipe_t *pipes;
static uint32_t last_error;

static int fail(uint32_t error)
{
    last_error = error;
    return 0;
}

void *CreateNamedPipe(const char *name, uint32_t open_mode, uint32_t pipe_mode, uint32_t max_instances,
                      uint32_t out_size, uint32_t in_size, uint32_t timeout, void *security)
{
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    const char *tmp = getenv("TMPDIR");
    const char *part = strrchr(name, '\\');
    pipe_t *pipe;

    snprintf(address.sun_path, sizeof address.sun_path, "%s/%s", tmp && *tmp ? tmp : "/tmp", part ? part + 1 : name);
    for (pipe = pipes; pipe; pipe = pipe->next)
        if (strcmp(pipe->path, address.sun_path) == 0)
        {
            last_error = ERROR_PIPE_BUSY;
            return INVALID_HANDLE_VALUE;
        }
    unlink(address.sun_path);
    pipe = malloc(sizeof *pipe);
    pipe->client = -1;
    pipe->listener = socket(AF_UNIX, SOCK_STREAM, 0);
    if (pipe->listener < 0 || bind(pipe->listener, (struct sockaddr *)&address, sizeof address) < 0
        || listen(pipe->listener, 1) < 0)
    {
        last_error = errno;
        if (pipe->listener >= 0)
            close(pipe->listener);
        free(pipe);
        return INVALID_HANDLE_VALUE;
    }
    strcpy(pipe->path, address.sun_path);
    pipe->next = pipes;
    pipes = pipe;
    return pipe;
}

int ConnectNamedPipe(pipe_t *pipe, void *overlapped)
{
    if (pipe == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE);
    if (pipe->client >= 0)
        close(pipe->client);
    pipe->client = accept(pipe->listener, NULL, NULL);
    return pipe->client < 0 ? fail(errno) : 1;
}

int ReadFile(pipe_t *pipe, uint8_t *buffer, uint32_t size, uint32_t *read, void *overlapped)
{
    ssize_t count = recv(pipe->client, buffer, size, 0);
    if (count <= 0)
        return fail(ERROR_BROKEN_PIPE);
    *read = (uint32_t)count;
    return 1;
}

int WriteFile(pipe_t *pipe, const uint8_t *buffer, uint32_t size, uint32_t *written, void *overlapped)
{
    ssize_t count = send(pipe->client, buffer, size, MSG_NOSIGNAL);
    if (count < 0)
        return fail(errno);
    *written = (uint32_t)count;
    return 1;
}

int FlushFileBuffers(pipe_t *pipe)
{
    return 1;
}

int DisconnectNamedPipe(pipe_t *pipe)
{
    if (pipe == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE);
    if (pipe->client >= 0)
        close(pipe->client);
    pipe->client = -1;
    return 1;
}

int CloseHandle(pipe_t *pipe)
{
    pipe_t **link = &pipes;

    while (*link && *link != pipe)
        link = &(*link)->next;
    if (!*link)
        return fail(ERROR_INVALID_HANDLE);
    *link = pipe->next;
    DisconnectNamedPipe(pipe);
    close(pipe->listener);
    unlink(pipe->path);
    free(pipe);
    return 1;
}

uint32_t GetLastError(void)
{
    return last_error;
}
