/*
 * Stand-in for the product's native core (ZaldeVioUISupportShim) and, behind it, the ZaldeVio server.
 * The status window runs the ZaldeVio console at its service path until it is deleted.
 * State lives in plain files in the data storage folder D ($XDG_DATA_HOME/ZaldeVio, else
 * $HOME/.local/share/ZaldeVio): login, status.log, update, proxy, cache/ and logs/.
 * Settings: ZALDEVIO_BUGSPLAT_VENDOR (the BugSplat vendor), ZALDEVIO_ACCOUNTS (user:password;...).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <ftw.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

/* Storage */

static char *data_path(const char *name)
{
    const char *xdg = getenv("XDG_DATA_HOME");
    char *path;
    if (xdg != NULL && *xdg != '\0')
        asprintf(&path, "%s/ZaldeVio%s%s", xdg, *name ? "/" : "", name);
    else
        asprintf(&path, "%s/.local/share/ZaldeVio%s%s", getenv("HOME") ? getenv("HOME") : "", *name ? "/" : "", name);
    return path;
}

static void mkdir_p(const char *path)
{
    char *copy = strdup(path);
    for (char *p = copy + 1; *p; p++) {
        if (*p == '/') {
            *p = '\0';
            mkdir(copy, 0755);
            *p = '/';
        }
    }
    mkdir(copy, 0755);
    free(copy);
}

static FILE *open_data(const char *name, const char *mode)
{
    char *dir = data_path("");
    mkdir_p(dir);
    free(dir);
    char *path = data_path(name);
    FILE *f = fopen(path, mode);
    free(path);
    return f;
}

static void write_log(const char *log, const char *format, ...)
{
    char *dir = data_path("logs");
    mkdir_p(dir);
    char *path;
    asprintf(&path, "%s/%s.log", dir, log);
    FILE *f = fopen(path, "a");
    if (f != NULL) {
        time_t now = time(NULL);
        char stamp[32];
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
        fprintf(f, "%s ", stamp);
        va_list args;
        va_start(args, format);
        vfprintf(f, format, args);
        va_end(args);
        fputc('\n', f);
        fclose(f);
    }
    free(path);
    free(dir);
}

static size_t copy_out(const char *value, char *buffer, size_t size)
{
    size_t needed = strlen(value) + 1;
    if (buffer != NULL)
        memcpy(buffer, value, needed < size ? needed : size);
    return needed;
}

static void set_string(char **field, const char *value)
{
    free(*field);
    *field = strdup(value ? value : "");
}

/* UTF-16 (may be NULL) to a malloc'd UTF-8 string. */
static char *from_utf16(const uint16_t *s)
{
    if (s == NULL)
        return strdup("(none)");
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *o++ = c;
        } else if (c < 0x800) {
            *o++ = 0xC0 | c >> 6;
            *o++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *o++ = 0xE0 | c >> 12;
            *o++ = 0x80 | (c >> 6 & 0x3F);
            *o++ = 0x80 | (c & 0x3F);
        } else {
            *o++ = 0xF0 | c >> 18;
            *o++ = 0x80 | (c >> 12 & 0x3F);
            *o++ = 0x80 | (c >> 6 & 0x3F);
            *o++ = 0x80 | (c & 0x3F);
        }
    }
    *o = '\0';
    return out;
}

static char *read_file(const char *path, size_t *size)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return NULL;
    size_t used = 0, capacity = 4096;
    char *data = malloc(capacity + 1);
    size_t n;
    while ((n = fread(data + used, 1, capacity - used, f)) > 0) {
        used += n;
        if (used == capacity)
            data = realloc(data, (capacity *= 2) + 1);
    }
    fclose(f);
    data[used] = '\0';
    *size = used;
    return data;
}

/* Errors: a handle is a malloc'd message. */

static void *make_error(const char *message)
{
    return strdup(message);
}

size_t GCErrorCopyDescription(const char *error, char *buffer, size_t size)
{
    return copy_out(error, buffer, size);
}

void GCErrorDeleteException(char *error)
{
    free(error);
}

/* Login snapshot as stored in D/login. */

typedef struct {
    char *host, *user, *password, *client;
    bool useSSO;
} login_t;

static void free_login(login_t *login)
{
    free(login->host);
    free(login->user);
    free(login->password);
    free(login->client);
}

