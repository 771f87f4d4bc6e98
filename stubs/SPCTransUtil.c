/* Stand-in for the maker's socket-communication DLL SPCTransUtilx64.Dll, which can't be had here:
   the ten functions LoadDllTool links, as a TCP client of the host named in SPCTransUtil.ini.
   Its IP-settings dialog is not rebuilt: the stand-in only keeps whether it is shown. */
#include <arpa/inet.h>
#include <iconv.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>

enum { OnConnected = 3, OnConnectFail, OnDisConnected, OnTerminated }; /* enConnectEvent */
typedef unsigned (*status_callback)(const char *text, int status, int error);
typedef unsigned (*receive_callback)(const char *buffer, int length);
struct message { struct message *next; char data[]; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static pthread_t thread;
static int running, use_queue, ascii, dialog_shown, sock = -1;
static char ip[64];
static int port;
static status_callback on_status;
static receive_callback on_receive;
static struct message *queue, *taken;

/* A NUL-terminated UTF-16 string as UTF-8; '\' becomes '/' when it is a path. */
static char *utf8(const char16_t *text, int path)
{
    size_t length = 0;
    while (text[length])
        length++;
    size_t in = length * 2, left = length * 3 + 1;
    char *out = calloc(left, 1), *from = (char *)text, *to = out;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &from, &in, &to, &left);
    iconv_close(cd);
    for (char *c = out; path && *c; c++)
        if (*c == '\\')
            *c = '/';
    return out;
}

static void report(int status)
{
    static const char *names[] = { "Connected", "ConnectFail", "DisConnected", "Terminated" };
    char text[128];
    pthread_mutex_lock(&lock);
    status_callback callback = on_status;
    snprintf(text, sizeof text, "%s %s:%d", names[status - OnConnected], ip, port);
    pthread_mutex_unlock(&lock);
    if (callback)
        callback(text, status, 0);
}

static int dial(void)
{
    struct sockaddr_in host = { .sin_family = AF_INET, .sin_port = htons(port) };
    int s = socket(AF_INET, SOCK_STREAM, 0);
    if (s >= 0 && (1 != inet_pton(AF_INET, ip, &host.sin_addr) || connect(s, (struct sockaddr *)&host, sizeof host)))
    {
        close(s);
        s = -1;
    }
    return s;
}

static void clear_queue(void)
{
    while (queue)
    {
        struct message *next = queue->next;
        free(queue);
        queue = next;
    }
}

/* Receives while the link is up, tries again every second while it is down, until Exitdll. */
static void *run(void *unused)
{
    static char buffer[65536];
    pthread_mutex_lock(&lock);
    while (running)
    {
        if (sock < 0)
        {
            struct timespec until;
            clock_gettime(CLOCK_REALTIME, &until);
            until.tv_sec += 1;
            pthread_cond_timedwait(&wake, &lock, &until);
            if (!running)
                break;
            pthread_mutex_unlock(&lock);
            int s = dial();
            pthread_mutex_lock(&lock);
            if (!running)
            {
                if (s >= 0)
                    close(s);
                break;
            }
            sock = s;
            pthread_mutex_unlock(&lock);
            report(s >= 0 ? OnConnected : OnConnectFail);
        }
        else
        {
            int s = sock;
            pthread_mutex_unlock(&lock);
            ssize_t length = recv(s, buffer, sizeof buffer, 0);
            pthread_mutex_lock(&lock);
            if (!running)
                break;
            if (length <= 0)
            {
                close(sock);
                sock = -1;
                pthread_mutex_unlock(&lock);
                report(OnDisConnected);
            }
            else
            {
                if (use_queue)
                {
                    struct message *message = calloc(1, sizeof *message + length + 1), **end = &queue;
                    memcpy(message->data, buffer, length);
                    while (*end)
                        end = &(*end)->next;
                    *end = message;
                }
                receive_callback callback = on_receive;
                pthread_mutex_unlock(&lock);
                if (callback)
                    callback(buffer, (int)length);
            }
        }
        pthread_mutex_lock(&lock);
    }
    pthread_mutex_unlock(&lock);
    return unused;
}

