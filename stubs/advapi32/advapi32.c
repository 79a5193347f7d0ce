/*
 * Stand-in for advapi32.dll, the Windows registry, so that WatRegNotify runs on Linux under Mono.
 * It is not the Windows library: it serves only the three calls WatRegNotify makes, on Mono's own
 * registry store, where a key is a folder named in lower case and its values are its values.xml.
 * inotify does the watching. The event is Mono's own wait handle, set through Mono's embedding API,
 * which the running mono executable exports (libmono is not linked).
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>

void *mono_get_root_domain(void);
void *mono_thread_attach(void *domain);
void mono_thread_detach(void *thread);
void *mono_get_corlib(void);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

enum { REG_NAME = 1, REG_ATTRIBUTE = 2, REG_SET = 4, REG_SECURITY = 8 };
#define WATCHED (IN_CREATE | IN_DELETE | IN_MOVED_FROM | IN_MOVED_TO | IN_MODIFY | IN_ATTRIB | IN_ONLYDIR)

/* An open key: its folder and its one pending watch */
typedef struct
{
    char path[4096];
    int watching, fd, stop[2];
    unsigned filter;
    void *event;
    pthread_t thread;
} Key;

static void SetEvent(void *event)
{
    static void *method;
    void *thread = mono_thread_attach(mono_get_root_domain());
    void *params[1] = { &event };

    if (!method)
        method = mono_class_get_method_from_name(
            mono_class_from_name(mono_get_corlib(), "System.Threading", "NativeEventCalls"), "SetEvent_internal", 1);
    mono_runtime_invoke(method, NULL, params, NULL);
    mono_thread_detach(thread);
}

static int Matches(const struct inotify_event *change, unsigned filter)
{
    if (change->mask & IN_IGNORED)
        return 0;
    if (change->mask & IN_ATTRIB)
        return filter & (REG_ATTRIBUTE | REG_SECURITY);
    if (change->mask & IN_ISDIR)
        return filter & REG_NAME;
    return filter & REG_SET;
}

static void *Watch(void *arg)
{
    Key *key = arg;
    char buffer[8192] __attribute__((aligned(8)));
    struct pollfd fds[2] = { { key->fd, POLLIN, 0 }, { key->stop[0], POLLIN, 0 } };

    for (;;)
    {
        if (poll(fds, 2, -1) < 0 && errno == EINTR)
            continue;
        if (fds[1].revents || !(fds[0].revents & POLLIN))
            return NULL;
        ssize_t length = read(key->fd, buffer, sizeof buffer);
        for (char *p = buffer; p < buffer + length; p += sizeof(struct inotify_event) + ((struct inotify_event *)p)->len)
            if (Matches((struct inotify_event *)p, key->filter))
            {
                SetEvent(key->event);
                return NULL;
            }
    }
}

static void AddWatches(int fd, const char *path, int subtree)
{
    char child[4096];
    struct dirent *entry;
    DIR *dir;

    if (inotify_add_watch(fd, path, WATCHED) < 0 || !subtree || !(dir = opendir(path)))
        return;
    while ((entry = readdir(dir)))
        if (strcmp(entry->d_name, ".") && strcmp(entry->d_name, ".."))
        {
            snprintf(child, sizeof child, "%s/%s", path, entry->d_name);
            AddWatches(fd, child, 1);
        }
    closedir(dir);
}

/* Ends the pending watch; once it returns, the event is never touched */
static void EndWatch(Key *key)
{
    if (!key->watching)
        return;
    if (write(key->stop[1], "", 1) == 1)
        pthread_join(key->thread, NULL);
    close(key->fd);
    close(key->stop[0]);
    close(key->stop[1]);
    key->watching = 0;
}

int RegOpenKeyEx(void *hive, const char *subKey, unsigned options, int samDesired, Key **result)
{
    static const char *hives[] = { "ClassesRoot", "CurrentUser", "LocalMachine", "Users", NULL, "CurrentConfig" };
    uint32_t index = (uint32_t)(uintptr_t)hive - 0x80000000u;
    const char *machine = getenv("MONO_REGISTRY_PATH");
    char path[4096];
    struct stat info;

    if (index > 5 || !hives[index])
        return 6;
    if (index == 2)
        snprintf(path, sizeof path, "%s/LocalMachine", machine ? machine : "/etc/mono/registry");
    else
        snprintf(path, sizeof path, "%s/.mono/registry/%s", getenv("HOME"), hives[index]);
    if (subKey)
    {
        size_t length = strlen(path);
        snprintf(path + length, sizeof path - length, "/%s", subKey);
        for (char *c = path + length; *c; c++)
            *c = *c == '\\' ? '/' : tolower((unsigned char)*c);
    }
    if (stat(path, &info) || !S_ISDIR(info.st_mode))
        return 2;
    *result = calloc(1, sizeof(Key));
    strcpy((*result)->path, path);
    return 0;
}

int RegNotifyChangeKeyValue(Key *key, int watchSubtree, unsigned filter, void *event, int asynchronous)
{
    EndWatch(key);
    if (pipe(key->stop))
        return errno;
    key->fd = inotify_init1(IN_CLOEXEC);
    AddWatches(key->fd, key->path, watchSubtree);
    key->filter = filter;
    key->event = event;
    key->watching = !pthread_create(&key->thread, NULL, Watch, key);
    return 0;
}

int RegCloseKey(Key *key)
{
    EndWatch(key);
    free(key);
    return 0;
}