static bool read_login(login_t *login)
{
    memset(login, 0, sizeof *login);
    set_string(&login->host, "");
    set_string(&login->user, "");
    set_string(&login->password, "");
    set_string(&login->client, "");
    FILE *f = open_data("login", "r");
    if (f == NULL)
        return false;
    char *line = NULL;
    size_t capacity = 0;
    ssize_t n;
    while ((n = getline(&line, &capacity, f)) > 0) {
        if (line[n - 1] == '\n')
            line[n - 1] = '\0';
        if (strncmp(line, "host=", 5) == 0)
            set_string(&login->host, line + 5);
        else if (strncmp(line, "user=", 5) == 0)
            set_string(&login->user, line + 5);
        else if (strncmp(line, "client=", 7) == 0)
            set_string(&login->client, line + 7);
        else if (strncmp(line, "sso=", 4) == 0)
            login->useSSO = line[4] == '1';
    }
    free(line);
    fclose(f);
    return true;
}

/* Status controller and status view */

typedef struct {
    int status;
} status_controller_t;

typedef struct {
    bool loggedIn;
    login_t login;
} status_view_t;

void *GCStatusControllerCreate(const char *resourcesPath, const char *build, const char *osVersion, const uint16_t *certStorePathOpt, void *webViewController, void **error)
{
    char *certStore = from_utf16(certStorePathOpt);
    write_log("launchpad", "status controller: resources %s, build %s, os %s, cert store %s", resourcesPath, build, osVersion, certStore);
    free(certStore);
    return calloc(1, sizeof(status_controller_t));
}

void GCStatusControllerDelete(status_controller_t *controller)
{
    free(controller);
}

void *GCStatusControllerGetStatus(status_controller_t *controller)
{
    return &controller->status;
}

void GCStatusControllerSendStatus(status_controller_t *controller, const char *status, const char *message)
{
    FILE *f = open_data("status.log", "a");
    if (f != NULL) {
        fprintf(f, "%s %s\n", status, message);
        fclose(f);
    }
    write_log("launchpad", "status sent: %s %s", status, message);
}

void GCStatusControllerSaveUpdateInfo(int build)
{
    FILE *f = open_data("update", "w");
    if (f != NULL) {
        fprintf(f, "%d\n", build);
        fclose(f);
    }
    write_log("service", "update build saved: %d", build);
}

void GCStatusControllerValidateUpdate(status_controller_t *controller)
{
    int build;
    FILE *f = open_data("update", "r");
    if (f != NULL && fscanf(f, "%d", &build) == 1)
        write_log("launchpad", "update check: saved build %d", build);
    else
        write_log("launchpad", "update check: no saved build");
    if (f != NULL)
        fclose(f);
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    return remove(path);
}

void GCStatusControllerClearCache(void)
{
    char *path = data_path("cache");
    nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    free(path);
    write_log("launchpad", "cache cleared");
}

void GCStatusControllerLogout(status_controller_t *controller, bool clearCache)
{
    char *path = data_path("login");
    unlink(path);
    free(path);
    write_log("launchpad", "logged out");
    if (clearCache)
        GCStatusControllerClearCache();
}

void *GCStatusViewCreate(void *status)
{
    status_view_t *view = malloc(sizeof *view);
    view->loggedIn = read_login(&view->login);
    return view;
}

void GCStatusViewDelete(status_view_t *view)
{
    free_login(&view->login);
    free(view);
}

bool GCStatusViewIsLoggedIn(status_view_t *view)
{
    return view->loggedIn;
}

bool GCStatusViewGetUseSSO(status_view_t *view)
{
    return view->login.useSSO;
}

size_t GCStatusViewCopyHost(status_view_t *view, char *buffer, size_t size)
{
    return copy_out(view->login.host, buffer, size);
}

size_t GCStatusViewCopyUsername(status_view_t *view, char *buffer, size_t size)
{
    return copy_out(view->login.user, buffer, size);
}

size_t GCStatusViewCopyClient(status_view_t *view, char *buffer, size_t size)
{
    return copy_out(view->login.client, buffer, size);
}

size_t GCStatusViewCopyBugsplatVendor(char *buffer, size_t size)
{
    const char *vendor = getenv("ZALDEVIO_BUGSPLAT_VENDOR");
    return copy_out(vendor ? vendor : "", buffer, size);
}

/* Login controller and login view */

typedef struct {
    login_t login;
} login_controller_t;

typedef struct {
    login_t *login;
} login_view_t;