int Exitdll(void)
{
    pthread_mutex_lock(&lock);
    int was_running = running;
    running = 0;
    if (sock >= 0)
        shutdown(sock, SHUT_RDWR);
    pthread_cond_signal(&wake);
    pthread_mutex_unlock(&lock);
    if (was_running)
        pthread_join(thread, NULL);
    if (sock >= 0)
    {
        close(sock);
        sock = -1;
        report(OnTerminated);
    }
    pthread_mutex_lock(&lock);
    clear_queue();
    free(taken);
    taken = NULL;
    on_status = NULL;
    on_receive = NULL;
    pthread_mutex_unlock(&lock);
    return 1;
}

int InitializeDll_Unicode(const char16_t *path, int use_receive_queue)
{
    char *folder = utf8(path, 1), file[4096], line[256], type[16] = "";
    snprintf(file, sizeof file, "%sSPCTransUtil.ini", folder);
    free(folder);
    FILE *settings = fopen(file, "r");
    if (!settings)
        return 0;
    if (running)
        Exitdll();
    ip[0] = 0;
    port = 0;
    while (fgets(line, sizeof line, settings))
    {
        sscanf(line, "IP=%63s", ip);
        sscanf(line, "Port=%d", &port);
        sscanf(line, "Type=%15s", type);
    }
    fclose(settings);
    ascii = 0 == strcmp(type, "ASCII");
    use_queue = use_receive_queue;
    sock = dial();
    running = 1;
    pthread_create(&thread, NULL, run, NULL);
    return 1;
}

/* Tells a new status callback the current state once. */
void RegCallBackFun_ConnectStatus(status_callback callback)
{
    pthread_mutex_lock(&lock);
    on_status = callback;
    int status = sock >= 0 ? OnConnected : OnConnectFail;
    pthread_mutex_unlock(&lock);
    if (callback)
        report(status);
}

void RegCallBackFun_ReceiveBuffer(receive_callback callback)
{
    pthread_mutex_lock(&lock);
    on_receive = callback;
    pthread_mutex_unlock(&lock);
}

/* The oldest message (the newest when last), valid until the next call; NULL when there is none. */
char *GetReceiveMessageInQueueBuffer(int last, int delete_remain)
{
    pthread_mutex_lock(&lock);
    free(taken);
    struct message **at = &queue;
    while (last && *at && (*at)->next)
        at = &(*at)->next;
    taken = *at;
    if (taken)
        *at = taken->next;
    if (delete_remain)
        clear_queue();
    pthread_mutex_unlock(&lock);
    return taken ? taken->data : NULL;
}

int SendData(const char *buffer, int length)
{
    pthread_mutex_lock(&lock);
    int sent = 0;
    while (sock >= 0 && sent < length)
    {
        ssize_t n = send(sock, buffer + sent, length - sent, MSG_NOSIGNAL);
        if (n <= 0)
            break;
        sent += n;
    }
    int done = sock >= 0 && sent == length;
    pthread_mutex_unlock(&lock);
    return done;
}

int IsConnected(void)
{
    pthread_mutex_lock(&lock);
    int connected = sock >= 0;
    pthread_mutex_unlock(&lock);
    return connected;
}

int IsASCIIType(void)
{
    return ascii;
}

int AddLine_Unicode(const char16_t *cell_id, const char16_t *file_path_name, const char16_t *line)
{
    if (!running)
        return 0;
    char *path = utf8(file_path_name, 1), *cell = utf8(cell_id, 0), *text = utf8(line, 0);
    FILE *file = fopen(path, "a");
    if (file)
    {
        fprintf(file, "%s,%s\n", cell, text);
        fclose(file);
    }
    free(path);
    free(cell);
    free(text);
    return NULL != file;
}

int ToggleViewHideIPConfigDialog(int show, int toggle_mode)
{
    dialog_shown = toggle_mode ? !dialog_shown : show;
    printf("IP settings dialog %s: %s:%d\n", dialog_shown ? "shown" : "hidden", ip, port);
    fflush(stdout);
    return dialog_shown;
}