void *GCLoginControllerCreate(const char *storagePath, status_view_t *statusView)
{
    login_controller_t *controller = calloc(1, sizeof *controller);
    set_string(&controller->login.host, statusView->login.host);
    set_string(&controller->login.user, statusView->login.user);
    set_string(&controller->login.password, "");
    set_string(&controller->login.client, statusView->login.client);
    return controller;
}

void GCLoginControllerDelete(login_controller_t *controller)
{
    free_login(&controller->login);
    free(controller);
}

void *GCLoginControllerGetLogin(login_controller_t *controller)
{
    return &controller->login;
}

void GCLoginControllerUpdateFields(login_t *login, const char *host, const char *username, const char *password, const char *client)
{
    set_string(&login->host, host);
    set_string(&login->user, username);
    set_string(&login->password, password);
    set_string(&login->client, client);
}

void GCLoginControllerSetUseSSO(login_controller_t *controller, bool useSSO)
{
    controller->login.useSSO = useSSO;
}

void *GCLoginViewCreateWithLogin(login_t *login)
{
    login_view_t *view = malloc(sizeof *view);
    view->login = login;
    return view;
}

void GCLoginViewDelete(login_view_t *view)
{
    free(view);
}

static bool fields_complete(const login_t *login, bool useSSO)
{
    return *login->host && *login->user && *login->client && (*login->password || useSSO);
}

bool GCLoginViewFieldsComplete(login_view_t *view)
{
    return fields_complete(view->login, view->login->useSSO);
}

void *GCLoginControllerSetProxy(const char *address, int port)
{
    if (port < 0 || port > 65535)
        return make_error("Invalid proxy port");
    FILE *f = open_data("proxy", "w");
    if (f != NULL) {
        fprintf(f, "%s %d\n", address, port);
        fclose(f);
    }
    write_log("launchpad", "proxy set: %s %d", address, port);
    return NULL;
}

static bool account_matches(const char *accounts, const char *user, const char *password)
{
    char *entry;
    asprintf(&entry, "%s:%s", user, password);
    size_t length = strlen(entry);
    bool found = false;
    for (const char *p = accounts; !found; p++) {
        found = strncmp(p, entry, length) == 0 && (p[length] == ';' || p[length] == '\0');
        p = strchr(p, ';');
        if (p == NULL)
            break;
    }
    free(entry);
    return found;
}

bool GCLoginControllerSendLoginRequest(login_controller_t *controller, bool useSSO, void **error)
{
    login_t *login = &controller->login;
    const char *accounts = getenv("ZALDEVIO_ACCOUNTS");
    if (!fields_complete(login, useSSO)) {
        *error = make_error("Required fields are missing");
        return false;
    }
    if (!useSSO && accounts != NULL && !account_matches(accounts, login->user, login->password)) {
        write_log("launchpad", "login refused: %s@%s", login->user, login->host);
        *error = make_error("Invalid username or password");
        return false;
    }
    FILE *f = open_data("login", "w");
    if (f != NULL) {
        fprintf(f, "host=%s\nuser=%s\nclient=%s\nsso=%d\n", login->host, login->user, login->client, useSSO);
        fclose(f);
    }
    write_log("launchpad", "logged in: %s@%s client %s%s", login->user, login->host, login->client, useSSO ? " (SAML)" : "");
    return true;
}

bool GCSetUILogDirAndLogLevels(void)
{
    write_log("launchpad", "logging started");
    return true;
}

/* The status window: reads one command a line from standard input. */

typedef void (*start_update_handler_t)(void *context);
typedef void (*async_start_updater_t)(void *context, int build, const char *file, size_t size, start_update_handler_t handler);
typedef void (*send_crash_report_t)(const char *client, size_t clientSize, const char *user, size_t userSize,
                                    const char *organisation, size_t organisationSize, const char *deployments, size_t deploymentsSize,
                                    const char *devices, size_t devicesSize, int64_t startTime, int errorCode,
                                    const char *extendedReport, size_t extendedReportSize, const char *dump, size_t dumpSize,
                                    const char *message, size_t messageSize);
typedef void (*exit_t)(int code);

typedef struct {
    time_t start;
    async_start_updater_t asyncStartUpdater;
    send_crash_report_t sendCrashReport;
    exit_t exit;
    pthread_t reader;
    int stop[2]; /* pipe: written by GCStatusWindowDelete to end the reader */
    pid_t console; /* the ZaldeVio console at servicePath, 0 when it could not start */
} status_window_t;

static void stop_console(status_window_t *window)
{
    if (window->console > 0) {
        kill(window->console, SIGTERM);
        waitpid(window->console, NULL, 0);
    }
}

static void update_done(void *context)
{
    write_log("service", "update started, exiting");
    stop_console(context);
    exit(0);
}

static void send_crash(status_window_t *window, int code, const char *dumpFile, const char *message)
{
    size_t dumpSize, reportSize;
    char *dump = read_file(dumpFile, &dumpSize);
    if (dump == NULL) {
        write_log("service", "crash: cannot read %s: %s", dumpFile, strerror(errno));
        return;
    }
    char *path = data_path("logs/service.log");
    char *report = read_file(path, &reportSize);
    free(path);
    login_t login;
    read_login(&login);
    window->sendCrashReport(login.client, strlen(login.client) + 1, login.user, strlen(login.user) + 1,
                            login.client, strlen(login.client) + 1, "", 1, "", 1, window->start, code,
                            report ? report : "", report ? reportSize + 1 : 1, dump, dumpSize, message, strlen(message) + 1);
    free_login(&login);
    free(report);
    free(dump);
}

static void run_command(status_window_t *window, char *line)
{
    int code, build, end = 0;
    char dumpFile[4096];
    write_log("service", "command: %s", line);
    if (sscanf(line, "update %d %n", &build, &end) == 1 && end > 0 && line[end] != '\0')
        window->asyncStartUpdater(window, build, line + end, strlen(line + end) + 1, update_done);
    else if (sscanf(line, "crash %d %4095s%n", &code, dumpFile, &end) == 2)
        send_crash(window, code, dumpFile, line[end] == ' ' ? line + end + 1 : line + end);
    else if (sscanf(line, "exit %d%n", &code, &end) == 1 && line[end] == '\0')
        window->exit(code);
    else
        write_log("service", "unknown command ignored");
}

/*
 * Waits in poll for standard input or the stop pipe, so GCStatusWindowDelete can end the thread
 * without cancelling it; a callback into managed code always runs to its end first.
 */
static void *read_commands(void *arg)
{
    status_window_t *window = arg;
    size_t used = 0, capacity = 256;
    char *line = malloc(capacity);
    struct pollfd fds[2] = {{.fd = 0, .events = POLLIN}, {.fd = window->stop[0], .events = POLLIN}};
    for (;;) {
        if (poll(fds, 2, -1) < 0) {
            if (errno == EINTR)
                continue;
            break;
        }
        if (fds[1].revents)
            break;
        if (used == capacity)
            line = realloc(line, capacity *= 2);
        ssize_t n = read(0, line + used, capacity - used);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            break;
        used += n;
        char *newline;
        while ((newline = memchr(line, '\n', used)) != NULL) {
            *newline = '\0';
            run_command(window, line);
            used -= newline + 1 - line;
            memmove(line, newline + 1, used);
        }
    }
    write_log("service", "command reader ended");
    free(line);
    return NULL;
}

void *GCMakeStatusWindow(const uint16_t *servicePath, const uint16_t *certStorePath, bool isNormalRestart, const char *instanceId,
                         async_start_updater_t asyncStartUpdater, send_crash_report_t sendCrashReport, exit_t exitCallback)
{
    status_window_t *window = calloc(1, sizeof *window);
    window->start = time(NULL);
    window->asyncStartUpdater = asyncStartUpdater;
    window->sendCrashReport = sendCrashReport;
    window->exit = exitCallback;
    char *service = from_utf16(servicePath), *certStore = from_utf16(certStorePath);
    write_log("service", "started: service %s, cert store %s, normal restart %d, instance %s", service, certStore, isNormalRestart, instanceId);
    char *argv[] = {service, NULL};
    extern char **environ;
    if (posix_spawn(&window->console, service, NULL, NULL, argv, environ) != 0) {
        window->console = 0;
        write_log("service", "cannot start %s", service);
    }
    free(service);
    free(certStore);
    pipe(window->stop);
    pthread_create(&window->reader, NULL, read_commands, window);
    return window;
}

void GCStatusWindowDelete(status_window_t *window)
{
    write(window->stop[1], "", 1);
    pthread_join(window->reader, NULL);
    close(window->stop[0]);
    close(window->stop[1]);
    stop_console(window);
    write_log("service", "status window deleted");
    free(window);
}
